namespace VeilBasic;

/// <summary>
/// The interface language. Every text is written in English in the code; <see cref="T"/> gives the text the user reads.
/// </summary>
internal static class L
{
    /// <summary>"ar" or "en", from the settings.</summary>
    public static string Language { get; set; } = "en";

    public static bool Ar => Language == "ar";

    public static string T(string english) => english;

    /// <summary>The template translated, with <c>{}</c> filled in.</summary>
    public static string F(string template, string arg) => T(template).Replace("{}", arg);

    /// <summary>The English a control's text was set from.</summary>
    public static string English(Control c, string text) => text;
}
