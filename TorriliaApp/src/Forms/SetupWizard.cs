/*
 * Settings dialog for the ticket header lines, fares, ticket printer, theme and accent, and for
 * backup and restore. The constructor reads current values from ctx.Config and lays out controls
 * top-down, passing a running y through Seccion and Campo. Guardar writes every field back,
 * applies the theme and accent, marks setup_completo and closes with OK, while Cancelar writes
 * nothing. Backup and restore act immediately, whatever button closes the form later. After a
 * restore the form closes with Cancel so the old values on screen are not saved.
 */
using System.Drawing.Printing;
using System.Globalization;
using Torrilia.App.Printing;
using Torrilia.Core;

namespace Torrilia.App.Forms;

/// <summary>Configuración del primer inicio (y del botón Configuración): negocio, tarifas, impresora y tema.</summary>
public class SetupWizard : Form
{
    /// <summary>
    /// This entry sits at the top of the printer list and is saved as an empty printer name; see
    /// ImpresoraElegida.
    /// </summary>
    private const string Predeterminada = "(impresora predeterminada)";
    private readonly TorriliaContext _ctx;
    private readonly TextBox[] _lineas = { new(), new(), new() };
    /// <summary>
    /// The two money fields keep two decimals, while grace minutes and paper width keep none; all
    /// of them share the 0 to 100000 range set by Numero.
    /// </summary>
    private readonly NumericUpDown _precioHora = Numero(2), _extravio = Numero(2), _gracia = Numero(0), _anchoPapel = Numero(0);
    private readonly ComboBox _impresora = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox _tema = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly Button _btnAcento = new() { Text = "Color de identidad…", Tag = "raw" };
    /// <summary>
    /// Null means no custom accent, so the accent of the selected theme is used. The field starts
    /// from the current Tema.Acento so Guardar can tell whether it changed.
    /// </summary>
    private Color? _acento = Tema.Acento;

    public SetupWizard(TorriliaContext ctx)
    {
        _ctx = ctx;
        var cfg = ctx.Config;
        Text = "Torrilia — Configuración";
        Icon = AppInfo.Icono;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false; MinimizeBox = false;
        ClientSize = new Size(560, 730);
        Font = new Font("Segoe UI", 10.5F);

        // y es el borde superior en curso, como en ActivacionForm.
        int y = 14;
        Seccion("Tu negocio (encabezado del ticket)", ref y);
        for (var i = 0; i < 3; i++)
        {
            _lineas[i].Text = cfg.Get("negocio_linea" + (i + 1));
            Campo($"Línea {i + 1}:", _lineas[i], 300, ref y);
        }

        Seccion("Tarifas", ref y);
        // Stored values are clamped before assignment because setting an out-of-range Value on a
        // NumericUpDown throws. For example, a stored precio_hora of -5 loads as 0, and 250000
        // loads as 100000.
        _precioHora.Value = Acotar(_precioHora, cfg.GetDecimal("precio_hora", 20));
        Campo("Precio por hora ($):", _precioHora, 140, ref y);
        _extravio.Value = Acotar(_extravio, cfg.GetDecimal("tarifa_extravio", 100));
        Campo("Boleto perdido ($):", _extravio, 140, ref y);
        _gracia.Value = Acotar(_gracia, cfg.GetInt("minutos_gracia", 10));
        Campo("Minutos de gracia:", _gracia, 140, ref y);

        Seccion("Impresora de tickets", ref y);
        _impresora.Items.Add(Predeterminada);
        foreach (string p in PrinterSettings.InstalledPrinters) _impresora.Items.Add(p);
        var actual = cfg.Get("impresora");
        // A saved printer that is no longer installed is still added to the list, so it stays
        // selected and is saved back unchanged.
        if (actual.Length > 0 && !_impresora.Items.Contains(actual)) _impresora.Items.Add(actual);
        _impresora.SelectedItem = actual.Length > 0 ? actual : Predeterminada;
        Campo("Impresora:", _impresora, 300, ref y);
        _anchoPapel.Value = Acotar(_anchoPapel, cfg.GetInt("ancho_papel_mm", 58));
        Campo("Ancho del papel (mm):", _anchoPapel, 140, ref y);
        var diag = new Button { Text = "Diagnóstico de la impresora", Location = new Point(220, y), Size = new Size(300, 34) };
        diag.Click += (_, _) => Diagnostico();
        Controls.Add(diag); y += 44;

        Seccion("Apariencia", ref y);
        foreach (var n in Tema.Nombres) _tema.Items.Add(n);
        _tema.SelectedItem = Tema.NombreActual;
        _tema.SelectedIndexChanged += (_, _) => MostrarAcento();
        Campo("Tema:", _tema, 200, ref y);
        _btnAcento.SetBounds(220, y, 180, 34);
        _btnAcento.Click += (_, _) => ElegirAcento();
        var quitar = new Button { Text = "Quitar color", Location = new Point(408, y), Size = new Size(112, 34) };
        quitar.Click += (_, _) => { _acento = null; MostrarAcento(); };
        Controls.AddRange(new Control[] { _btnAcento, quitar }); y += 50;

        Seccion("Datos", ref y);
        var respaldar = new Button { Text = "Respaldar…", Location = new Point(220, y), Size = new Size(145, 34) };
        respaldar.Click += (_, _) => Respaldar();
        var restaurar = new Button { Text = "Restaurar…", Location = new Point(375, y), Size = new Size(145, 34) };
        restaurar.Click += (_, _) => Restaurar();
        Controls.AddRange(new Control[] { respaldar, restaurar }); y += 54;

        var guardar = new Button { Text = "Guardar", Tag = "accent", Location = new Point(220, y), Size = new Size(160, 44),
            Font = new Font("Segoe UI", 12F, FontStyle.Bold) };
        guardar.Click += (_, _) => Guardar();
        var cancelar = new Button { Text = "Cancelar", Location = new Point(390, y), Size = new Size(130, 44), DialogResult = DialogResult.Cancel };
        Controls.AddRange(new Control[] { guardar, cancelar });
        AcceptButton = guardar; CancelButton = cancelar;
        MostrarAcento();
        Tema.Pintar(this);
    }

    private static NumericUpDown Numero(int decimales) =>
        new() { DecimalPlaces = decimales, Maximum = 100000 };

    /// <summary>
    /// Clamps v into [Minimum, Maximum]: with the 0 to 100000 range, 12.5 stays 12.5 and -3 becomes
    /// 0.
    /// </summary>
    private static decimal Acotar(NumericUpDown n, decimal v) => Math.Min(n.Maximum, Math.Max(n.Minimum, v));

    /// <summary>
    /// Places the heading at the current y and moves y down, so the order of calls is the order on
    /// screen.
    /// </summary>
    private void Seccion(string texto, ref int y)
    {
        Controls.Add(new Label { Text = texto, AutoSize = true, Location = new Point(20, y), Font = new Font("Segoe UI", 11.5F, FontStyle.Bold) });
        y += 32;
    }

    /// <summary>
    /// The label is nudged 4 px down to line up with the 30 px control, and each field moves y down
    /// by 38.
    /// </summary>
    private void Campo(string etiqueta, Control c, int ancho, ref int y)
    {
        Controls.Add(new Label { Text = etiqueta, AutoSize = true, Location = new Point(36, y + 4) });
        c.SetBounds(220, y, ancho, 30);
        Controls.Add(c);
        y += 38;
    }

    /// <summary>
    /// Both the default entry and a missing selection map to an empty name.
    /// </summary>
    private string ImpresoraElegida => _impresora.SelectedItem as string is { } s && s != Predeterminada ? s : "";

    private void Diagnostico()
    {
        // Checks the printer selected right now, even before it is saved; a null result means no
        // problem was found.
        var problema = Impresora.Problema(ImpresoraElegida);
        if (problema is null) Msg.Info(this, "La impresora parece de tickets: ofrece papel angosto y buena resolución.");
        else Msg.Texto(this, "Diagnóstico de la impresora", problema + "\n\n" + Impresora.ComoInstalar);
    }

    private void ElegirAcento()
    {
        using var dlg = new ColorDialog { FullOpen = true, Color = AcentoMostrado };
        if (dlg.ShowDialog(this) == DialogResult.OK) { _acento = dlg.Color; MostrarAcento(); }
    }

    /// <summary>El color elegido o, sin él, el acento del tema seleccionado.</summary>
    private Color AcentoMostrado => _acento ?? Tema.Preview((string)_tema.SelectedItem).Accent;

    // El botón muestra el color elegido (o el del tema) y se pinta a mano: va marcado "raw".
    private void MostrarAcento()
    {
        var c = AcentoMostrado;
        _btnAcento.BackColor = c;
        _btnAcento.ForeColor = Tema.Contraste(c);
    }

    private void Respaldar()
    {
        using var dlg = new SaveFileDialog { Title = "Guardar respaldo", FileName = _ctx.Respaldos.NombreSugerido(),
            Filter = "Respaldo de Torrilia (*.db)|*.db|Todos|*.*" };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // Any exception from the backup is shown as a warning, and the form stays open.
            _ctx.Respaldos.Respaldar(dlg.FileName);
            Msg.Info(this, "Respaldo guardado en:\n" + dlg.FileName);
        }
        catch (Exception ex) { Msg.Aviso(this, "No se pudo hacer el respaldo:\n" + ex.Message); }
    }

    private void Restaurar()
    {
        using var dlg = new OpenFileDialog { Title = "Elegir respaldo", Filter = "Respaldo de Torrilia (*.db)|*.db|Todos|*.*" };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        if (!Msg.Confirmar(this, "Todos los datos actuales se reemplazarán por los del respaldo:\n" + dlg.FileName + "\n\n¿Continuar?")) return;
        // A failed restore shows its message and returns before the theme is reloaded, leaving
        // this form open.
        try { _ctx.Respaldos.Restaurar(dlg.FileName); }
        catch (Exception ex) { Msg.Aviso(this, ex.Message); return; }
        // Lo que muestra esta pantalla es de antes del respaldo: se cierra sin guardarlo.
        Tema.Cargar(_ctx.Config);
        Msg.Info(this, "Datos restaurados.");
        // The result is Cancel even though data changed; MainForm rereads the open shift after
        // this dialog whatever the result.
        DialogResult = DialogResult.Cancel;
        Close();
    }

    private void Guardar()
    {
        var cfg = _ctx.Config;
        // Numbers are written with the invariant culture so a decimal comma from the user's
        // culture is never stored; for example, 25.50 is saved as "25.50".
        for (var i = 0; i < 3; i++) cfg.Set("negocio_linea" + (i + 1), _lineas[i].Text.Trim());
        cfg.Set("precio_hora", _precioHora.Value.ToString(CultureInfo.InvariantCulture));
        cfg.Set("tarifa_extravio", _extravio.Value.ToString(CultureInfo.InvariantCulture));
        // The cast to int drops any fraction; this field shows no decimals anyway.
        cfg.Set("minutos_gracia", ((int)_gracia.Value).ToString());
        cfg.Set("impresora", ImpresoraElegida);
        cfg.Set("ancho_papel_mm", ((int)_anchoPapel.Value).ToString());
        // AplicarTema quita el color propio, así que el acento se aplica después.
        if ((string)_tema.SelectedItem != Tema.NombreActual) Tema.AplicarTema((string)_tema.SelectedItem);
        // This compares against the accent left after any AplicarTema call, so a custom color is
        // applied again once the theme change has cleared it.
        if (_acento != Tema.Acento) Tema.AplicarAcento(_acento);
        // The completion flag is written on every save, including later visits from the
        // Configuración button.
        cfg.Set("setup_completo", "1");
        DialogResult = DialogResult.OK;
        Close();
    }
}
