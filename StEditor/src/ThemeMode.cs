/*
 * Decides whether a stored theme name means a dark look: named dark themes are dark, "system" asks
 * the Windows registry, and any other name is light.
 */
using System.Windows;
using Microsoft.Win32;

namespace StEditor;

internal static class ThemeMode
{
    /// <summary>«system» — как в Windows: тёмная тема приложений включена или нет.</summary>
    public static bool IsDark(string theme)
    {
        if (theme is "one-monokai" or "monokai-pro" or "dark")
        {
            return true;
        }

        if (theme != "system")
        {
            return false;
        }

        return WindowsUsesDarkAppsTheme();
    }

    private static bool WindowsUsesDarkAppsTheme()
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        try
        {
            using var personalize = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // AppsUseLightTheme equal to 0 means dark. If the value is absent, the default of 1
            // gives light, and any exception also gives light.
            return Convert.ToInt32(personalize?.GetValue("AppsUseLightTheme", 1)) == 0;
        }
        catch
        {
            return false;
        }
    }
}
