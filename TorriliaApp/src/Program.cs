using System.Runtime.CompilerServices;
using Torrilia.Core;
using Torrilia.App.Forms;

namespace Torrilia.App;

internal static class Program
{
    public static string RutaBaseDatos =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Torrilia", "torrilia.db");

    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        // CatchException sends UI-thread exceptions to ThreadException instead of ending the app;
        // it has to be set before any form is created.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (s, e) => RegistrarError(e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (s, e) => RegistrarError(e.ExceptionObject as Exception);

        TorriliaContext ctx;
        try
        {
            ctx = new TorriliaContext(RutaBaseDatos);
        }
        catch (Exception ex)
        {
            MessageBox.Show("No se pudo abrir la base de datos:\n" + ex.Message, "Torrilia", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // Loaded before any dialog so activation and login already use the saved theme.
        Tema.Cargar(ctx.Config);   // tema y color de identidad desde la configuración

        // Activación por licencia: si hay licencia válida o trial vigente continúa;
        // si no, muestra activación. Si el trial venció sin activar, la app queda bloqueada.
        var lic = Licencia.Crear(Path.GetDirectoryName(RutaBaseDatos)!);
        // Only Valida and Trial continue; any other state requires the activation dialog.
        if (lic.Validar().State is not (Valsarix.Licensing.LicenseState.Valida or Valsarix.Licensing.LicenseState.Trial))
        {
            using var act = new ActivacionForm(lic, bloqueante: true);
            if (act.ShowDialog() != DialogResult.OK) return;   // no activó y no quedó trial → sale
        }

        // Each pass is one login session with the same context; logging out of MainForm comes back
        // here to the login screen.
        while (true)
        {
            using var login = new LoginForm(ctx);
            if (login.ShowDialog() != DialogResult.OK || login.UsuarioAutenticado is null)
                break;   // sin sesión iniciada

            var sesion = new AppSesion(ctx, login.UsuarioAutenticado);

            // Admin con contraseña por defecto → debe cambiarla (no se puede usar el software así)
            if (sesion.EsAdmin && ctx.Config.Get("admin_clave_default", "") == "1")
            {
                using var dlgCambio = new CambiarClaveForm(ctx, sesion.Usuario, obligatorio: true);
                // Cancelling the forced change returns to login without opening the app, and the
                // flag stays "1".
                if (dlgCambio.ShowDialog() != DialogResult.OK) continue;
                ctx.Config.Set("admin_clave_default", "0");
            }

            // Asistente de configuración al primer inicio (solo admin, si no se ha completado)
            if (sesion.EsAdmin && ctx.Config.Get("setup_completo", "") != "1")
            {
                using var setup = new SetupWizard(ctx);
                // The result is ignored; the wizard shows again on each admin login until
                // setup_completo is "1".
                setup.ShowDialog();
            }

            // Diálogo de bienvenida UNA SOLA VEZ (se muestra y queda marcado como visto en la BD)
            if (!sesion.Usuario.Bienvenida)
            {
                using var bienvenida = new WelcomeDialog(sesion.Usuario);
                bienvenida.ShowDialog();
                // Marked however the dialog was closed, so it is shown only once per user.
                ctx.Usuarios.MarcarBienvenida(sesion.Usuario.Id);
                // The in-memory user is updated too, since the session keeps this same object.
                sesion.Usuario.Bienvenida = true;
            }

            using var main = new MainForm(sesion);
            Application.Run(main);
            if (!main.CerrarSesionSolicitado) break;   // salió de la app, no cerró sesión
        }
    }

    // Registra el error en un log (no bloquea) y muestra un aviso breve.
    public static void RegistrarError(Exception? ex)
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Torrilia");
            Directory.CreateDirectory(dir);
            // Round-trip timestamp per entry with a blank line between entries; a failure to write
            // is swallowed so the message still appears.
            File.AppendAllText(Path.Combine(dir, "error.log"), $"[{DateTime.Now:o}] {ex}\n\n");
        }
        catch { }
        MessageBox.Show("Ocurrió un error inesperado:\n\n" + (ex?.Message ?? "desconocido") +
                        "\n\n(Se guardó el detalle en error.log)", "Torrilia", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }
}
