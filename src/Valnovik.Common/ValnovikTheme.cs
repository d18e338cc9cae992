using Microsoft.Win32;

namespace Valnovik.Common;

/// <summary>Whether Windows shows apps dark, told to whoever follows it, and the theme-following styles the windows share.</summary>
public static class ValnovikTheme
{
    private const string Personalize = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    private static bool _dark = ReadDark();

    static ValnovikTheme() => SystemEvents.UserPreferenceChanged += (_, _) => Refresh();

    /// <summary>Windows' "Choose your app mode" is Dark. False where the setting can't be read.</summary>
    public static bool IsDark => _dark;

    /// <summary>Raised when <see cref="IsDark"/> changed, on whatever thread Windows told it on.</summary>
    public static event EventHandler? Changed;

    /// <summary>Secondary text: hints, paths, notes.</summary>
    public static Color SubtleText => Look.SurfaceSubtle;

    /// <summary>The one button a screen wants pressed: accent background, white text.</summary>
    public static void StyleAccentButton(Button b)
    {
        b.UseVisualStyleBackColor = false;
        b.FlatStyle = FlatStyle.Flat;
        b.FlatAppearance.BorderSize = 0;
        b.BackColor = Look.Green;
        b.ForeColor = Color.White;
    }

    /// <summary>Reads the setting again and raises <see cref="Changed"/> when it moved.</summary>
    internal static void Refresh()
    {
        bool dark = ReadDark();
        if (dark == _dark) return;
        _dark = dark;
        Changed?.Invoke(null, EventArgs.Empty);
    }

    private static bool ReadDark()
    {
        try { return Registry.GetValue(Personalize, "AppsUseLightTheme", null) is int light && light == 0; }
        catch (Exception e) when (e is System.Security.SecurityException or IOException or UnauthorizedAccessException) { return false; }
    }
}
