using System;
using System.IO;

namespace BrasaTo.Escritorio;

/// <summary>
/// El diario del escritorio, en la misma carpeta que el navegador. Es lo
/// primero que se le pide a alguien que reporta que su programa "no abre":
/// sin una línea por cada paso, no hay nada que ver.
/// </summary>
public static class Diario
{
    private static readonly object Cerrojo = new();

    public static string Ruta => Path.Combine(Configuracion.CarpetaDatos, "diario.txt");

    /// <summary>
    /// Nunca lanza: un diario que tumba al programa al no poder escribir es
    /// peor que no tener diario.
    /// </summary>
    public static void Anotar(string texto)
    {
        try
        {
            // Serializes writes from the UI thread and from the updater's timer thread within this
            // process.
            lock (Cerrojo)
            {
                Directory.CreateDirectory(Configuracion.CarpetaDatos);
                var archivo = new FileInfo(Ruta);
                // Past about 1 MB the whole file is deleted and started again rather than trimmed,
                // which keeps its size bounded.
                if (archivo.Exists && archivo.Length > 1_000_000) archivo.Delete();
                File.AppendAllText(Ruta, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{VersionApp.Actual}] {texto}{Environment.NewLine}");
            }
        }
        catch
        {
        }
    }
}
