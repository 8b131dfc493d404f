using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Xunit;

// Las pruebas comparten los archivos de la carpeta de datos: ninguna corre a la vez que otra.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrasaTo.Escritorio.Pruebas;

internal static class Comun
{
    /// <summary>
    /// Antes de que se use Configuracion, la carpeta de datos del usuario pasa a
    /// una temporal (en Linux sigue a XDG_DATA_HOME): las pruebas nunca leen ni
    /// dejan nada en la de verdad.
    /// </summary>
    [ModuleInitializer]
    internal static void CarpetaDeDatosTemporal() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME",
            Directory.CreateTempSubdirectory("BrasaTo.Pruebas.").FullName);

    public static void BorrarArchivosDeDatos()
    {
        // File.Delete ignores a missing file but throws when the folder is missing, so the folder
        // is created first.
        Directory.CreateDirectory(Configuracion.CarpetaDatos);
        foreach (var nombre in new[] { "servidor.txt", "actualizaciones.txt", "diario.txt" })
            File.Delete(Path.Combine(Configuracion.CarpetaDatos, nombre));
    }

    /// <summary>
    /// Returns "" when nothing has been logged yet, so Contains assertions fail instead of
    /// throwing.
    /// </summary>
    public static string LeerDiario() => File.Exists(Diario.Ruta) ? File.ReadAllText(Diario.Ruta) : "";

    public static int PuertoLibre()
    {
        // Port 0 lets the OS pick a free port. The listener is stopped so the port can be bound
        // again.
        var escucha = new TcpListener(IPAddress.Loopback, 0);
        escucha.Start();
        var puerto = ((IPEndPoint)escucha.LocalEndpoint).Port;
        escucha.Stop();
        return puerto;
    }
}

/// <summary>Un servidor HTTP en 127.0.0.1 que contesta lo que le diga la prueba.</summary>
internal sealed class ServidorLocal : IDisposable
{
    private readonly HttpListener _escucha = new();

    /// <summary>
    /// This initializer runs before the constructor body, so the prefix uses this port.
    /// HttpListener requires the trailing slash.
    /// </summary>
    public Uri Direccion { get; } = new($"http://127.0.0.1:{Comun.PuertoLibre()}/");

    public ServidorLocal(Action<HttpListenerContext> contestar)
    {
        _escucha.Prefixes.Add(Direccion.ToString());
        _escucha.Start();
        _ = Task.Run(async () =>
        {
            while (_escucha.IsListening)
            {
                HttpListenerContext pedido;
                // GetContextAsync throws once Dispose closes the listener, and that ends the loop.
                try { pedido = await _escucha.GetContextAsync(); }
                catch { return; }
                contestar(pedido);
                // The response is sent only here, after the handler has set the status or written
                // the body.
                pedido.Response.Close();
            }
        });
    }

    public void Dispose() => _escucha.Close();
}
