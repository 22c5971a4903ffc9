/*
 * Cashier screen for one session: it shows the user, the open shift and the count of cars inside,
 * registers entries, and charges tickets by folio. Every cash action depends on _sesion.Turno:
 * with no open shift, NuevaEntrada and Cobrar stop at TurnoRequerido, and CambiarTurno opens or
 * closes the shift. After each action Refrescar rereads the shift text and the car count, and
 * every bar button built by Boton also calls it. Printing always happens after the database write,
 * so a printer error only shows a warning and never undoes the entry or the payment.
 */
using Torrilia.App.Printing;
using Torrilia.Core;

namespace Torrilia.App.Forms;

/// <summary>
/// Pantalla de la caja: turno, NUEVA ENTRADA (imprime el boleto), zona azul para escanear o teclear
/// el folio y COBRAR; para el administrador, Reportes y Configuración.
/// </summary>
public class MainForm : Form
{
    /// <summary>
    /// The shared session holds the user, the admin flag and the open shift; this form replaces the
    /// shift when one opens or closes, and rereads it after Configuración.
    /// </summary>
    private readonly AppSesion _sesion;
    private readonly TorriliaContext _ctx;
    private readonly Label _lblUsuario = new();
    private readonly Label _lblTurno = new();
    private readonly Label _lblEnPiso = new();
    private readonly Label _lblEstado = new();
    private readonly TextBox _txtFolio = new();
    private readonly Button _btnTurno = new();

    /// <summary>True cuando se salió con "Cerrar sesión" (volver al login) y no cerrando la ventana.</summary>
    public bool CerrarSesionSolicitado { get; private set; }

    public MainForm(AppSesion sesion)
    {
        _sesion = sesion; _ctx = sesion.Ctx;
        Text = "Torrilia — Caja";
        Icon = AppInfo.Icono;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(900, 600);
        MinimumSize = new Size(820, 560);
        Font = new Font("Segoe UI", 11F);

        var header = new Panel { Dock = DockStyle.Top, Height = 70, Tag = "header", Padding = new Padding(16, 0, 16, 0) };
        _lblUsuario.Dock = DockStyle.Left; _lblUsuario.Width = 420; _lblUsuario.TextAlign = ContentAlignment.MiddleLeft;
        _lblUsuario.Font = new Font("Segoe UI", 14F, FontStyle.Bold);
        _lblUsuario.Text = $"{_sesion.Usuario.Nombre}  ·  {(_sesion.EsAdmin ? "Administrador" : "Operador")}";
        _lblEnPiso.Dock = DockStyle.Right; _lblEnPiso.Width = 300; _lblEnPiso.TextAlign = ContentAlignment.MiddleRight;
        _lblEnPiso.Font = new Font("Segoe UI", 13F, FontStyle.Bold);
        header.Controls.AddRange(new Control[] { _lblUsuario, _lblEnPiso });

        _lblTurno.Dock = DockStyle.Top; _lblTurno.Height = 40; _lblTurno.TextAlign = ContentAlignment.MiddleCenter;
        _lblTurno.Font = new Font("Segoe UI", 12F);

        var entrada = new Button { Text = "NUEVA ENTRADA", BackColor = Tema.Ok, ForeColor = Color.White, FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI", 22F, FontStyle.Bold), Size = new Size(380, 250), Location = new Point(30, 20) };
        entrada.FlatAppearance.BorderSize = 0;
        entrada.Click += (_, _) => NuevaEntrada();

        // Zona azul: el escáner teclea el folio y un Enter, que cobra igual que el botón.
        var zona = new Panel { Tag = "raw", BackColor = Color.FromArgb(38, 110, 190), Size = new Size(410, 250), Location = new Point(440, 20) };
        zona.Controls.Add(new Label { Text = "Escanea el boleto o teclea el folio", ForeColor = Color.White, AutoSize = false,
            TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI", 12F, FontStyle.Bold), Location = new Point(10, 20), Size = new Size(390, 30) });
        _txtFolio.Font = new Font("Consolas", 24F, FontStyle.Bold);
        _txtFolio.TextAlign = HorizontalAlignment.Center;
        _txtFolio.SetBounds(30, 66, 350, 50);
        // Enter from a scanner or the keyboard calls Cobrar, and SuppressKeyPress keeps the key
        // from also reaching the text box as a key press.
        _txtFolio.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Cobrar(); } };
        var cobrar = new Button { Text = "COBRAR", BackColor = Color.White, ForeColor = Color.FromArgb(38, 110, 190), FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI", 20F, FontStyle.Bold), Size = new Size(350, 80), Location = new Point(30, 140) };
        cobrar.FlatAppearance.BorderSize = 0;
        cobrar.Click += (_, _) => Cobrar();
        zona.Controls.AddRange(new Control[] { _txtFolio, cobrar });

        _lblEstado.AutoSize = false; _lblEstado.Location = new Point(30, 285); _lblEstado.Size = new Size(820, 60);
        _lblEstado.TextAlign = ContentAlignment.MiddleCenter; _lblEstado.Font = new Font("Segoe UI", 13F);

        var centro = new Panel { Dock = DockStyle.Fill };
        centro.Controls.AddRange(new Control[] { entrada, zona, _lblEstado });

        var barra = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 70, Padding = new Padding(16, 12, 16, 8), Tag = "surface" };
        _btnTurno.Size = new Size(200, 46); _btnTurno.Font = new Font("Segoe UI", 12F, FontStyle.Bold); _btnTurno.Tag = "accent";
        _btnTurno.Click += (_, _) => CambiarTurno();
        barra.Controls.Add(_btnTurno);
        // The Reportes, Usuarios and Configuración buttons exist only for administrators;
        // operators get only the shift button and Cerrar sesión.
        if (_sesion.EsAdmin)
        {
            barra.Controls.Add(Boton("Reportes", () => { using var f = new ReportesForm(_ctx); f.ShowDialog(this); }));
            barra.Controls.Add(Boton("Usuarios", () => { using var f = new UsuariosForm(_ctx); f.ShowDialog(this); }));
            barra.Controls.Add(Boton("Configuración", () =>
            {
                using var f = new SetupWizard(_ctx);
                f.ShowDialog(this);
                // Tras restaurar un respaldo, el turno abierto es el que diga la base restaurada.
                _sesion.Turno = _ctx.Turnos.AbiertoDe(_sesion.Usuario.Id);
                // The old status text is cleared because it may describe data that a restore has
                // just replaced.
                _lblEstado.Text = "";
                Repintar();
            }));
        }
        // The flag is set before Close so the caller can tell a sign-out apart from closing the
        // window.
        barra.Controls.Add(Boton("Cerrar sesión", () => { CerrarSesionSolicitado = true; Close(); }));

        var sello = new Label { Text = AppInfo.Sello, Dock = DockStyle.Bottom, Height = 24, Tag = "muted",
            TextAlign = ContentAlignment.MiddleRight, Font = new Font("Segoe UI", 8.5F) };

        Controls.AddRange(new Control[] { centro, _lblTurno, barra, sello, header });
        // Tema es estático: la ventana se desuscribe al cerrarse para no quedar viva en el evento.
        Tema.Cambio += Repintar;
        FormClosed += (_, _) => Tema.Cambio -= Repintar;
        // Focus goes to the folio box once the window is visible, so the first scan lands there.
        Shown += (_, _) => _txtFolio.Focus();
        Refrescar();
        Tema.Pintar(this);
    }

    private void Repintar() => Tema.Pintar(this);

    /// <summary>
    /// Every button built here runs Refrescar after its action, even when the action's dialog was
    /// canceled.
    /// </summary>
    private Button Boton(string texto, Action accion)
    {
        var b = new Button { Text = texto, Size = new Size(150, 46), Margin = new Padding(10, 0, 0, 0) };
        b.Click += (_, _) => { accion(); Refrescar(); };
        return b;
    }

    private void Refrescar()
    {
        // Reads the shift from the session, not from the database, so callers must update
        // _sesion.Turno before calling this. ContarEnPiso is queried again on every refresh.
        var t = _sesion.Turno;
        _lblTurno.Text = t is null
            ? "Sin turno abierto: abre tu turno para registrar entradas y cobros."
            : $"Turno abierto desde {t.Apertura:dd/MM/yyyy HH:mm}  ·  fondo inicial ${t.FondoInicial:N2}";
        _btnTurno.Text = t is null ? "ABRIR TURNO" : "CERRAR TURNO";
        _lblEnPiso.Text = $"Autos dentro: {_ctx.Movimientos.ContarEnPiso()}";
    }

    private bool TurnoRequerido()
    {
        if (_sesion.Turno is not null) return true;
        Msg.Aviso(this, "Primero abre tu turno (botón ABRIR TURNO).");
        return false;
    }

    private void CambiarTurno()
    {
        // With no open shift, this opens one using the typed starting cash; otherwise it closes
        // the current shift using the counted cash. Canceling either dialog changes nothing.
        if (_sesion.Turno is not { } t)
        {
            using var dlg = new MontoDialog("Abrir turno", "Efectivo inicial en caja");
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            _sesion.Turno = _ctx.Turnos.Abrir(_sesion.Usuario.Id, dlg.Valor);
        }
        else
        {
            using var dlg = new MontoDialog("Cerrar turno", "Efectivo contado en caja");
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            // The shift is closed in the database before the session drops it. The message only
            // repeats both amounts; for example, a fund of 500 and a count of 1250.5 are shown
            // with N2 as $500.00 and $1,250.50, using the current culture's separators.
            _ctx.Turnos.Cerrar(t.Id, dlg.Valor);
            _sesion.Turno = null;
            Msg.Info(this, $"Turno cerrado.\n\nFondo inicial: ${t.FondoInicial:N2}\nEfectivo contado: ${dlg.Valor:N2}");
        }
        Refrescar();
    }

    private void NuevaEntrada()
    {
        if (!TurnoRequerido()) return;
        // TurnoRequerido has just confirmed an open shift, so the null-forgiving access holds.
        var m = _ctx.Movimientos.CrearEntrada(_sesion.Turno!.Id);
        _lblEstado.Text = $"Entrada registrada: folio {m.Folio}  ({m.Entrada:HH:mm})";
        Refrescar();
        // El boleto lleva el folio a 8 dígitos; PorFolio lo encuentra con o sin los ceros.
        var codigo = m.Folio.PadLeft(8, '0');
        try
        {
            // Folio 123 prints as 00000123, both in the Folio line and as the last argument. A
            // folio already eight or more characters long is left unchanged by PadLeft.
            new TicketPrinter(_ctx).ImprimirComprobante("BOLETO DE ENTRADA", new List<(string, string)>
            {
                ("Folio", codigo),
                ("Entrada", m.Entrada.ToString("dd/MM/yyyy HH:mm")),
            }, codigo);
        }
        catch (Exception ex)
        {
            // The entry is already saved at this point, so the warning repeats the folio to the
            // operator.
            Msg.Aviso(this, $"La entrada quedó registrada con folio {m.Folio}, pero no se pudo imprimir el boleto:\n" + ex.Message);
        }
        _txtFolio.Focus();
    }

    private void Cobrar()
    {
        if (!TurnoRequerido()) return;
        // Trimmed so that leading or trailing spaces do not affect the lookup or the empty check.
        var folio = _txtFolio.Text.Trim();
        if (folio.Length == 0) { Msg.Aviso(this, "Escanea el boleto o teclea su folio."); _txtFolio.Focus(); return; }
        var m = _ctx.Movimientos.PorFolio(folio);
        if (m is null) { Msg.Aviso(this, $"No existe un boleto con el folio {folio}."); _txtFolio.SelectAll(); return; }
        // A ticket that already has an exit time is reported with that time and is not charged
        // again.
        if (m.Salida is not null) { Msg.Aviso(this, $"El boleto {m.Folio} ya se cobró el {m.Salida:dd/MM/yyyy HH:mm}."); _txtFolio.SelectAll(); return; }

        // The current time is read once and used for the fare, the shown stay and the receipt's
        // exit time, so all three agree.
        var ahora = DateTime.Now;
        var c = _ctx.Tarifas.Calcular(m.Entrada, ahora);
        // The stay uses truncated TotalHours plus the minutes part, so 2 h 5 min reads "2 h 05
        // min" and a stay of 26 h 30 min reads "26 h 30 min" rather than wrapping at a day.
        var estancia = $"{(int)c.Estancia.TotalHours} h {c.Estancia.Minutes:00} min";
        // For example, 3 charged hours at 20 reads "3 h × $20.00", with the event name added in
        // parentheses when the fare came from an event.
        var tarifa = $"{c.HorasCobradas} h × ${c.PrecioHora:0.00}" + (c.EsEvento ? $" ({c.Evento})" : "");
        if (!Msg.Confirmar(this, $"Folio {m.Folio}\nEntrada: {m.Entrada:dd/MM/yyyy HH:mm}\nEstancia: {estancia}\nTarifa: {tarifa}\n\nTOTAL: ${c.Total:0.00}\n\n¿Cobrar?", "Cobrar boleto"))
            return;
        // A false result is taken to mean the ticket was paid between the check above and this
        // call; in that case nothing is cleared or printed.
        if (!_ctx.Movimientos.RegistrarCobro(m.Id, c.Total, _sesion.Turno!.Id))
        {
            Msg.Aviso(this, $"El boleto {m.Folio} ya se había cobrado.");
            return;
        }
        // The folio box is cleared only after a recorded payment; on every earlier failure its
        // text is kept, and selected when the lookup fails, for correction.
        _txtFolio.Clear();
        _lblEstado.Text = $"Cobrado folio {m.Folio}: ${c.Total:0.00}";
        Refrescar();
        try
        {
            // The receipt shows the folio as stored, without zero padding, and passes null as the
            // last argument where the entry ticket passed the padded folio. The TOTAL line appends
            // the moneda setting, with MXN given as the Get default.
            new TicketPrinter(_ctx).ImprimirComprobante("COMPROBANTE DE PAGO", new List<(string, string)>
            {
                ("Folio", m.Folio),
                ("Entrada", m.Entrada.ToString("dd/MM/yyyy HH:mm")),
                ("Salida", ahora.ToString("dd/MM/yyyy HH:mm")),
                ("Estancia", estancia),
                ("Tarifa", tarifa),
                ("", ""),
                ("TOTAL", $"${c.Total:0.00} {_ctx.Config.Get("moneda", "MXN")}"),
            }, null);
        }
        catch (Exception ex)
        {
            Msg.Aviso(this, "El cobro quedó registrado, pero no se pudo imprimir el comprobante:\n" + ex.Message);
        }
        _txtFolio.Focus();
    }
}
