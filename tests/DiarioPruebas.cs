/*
 * Checks that each Diario.Anotar call appends one line ending in the bracketed app version and the
 * text, and that a log over a megabyte starts anew before the next line.
 */
using System;
using System.IO;
using Xunit;

namespace BrasaTo.Escritorio.Pruebas;

public class DiarioPruebas
{
    public DiarioPruebas() => Comun.BorrarArchivosDeDatos();

    [Fact]
    public void AnotaUnRenglonConLaVersion()
    {
        Diario.Anotar("primero");
        Diario.Anotar("segundo");
        var renglones = File.ReadAllLines(Diario.Ruta);
        Assert.Equal(2, renglones.Length);
        Assert.EndsWith($"[{VersionApp.Actual}] segundo", renglones[1]);
    }

    [Fact]
    public void UnDiarioDeMasDeUnMegaEmpiezaDeNuevo()
    {
        File.WriteAllText(Diario.Ruta, new string('x', 1_000_000) + Environment.NewLine);
        Diario.Anotar("de nuevo");
        Assert.EndsWith("de nuevo", Assert.Single(File.ReadAllLines(Diario.Ruta)));
    }
}
