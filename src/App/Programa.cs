using System;
using System.Windows;
using System.Windows.Threading;
using Velopack;

namespace BrasaTo.Escritorio;

/// <summary>
/// Por dónde arranca el escritorio: gobierna Velopack (instalación, actualización,
/// desinstalación) antes de que se abra ninguna ventana, y deja el diario prendido
/// desde la primera línea para que un "no me abrió" se pueda revisar desde Sistemas.
/// </summary>
public static class Programa
{
    [STAThread]
    public static int Main(string[] args)
    {
        try
        {
            // Must run before any window is created, since Velopack handles install and uninstall
            // hooks here. With auto-apply on, an already downloaded update is installed at
            // startup.
            VelopackApp.Build()
                .SetAutoApplyOnStartup(true)
                .OnAfterUpdateFastCallback(v => Diario.Anotar($"Actualizado a la versión {v}."))
                .Run();
        }
        catch (Exception ex)
        {
            // Si Velopack falla no se cae el programa: queda anotado y se sigue sin él.
            Diario.Anotar("Velopack al arrancar: " + ex.Message);
        }

        Diario.Anotar($"Abre la versión {VersionApp.Actual} (args: {string.Join(' ', args)}).");

        // Closing the main window ends the application.
        var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
        app.DispatcherUnhandledException += (_, e) =>
        {
            Diario.Anotar("Error sin atender: " + e.Exception);
            // Marking the exception handled keeps the window open after an unhandled UI-thread
            // error. Exceptions on other threads do not pass through here.
            e.Handled = true;
        };

        var ventana = new VentanaPrincipal();
        return app.Run(ventana);
    }
}
