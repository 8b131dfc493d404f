using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace BrasaTo.Escritorio;

/// <summary>
/// A qué servidor se conecta el escritorio. Ninguna dirección está pegada a
/// propósito: se lee del archivo servidor.txt que deja el instalador o que
/// guarda el propio programa. Si el archivo falta o está mal, el programa
/// pregunta la dirección en lugar de adivinar.
/// </summary>
public static class Configuracion
{
    /// <summary>
    /// A single client is shared by every probe. The 8 s timeout means a server that never answers
    /// counts as down after 8 s.
    /// </summary>
    private static readonly HttpClient Cliente = new()
    {
        Timeout = TimeSpan.FromSeconds(8),
    };

    /// <summary>
    /// Todo lo que el escritorio guarda por su cuenta (estado del navegador y
    /// la dirección apuntada) vive aquí: nunca junto al programa.
    /// </summary>
    public static string CarpetaDatos { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "calraTra.Datos");

    public static string CarpetaNavegador => Path.Combine(CarpetaDatos, "Navegador");

    private static string ArchivoUsuario(string nombre) => Path.Combine(CarpetaDatos, nombre);

    private static string ArchivoPaquete(string nombre) =>
        Path.Combine(AppContext.BaseDirectory, nombre);

    /// <summary>
    /// La dirección del servidor, o <c>null</c> si no hay ninguna guardada o la
    /// guardada no vale. Un programa sin dirección muestra el campo para
    /// escribirla y comprueba que responda antes de recordarla.
    /// </summary>
    public static Uri? Servidor() => Leer("servidor.txt");

    /// <summary>
    /// Dónde buscar versiones nuevas: en el servidor del que se abrió el
    /// programa (<c>descargas/escritorio</c> allí), a menos que el técnico
    /// pidiera otra con actualizaciones.txt.
    /// </summary>
    public static Uri? Actualizaciones(Uri servidor) =>
        Leer("actualizaciones.txt") ?? new Uri(servidor, "/descargas/escritorio/");

    public static void GuardarServidor(Uri servidor)
    {
        Directory.CreateDirectory(CarpetaDatos);
        // This is written to the user folder, so Leer finds it before any copy next to the
        // executable.
        File.WriteAllText(ArchivoUsuario("servidor.txt"), servidor.ToString());
    }

    private static Uri? Leer(string nombre)
    {
        // The user's file is tried first and the one beside the executable second. An invalid or
        // unreadable file falls through to the next path.
        foreach (var ruta in new[] { ArchivoUsuario(nombre), ArchivoPaquete(nombre) })
        {
            try
            {
                if (!File.Exists(ruta)) continue;
                // Takes the first line that is not blank and does not start with '#', after
                // trimming. If there is none, Normalizar gets null and rejects it.
                var renglon = File.ReadAllLines(ruta)
                    .Select(l => l.Trim())
                    .FirstOrDefault(l => l.Length > 0 && !l.StartsWith('#'));
                if (Normalizar(renglon) is { } uri) return uri;
                Diario.Anotar($"{ruta}: la dirección no es válida, se ignora.");
            }
            catch (Exception ex)
            {
                Diario.Anotar($"No se pudo leer {ruta}: {ex.Message}");
            }
        }
        return null;
    }

    /// <summary>
    /// Acepta lo que escriba el usuario (también sin https) y lo deja como
    /// dirección usable, o <c>null</c> si no sirve.
    /// </summary>
    public static Uri? Normalizar(string? texto)
    {
        texto = texto?.Trim();
        if (string.IsNullOrEmpty(texto)) return null;
        if (!texto.Contains("://")) texto = "https://" + texto;
        if (!Uri.TryCreate(texto, UriKind.Absolute, out var uri)) return null;
        if (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp) return null;
        if (string.IsNullOrEmpty(uri.Host)) return null;
        return uri.AbsolutePath.EndsWith('/') ? uri : new Uri(uri + "/");
    }

    /// <summary>
    /// ¿Hay un servidor detrás de esta dirección? Cualquier respuesta vale
    /// (aunque devuelva 401/404: la página existe y se abrirá con la sesión del
    /// usuario), salvo 502 a 504 o que no llegue nadie.
    /// </summary>
    public static async Task<bool> RespondeAsync(Uri servidor)
    {
        try
        {
            using var respuesta = await Cliente.GetAsync(servidor, HttpCompletionOption.ResponseHeadersRead);
            var codigo = (int)respuesta.StatusCode;
            // For example, 200, 401, 404 and 500 count as up; 502, 503 and 504 count as down.
            return codigo is < 502 or > 504;
        }
        catch
        {
            // DNS failures, refused connections and the 8 s timeout all end up here as "not
            // responding".
            return false;
        }
    }
}
