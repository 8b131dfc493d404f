/*
 * Tests for Configuracion, each starting from an empty data folder: how a typed address is
 * normalized or rejected, how servidor.txt and actualizaciones.txt are read, and when a server
 * counts as answering.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace BrasaTo.Escritorio.Pruebas;

public class ConfiguracionPruebas
{
    public ConfiguracionPruebas() => Comun.BorrarArchivosDeDatos();

    private static void Escribir(string nombre, string texto) =>
        File.WriteAllText(Path.Combine(Configuracion.CarpetaDatos, nombre), texto);

    /// <summary>
    /// A bare host gains the https scheme and a trailing slash, and an address with a path gets the
    /// trailing slash too.
    /// </summary>
    [Theory]
    [InlineData("servidor.example", "https://servidor.example/")]
    [InlineData("http://127.0.0.1:8080/sistema", "http://127.0.0.1:8080/sistema/")]
    public void NormalizarDejaLaDireccionUsable(string escrito, string esperada) =>
        Assert.Equal(new Uri(esperada), Configuracion.Normalizar(escrito));

    /// <summary>
    /// Null, blank input, a non-HTTP scheme and an http address without a host all give null rather
    /// than throwing.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("")]
    [InlineData("   ")]
    [InlineData("ftp://servidor.example")]
    [InlineData("http://")]
    public void NormalizarRechazaLoQueNoEsDireccionWeb(string? escrito) =>
        Assert.Null(Configuracion.Normalizar(escrito));

    [Fact]
    public void LaDireccionGuardadaSeVuelveALeer()
    {
        var servidor = new Uri("https://servidor.example/");
        Configuracion.GuardarServidor(servidor);
        Assert.Equal(servidor, Configuracion.Servidor());
    }

    [Fact]
    public void ServidorTxtSaltaRenglonesEnBlancoYComentarios()
    {
        // Blank lines, whitespace-only lines and a line starting with # come before the address,
        // and the address after them is still found and normalized.
        Escribir("servidor.txt", "\n   \n# la del local\nservidor.example\n");
        Assert.Equal(new Uri("https://servidor.example/"), Configuracion.Servidor());
    }

    [Fact]
    public void ServidorTxtQueNoEsDireccionDaNullYQuedaEnElDiario()
    {
        Escribir("servidor.txt", "ftp://servidor.example\n");
        Assert.Null(Configuracion.Servidor());
        Assert.Contains("la dirección no es válida", Comun.LeerDiario());
    }

    [Fact]
    public void ActualizacionesVienenDelServidorSalvoQueSePidaOtra()
    {
        var servidor = new Uri("https://servidor.example/");
        // With no actualizaciones.txt the feed is descargas/escritorio/ beneath the server; once
        // the file exists, its address wins and gets a trailing slash.
        Assert.Equal(new Uri("https://servidor.example/descargas/escritorio/"), Configuracion.Actualizaciones(servidor));

        Escribir("actualizaciones.txt", "https://otro.example/versiones");
        Assert.Equal(new Uri("https://otro.example/versiones/"), Configuracion.Actualizaciones(servidor));
    }

    /// <summary>
    /// 200 and 404 both count as responding, while 502, 503 and 504 do not.
    /// </summary>
    [Theory]
    [InlineData(200, true)]
    [InlineData(404, true)]
    [InlineData(502, false)]
    [InlineData(503, false)]
    [InlineData(504, false)]
    public async Task RespondeSegunElCodigo(int codigo, bool responde)
    {
        using var servidor = new ServidorLocal(pedido => pedido.Response.StatusCode = codigo);
        Assert.Equal(responde, await Configuracion.RespondeAsync(servidor.Direccion));
    }

    /// <summary>
    /// PuertoLibre stops its listener before returning, so nothing listens on that port and the
    /// request cannot connect.
    /// </summary>
    [Fact]
    public async Task NoRespondeDondeNadieEscucha() =>
        Assert.False(await Configuracion.RespondeAsync(new Uri($"http://127.0.0.1:{Comun.PuertoLibre()}/")));
}
