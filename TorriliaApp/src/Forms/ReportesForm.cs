/*
 * Shows a period income report. Two date pickers, with quick-range buttons, feed Generar. Generar
 * asks the context's Reportes service for a summary plus one row per day with activity, and stores
 * both. It then rebuilds the summary cards, the daily table and the footer total. ImprimirReporte
 * reuses the stored summary and day rows to send a compact version to the ticket printer. The
 * audit button opens a separate form for the same range.
 */
namespace Torrilia.App.Forms;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Torrilia.App.Printing;
using Torrilia.Core;
using Torrilia.Core.Services;

/// <summary>Reportes de ingresos por periodo: resumen + desglose diario.</summary>
public class ReportesForm : Form
{
    /// <summary>
    /// Shared application context; it supplies the report service, the configuration used for the
    /// currency label, and the argument passed to the audit form and the ticket printer.
    /// </summary>
    private readonly TorriliaContext _ctx;
    private readonly DateTimePicker _desde, _hasta;
    private readonly FlowLayoutPanel _resumen;
    private readonly ListView _tabla;
    private readonly Label _totalDias;
    /// <summary>
    /// Last generated summary, or null until Generar succeeds once; ImprimirReporte refuses to
    /// print while it is null.
    /// </summary>
    private ReporteResumen? _r;
    /// <summary>
    /// Day rows from the last generation, kept alongside _r so the printout lists the same days the
    /// table shows.
    /// </summary>
    private List<ReporteDia> _dias = new();

    public ReportesForm(TorriliaContext ctx)
    {
        _ctx = ctx;
        Text = "Torrilia — Reportes";
        Icon = AppInfo.Icono;
        StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.Sizable; MinimizeBox = false;
        ClientSize = new Size(1220, 640);
        MinimumSize = new Size(1080, 540);
        Font = new Font("Segoe UI", 11);

        _desde = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 130 };
        _hasta = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 130 };
        // The form opens on the current month so far: from day 1 of this month through today.
        _desde.Value = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        _hasta.Value = DateTime.Today;

        // ----- Barra de filtros: todo apilado horizontalmente, cuadrado y sin huecos.
        _desde.Width = 150; _hasta.Width = 150;
        // One Font instance is assigned to both pickers, so they share it.
        _desde.Font = _hasta.Font = new Font("Segoe UI", 11);

        var barra = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(14, 12, 12, 6),
                                          WrapContents = false };
        barra.Controls.Add(new Label { Text = "Desde:", AutoSize = true, Margin = new Padding(0, 10, 6, 0) });
        barra.Controls.Add(_desde);
        barra.Controls.Add(new Label { Text = "Hasta:", AutoSize = true, Margin = new Padding(16, 10, 6, 0) });
        barra.Controls.Add(_hasta);

        // Accesos rápidos de fecha.
        barra.Controls.Add(Rapido("Hoy", () => { _desde.Value = DateTime.Today; _hasta.Value = DateTime.Today; }));
        barra.Controls.Add(Rapido("Este mes", () => { _desde.Value = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1); _hasta.Value = DateTime.Today; }));
        barra.Controls.Add(Rapido("Mes pasado", () =>
        {
            // ini is the first of the previous month; one month later minus one day is that
            // month's last day, whatever its length, so the range covers the whole previous month.
            var ini = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-1);
            _desde.Value = ini; _hasta.Value = ini.AddMonths(1).AddDays(-1);
        }));

        var btnGen = new Button { Text = "Generar", Width = 120, Height = 34,
            Margin = new Padding(18, 5, 0, 0), Tag = "func",
            BackColor = Color.FromArgb(38, 110, 190), ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 11, FontStyle.Bold) };
        btnGen.FlatAppearance.BorderSize = 0;
        // Changing the pickers by hand does nothing until this button is pressed; only the
        // quick-range buttons regenerate by themselves.
        btnGen.Click += (_, _) => Generar();
        barra.Controls.Add(btnGen);

        // Acceso a la bitácora de auditoría del mismo periodo: cancelaciones y
        // cierres sin cobro, para revisar abusos y devoluciones indebidas.
        var btnAud = new Button { Text = "Anulados y cierres", Width = 180, Height = 34,
                                  Margin = new Padding(8, 5, 0, 0),
                                  Font = new Font("Segoe UI", 11) };
        btnAud.Click += (_, _) =>
        {
            // Same range check as Generar, repeated because the audit form takes the picker values
            // directly and would otherwise open on a reversed range.
            if (_hasta.Value.Date < _desde.Value.Date)
            { Msg.Aviso(this, "La fecha 'Hasta' no puede ser anterior a 'Desde'.", "Torrilia"); return; }
            // The using declaration disposes the audit form once ShowDialog returns.
            using var f = new AuditoriaForm(_ctx, _desde.Value, _hasta.Value);
            f.ShowDialog(this);
        };
        barra.Controls.Add(btnAud);
        var btnImp = new Button { Text = "Imprimir", Width = 110, Height = 34,
                                  Margin = new Padding(8, 5, 0, 0),
                                  Font = new Font("Segoe UI", 11) };
        btnImp.Click += (_, _) => ImprimirReporte();
        barra.Controls.Add(btnImp);

        _resumen = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12, 10, 12, 6),
                                         WrapContents = false, AutoScroll = true };

        // La tabla ocupa todo el espacio restante: columnas anchas y filas cómodas.
        _tabla = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true,
                                GridLines = true, Font = new Font("Segoe UI", 11) };
        _tabla.Columns.Add("Día", 150);
        _tabla.Columns.Add("Cobros", 90, HorizontalAlignment.Right);
        _tabla.Columns.Add("Boletos", 120, HorizontalAlignment.Right);
        _tabla.Columns.Add("Extravíos", 120, HorizontalAlignment.Right);
        _tabla.Columns.Add("Pensiones", 110, HorizontalAlignment.Right);
        _tabla.Columns.Add("Tiendita", 110, HorizontalAlignment.Right);
        _tabla.Columns.Add("Convenios", 110, HorizontalAlignment.Right);
        _tabla.Columns.Add("Total del día", 130, HorizontalAlignment.Right);

        _totalDias = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight,
                                  Padding = new Padding(0, 0, 16, 0), Font = new Font("Segoe UI", 12F, FontStyle.Bold) };

        // Layout general: filtros arriba, resumen, tabla (llena el hueco) y total.
        var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4 };
        // The three fixed rows take 236 pixels; the percent row gives the rest to the table,
        // roughly 404 pixels at the initial 640 height.
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));   // filtros
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 140));  // tarjetas resumen
        grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));   // tabla: llena
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));   // total
        grid.Controls.Add(barra, 0, 0);
        grid.Controls.Add(_resumen, 0, 1);
        grid.Controls.Add(_tabla, 0, 2);
        grid.Controls.Add(_totalDias, 0, 3);

        Controls.Add(grid);

        // Generates once at construction, so the cards and table are filled with the current month
        // before the form is shown.
        Generar();
        Tema.Pintar(this);
    }

    private Button Rapido(string texto, Action accion)
    {
        var b = new Button { Text = texto, AutoSize = true, Height = 34,
                             Margin = new Padding(6, 5, 0, 0), Font = new Font("Segoe UI", 10) };
        // The quick button first moves the range, then regenerates at once with the new dates.
        b.Click += (_, _) => { accion(); Generar(); };
        return b;
    }

    private void Generar()
    {
        // On a reversed range the method returns before touching _r, _dias or the controls, so the
        // previous report stays on screen and is what Imprimir would print.
        if (_hasta.Value.Date < _desde.Value.Date)
        { Msg.Aviso(this, "La fecha 'Hasta' no puede ser anterior a 'Desde'.", "Torrilia"); return; }

        // The service returns the totals and the per-day breakdown as one tuple; both are kept in
        // fields for printing.
        var (r, dias) = _ctx.Reportes.Generar(_desde.Value, _hasta.Value);
        _r = r; _dias = dias;

        // Currency code from configuration, falling back to "MXN" when the key is absent; it only
        // labels the footer total.
        var moneda = _ctx.Config.Get("moneda", "MXN");

        // Cards are rebuilt from scratch on every run, so optional cards from an earlier range
        // don't linger when their counts drop to zero. The old cards are disposed with their
        // labels' fonts, since Clear alone only detaches them and leaves their handles alive.
        foreach (var c in _resumen.Controls.Cast<Control>().ToList())
        {
            // The fonts are collected before the card is disposed, so the labels can still be
            // read. The ToList snapshot in the loop matters because disposing a child removes it
            // from _resumen.Controls while the loop runs.
            var fuentes = c.Controls.Cast<Control>().Select(l => l.Font).ToList();
            c.Dispose();
            fuentes.ForEach(f => f.Dispose());
        }
        _resumen.Controls.Clear();
        _resumen.Controls.Add(Stat("INGRESO TOTAL", $"${r.TotalGeneral:N2}", true));
        _resumen.Controls.Add(Stat("Boletos", $"{r.BoletosCobrados}\n${r.TotalBoletos:N2}"));
        _resumen.Controls.Add(Stat("Extraviados", $"{r.Extraviados}\n${r.TotalExtravio:N2}"));
        _resumen.Controls.Add(Stat("Pensiones", $"{r.Pensiones}\n${r.TotalPensiones:N2}"));
        _resumen.Controls.Add(Stat("Tiendita", $"{r.Ventas}\n${r.TotalVentas:N2}"));
        _resumen.Controls.Add(Stat("Convenios", $"{r.Convenios}\n${r.TotalConvenios:N2}"));
        _resumen.Controls.Add(Stat("Entradas emitidas", r.Entradas.ToString()));
        // These two cards appear only when their count is above zero. The five income categories
        // are always shown, even at zero.
        if (r.CerradosSinCobro > 0) _resumen.Controls.Add(Stat("Cerrados s/cobro", r.CerradosSinCobro.ToString()));
        if (r.Anulados > 0) _resumen.Controls.Add(Stat("Anulados", r.Anulados.ToString()));

        _tabla.Items.Clear();
        foreach (var d in dias)
        {
            // The ddd pattern gives the abbreviated weekday name of the current culture, for
            // example a short day name followed by 05/03/2024-style digits.
            var it = new ListViewItem(d.Dia.ToString("ddd dd/MM/yyyy"));
            it.SubItems.Add(d.Cobros.ToString());
            it.SubItems.Add($"${d.Boletos:N2}");
            it.SubItems.Add($"${d.Extravio:N2}");
            it.SubItems.Add($"${d.Pensiones:N2}");
            it.SubItems.Add($"${d.Ventas:N2}");
            it.SubItems.Add($"${d.Convenios:N2}");
            it.SubItems.Add($"${d.Total:N2}");
            _tabla.Items.Add(it);
        }

        // The day count comes from the number of day rows, which are only the days with activity,
        // not the number of calendar days in the range.
        _totalDias.Text = dias.Count == 0
            ? "Sin movimientos en el rango."
            : $"{dias.Count} día(s) con actividad · TOTAL {moneda}: ${r.TotalGeneral:N2}";
    }

    /// <summary>Imprime el resumen del periodo en la térmica (3 pulgadas).</summary>
    private void ImprimirReporte()
    {
        // The printout uses the stored report rather than the current picker values, so dates
        // changed without regenerating are not reflected.
        if (_r is null) { Msg.Aviso(this, "Primero genera el reporte.", "Torrilia"); return; }
        var r = _r;
        var moneda = _ctx.Config.Get("moneda", "MXN");

        // Each tuple is a label and a value line on the ticket; ("", "") is used as a blank spacer
        // row.
        var filas = new List<(string, string)>
        {
            ("Del", r.Desde.ToString("dd/MM/yyyy")),
            ("Al", r.Hasta.ToString("dd/MM/yyyy")),
            ("", ""),
            ("Entradas emitidas", r.Entradas.ToString()),
            ("Boletos cobrados", $"{r.BoletosCobrados}  ${r.TotalBoletos:0.00}"),
        };
        // Unlike the screen cards, the ticket omits any category whose count is zero, keeping it
        // short on the narrow paper.
        if (r.CerradosSinCobro > 0) filas.Add(("Cerrados sin cobro", r.CerradosSinCobro.ToString()));
        if (r.Anulados > 0) filas.Add(("Boletos anulados", r.Anulados.ToString()));
        if (r.Extraviados > 0) filas.Add(("Extraviados", $"{r.Extraviados}  ${r.TotalExtravio:0.00}"));
        if (r.Pensiones > 0) filas.Add(("Pensiones", $"{r.Pensiones}  ${r.TotalPensiones:0.00}"));
        if (r.Ventas > 0) filas.Add(("Tiendita", $"{r.Ventas}  ${r.TotalVentas:0.00}"));
        if (r.Convenios > 0) filas.Add(("Convenios", $"{r.Convenios}  ${r.TotalConvenios:0.00}"));
        filas.Add(("", ""));
        filas.Add(("INGRESO TOTAL", $"${r.TotalGeneral:0.00} {moneda}"));

        // Per-day totals follow a spacer, one line per active day, using a shorter date without
        // the year.
        if (_dias.Count > 0)
        {
            filas.Add(("", ""));
            foreach (var d in _dias)
                filas.Add((d.Dia.ToString("ddd dd/MM"), $"${d.Total:0.00}"));
        }

        try
        {
            // Any exception from the printer path is caught below and reported, so a printing
            // failure leaves the form open with its report intact.
            new TicketPrinter(_ctx).ImprimirComprobante("REPORTE DE INGRESOS", filas, null);
        }
        catch (Exception ex)
        {
            Msg.Aviso(this, "No se pudo imprimir el reporte:\n" + ex.Message, "Torrilia");
        }
    }

    /// <summary>
    /// Builds one summary card: a large value label filling the panel and a small caption strip at
    /// the bottom; destacado switches to the dark colours and the larger value font.
    /// </summary>
    private Control Stat(string etiqueta, string valor, bool destacado = false)
    {
        var p = new Panel { Width = 152, Height = 96, Margin = new Padding(0, 0, 10, 0), Tag = "raw",
                            BackColor = destacado ? Color.FromArgb(28, 40, 58) : Color.FromArgb(240, 242, 245) };
        // The Fill label is added before the Bottom label on purpose. WinForms docks the
        // last-added control first, so the caption strip claims its 24 pixels and the value label
        // fills what remains.
        p.Controls.Add(new Label { Text = valor, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("Segoe UI", destacado ? 19 : 15, FontStyle.Bold),
            ForeColor = destacado ? Color.White : Color.Black });
        // Each card creates its own fonts; Generar disposes them when the cards are rebuilt.
        p.Controls.Add(new Label { Text = etiqueta, Dock = DockStyle.Bottom, Height = 24, TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("Segoe UI", 9),
            ForeColor = destacado ? Color.Khaki : Color.DimGray });
        return p;
    }
}
