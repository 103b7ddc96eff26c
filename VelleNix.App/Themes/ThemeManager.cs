/*
 * Swaps the palette resource dictionary in the application's merged dictionaries between light and
 * dark, records the choice in IsDark, and then applies it to the title bar of every open window
 * through DWM. UpdateCaption reads IsDark, so Apply sets it before walking the windows.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace VelleNix.App.Themes;

/// <summary>Переключает светлую/тёмную палитру вручную и подбирает цвет заголовка окна.</summary>
public static class ThemeManager
{
    private const int DwmaUseImmersiveDarkMode = 20;

    public static bool IsDark { get; private set; }

    public static void Apply(bool dark)
    {
        var merged = Application.Current.Resources.MergedDictionaries;
        // Single throws if no palette dictionary is merged or if both are, so exactly one palette
        // must be present at startup.
        var palette = merged.Single(d => d.Source?.OriginalString.EndsWith("Themes/Palette.Light.xaml") == true
                                      || d.Source?.OriginalString.EndsWith("Themes/Palette.Dark.xaml") == true);

        var wanted = new Uri($"/VelleNix;component/Themes/Palette.{(dark ? "Dark" : "Light")}.xaml",
            UriKind.Relative);

        if (palette.Source != wanted)
        {
            var index = merged.IndexOf(palette);
            // Replacing the dictionary at the same index keeps the palette's place in the merge
            // order.
            merged[index] = new ResourceDictionary { Source = wanted };
        }

        IsDark = dark;
        foreach (Window window in Application.Current.Windows)
            UpdateCaption(window);
    }

    public static void UpdateCaption(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        // A window has no handle before SourceInitialized, so it is skipped here and must call
        // this itself later.
        if (handle == IntPtr.Zero) return;
        var value = IsDark ? 1 : 0;
        DwmSetWindowAttribute(handle, DwmaUseImmersiveDarkMode, ref value, sizeof(int));
    }

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);
}
