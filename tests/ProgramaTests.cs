/*
 * Tests app helpers: Code 128 module counts and barcode image size, hex theme colours and loading
 * a theme from configuration, and the amount dialog parsing a dot decimal under a comma-decimal
 * culture.
 */
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Torrilia.App;
using Torrilia.App.Forms;
using Torrilia.App.Printing;

namespace Torrilia.Tests;

public class ProgramaTests : BaseTemporal
{
    [Fact]
    public void CodigoDeBarrasDelBoleto()
    {
        // Inicio + un par de dígitos (juego C) + control + stop: 11 + 11 + 11 + 13 módulos.
        Assert.Equal(46, CodigoRenderer.ModulosCode128("42"));
        // Texto o número impar de dígitos va en el juego B: un símbolo por carácter.
        Assert.Equal(68, CodigoRenderer.ModulosCode128("A-1"));
        // Width is the module count times the module width 3, and height is the given 60.
        using var img = CodigoRenderer.Barras("00000042", 3, 60);
        Assert.Equal((CodigoRenderer.ModulosCode128("00000042") * 3, 60), (img.Width, img.Height));
    }

    [Fact]
    public void TemaDesdeLaConfiguracion()
    {
        // Surrounding space and "#" are accepted; five digits or non-hex text give null.
        Assert.Equal(Color.FromArgb(26, 43, 60), Tema.ParseHex(" #1A2B3C"));
        Assert.Null(Tema.ParseHex("#12345"));
        Assert.Null(Tema.ParseHex("zzzzzz"));
        Assert.Equal(Color.White, Tema.Contraste(Color.Blue));
        Assert.NotEqual(Color.White, Tema.Contraste(Color.Yellow));

        // An unknown theme name falls back to "Original" while the accent override still applies,
        // with white text chosen for it.
        Ctx.Config.Set("apariencia.tema", "Inexistente");
        Ctx.Config.Set("apariencia.acento", "#0000FF");
        Tema.Cargar(Ctx.Config);
        Assert.Equal("Original", Tema.NombreActual);
        Assert.Equal((Color.FromArgb(0, 0, 255), Color.White), (Tema.Actual.Accent, Tema.Actual.AccentText));
        Tema.AplicarTema("Oscura");
        // Applying a theme stores its name and clears the accent override.
        Assert.Equal(("Oscura", ""), (Ctx.Config.Get("apariencia.tema"), Ctx.Config.Get("apariencia.acento")));
    }

    [Fact]
    public void MontoConPuntoDondeLaComaEsDecimal()
    {
        var antes = CultureInfo.CurrentCulture;
        // The culture is swapped for the test and restored in finally so later tests see the
        // original culture.
        CultureInfo.CurrentCulture = new CultureInfo("es-ES");
        try
        {
            using var dlg = new MontoDialog("Abrir turno", "Efectivo inicial en caja");
            dlg.Show();
            dlg.Controls.OfType<TextBox>().Single().Text = "5.50";
            ((Button)dlg.AcceptButton).PerformClick();
            Assert.Equal((DialogResult.OK, 5.5m), (dlg.DialogResult, dlg.Valor));
        }
        finally { CultureInfo.CurrentCulture = antes; }
    }
}
