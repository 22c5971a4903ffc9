/*
 * Shows a read-only report of tickets closed without payment between two dates. The constructor
 * calls ctx.Reportes.Auditoria once for the whole period and fills three lists from the result:
 * every closure in the top list, and two summaries below it, one by reason and one by operator and
 * reason, side by side. Nothing is queried again after construction, so newer closures appear only
 * when the form is opened again.
 */
using Torrilia.Core;
using Torrilia.Core.Services;

namespace Torrilia.App.Forms;

/// <summary>Bitácora del periodo: boletos cerrados sin cobro, por motivo y por operador.</summary>
public class AuditoriaForm : Form
{
    public AuditoriaForm(TorriliaContext ctx, DateTime desde, DateTime hasta)
    {
        // The report is built once here, and the title total and every list below read from this
        // one result, so they always agree with each other.
        var a = ctx.Reportes.Auditoria(desde, hasta);
        Text = "Torrilia — Anulados y cierres";
        Icon = AppInfo.Icono;
        StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.Sizable; MinimizeBox = false;
        ClientSize = new Size(1000, 620);
        MinimumSize = new Size(800, 480);
        Font = new Font("Segoe UI", 11F);

        var titulo = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(12, 0, 0, 0),
            Font = new Font("Segoe UI", 13F, FontStyle.Bold),
            Text = $"Del {a.Desde:dd/MM/yyyy} al {a.Hasta:dd/MM/yyyy}: {a.Total} cierre(s) sin cobro" };

        // Each pair is a header and a width in pixels, and the seven values in each row below must
        // follow this same order; a missing plate, operator or authorizer shows as a dash.
        var cierres = Lista(("Folio", 90), ("Entrada", 150), ("Cierre", 150), ("Motivo", 110), ("Placa", 100), ("Operador", 170), ("Autorizó", 170));
        foreach (var c in a.Cierres)
            cierres.Items.Add(new ListViewItem(new[] { c.Folio, c.Entrada.ToString("dd/MM/yyyy HH:mm"), c.Cierre.ToString("dd/MM/yyyy HH:mm"),
                ReporteService.MotivoCorto(c.Motivo), c.Placa ?? "—", c.Operador ?? "—", c.Autorizo ?? "—" }));

        var porMotivo = Lista(("Motivo", 300), ("Cantidad", 90));
        // The middle tuple element is discarded and the reason is shown through EtiquetaMotivo,
        // while the closure list above uses the shorter MotivoCorto for the same codes.
        foreach (var (codigo, _, cantidad) in a.PorMotivo)
            porMotivo.Items.Add(new ListViewItem(new[] { ReporteService.EtiquetaMotivo(codigo), cantidad.ToString() }));

        var porOperador = Lista(("Operador", 170), ("Motivo", 250), ("Cantidad", 90));
        // A null operator is shown as a dash, so closures with no operator recorded still get a
        // row of their own.
        foreach (var (operador, codigo, _, cantidad) in a.PorOperadorMotivo)
            porOperador.Items.Add(new ListViewItem(new[] { operador ?? "—", ReporteService.EtiquetaMotivo(codigo), cantidad.ToString() }));

        var abajo = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
        abajo.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42));
        abajo.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58));
        abajo.Controls.Add(porMotivo, 0, 0);
        abajo.Controls.Add(porOperador, 1, 0);

        var cerrar = new Button { Text = "Cerrar", Size = new Size(120, 38), Anchor = AnchorStyles.Right, DialogResult = DialogResult.OK };

        // The title, caption and button rows have fixed heights of 44, 30 and 50 px, and the two
        // lists share the remaining height 60/40.
        var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6, Padding = new Padding(8) };
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        grid.RowStyles.Add(new RowStyle(SizeType.Percent, 60));
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
        grid.RowStyles.Add(new RowStyle(SizeType.Percent, 40));
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
        grid.Controls.Add(titulo, 0, 0);
        grid.Controls.Add(cierres, 0, 1);
        grid.Controls.Add(new Label { Text = "Por motivo  ·  Por operador y motivo", Dock = DockStyle.Fill, Tag = "muted",
            TextAlign = ContentAlignment.BottomLeft }, 0, 2);
        grid.Controls.Add(abajo, 0, 3);
        grid.Controls.Add(cerrar, 0, 4);
        Controls.Add(grid);
        // The Close button is the target for both Enter and Escape, so either key dismisses the
        // report with OK.
        AcceptButton = cerrar; CancelButton = cerrar;
        Tema.Pintar(this);
    }

    /// <summary>
    /// Builds a details-mode list with one column for each (title, width) pair, in the order given.
    /// </summary>
    private static ListView Lista(params (string Titulo, int Ancho)[] columnas)
    {
        var lv = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, GridLines = true };
        foreach (var (t, ancho) in columnas) lv.Columns.Add(t, ancho);
        return lv;
    }
}
