/*
 * Administrator screen for user accounts, together with the dialog used to create or edit one.
 * UsuariosForm lists users from ctx.Usuarios, keeps each Usuario in its row's Tag, and after every
 * change reloads the whole list and reselects the affected user. Two checks guard changes: a login
 * may not belong to another user, and the last active administrator may not be demoted,
 * deactivated or deleted. UsuarioDialog checks its own fields first and then calls the rule passed
 * in by the caller, closing with OK only when that rule returns true.
 */
using Torrilia.Core;
using Torrilia.Core.Models;

namespace Torrilia.App.Forms;

/// <summary>Usuarios del sistema (solo administradores): alta, edición, activar/desactivar, contraseña y baja.</summary>
public class UsuariosForm : Form
{
    private readonly TorriliaContext _ctx;
    /// <summary>
    /// Single selection, so Elegido only has to handle zero or one selected row.
    /// </summary>
    private readonly ListView _lista = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, GridLines = true, MultiSelect = false };

    public UsuariosForm(TorriliaContext ctx)
    {
        _ctx = ctx;
        Text = "Torrilia — Usuarios";
        Icon = AppInfo.Icono;
        StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.Sizable; MinimizeBox = false;
        ClientSize = new Size(860, 480);
        MinimumSize = new Size(760, 400);
        Font = new Font("Segoe UI", 11F);

        _lista.Columns.Add("Nombre", 230);
        _lista.Columns.Add("Usuario", 180);
        _lista.Columns.Add("Rol", 140);
        _lista.Columns.Add("Activo", 90);
        _lista.DoubleClick += (_, _) => Editar();

        var botones = new FlowLayoutPanel { Dock = DockStyle.Right, Width = 190, FlowDirection = FlowDirection.TopDown, Padding = new Padding(10) };
        botones.Controls.Add(Boton("Nuevo…", Nuevo, "accent"));
        botones.Controls.Add(Boton("Editar…", Editar));
        botones.Controls.Add(Boton("Activar / desactivar", CambiarActivo));
        botones.Controls.Add(Boton("Contraseña…", CambiarClave));
        botones.Controls.Add(Boton("Eliminar", Eliminar));
        // The Close button also carries DialogResult OK, and as CancelButton it makes Escape close
        // the form with OK.
        var cerrar = Boton("Cerrar", Close);
        cerrar.DialogResult = DialogResult.OK;
        botones.Controls.Add(cerrar);

        var cuerpo = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10) };
        cuerpo.Controls.Add(_lista);
        Controls.AddRange(new Control[] { cuerpo, botones });
        CancelButton = cerrar;
        Cargar();
        Tema.Pintar(this);
    }

    private static Button Boton(string texto, Action accion, string tag = "btn")
    {
        var b = new Button { Text = texto, Size = new Size(170, 42), Margin = new Padding(0, 0, 0, 8), Tag = tag };
        b.Click += (_, _) => accion();
        return b;
    }

    /// <summary>
    /// Rebuilds every row from the database, so Usuario objects from the previous load are dropped.
    /// The optional id reselects that user, for example after Editar.
    /// </summary>
    private void Cargar(long? seleccionar = null)
    {
        _lista.Items.Clear();
        foreach (var u in _ctx.Usuarios.Listar())
        {
            // The Tag holds the Usuario from this load, and Elegido casts it back.
            var it = new ListViewItem(new[] { u.Nombre, u.Login, u.Rol == Rol.Administrador ? "Administrador" : "Operador", u.Activo ? "Sí" : "No" }) { Tag = u };
            _lista.Items.Add(it);
            if (u.Id == seleccionar) it.Selected = true;
        }
    }

    private Usuario? Elegido()
    {
        // With no selection it warns and returns null, and every caller stops there.
        if (_lista.SelectedItems.Count == 1) return (Usuario)_lista.SelectedItems[0].Tag;
        Msg.Aviso(this, "Elige un usuario de la lista.");
        return null;
    }

    /// <summary>AdminsActivos cuida que siempre quede un administrador activo con quien entrar.</summary>
    private bool DejaSinAdmin(IWin32Window owner, Usuario u, string accion)
    {
        // Blocks only when u is an active administrator and there is at most one active admin.
        // With two active admins, deactivating one is allowed; once only one remains, the request
        // is refused. Operators and inactive users are never blocked.
        if (u.Rol != Rol.Administrador || !u.Activo || _ctx.Usuarios.AdminsActivos() > 1) return false;
        Msg.Aviso(owner, $"No se puede {accion} a {u.Nombre}: es el único administrador activo. Primero da de alta o activa otro administrador.");
        return true;
    }

    private bool LoginOcupado(IWin32Window owner, string login, long id)
    {
        // No match, or a match with the same id, means the login is free; new users pass 0 as the
        // id to exclude.
        if (_ctx.Usuarios.PorUsuario(login) is not { } otro || otro.Id == id) return false;
        Msg.Aviso(owner, $"El usuario «{login}» ya lo tiene {otro.Nombre}. Elige otro.");
        return true;
    }

    private void Nuevo()
    {
        // The check runs with the dialog as owner, so the warning appears over it and the dialog
        // stays open to fix the login.
        using var dlg = new UsuarioDialog(null, d => !LoginOcupado(d, d.Login, 0));
        // The id returned by Crear is passed to Cargar, so the new user ends up selected.
        if (dlg.ShowDialog(this) == DialogResult.OK) Cargar(_ctx.Usuarios.Crear(dlg.Nombre, dlg.Login, dlg.Clave, dlg.Rol));
    }

    private void Editar()
    {
        if (Elegido() is not { } u) return;
        // The login check runs first; the last-admin check runs only when the chosen role is
        // Operador, so keeping the role skips it.
        using var dlg = new UsuarioDialog(u, d => !LoginOcupado(d, d.Login, u.Id) && !(d.Rol == Rol.Operador && DejaSinAdmin(d, u, "volver operador")));
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // The password is not changed here; the edit dialog never shows that field.
        _ctx.Usuarios.Actualizar(u.Id, dlg.Nombre, dlg.Login, dlg.Rol);
        Cargar(u.Id);
    }

    private void CambiarActivo()
    {
        if (Elegido() is not { } u) return;
        // Only deactivation is checked; activating a user always proceeds.
        if (u.Activo && DejaSinAdmin(this, u, "desactivar")) return;
        // Uses the Activo value from the last load, so it flips the state the list showed.
        _ctx.Usuarios.SetActivo(u.Id, !u.Activo);
        Cargar(u.Id);
    }

    private void CambiarClave()
    {
        if (Elegido() is not { } u) return;
        using var dlg = new CambiarClaveForm(_ctx, u, obligatorio: false);
        if (dlg.ShowDialog(this) == DialogResult.OK) Msg.Info(this, $"Contraseña de {u.Nombre} cambiada.");
    }

    private void Eliminar()
    {
        // Stops before asking for confirmation when nothing is selected or the user is the last
        // active administrator.
        if (Elegido() is not { } u || DejaSinAdmin(this, u, "eliminar")) return;
        if (!Msg.Confirmar(this, $"¿Eliminar a {u.Nombre} («{u.Login}»)?")) return;
        try { _ctx.Usuarios.Eliminar(u.Id); }
        catch (InvalidOperationException ex) { Msg.Aviso(this, ex.Message); }
        Cargar();
    }
}

/// <summary>Alta (con contraseña) o edición de un usuario: nombre, usuario y rol.</summary>
internal class UsuarioDialog : Form
{
    /// <summary>
    /// _clave is placed on the form only for new users; when editing, it stays empty.
    /// </summary>
    private readonly TextBox _nombre = new(), _login = new(), _clave = new() { UseSystemPasswordChar = true };
    private readonly ComboBox _rol = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly bool _nuevo;
    private readonly Func<UsuarioDialog, bool> _aceptar;

    public string Nombre => _nombre.Text.Trim();
    public string Login => _login.Text.Trim();
    public string Clave => _clave.Text;
    /// <summary>
    /// Index 1 is Administrador and any other index is Operador, matching the order in which the
    /// items are added below.
    /// </summary>
    public Rol Rol => _rol.SelectedIndex == 1 ? Rol.Administrador : Rol.Operador;

    /// <param name="aceptar">Las reglas de quien lo abre; si dice que no, el diálogo sigue abierto.</param>
    public UsuarioDialog(Usuario? usuario, Func<UsuarioDialog, bool> aceptar)
    {
        _nuevo = usuario is null; _aceptar = aceptar;
        Text = _nuevo ? "Torrilia — Nuevo usuario" : "Torrilia — Editar usuario";
        Icon = AppInfo.Icono;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false; MinimizeBox = false;
        ShowInTaskbar = false;
        Font = new Font("Segoe UI", 11F);

        _nombre.Text = usuario?.Nombre ?? "";
        _login.Text = usuario?.Login ?? "";
        _rol.Items.AddRange(new object[] { "Operador", "Administrador" });
        _rol.SelectedIndex = usuario?.Rol == Rol.Administrador ? 1 : 0;

        int y = 20;
        // The local function shares y with the constructor, so each field lands 44 px below the
        // previous one and the final y sizes the form.
        void Campo(string etiqueta, Control c)
        {
            Controls.Add(new Label { Text = etiqueta, AutoSize = true, Location = new Point(20, y + 4) });
            c.SetBounds(150, y, 260, 30);
            Controls.Add(c);
            y += 44;
        }
        Campo("Nombre:", _nombre);
        Campo("Usuario:", _login);
        if (_nuevo) Campo("Contraseña:", _clave);
        Campo("Rol:", _rol);

        var ok = new Button { Text = "Guardar", Tag = "accent", Location = new Point(150, y + 6), Size = new Size(130, 42),
            Font = new Font("Segoe UI", 11F, FontStyle.Bold) };
        ok.Click += (_, _) => Aceptar();
        var cancel = new Button { Text = "Cancelar", Location = new Point(290, y + 6), Size = new Size(120, 42), DialogResult = DialogResult.Cancel };
        Controls.AddRange(new Control[] { ok, cancel });
        // The height follows the number of fields: an edit has 3 fields, so y ends at 152 and the
        // height is 222; a new user has 4 fields, so y ends at 196 and the height is 266.
        ClientSize = new Size(440, y + 70);
        AcceptButton = ok; CancelButton = cancel;
        Tema.Pintar(this);
    }

    private void Aceptar()
    {
        if (Nombre.Length == 0) { Msg.Aviso(this, "Escribe el nombre."); return; }
        if (Login.Length == 0) { Msg.Aviso(this, "Escribe el usuario con el que entrará."); return; }
        if (_nuevo && Clave.Length == 0) { Msg.Aviso(this, "Escribe una contraseña."); return; }
        // The Guardar button has no DialogResult of its own, so any failed check leaves the dialog
        // open; only this assignment closes it with OK.
        if (_aceptar(this)) DialogResult = DialogResult.OK;
    }
}
