using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using Torrilia.Core;

namespace Torrilia.App.Printing;

/// <summary>
/// Imprime un comprobante (boleto, recibo o reporte) en la impresora de tickets de la configuración:
/// logo y encabezado del negocio, título, renglones (etiqueta a la izquierda, valor a la derecha; un
/// renglón vacío es un hueco) y, si se da un código, el código con su texto y la leyenda del ticket.
/// </summary>
public class TicketPrinter
{
    // Se compone en puntos (1/72"): con esa unidad Mono coloca bien texto e imágenes al imprimir.
    private const float Margen = 6f;
    private readonly TorriliaContext _ctx;

    public TicketPrinter(TorriliaContext ctx) => _ctx = ctx;

    public void ImprimirComprobante(string titulo, IReadOnlyList<(string, string)> filas, string? codigo)
    {
        var cfg = _ctx.Config;
        using var doc = new PrintDocument { DocumentName = "Torrilia — " + titulo, PrintController = new StandardPrintController() };
        var impresora = cfg.Get("impresora");
        if (impresora.Length > 0) doc.PrinterSettings.PrinterName = impresora;
        if (!doc.PrinterSettings.IsValid)
            throw new InvalidOperationException(impresora.Length > 0
                ? $"No se encontró la impresora \"{impresora}\". Revísala en Configuración."
                : "No hay impresora predeterminada en este equipo. Elige una en Configuración.");

        var ancho = (int)Math.Round(cfg.GetDecimal("ancho_papel_mm", 58) / 25.4m * 100);   // centésimas, como PaperSize
        var w = ancho * 0.72f - 2 * Margen;
        var encabezado = new[] { cfg.Get("negocio_linea1"), cfg.Get("negocio_linea2"), cfg.Get("negocio_linea3") }
            .Where(l => l.Trim().Length > 0).ToList();
        var leyenda = cfg.Get("leyenda_ticket");
        var rutaLogo = cfg.Get("logo_ruta");
        using var logo = rutaLogo.Length > 0 && File.Exists(rutaLogo) ? Image.FromFile(rutaLogo) : null;
        var qr = cfg.Get("tipo_codigo") == "qr";
        using var imgCodigo = codigo is null ? null : qr ? CodigoRenderer.Qr(codigo, 200) : CodigoRenderer.Barras(codigo, 1, 40);
        // Barras de hasta 2 puntos por módulo, con 10 módulos en blanco a cada lado para que el lector
        // las reconozca; el QR, de hasta 80 puntos.
        var modulos = codigo is null || qr ? 0 : CodigoRenderer.ModulosCode128(codigo);
        var (anchoCodigo, altoCodigo) = qr ? (Math.Min(w, 80f), Math.Min(w, 80f)) : (modulos * Math.Min(2f, w / (modulos + 20)), 36f);

        using var fNegrita = new Font("Segoe UI", 10F, FontStyle.Bold);   // encabezado y título
        using var fTexto = new Font("Segoe UI", 8F);
        using var fCodigo = new Font("Consolas", 9F);
        using var fLeyenda = new Font("Segoe UI", 6.5F);
        using var izq = new StringFormat { Alignment = StringAlignment.Near };
        using var der = new StringFormat { Alignment = StringAlignment.Far };
        using var centro = new StringFormat { Alignment = StringAlignment.Center };

        // Una sola composición sirve para medir el alto del papel (dibujar = false) y para imprimir.
        float Componer(Graphics g, bool dibujar)
        {
            float y = Margen;
            void Texto(string t, Font f)
            {
                var alto = g.MeasureString(t, f, (int)w, centro).Height;
                if (dibujar) g.DrawString(t, f, Brushes.Black, new RectangleF(Margen, y, w, alto), centro);
                y += alto;
            }
            void Imagen(Image img, float iw, float ih)
            {
                if (dibujar)
                {
                    // Sin interpolar: las barras quedan negras parejas y se pueden leer.
                    g.InterpolationMode = InterpolationMode.NearestNeighbor;
                    g.PixelOffsetMode = PixelOffsetMode.Half;
                    g.DrawImage(img, Margen + (w - iw) / 2, y, iw, ih);
                }
                y += ih + 4;
            }

            if (logo is not null) Imagen(logo, Math.Min(w, 86f), Math.Min(w, 86f) * logo.Height / logo.Width);
            foreach (var l in encabezado) Texto(l, fNegrita);
            y += 6;
            Texto(titulo, fNegrita);
            y += 6;
            foreach (var (etiqueta, valor) in filas)
            {
                if (etiqueta.Length == 0 && valor.Length == 0) { y += fTexto.GetHeight(g) / 2; continue; }
                var alto = Math.Max(g.MeasureString(etiqueta, fTexto).Height, g.MeasureString(valor, fTexto).Height);
                if (dibujar)
                {
                    g.DrawString(etiqueta, fTexto, Brushes.Black, new RectangleF(Margen, y, w, alto), izq);
                    g.DrawString(valor, fTexto, Brushes.Black, new RectangleF(Margen, y, w, alto), der);
                }
                y += alto;
            }
            if (codigo is not null && imgCodigo is not null)
            {
                y += 8;
                Imagen(imgCodigo, anchoCodigo, altoCodigo);
                Texto(codigo, fCodigo);
                y += 6;
                if (leyenda.Length > 0) Texto(leyenda, fLeyenda);
            }
            return y + Margen;
        }

        using (var bmp = new Bitmap(1, 1))
        using (var medir = Graphics.FromImage(bmp))
        {
            medir.PageUnit = GraphicsUnit.Point;
            doc.DefaultPageSettings.PaperSize = new PaperSize("Ticket", ancho, (int)Math.Ceiling(Componer(medir, false) / 0.72f));
        }
        doc.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
        doc.PrintPage += (_, e) => { e.Graphics!.PageUnit = GraphicsUnit.Point; Componer(e.Graphics, true); e.HasMorePages = false; };
        doc.Print();
    }
}
