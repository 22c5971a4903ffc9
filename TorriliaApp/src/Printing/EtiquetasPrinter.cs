using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;

namespace Torrilia.App.Printing;

/// <summary>
/// Genera una <b>página completa</b> con varias etiquetas por hoja: en vez de una etiqueta por
/// vez, salen todas juntas y se ahorra trabajo.
///
/// <para>
/// Usa el mismo dibujo de código de barras que el ticket (<see cref="CodigoRenderer"/>). Los
/// códigos de barras se dibujan sin interpolar, así quedan negros parejos; difuminados ni se leen.
/// </para>
/// </summary>
public static class EtiquetasPrinter
{
    /// <summary>La impresora virtual de Windows que genera archivos PDF.</summary>
    private const string ImpresoraPdf = "Microsoft Print to PDF";

    /// <summary>¿Está instalado el Microsoft Print to PDF?</summary>
    public static bool DisponiblePdf()
    {
        // Names are compared ignoring case, so a differently capitalized printer name still counts
        // as installed.
        foreach (string nombre in PrinterSettings.InstalledPrinters)
            if (string.Equals(nombre, ImpresoraPdf, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// Mete todas las etiquetas en un PDF de carta, 3 columnas y una fila por cada 3, hasta
    /// acabarlas, con el mismo código de barras que va al ticket (<see cref="CodigoRenderer"/>).
    ///
    /// <para>
    /// Se dibuja con el driver (GDI+), igual que lo que se manda a imprimir.
    /// </para>
    /// </summary>
    /// <param name="rutaPdf">Dónde guardar el archivo (se reemplaza si ya existe).</param>
    /// <param name="etiquetas">(nombre, código).</param>
    public static void GenerarPdf(string rutaPdf, IReadOnlyList<(string Nombre, string Codigo)> etiquetas)
    {
        using var doc = new PrintDocument();
        doc.DocumentName = "Etiquetas tiendita";
        doc.PrinterSettings.PrinterName = ImpresoraPdf;
        // IsValid is false when no printer with that exact name exists, so this stops before any
        // drawing.
        if (!doc.PrinterSettings.IsValid)
            throw new InvalidOperationException("No se encontró la impresora \"Microsoft Print to PDF\" de Windows.");

        // Sin cuadro de "guardar como": el archivo va directo a la ruta indicada.
        doc.PrinterSettings.PrintToFile = true;
        doc.PrinterSettings.PrintFileName = rutaPdf;

        // Hoja tamaño carta con márgenes de media pulgada.
        doc.DefaultPageSettings.PaperSize = new PaperSize("Carta", 850, 1100);
        doc.DefaultPageSettings.Margins = new Margins(50, 50, 50, 50);

        // The PrintPage handler captures this counter, so each page resumes at the first label the
        // previous page left undrawn.
        int index = 0;
        doc.PrintPage += (_, e) =>
        {
            index = DibujarPagina(e, etiquetas, index);
            // With an empty list the first page draws nothing and printing stops after that one
            // blank page.
            e.HasMorePages = index < etiquetas.Count;
        };
        doc.Print();
    }

    /// <summary>
    /// Draws as many labels as fit, starting at index, and returns the index of the first label
    /// still undrawn.
    /// </summary>
    private static int DibujarPagina(PrintPageEventArgs e, IReadOnlyList<(string Nombre, string Codigo)> etiquetas, int index)
    {
        var g = e.Graphics!;
        // Display units on a printer are hundredths of an inch, the same units MarginBounds uses,
        // so the grid numbers below line up with the margins.
        g.PageUnit = GraphicsUnit.Display;
        Rectangle area = e.MarginBounds;

        const int columnas = 3;
        const int alto = 118;
        // On letter paper with half-inch margins the area is 750 by 1000, giving cells 250 wide
        // and 8 rows of 118, so 24 labels per page.
        int ancho = area.Width / columnas;
        // At least one row is kept so every page uses up labels; with zero rows HasMorePages would
        // never turn false.
        int filas = Math.Max(1, area.Height / alto);

        using var fuenteNombre = new Font("Segoe UI", 8.5f, FontStyle.Bold);
        using var fuenteCodigo = new Font("Consolas", 7.5f, FontStyle.Regular);
        using var borde = new Pen(Color.FromArgb(210, 210, 210));
        var centrado = new StringFormat { Alignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap };

        for (int fila = 0; fila < filas && index < etiquetas.Count; fila++)
        {
            for (int col = 0; col < columnas && index < etiquetas.Count; col++)
            {
                var (nombre, codigo) = etiquetas[index++];
                int x = area.Left + col * ancho;
                int y = area.Top + fila * alto;

                // Un recuadro suave marca cada etiqueta: así, al imprimir, sirve como guía para
                // cortar cada una.
                g.DrawRectangle(borde, x + 2, y + 2, ancho - 6, alto - 6);

                // El nombre arriba, centrado.
                g.DrawString(nombre, fuenteNombre, Brushes.Black, new RectangleF(x + 6, y + 6, ancho - 12, 18), centrado);

                using (var barras = CodigoRenderer.Barras(codigo, 2, 70))
                {
                    // Se deja un poco de alto libre para las letras de abajo.
                    float anchoCodigo = ancho - 26;
                    float altoCodigo = 46;
                    // Centers the barcode in its cell: with a cell 250 wide the image is 224 wide
                    // and starts 13 in.
                    float cx = x + (ancho - anchoCodigo) / 2f;
                    float cy = y + 28;
                    // Sin interpolar: el código debe quedar negro parejo, no difuminado.
                    InterpolationMode im = g.InterpolationMode;
                    PixelOffsetMode po = g.PixelOffsetMode;
                    SmoothingMode sm = g.SmoothingMode;
                    g.InterpolationMode = InterpolationMode.NearestNeighbor;
                    g.PixelOffsetMode = PixelOffsetMode.Half;
                    g.SmoothingMode = SmoothingMode.None;
                    g.DrawImage(barras, cx, cy, anchoCodigo, altoCodigo);
                    g.InterpolationMode = im;
                    g.PixelOffsetMode = po;
                    g.SmoothingMode = sm;
                }

                // Placed at y + 78, just below the barcode, which ends at y + 74.
                g.DrawString(codigo, fuenteCodigo, Brushes.Black, new RectangleF(x + 6, y + 78, ancho - 12, 16), centrado);
            }
        }
        return index;
    }
}
