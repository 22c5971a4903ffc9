/*
 * Sign-in dialog that reads a user name and a password and passes them to ctx.Usuarios.Autenticar.
 * On success it stores the user in UsuarioAutenticado and closes with OK. If the dialog is left
 * with Salir or the close box, the property stays null, so callers should read it only after an OK
 * result.
 */
using Torrilia.Core;
using Torrilia.Core.Models;

namespace Torrilia.App.Forms;

/// <summary>Inicio de sesión: usuario (o nombre) y contraseña.</summary>
public class LoginForm : Form
{
    private readonly TorriliaContext _ctx;
    private readonly TextBox _txtUsuario = new();
    private readonly TextBox _txtClave = new();

    /// <summary>
    /// Set only by a successful Entrar; it stays null in every other case.
    /// </summary>
    public Usuario? UsuarioAutenticado { get; private set; }

    public LoginForm(TorriliaContext ctx)
    {
        _ctx = ctx;
        Text = "Torrilia — Iniciar sesión";
        Icon = AppInfo.Icono;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false; MinimizeBox = false;
        ClientSize = new Size(420, 330);
        Font = new Font("Segoe UI", 11F);

        var header = new Panel { Dock = DockStyle.Top, Height = 76, Tag = "header" };
        header.Controls.Add(new Label { Text = AppInfo.Nombre, Dock = DockStyle.Fill, Font = new Font("Segoe UI", 22F, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleCenter });

        var lblUsuario = new Label { Text = "Usuario:", AutoSize = true, Location = new Point(40, 96) };
        _txtUsuario.SetBounds(40, 122, 340, 30);
        var lblClave = new Label { Text = "Contraseña:", AutoSize = true, Location = new Point(40, 162) };
        _txtClave.SetBounds(40, 188, 340, 30);
        _txtClave.UseSystemPasswordChar = true;

        var entrar = new Button { Text = "Entrar", Tag = "accent", Location = new Point(40, 236), Size = new Size(200, 44),
            Font = new Font("Segoe UI", 12F, FontStyle.Bold) };
        entrar.Click += (_, _) => Entrar();
        var salir = new Button { Text = "Salir", Location = new Point(250, 236), Size = new Size(130, 44), DialogResult = DialogResult.Cancel };
        var sello = new Label { Text = AppInfo.Sello, Dock = DockStyle.Bottom, Height = 26, Tag = "muted",
            TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI", 8.5F) };

        Controls.AddRange(new Control[] { lblUsuario, _txtUsuario, lblClave, _txtClave, entrar, salir, sello, header });
        AcceptButton = entrar; CancelButton = salir;
        Tema.Pintar(this);
    }

    private void Entrar()
    {
        // Only the user box is checked for emptiness, so an empty password is still sent to
        // Autenticar.
        if (_txtUsuario.Text.Trim().Length == 0)
        {
            Msg.Aviso(this, "Escribe tu usuario.");
            _txtUsuario.Focus();
            return;
        }
        // Both texts are passed exactly as typed; the Trim above only decides whether anything was
        // entered.
        var u = _ctx.Usuarios.Autenticar(_txtUsuario.Text, _txtClave.Text);
        if (u is null)
        {
            Msg.Aviso(this, "Usuario o contraseña incorrectos.");
            // On failure only the password is cleared, so the user name stays in place for the
            // retry.
            _txtClave.Clear();
            _txtClave.Focus();
            return;
        }
        UsuarioAutenticado = u;
        DialogResult = DialogResult.OK;
        Close();
    }
}
