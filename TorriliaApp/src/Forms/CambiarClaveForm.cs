/*
 * Dialog that sets a new password for a given user, who types it twice. Guardar checks the two
 * boxes and only then calls ctx.Usuarios.CambiarContrasena and closes with OK. The Cancelar or
 * Salir button closes with Cancel and never touches the stored password. When obligatorio is true
 * the title-bar close box is hidden, which leaves saving or Salir as the only ways out.
 */
using Torrilia.Core;
using Torrilia.Core.Models;

namespace Torrilia.App.Forms;

/// <summary>Nueva contraseña, escrita dos veces. Obligatorio: sin salida salvo cambiarla o salir.</summary>
public class CambiarClaveForm : Form
{
    private readonly TorriliaContext _ctx;
    private readonly Usuario _usuario;
    private readonly TextBox _txtNueva = new() { UseSystemPasswordChar = true };
    private readonly TextBox _txtRepetir = new() { UseSystemPasswordChar = true };

    public CambiarClaveForm(TorriliaContext ctx, Usuario usuario, bool obligatorio)
    {
        _ctx = ctx; _usuario = usuario;
        Text = "Torrilia — Cambiar contraseña";
        Icon = AppInfo.Icono;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false; MinimizeBox = false;
        ClientSize = new Size(440, 300);
        Font = new Font("Segoe UI", 11F);
        // Como en ActivacionForm: obligatorio = sin botón de cerrar; solo se sale cambiándola o con "Salir".
        ControlBox = !obligatorio;

        // In the forced mode the text refers to the factory password of the login; in the optional
        // mode it names the user's full name and login.
        var aviso = new Label
        {
            Text = obligatorio
                ? $"Por seguridad, cambia la contraseña de fábrica de «{usuario.Login}» antes de empezar."
                : $"Nueva contraseña para {usuario.Nombre} («{usuario.Login}»).",
            AutoSize = false, Location = new Point(24, 16), Size = new Size(392, 52),
        };
        var lblNueva = new Label { Text = "Nueva contraseña:", AutoSize = true, Location = new Point(24, 76) };
        _txtNueva.SetBounds(24, 100, 392, 30);
        var lblRepetir = new Label { Text = "Repítela:", AutoSize = true, Location = new Point(24, 140) };
        _txtRepetir.SetBounds(24, 164, 392, 30);

        var guardar = new Button { Text = "Guardar", Tag = "accent", Location = new Point(24, 224), Size = new Size(200, 44),
            Font = new Font("Segoe UI", 12F, FontStyle.Bold) };
        guardar.Click += (_, _) => Guardar();
        var cancelar = new Button { Text = obligatorio ? "Salir" : "Cancelar", Location = new Point(236, 224), Size = new Size(180, 44),
            DialogResult = DialogResult.Cancel };

        Controls.AddRange(new Control[] { aviso, lblNueva, _txtNueva, lblRepetir, _txtRepetir, guardar, cancelar });
        AcceptButton = guardar; CancelButton = cancelar;
        Tema.Pintar(this);
    }

    private void Guardar()
    {
        // Only emptiness is checked, so any non-empty text, even a single space, is accepted.
        // Focus returns to the box that needs fixing.
        if (_txtNueva.Text.Length == 0) { Msg.Aviso(this, "Escribe la nueva contraseña."); _txtNueva.Focus(); return; }
        if (_txtNueva.Text != _txtRepetir.Text) { Msg.Aviso(this, "Las contraseñas no coinciden."); _txtRepetir.Focus(); return; }
        // The password is stored before DialogResult is set, so if this call throws, the form
        // stays open without an OK result.
        _ctx.Usuarios.CambiarContrasena(_usuario.Id, _txtNueva.Text);
        DialogResult = DialogResult.OK;
        Close();
    }
}
