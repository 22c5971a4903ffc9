/*
 * Builds a fixed-size activation dialog. It shows the license status from the license service,
 * this machine's code, and a box where the user pastes or loads an activation code. Controls are
 * stacked top to bottom by advancing a running y coordinate after each one. ACTIVAR, which is also
 * the accept button, sends the trimmed code to the service; a Valida result closes the dialog with
 * OK, and any other result shows the service's message in the bottom label. In blocking mode the
 * title-bar control box is hidden, and the close button reads as exiting the program.
 */
using Valsarix.Licensing;

namespace Torrilia.App.Forms;

public class ActivacionForm : Form
{
    private readonly LicenseService _lic;
    /// <summary>
    /// When true, hides the control box and changes the close button's caption; no other behavior
    /// depends on it here.
    /// </summary>
    private readonly bool _bloqueante;
    private readonly TextBox _txtCodigoMaquina = new();
    private readonly TextBox _txtActivacion = new();
    private readonly Label _lblEstado = new();
    private readonly Label _lblMsg = new();

    public ActivacionForm(LicenseService lic, bool bloqueante)
    {
        _lic = lic; _bloqueante = bloqueante;
        Text = "Torrilia — Activación";
        Icon = AppInfo.Icono;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false; MinimizeBox = false;
        ClientSize = new Size(540, 560);
        Font = new Font("Segoe UI", 10f);
        ControlBox = !bloqueante;

        // Running vertical position: each control is placed at y, then y grows by its height plus
        // a gap (title at 16, status at 56).
        int y = 16;
        Add(new Label { Text = "Activación de Torrilia", Font = new Font("Segoe UI", 16f, FontStyle.Bold), AutoSize = true, Location = new Point(16, y) }); y += 40;

        // Validated once while building the form, so the status line keeps this result even after
        // a failed activation attempt.
        var r = _lic.Validar();
        _lblEstado.Text = "Estado: " + r.Mensaje;
        _lblEstado.AutoSize = false; _lblEstado.Size = new Size(508, 24); _lblEstado.Location = new Point(16, y);
        // Both Valida and Trial count as usable and show green. Every other state shows red.
        _lblEstado.ForeColor = r.State is LicenseState.Valida or LicenseState.Trial ? Color.FromArgb(46, 130, 70) : Color.FromArgb(180, 60, 40);
        Add(_lblEstado); y += 34;

        Add(Titulo("1. El código de tu computadora:", y)); y += 26;
        _txtCodigoMaquina.Text = _lic.CodigoDeMaquina();
        _txtCodigoMaquina.ReadOnly = true;
        _txtCodigoMaquina.Font = new Font("Consolas", 15f, FontStyle.Bold);
        _txtCodigoMaquina.TextAlign = HorizontalAlignment.Center;
        _txtCodigoMaquina.SetBounds(16, y, 380, 34); Add(_txtCodigoMaquina);
        var bCopiar = new Button { Text = "Copiar", Location = new Point(404, y), Size = new Size(120, 34) };
        // Clipboard errors are swallowed without a message; only a successful copy shows the green
        // note.
        bCopiar.Click += (s, e) => { try { Clipboard.SetText(_txtCodigoMaquina.Text); Msg("Código copiado.", true); } catch { } };
        Add(bCopiar); y += 46;

        Add(new Label
        {
            Text = "Desde tu celular entra a la página, escribe este código, elige tu plan y paga. Te darán un código de activación que pegas abajo.",
            AutoSize = false, Size = new Size(508, 44), Location = new Point(16, y), ForeColor = Color.DimGray,
        });
        y += 48;

        var bWeb = new Button { Text = "Abrir página de compra  (https://tienda.example/torrilia)", Location = new Point(16, y), Size = new Size(508, 34) };
        bWeb.Click += (s, e) => AbrirUrl("https://tienda.example/torrilia");
        Add(bWeb); y += 50;

        Add(Titulo("2. Pega aquí tu código de activación:", y)); y += 26;
        _txtActivacion.Multiline = true;
        _txtActivacion.Font = new Font("Consolas", 10f);
        _txtActivacion.SetBounds(16, y, 508, 60);
        Add(_txtActivacion); y += 70;

        var bArchivo = new Button { Text = "Cargar de archivo…", Location = new Point(16, y), Size = new Size(180, 36) };
        bArchivo.Click += (s, e) => CargarArchivo();
        Add(bArchivo);

        var bOk = new Button
        {
            Text = "ACTIVAR",
            Location = new Point(344, y), Size = new Size(180, 36),
            Font = new Font("Segoe UI", 11f, FontStyle.Bold),
            BackColor = Tema.Ok, ForeColor = Color.White, FlatStyle = FlatStyle.Flat,
        };
        bOk.Click += (s, e) => Activar();
        Add(bOk); y += 46;

        _lblMsg.AutoSize = false; _lblMsg.Size = new Size(508, 24); _lblMsg.Location = new Point(16, y);
        Add(_lblMsg); y += 30;

        // Its Cancel dialog result, together with CancelButton below, lets Escape or a click close
        // the dialog with Cancel.
        var bCerrar = new Button { Text = _bloqueante ? "Salir del programa" : "Cerrar", Location = new Point(374, y), Size = new Size(150, 34), DialogResult = DialogResult.Cancel };
        Add(bCerrar);
        CancelButton = bCerrar; AcceptButton = bOk;

        // These three controls get the tag before Tema.Pintar runs, so the painter sees it on
        // them.
        _lblEstado.Tag = "raw"; _lblMsg.Tag = "raw"; _txtCodigoMaquina.Tag = "raw";
        Tema.Pintar(this, false);
    }

    private void Add(Control c) => Controls.Add(c);

    private static Label Titulo(string t, int y) => new()
    {
        Text = t, Font = new Font("Segoe UI", 11f, FontStyle.Bold), AutoSize = true, Location = new Point(16, y),
    };

    private void Activar()
    {
        var codigo = _txtActivacion.Text.Trim();
        // Blank or whitespace-only input is rejected here and never reaches the license service.
        if (codigo.Length == 0) { Msg("Pega tu código de activación.", false); return; }
        var r = _lic.Activar(codigo);
        // Only Valida closes the form. A result of Trial or any other state stays open and shows
        // the service's message.
        if (r.State == LicenseState.Valida)
        {
            // Fully qualified because the form's own Msg method hides the Msg type inside this
            // class.
            Torrilia.App.Forms.Msg.Info(this, r.Mensaje, "Licencia activada");
            DialogResult = DialogResult.OK;
            Close();
        }
        else Msg(r.Mensaje, false);
    }

    private void CargarArchivo()
    {
        using var dlg = new OpenFileDialog { Title = "Elegir licencia", Filter = "Licencia (*.lic;*.txt)|*.lic;*.txt|Todos|*.*" };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // Loaded text only fills the box; activation still waits for ACTIVAR. Read errors are
        // reported instead of thrown.
        try { _txtActivacion.Text = File.ReadAllText(dlg.FileName).Trim(); }
        catch (Exception ex) { Msg("No se pudo leer el archivo: " + ex.Message, false); }
    }

    private static void AbrirUrl(string url)
    {
        // Shell execution hands the URL to the system's default handler; any failure is silently
        // ignored.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
    }

    /// <summary>
    /// Writes to the bottom message label, using the same green and red as the status label.
    /// </summary>
    private void Msg(string texto, bool ok)
    {
        _lblMsg.Text = texto;
        _lblMsg.ForeColor = ok ? Color.FromArgb(46, 130, 70) : Color.FromArgb(180, 60, 40);
    }
}
