using Microsoft.Win32;

namespace Valnovik.Common;

/// <summary>The products' light and dark look, following Windows' app mode.</summary>
public static class ValnovikTheme
{
    /// <summary>Whether Windows apps are set to dark; light where that can't be read.</summary>
    public static bool IsDark
    {
        get
        {
            try
            {
                return Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize",
                    "AppsUseLightTheme", 1) is int light && light == 0;
            }
            catch (Exception e) when (e is System.Security.SecurityException or IOException or UnauthorizedAccessException) { return false; }
        }
    }
}
