using System.Media;

namespace VeilBasic;

/// <summary>The page's sounds, played with Windows' own: a notification, a sent message, locking and unlocking.</summary>
internal static class Sounds
{
    public static void Play(string name)
    {
        var sound = name switch
        {
            "notify" => SystemSounds.Asterisk,
            "sent" => SystemSounds.Beep,
            "lock" => SystemSounds.Hand,
            "unlock" => SystemSounds.Exclamation,
            _ => null,
        };
        try { sound?.Play(); }
        catch (Exception e) when (e is InvalidOperationException or IOException or PlatformNotSupportedException) { }
    }
}
