using System.Runtime.CompilerServices;
using System.Text.Json;

namespace VeilBasic;

/// <summary>
/// The interface language. Every text is written in English in the code; <see cref="T"/> gives the text the user reads,
/// from the Arabic table (L.ar.json, embedded beside this file) when the language is Arabic.
/// </summary>
internal static class L
{
    private static readonly Lazy<Dictionary<string, string>> Arabic = new(() =>
    {
        using var stream = typeof(L).Assembly.GetManifestResourceStream("L.ar.json");
        return stream is null ? new() : JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? new();
    });

    // The English each translated control was set with, for English() and so a text is never translated twice.
    private static readonly ConditionalWeakTable<Control, string> EnglishOf = new();
    private static readonly ConditionalWeakTable<Control, object> Followed = new();

    /// <summary>"ar" or "en", from the settings.</summary>
    public static string Language { get; set; } = "en";

    public static bool Ar => Language == "ar";

    public static string T(string english) =>
        Ar && english is not null && Arabic.Value.TryGetValue(english, out var arabic) ? arabic : english;

    /// <summary>The template translated, with <c>{}</c> filled in.</summary>
    public static string F(string template, string arg) => T(template).Replace("{}", arg);

    /// <summary>The English a control's text was set from.</summary>
    public static string English(Control c, string text) =>
        EnglishOf.TryGetValue(c, out var english) && T(english) == text ? english : text;

    /// <summary>
    /// Translates a window's texts, its children's and its list items now, and follows them: a text set later, or a
    /// child added later, is translated as it comes. An Arabic window reads right to left.
    /// </summary>
    public static void Translate(Control c)
    {
        if (!Ar || c is TextBoxBase || Followed.TryGetValue(c, out _)) return;
        Followed.Add(c, c);
        if (c is Form form) { form.RightToLeft = RightToLeft.Yes; form.RightToLeftLayout = true; }
        Swap(c);
        c.TextChanged += (_, _) => Swap(c);
        c.ControlAdded += (_, e) => Translate(e.Control);
        if (c is ComboBox box)
            for (int i = 0; i < box.Items.Count; i++)
                if (box.Items[i] is string item && T(item) != item) box.Items[i] = T(item);
        foreach (Control child in c.Controls) Translate(child);
    }

    private static void Swap(Control c)
    {
        if (c is ComboBox || string.IsNullOrEmpty(c.Text)) return;
        if (EnglishOf.TryGetValue(c, out var english) && T(english) == c.Text) return;   // already ours
        EnglishOf.Remove(c);
        EnglishOf.Add(c, c.Text);
        var arabic = T(c.Text);
        if (arabic != c.Text) c.Text = arabic;
    }
}
