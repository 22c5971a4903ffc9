// Stand-in for the ApplicationConfiguration class that the WinForms SDK generates on net6+; net48 has
// none. Compiled into the program, not into the stubs project.
namespace Torrilia.App;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
