using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace Torrilia.App.Forms;

/// <summary>
/// Diálogo sencillo para pedir una cantidad económica ("cobrar provisionalmente"), escrita a mano con
/// el teclado numérico. Solo admite números y un botón Aceptar muy grande.
/// </summary>
public class MontoDialog : Form
{
    public decimal Valor { get; private set; }

    private readonly TextBox _txt = new();

    public MontoDialog(string titulo, string mensaje, decimal inicial = 0m)
    {
        Text = "Torrilia — " + titulo;
        Icon = AppInfo.Icono;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ClientSize = new Size(440, 250);
        Font = new Font("Segoe UI", 12F);

        var lbl = new Label
        {
            Text = mensaje,
            Font = new Font("Segoe UI", 15F, FontStyle.Bold),
            Dock = DockStyle.Top,
            Height = 70,
            TextAlign = ContentAlignment.MiddleCenter,
            Padding = new Padding(12, 0, 12, 0),
        };

        _txt.Font = new Font("Segoe UI", 30F, FontStyle.Bold);
        _txt.TextAlign = HorizontalAlignment.Center;
        // A whole amount shows without decimals (5 shows as "5", 5.5 as "5,50" or "5.50" depending
        // on culture) so typing over it stays short.
        _txt.Text = inicial == Math.Truncate(inicial)
            ? inicial.ToString("0", CultureInfo.CurrentCulture)
            : inicial.ToString("0.00", CultureInfo.CurrentCulture);
        _txt.SetBounds(60, 84, 320, 54);
        // SuppressKeyPress stops the Enter from reaching the TextBox, which would beep on a
        // single-line box, and runs the same check as the button.
        _txt.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Aceptar(); } };

        // This button has no DialogResult, so clicking it never closes the dialog by itself; only
        // Aceptar closes it after the value is valid.
        var btnOk = new Button
        {
            Text = "Aceptar (Enter)",
            Size = new Size(200, 52),
            Location = new Point(60, 160),
            Font = new Font("Segoe UI", 13F, FontStyle.Bold),
            BackColor = Tema.Ok,
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
        };
        btnOk.Click += (_, _) => Aceptar();

        var btnCancel = new Button
        {
            Text = "Cancelar",
            Size = new Size(120, 52),
            Location = new Point(268, 160),
            Font = new Font("Segoe UI", 12F),
            DialogResult = DialogResult.Cancel,
        };

        Controls.AddRange(new Control[] { _txt, btnOk, btnCancel, lbl });
        AcceptButton = btnOk;
        CancelButton = btnCancel;
        Shown += (_, _) => { _txt.Focus(); _txt.SelectAll(); };
        Tema.Pintar(this);
    }

    private void Aceptar()
    {
        // The current culture is tried first without thousands separators and the invariant culture
        // second, so a decimal point is read as such even where the comma is the separator (and the
        // point groups thousands); the last try, with NumberStyles.Any, still accepts currency
        // symbols and thousands separators of the current culture.
        if (!decimal.TryParse(_txt.Text.Trim(), NumberStyles.Any & ~NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out var v) &&
            !decimal.TryParse(_txt.Text.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out v) &&
            !decimal.TryParse(_txt.Text.Trim(), NumberStyles.Any, CultureInfo.CurrentCulture, out v))
        {
            Msg.Aviso(this, "Escribe una cantidad válida.", "Torrilia");
            _txt.Focus();
            _txt.SelectAll();
            return;
        }

        // Zero is accepted; only negative amounts are refused, and the text is left as typed.
        if (v < 0)
        {
            Msg.Aviso(this, "La cantidad no puede ser negativa.", "Torrilia");
            return;
        }

        // Valor keeps its default of zero unless this point is reached, so callers should rely on
        // it only after an OK result.
        Valor = v;
        DialogResult = DialogResult.OK;
        Close();
    }
}
