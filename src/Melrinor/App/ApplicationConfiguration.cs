/*
 * The start-up settings that the Windows Forms SDK generates on .NET and that net48 lacks: visual
 * styles and GDI+ text rendering.
 */
namespace Melrinor.App;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
