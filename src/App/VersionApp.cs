using System.Linq;
using System.Reflection;

namespace BrasaTo.Escritorio;

/// <summary>
/// La versión del escritorio, la que se ve en la ventana y en el diario:
/// la versión informativa del ensamblado, sin lo que vaya tras el "+".
/// </summary>
public static class VersionApp
{
    /// <summary>
    /// For example, "1.4.2+abc123" gives "1.4.2". Without the attribute the value is "0.0.0".
    /// </summary>
    public static string Actual { get; } =
        (typeof(VersionApp).Assembly
             .GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false)
             .FirstOrDefault() as AssemblyInformationalVersionAttribute)
            ?.InformationalVersion?.Split('+')[0]
        ?? "0.0.0";
}
