using System.Text.Json;
using Valnovik.Common;

namespace VeilBasic;

/// <summary>The start of Veil E2: one copy, its settings, its language, its fonts and the main window.</summary>
internal static class Program
{
    public static ProductInfo Product => VeilProduct.Info;

    private static string SettingsPath => Path.Combine(AppPaths.ForCurrentUser(Product).LocalDataDir, "settings.json");

    [STAThread]
    private static void Main()
    {
        // A second start brings the first window forward and ends here.
        using var instance = SingleInstance.Claim(Product);
        if (instance is null) return;

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.ThreadException += (_, e) => CrashLog.Write(e.Exception);

        var settings = LoadSettings();
        L.Language = settings.Language;
        BrandFont.Load();
        using var main = new MainForm(settings);
        instance.BringForwardOnRequest(main);
        Application.Run(main);
        SaveSettings(settings);
    }

    /// <summary>The settings file, repaired; a missing or damaged file gives the defaults.</summary>
    internal static VeilSettings LoadSettings()
    {
        try
        {
            if (File.Exists(SettingsPath) && JsonSerializer.Deserialize<VeilSettings>(File.ReadAllText(SettingsPath)) is { } read)
                return read.Normalize();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or NotSupportedException) { CrashLog.Write(e); }
        return new VeilSettings().Normalize();
    }

    internal static void SaveSettings(VeilSettings settings)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { CrashLog.Write(e); }
    }
}
