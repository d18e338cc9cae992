namespace VeilBasic;

/// <summary>Global hot keys in the Win32 terms RegisterHotKey takes: MOD_* flags and a virtual-key code.</summary>
internal static class Keyboard
{
    public const uint Alt = 1, Ctrl = 2, Shift = 4, Win = 8;

    /// <summary>"Ctrl+Alt+Shift+V", "Ctrl+Shift+F12": the modifiers in a fixed order, then the key.</summary>
    public static string Describe(uint modifiers, uint vk)
    {
        List<string> parts = [];
        if ((modifiers & Ctrl) != 0) parts.Add("Ctrl");
        if ((modifiers & Alt) != 0) parts.Add("Alt");
        if ((modifiers & Shift) != 0) parts.Add("Shift");
        if ((modifiers & Win) != 0) parts.Add("Win");
        parts.Add(KeyName(vk) ?? ((Keys)vk).ToString());
        return string.Join("+", parts);
    }

    /// <summary>A letter, a digit or F1..F24, with Ctrl, Alt or Win (Shift alone would steal typing), and no other flags.</summary>
    public static bool Usable(uint modifiers, uint vk) =>
        (modifiers & (Ctrl | Alt | Win)) != 0 && (modifiers & ~(Ctrl | Alt | Shift | Win)) == 0 && KeyName(vk) is not null;

    private static string? KeyName(uint vk) => vk switch
    {
        >= 'A' and <= 'Z' or >= '0' and <= '9' => ((char)vk).ToString(),
        >= 0x70 and <= 0x87 => "F" + (vk - 0x6F),
        _ => null,
    };
}
