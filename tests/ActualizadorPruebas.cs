/*
 * Tests the updater against a local HTTP feed. A static constructor starts Velopack once with a
 * test locator that reports version 1.0.0, and each test instance clears the data files. One test
 * serves a release list with a 2.0.0 package and checks that the package is left pending and
 * announced through VersionLista. The other answers every request with a server error and checks
 * that nothing is pending and that a line reaches the log.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Velopack;
using Velopack.Locators;
using Xunit;

namespace BrasaTo.Escritorio.Pruebas;

public class ActualizadorPruebas
{
    /// <summary>
    /// Como en Programa.Main, Velopack arranca antes que nada; la copia
    /// instalada es la de prueba de Velopack, en la versión 1.0.0.
    /// </summary>
    static ActualizadorPruebas()
    {
        // Packages go to a fresh temporary folder, so no run sees packages left behind by another.
        var paquetes = Directory.CreateTempSubdirectory("BrasaTo.Paquetes.").FullName;
        VelopackApp.Build()
            .SetLocator(new TestVelopackLocator("BrasaTo.Escritorio", "1.0.0", paquetes))
            .SetAutoApplyOnStartup(true)
            .Run();
    }

    public ActualizadorPruebas() => Comun.BorrarArchivosDeDatos();

    [Fact]
    public async Task BajaLaVersionNuevaYAvisa()
    {
        var paquete = Encoding.UTF8.GetBytes("BrasaTo.Escritorio 2.0.0");
        // Size, SHA1 and SHA256 are computed from the same bytes served below, so the package the
        // updater fetches matches its entry in the list.
        var lista = $$"""
            {"Assets": [{"PackageId": "BrasaTo.Escritorio", "Version": "2.0.0", "Type": "Full",
              "FileName": "BrasaTo.Escritorio-2.0.0-full.nupkg", "Size": {{paquete.Length}},
              "SHA1": "{{Convert.ToHexString(SHA1.HashData(paquete))}}",
              "SHA256": "{{Convert.ToHexString(SHA256.HashData(paquete))}}"}]}
            """;
        using var feed = new ServidorLocal(pedido =>
        {
            var ruta = pedido.Request.Url!.AbsolutePath;
            if (ruta.StartsWith("/releases.") && ruta.EndsWith(".json"))
                pedido.Response.OutputStream.Write(Encoding.UTF8.GetBytes(lista));
            else if (ruta == "/BrasaTo.Escritorio-2.0.0-full.nupkg")
                pedido.Response.OutputStream.Write(paquete);
            else pedido.Response.StatusCode = 404;
        });
        var actualizador = new Actualizador(feed.Direccion);
        string? avisada = null;
        actualizador.VersionLista += version => avisada = version;

        await actualizador.BuscarAsync();

        Assert.Equal("2.0.0", actualizador.Pendiente?.Version.ToString());
        Assert.Equal("2.0.0", avisada);
    }

    [Fact]
    public async Task UnErrorDelServidorQuedaEnElDiarioSinCaerse()
    {
        using var feed = new ServidorLocal(pedido => pedido.Response.StatusCode = 500);
        var actualizador = new Actualizador(feed.Direccion);

        await actualizador.BuscarAsync();

        Assert.Null(actualizador.Pendiente);
        Assert.Contains("No se pudo buscar la versión nueva", Comun.LeerDiario());
    }
}
