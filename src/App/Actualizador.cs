using System;
using System.Threading;
using System.Threading.Tasks;
using Velopack;
using Velopack.Sources;

namespace BrasaTo.Escritorio;

/// <summary>
/// Baja las versiones nuevas del servidor y las instala cuando se cierra
/// el programa o se reinicia, sin molestar mientras se trabaja con el sistema.
/// Un corte de red o un error del servidor se anotan en el diario y se sigue:
/// el programa no se cae por esto.
/// </summary>
public sealed class Actualizador
{
    /// <summary>
    /// The first check runs 5 s after Empezar and then every 3 hours while the program stays open.
    /// </summary>
    private static readonly TimeSpan CadaCuanto = TimeSpan.FromHours(3);

    private readonly UpdateManager _velopack;
    private readonly Uri _feed;

    private Timer? _reloj;
    /// <summary>
    /// 0 when idle and 1 while a check runs. It is swapped atomically because the timer calls
    /// BuscarAsync from a pool thread.
    /// </summary>
    private int _buscando;

    /// <summary>Versión ya bajada y lista para instalar al cerrar, si la hay.</summary>
    public VelopackAsset? Pendiente { get; private set; }

    /// <summary>Avisa a la ventana del número de la versión nueva que ya está lista para instalar.</summary>
    public event Action<string>? VersionLista;

    public Actualizador(Uri feed)
    {
        _feed = feed;
        _velopack = new UpdateManager(new SimpleWebSource(feed.ToString()));
    }

    /// <summary>Lo pone el instalador; en desarrollo no se buscan versiones.</summary>
    public bool Instalado => _velopack.IsInstalled;

    public void Empezar()
    {
        if (!Instalado)
        {
            Diario.Anotar("Sin instalar: no se buscan actualizaciones.");
            return;
        }

        Diario.Anotar($"Actualizaciones desde {_feed}");
        // The task is discarded because BuscarAsync catches every exception itself. The timer is
        // kept in a field so it stays alive.
        _reloj = new Timer(_ => _ = BuscarAsync(), null, TimeSpan.FromSeconds(5), CadaCuanto);
    }

    public async Task BuscarAsync()
    {
        // Exchange returns the previous value. If a check already holds the flag, this call
        // returns at once instead of waiting in line.
        if (Interlocked.Exchange(ref _buscando, 1) == 1) return;
        try
        {
            // Once a download is pending, no more checks run until the next start. Returning
            // inside try still lets finally clear the flag.
            if (Pendiente is not null) return;
            var nueva = await _velopack.CheckForUpdatesAsync();
            if (nueva is null)
            {
                Diario.Anotar("Sin versión nueva.");
                return;
            }
            var version = nueva.TargetFullRelease.Version.ToString();
            Diario.Anotar($"Versión nueva {version}: descargando.");
            await _velopack.DownloadUpdatesAsync(nueva);
            // This is set only after the download finishes, so AplicarAlSalir and ReiniciarAhora
            // never see a half-downloaded version.
            Pendiente = nueva.TargetFullRelease;
            Diario.Anotar($"Versión {version} descargada; se instala al cerrar o al abrir otra vez.");
            // This is raised on the timer's thread, so subscribers must move to the UI thread
            // themselves.
            VersionLista?.Invoke(version);
        }
        catch (Exception ex)
        {
            Diario.Anotar("No se pudo buscar la versión nueva: " + ex.Message);
        }
        finally
        {
            Interlocked.Exchange(ref _buscando, 0);
        }
    }

    /// <summary>
    /// La versión nueva se instala cuando se cierra este programa, sin volver
    /// a abrirlo. No reinicia a nadie mientras está la ventana abierta.
    /// </summary>
    public void AplicarAlSalir()
    {
        if (Pendiente is null) return;
        try
        {
            Diario.Anotar($"Al cerrar se instala la versión {Pendiente.Version}.");
            // restart: false, so closing installs the update without reopening the program.
            _velopack.WaitExitThenApplyUpdates(Pendiente, silent: true, restart: false);
        }
        catch (Exception ex)
        {
            Diario.Anotar("No se pudo dejar la actualización para el cierre: " + ex.Message);
        }
    }

    /// <summary>Por el botón: cierra todo y abre con la versión nueva.</summary>
    public void ReiniciarAhora()
    {
        if (Pendiente is null) return;
        Diario.Anotar($"Reiniciar ahora con la versión {Pendiente.Version}.");
        _velopack.ApplyUpdatesAndRestart(Pendiente);
    }
}
