/*
 * Hosts the web system in a WebView2 control and decides what the window shows: the address panel
 * when no server is saved, the offline panel while the server does not answer, the fatal panel
 * when the embedded browser cannot start, or the page itself. Startup goes from ArrancarAsync to
 * UsarServidorAsync, which prepares WebView2 once, starts the update checker and calls
 * IntentarAbrirAsync. After a good probe, a 15-second watch timer keeps checking the server. A
 * failure goes to MostrarSinConexion, whose one-second countdown calls IntentarAbrirAsync again,
 * while _probando keeps probes from overlapping. Links that leave the server's origin open in the
 * system browser, and full screen follows F11, maximizing and page elements.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;

namespace BrasaTo.Escritorio;

public partial class VentanaPrincipal : Window
{
    /// <summary>
    /// Ticks once a second to count down _cuenta, the seconds left before the next connection
    /// attempt.
    /// </summary>
    private readonly DispatcherTimer _relojReintento = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Watch timer: started after each successful probe and stopped when the offline panel appears.
    /// </summary>
    private readonly DispatcherTimer _relojVigilancia = new() { Interval = Vigilancia };
    /// <summary>
    /// Hides the full-screen notice four seconds after it appears.
    /// </summary>
    private readonly DispatcherTimer _relojAviso = new() { Interval = TimeSpan.FromSeconds(4) };

    private Uri? _servidor;
    private Actualizador? _actualizador;
    /// <summary>
    /// Set once WebView2 is ready, so a later UsarServidorAsync does not build a second environment
    /// or attach the handlers twice.
    /// </summary>
    private bool _webLista;
    /// <summary>
    /// True while IntentarAbrirAsync is probing; the countdown, the network event and VigilarAsync
    /// check it so only one probe runs at a time.
    /// </summary>
    private bool _probando;

    /// <summary>
    /// La página real sólo se pide una vez hay servidor. El estado de sesión
    /// se decide por NavigationCompleted: nunca una pantalla vacía pasa por
    /// buena en silencio.
    /// </summary>
    private bool _paginaCargada;

    /// <summary>Cuándo se cayó el servidor; en blanco mientras todo va bien.</summary>
    private DateTime? _caidoDesde;

    /// <summary>
    /// Failed watch probes in a row, reset on any answer; two are needed before the page is hidden.
    /// </summary>
    private int _fallosSeguidos;
    /// <summary>
    /// The countdown starts at 10 and shows "10 s", then goes down one per tick, and the tick that
    /// brings it to 0 starts a new attempt about ten seconds later.
    /// </summary>
    private const int SegundosEntreIntentos = 10;
    private static readonly TimeSpan Vigilancia = TimeSpan.FromSeconds(15);

    // Si el corte duró más que esto, al volver el servidor la página se vuelve
    // a pedir entera.
    private static readonly TimeSpan CorteLargo = TimeSpan.FromSeconds(60);

    private int _cuenta;
    private bool _pantallaCompleta;
    /// <summary>
    /// True while CambiarPantallaCompleta changes the window itself, so the StateChanged events
    /// raised by those changes are ignored.
    /// </summary>
    private bool _cambiandoEstado;

    public VentanaPrincipal()
    {
        InitializeComponent();
        Title = "cyvaRel Casino " + VersionApp.Actual;

        // A tick during a running probe does nothing; the probe stops this timer itself and
        // MostrarSinConexion restarts it on failure.
        _relojReintento.Tick += (_, _) =>
        {
            if (_probando) return;
            if (--_cuenta <= 0) _ = IntentarAbrirAsync();
            else PintarCuenta();
        };

        _relojVigilancia.Tick += async (_, _) => await VigilarAsync();

        // Se cayó la red y volvió sin que se cerrara el programa: se comprueba
        // en el momento, no cuando cumpla el contador.
        System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += (_, e) =>
        {
            // This event arrives outside the UI thread, so the check is sent to the Dispatcher; it
            // only retries while the offline panel is showing, and does nothing when the page is
            // open.
            if (e.IsAvailable) Dispatcher.BeginInvoke(() =>
            {
                if (PanelSinConexion.IsVisible) _ = IntentarAbrirAsync();
            });
        };

        // F11 toggles full screen and is marked handled so the page does not also receive it.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.F11) return;
            CambiarPantallaCompleta(!_pantallaCompleta);
            e.Handled = true;
        };
        // A maximize done by the user becomes borderless full screen, unless this window is
        // already making its own change or is already full screen.
        StateChanged += (_, _) =>
        {
            if (_cambiandoEstado || _pantallaCompleta) return;
            if (WindowState == WindowState.Maximized) CambiarPantallaCompleta(true);
        };

        // Enters full screen before startup, so every panel is shown already maximized.
        Loaded += async (_, _) =>
        {
            CambiarPantallaCompleta(true);
            await ArrancarAsync();
        };

        // Hands any downloaded version to the updater so it is installed after the program exits.
        Closing += (_, _) => _actualizador?.AplicarAlSalir();
    }

    // ---------- Arranque ----------

    private async Task ArrancarAsync()
    {
        // Null when there is no saved address or it is not valid; then only the address field is
        // shown.
        var servidor = Configuracion.Servidor();
        if (servidor is null)
        {
            MostrarSoloPanel(PanelServidor);
            TxtServidor.Focus();
            return;
        }
        await UsarServidorAsync(servidor);
    }

    /// <summary>
    /// Also reached from BtnConectar_Click after a new address has been saved.
    /// </summary>
    private async Task UsarServidorAsync(Uri servidor)
    {
        _servidor = servidor;
        Diario.Anotar($"Servidor: {servidor}");
        LblSinConexion.Text =
            $"Esta PC no logra comunicarse con {servidor.Host}. Revise el cable de red o el wifi. " +
            "Cuando vuelva la conexión, el programa se abre solo.";

        // On failure PrepararWebAsync has already shown the fatal panel.
        if (!await PrepararWebAsync()) return;

        // The checker is created only once; Actualizaciones falls back to a path on this server,
        // so it normally gives an address.
        if (_actualizador is null && Configuracion.Actualizaciones(servidor) is { } adonde)
        {
            _actualizador = new Actualizador(adonde);
            // VersionLista is raised from the updater's background work, so the notice is shown on
            // the UI thread.
            _actualizador.VersionLista += v => Dispatcher.BeginInvoke(() => MostrarAvisoVersion(v));
            _actualizador.Empezar();
        }

        await IntentarAbrirAsync();
    }

    private async Task<bool> PrepararWebAsync()
    {
        if (_webLista) return true;
        try
        {
            // Browser data is kept under CarpetaDatos, so the session survives updates of the
            // program folder.
            var entorno = await CoreWebView2Environment.CreateAsync(
                browserExecutableFolder: null,
                userDataFolder: Configuracion.CarpetaNavegador,
                options: new CoreWebView2EnvironmentOptions { Language = "es" });
            await Web.EnsureCoreWebView2Async(entorno);
        }
        catch (WebView2RuntimeNotFoundException)
        {
            Fatal("Falta un componente de Windows: Microsoft Edge WebView2. Pida a Sistemas que lo instale y vuelva a abrir el programa.");
            return false;
        }
        catch (Exception ex)
        {
            Diario.Anotar("WebView2 no arrancó: " + ex);
            Fatal("El programa no pudo abrir su ventana interna. Ciérrelo y vuelva a abrirlo; si sigue igual, avise a Sistemas.");
            return false;
        }

        var navegador = Web.CoreWebView2;
        navegador.Settings.IsPasswordAutosaveEnabled = false;
        navegador.Settings.IsGeneralAutofillEnabled = false;
        navegador.Settings.IsStatusBarEnabled = false;
        // DevTools are on only when the variable is exactly "1".
        navegador.Settings.AreDevToolsEnabled = Environment.GetEnvironmentVariable("CYVAREL_DEVTOOLS") == "1";

        navegador.PermissionRequested += AlPedirPermiso;
        navegador.NavigationStarting += AlEmpezarNavegacion;
        navegador.NewWindowRequested += AlPedirVentanaNueva;
        navegador.NavigationCompleted += AlTerminarNavegacion;
        // When the page puts an element in full screen, the window follows it, and it leaves full
        // screen when the element does.
        navegador.ContainsFullScreenElementChanged += (_, _) =>
            CambiarPantallaCompleta(navegador.ContainsFullScreenElement);

        _webLista = true;
        Diario.Anotar("WebView2 " + navegador.Environment.BrowserVersionString +
                      ", datos en " + Configuracion.CarpetaNavegador);
        return true;
    }

    // ---------- Conexión con el servidor ----------

    private async Task IntentarAbrirAsync()
    {
        if (_servidor is null || _probando) return;
        _probando = true;
        // Stops the countdown so it cannot fire during the probe.
        _relojReintento.Stop();
        BtnReintentar.IsEnabled = false;
        LblReintento.Text = "Intentando conectar…";
        try
        {
            if (await Configuracion.RespondeAsync(_servidor))
            {
                // Example: down since 10:00:00 and back at 10:01:30 is 90 s, more than 60, so the
                // page is loaded again; after a 30-second outage the open page is kept.
                var volvioTrasRato = _caidoDesde is { } hasta && DateTime.Now - hasta > CorteLargo;
                Diario.Anotar(_caidoDesde is null
                    ? "Servidor en línea."
                    : $"Volvió el servidor (caído desde {_caidoDesde:HH:mm:ss}).");
                _caidoDesde = null;
                _fallosSeguidos = 0;
                MostrarSoloPanel(null);
                Web.Visibility = Visibility.Visible;
                // The page is requested only if it never finished loading or the outage was long.
                if (!_paginaCargada || volvioTrasRato)
                {
                    _paginaCargada = false;
                    // Navigates when there is no page or it is on another origin; otherwise Reload
                    // keeps the user on the current page of the system.
                    if (Web.Source is null || !MismoOrigen(Web.Source)) Web.CoreWebView2.Navigate(_servidor.ToString());
                    else Web.CoreWebView2.Reload();
                }
                _relojVigilancia.Start();
            }
            else MostrarSinConexion();
        }
        finally
        {
            // Runs on every path, so later ticks and the button can probe again.
            _probando = false;
            BtnReintentar.IsEnabled = true;
        }
    }

    private void MostrarSinConexion()
    {
        // ??= keeps the time of the first failure, so repeated failures do not shorten the
        // measured outage.
        _caidoDesde ??= DateTime.Now;
        _relojVigilancia.Stop();
        // Logged only when going offline, not on each later retry.
        if (!PanelSinConexion.IsVisible) Diario.Anotar("Sin conexión con el servidor.");
        MostrarSoloPanel(PanelSinConexion);
        _cuenta = SegundosEntreIntentos;
        PintarCuenta();
        _relojReintento.Start();
    }

    private void PintarCuenta() => LblReintento.Text = $"Nuevo intento en {_cuenta} s";

    /// <summary>
    /// El servidor puede caerse mientras el sistema está en uso: en ese caso se
    /// anota, se vuelve a la pantalla de siempre y se sigue probando.
    /// </summary>
    private async Task VigilarAsync()
    {
        // Skips when a probe is running or the page is hidden behind a panel.
        if (_servidor is null || _probando || !Web.IsVisible) return;
        if (await Configuracion.RespondeAsync(_servidor)) { _fallosSeguidos = 0; return; }
        // With a check every 15 s, two misses in a row show the offline panel after roughly 30 s
        // without an answer.
        if (++_fallosSeguidos >= 2) MostrarSinConexion();
    }

    // ---------- El sistema ----------

    private void AlTerminarNavegacion(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        // Marks the page as loaded, so the next good probe does not request it again.
        if (e.IsSuccess)
        {
            _paginaCargada = true;
            return;
        }
        Diario.Anotar($"La página no cargó: {e.WebErrorStatus}");
        // Only these connection errors switch to the offline panel; other failures are just logged
        // and the page stays.
        if (e.WebErrorStatus is CoreWebView2WebErrorStatus.ServerUnreachable or
            CoreWebView2WebErrorStatus.Timeout or
            CoreWebView2WebErrorStatus.ConnectionAborted or
            CoreWebView2WebErrorStatus.ConnectionReset or
            CoreWebView2WebErrorStatus.Disconnected or
            CoreWebView2WebErrorStatus.CannotConnect or
            CoreWebView2WebErrorStatus.HostNameNotResolved)
        {
            // Cleared so the probe that finds the server again requests the page.
            _paginaCargada = false;
            MostrarSinConexion();
        }
    }

    private void BtnReintentar_Click(object sender, RoutedEventArgs e) => _ = IntentarAbrirAsync();

    private async void BtnConectar_Click(object sender, RoutedEventArgs e)
    {
        LblServidorError.Visibility = Visibility.Collapsed;
        if (Configuracion.Normalizar(TxtServidor.Text) is not { } uri)
        {
            ErrorServidor("La dirección no es válida. Escríbala completa, como en el ejemplo.");
            return;
        }

        // The inputs stay disabled during the probe so a second click cannot start another check.
        BtnConectar.IsEnabled = false;
        TxtServidor.IsEnabled = false;
        LblComprobando.Visibility = Visibility.Visible;
        try
        {
            if (!await Configuracion.RespondeAsync(uri))
            {
                ErrorServidor("El servidor no respondió. Revise que la dirección esté bien escrita y que la PC tenga internet.");
                return;
            }
            // The address is saved only after the server has answered.
            Configuracion.GuardarServidor(uri);
            MostrarSoloPanel(null);
            await UsarServidorAsync(uri);
        }
        finally
        {
            BtnConectar.IsEnabled = true;
            TxtServidor.IsEnabled = true;
            LblComprobando.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// The text is selected so the user can type over it.
    /// </summary>
    private void ErrorServidor(string texto)
    {
        LblServidorError.Text = texto;
        LblServidorError.Visibility = Visibility.Visible;
        TxtServidor.Focus();
        TxtServidor.SelectAll();
    }

    // ---------- Navegación y ventanas del sistema ----------

    private bool MismoOrigen(Uri uri) =>
        uri is not null && _servidor is not null && string.Equals(
            uri.GetLeftPart(UriPartial.Authority),
            _servidor.GetLeftPart(UriPartial.Authority),
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only http and https count; other schemes are left to WebView2 by the navigation handlers.
    /// </summary>
    private static bool EsWeb(Uri uri) => uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps;

    private void AlPedirPermiso(object? sender, CoreWebView2PermissionRequestedEventArgs e)
    {
        // Sólo se decide sobre el micrófono: se permite al propio servidor y se
        // niega, dejándolo anotado, a cualquier otro. El resto de permisos queda
        // como lo decida WebView2.
        if (e.PermissionKind != CoreWebView2PermissionKind.Microphone) return;
        if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var origen) && MismoOrigen(origen))
        {
            e.State = CoreWebView2PermissionState.Allow;
            return;
        }
        e.State = CoreWebView2PermissionState.Deny;
        Diario.Anotar("Micrófono negado a " + e.Uri);
    }

    /// <summary>
    /// Si alguna página se sale del propio sistema hacia fuera, se abre en el
    /// navegador del sistema en vez de desaparecer dentro de su ventana.
    /// </summary>
    private void AlEmpezarNavegacion(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        // Only absolute web addresses outside the server's origin are cancelled here and sent to
        // the system browser.
        if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri) || !EsWeb(uri) || MismoOrigen(uri)) return;
        e.Cancel = true;
        AbrirAfuera(uri);
    }

    private void AlPedirVentanaNueva(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        // Handled stops WebView2 from opening its own window; new windows on the server's origin
        // keep the default behaviour.
        if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri) || !EsWeb(uri) || MismoOrigen(uri)) return;
        e.Handled = true;
        AbrirAfuera(uri);
    }

    private static void AbrirAfuera(Uri uri)
    {
        // UseShellExecute opens the address with the default browser; a failure is only logged.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.ToString()) { UseShellExecute = true }); }
        catch (Exception ex) { Diario.Anotar($"No se pudo abrir {uri} en el navegador: {ex.Message}"); }
    }

    // ---------- Actualización ----------

    private void MostrarAvisoVersion(string version)
    {
        LblVersion.Text = "Versión nueva lista (" + version + "). Se instala sola la próxima vez que abra el programa.";
        BarraVersion.Visibility = Visibility.Visible;
    }

    private void BtnReiniciar_Click(object sender, RoutedEventArgs e) => _actualizador?.ReiniciarAhora();

    private void BtnMasTarde_Click(object sender, RoutedEventArgs e) => BarraVersion.Visibility = Visibility.Collapsed;

    // ---------- Paneles y errores ----------

    private void MostrarSoloPanel(UIElement? panel)
    {
        // Exactly one of the three panels is visible, or none when panel is null; in that case the
        // caller makes the page visible.
        foreach (UIElement p in new UIElement[] { PanelServidor, PanelSinConexion, PanelFatal })
            p.Visibility = ReferenceEquals(p, panel) ? Visibility.Visible : Visibility.Collapsed;
        if (panel is not null) Web.Visibility = Visibility.Collapsed;
    }

    private void Fatal(string texto)
    {
        Diario.Anotar(texto);
        LblFatal.Text = texto;
        MostrarSoloPanel(PanelFatal);
    }

    /// <summary>
    /// Sin marco del sistema y maximizada. El cambio nunca se manda dos veces
    /// seguidas: mientras la ventana todavía pasa de un estado al otro,
    /// StateChanged vuelve a saltar y un reintento le ganaría al anterior,
    /// que era el bueno.
    /// </summary>
    private void CambiarPantallaCompleta(bool entrar)
    {
        // Asking for the mode already set does nothing, so repeated events do not apply it again.
        if (entrar == _pantallaCompleta) return;
        _pantallaCompleta = entrar;
        _cambiandoEstado = true;
        try
        {
            if (entrar)
            {
                // Goes back to Normal before removing the frame and maximizing, so Maximized is
                // applied with the borderless style already in place.
                WindowState = WindowState.Normal;
                WindowStyle = WindowStyle.None;
                ResizeMode = ResizeMode.NoResize;
                WindowState = WindowState.Maximized;
                MostrarAvisoPantalla();
            }
            else
            {
                WindowStyle = WindowStyle.SingleBorderWindow;
                ResizeMode = ResizeMode.CanResize;
                WindowState = WindowState.Normal;
                AvisoPantalla.Visibility = Visibility.Collapsed;
            }
        }
        finally
        {
            _cambiandoEstado = false;
        }
    }

    private void MostrarAvisoPantalla()
    {
        AvisoPantalla.Visibility = Visibility.Visible;
        // Restarts the four-second count on each entry, and removes the handler before adding it
        // so it stays subscribed only once.
        _relojAviso.Stop();
        _relojAviso.Tick -= OcultarAvisoPantalla;
        _relojAviso.Tick += OcultarAvisoPantalla;
        _relojAviso.Start();
    }

    private void OcultarAvisoPantalla(object? s, EventArgs e)
    {
        _relojAviso.Stop();
        AvisoPantalla.Visibility = Visibility.Collapsed;
    }
}
