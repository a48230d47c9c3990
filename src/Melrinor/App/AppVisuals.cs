/*
 * Loads the logo from the Assets folder beside the program, or returns null when the file is
 * absent.
 */
using System.Drawing;

namespace Melrinor.App;

public static class AppVisuals
{
    public static string LogoPath => Path.Combine(AppContext.BaseDirectory, "Assets", "logorestorant.png");

    public static Image? LoadLogo()
    {
        if (!File.Exists(LogoPath))
        {
            return null;
        }

        using var source = Image.FromFile(LogoPath);
        // Copying into a new Bitmap lets the source image be disposed, so the file is not kept
        // locked.
        return new Bitmap(source);
    }
}
