/*
 * Builds a fixed-size welcome window that greets the user by name in a dark header and shows a
 * quick guide whose wording depends on the user's role. Its only button carries an OK result, so
 * when the form is shown as a dialog, clicking it or pressing Enter closes it with
 * DialogResult.OK.
 */
namespace Torrilia.App.Forms;

using Torrilia.Core.Models;

/// <summary>Bienvenida con guía rápida (rol distinto para administrador y operador).</summary>
public class WelcomeDialog : Form
{
    /// <summary>
    /// The usuario argument must not be null, since its Nombre and Rol are read directly.
    /// </summary>
    public WelcomeDialog(Usuario usuario)
    {
        this.Text = "Torrilia — Bienvenida";
        this.Icon = AppInfo.Icono;
        this.FormBorderStyle = FormBorderStyle.FixedDialog;
        this.StartPosition = FormStartPosition.CenterScreen;
        this.MaximizeBox = false; this.MinimizeBox = false;
        this.ClientSize = new Size(560, 420);
        this.Font = new Font("Segoe UI", 11);

        var header = new Panel { Dock = DockStyle.Top, Height = 90, BackColor = Color.FromArgb(28, 40, 58), Tag = "header" };
        header.Controls.Add(new Label { Text = "¡Hola, " + usuario.Nombre + "! 🅿\uFE0F", Dock = DockStyle.Fill, ForeColor = Color.White,
            Font = new Font("Segoe UI", 20, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft });

        // Only Rol.Administrador gets the administrator list; any other role value falls through
        // to the operator steps.
        string texto = usuario.Rol == Rol.Administrador
            ? "Bienvenido a Torrilia. Como administrador puedes:\n\n" +
              "   •  Configurar tu negocio, tarifas e impresora (botón Configuración).\n" +
              "   •  Crear y administrar usuarios.\n" +
              "   •  Ver reportes por fechas y hacer respaldos.\n" +
              "   •  Y todo lo que hace un operador: turnos, entradas y cobros.\n\n" +
              "Consejo: haz un respaldo seguido (Configuración → Datos)."
            : "Bienvenido a Torrilia. Así trabajas el día a día:\n\n" +
              "   1.  Abre tu TURNO (botón de abajo) con el efectivo inicial.\n" +
              "   2.  Al entrar un carro: botón verde NUEVA ENTRADA (imprime el boleto).\n" +
              "   3.  Al salir: escanea el boleto en la zona azul y da COBRAR.\n" +
              "   4.  Al terminar: CERRAR TURNO para tu corte de caja.\n\n" +
              "Si el escáner no lee, teclea el número de abajo del código de barras.";

        var lbl = new Label { Text = texto, Dock = DockStyle.Fill, Font = new Font("Segoe UI", 12), Padding = new Padding(24, 18, 24, 8) };

        var btn = new Button { Text = "¡Entendido, empezar!", Dock = DockStyle.Bottom, Height = 56, Font = new Font("Segoe UI", 13, FontStyle.Bold),
            BackColor = Tema.Ok, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, DialogResult = DialogResult.OK };

        // The label is added first because WinForms docks the last-added controls first, so the
        // header and button take their edges and the Fill label gets the space left between them.
        this.Controls.Add(lbl); this.Controls.Add(btn); this.Controls.Add(header);
        this.AcceptButton = btn;
        // Runs last, so every child control already exists when it is called.
        Tema.Pintar(this, false);
    }
}
