using System.Runtime.CompilerServices;
using System.Text.Json;

namespace VeilBasic;

/// <summary>
/// The interface language. Every text is written in English in the code; <see cref="T"/> gives the text the user reads,
/// from the Arabic table (L.ar.json, embedded beside this file) when the language is Arabic.
/// </summary>
internal static class L
{
    /// <summary>
    /// Read once, on first use; a missing resource gives an empty table, and T then returns the
    /// English unchanged.
    /// </summary>
    private static readonly Lazy<Dictionary<string, string>> Arabic = new(() =>
    {
        using var stream = typeof(L).Assembly.GetManifestResourceStream("L.ar.json");
        return stream is null ? new() : JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? new();
    });

    // The English of each Arabic text, so a window turns back to English.
    private static readonly Lazy<Dictionary<string, string>> EnglishFor = new(() =>
        Arabic.Value.GroupBy(p => p.Value).ToDictionary(g => g.Key, g => g.First().Key));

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

    /// <summary>Message boxes read right to left in Arabic, as the windows do.</summary>
    public static MessageBoxOptions Boxes => Ar ? MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign : 0;

    /// <summary>The English a control's text was set from.</summary>
    public static string English(Control c, string text) =>
        EnglishOf.TryGetValue(c, out var english) && Back(text) == english ? english : text;

    /// <summary>
    /// Translates a window's texts, its children's, its menus' and its list items now, and follows them: a text set
    /// later, or a child added later, is translated as it comes. Called again after a change of language, it turns
    /// them into the new one. An Arabic window reads right to left.
    /// </summary>
    public static void Translate(Control c)
    {
        // A text box holds what the user typed, which is never translated.
        if (c is TextBoxBase) return;
        if (c is Form form) { form.RightToLeft = Ar ? RightToLeft.Yes : RightToLeft.No; form.RightToLeftLayout = Ar; }
        Swap(c);
        if (c is ToolStrip strip) Swap(strip.Items);
        // The handlers are attached once per control, so calling Translate again after a change of
        // language doesn't stack them.
        if (!Followed.TryGetValue(c, out _))
        {
            Followed.Add(c, c);
            c.TextChanged += (_, _) => Swap(c);
            c.ControlAdded += (_, e) => Translate(e.Control);
        }
        if (c is ComboBox box)
            for (int i = 0; i < box.Items.Count; i++)
                if (box.Items[i] is string item && T(Back(item)) != item) box.Items[i] = T(Back(item));
        foreach (Control child in c.Controls) Translate(child);
    }

    private static void Swap(Control c)
    {
        // A combo box's Text is its selected item; its items are translated in Translate instead.
        if (c is ComboBox || string.IsNullOrEmpty(c.Text)) return;
        // The check stops TextChanged from looping: setting the text below raises TextChanged
        // again, which lands here and returns at once.
        if (EnglishOf.TryGetValue(c, out var english) && T(english) == c.Text) return;   // already ours
        // ConditionalWeakTable.Add throws on a key it already holds, so the old entry is removed
        // first.
        EnglishOf.Remove(c);
        EnglishOf.Add(c, english = Back(c.Text));
        if (T(english) != c.Text) c.Text = T(english);
    }

    private static void Swap(ToolStripItemCollection items)
    {
        foreach (ToolStripItem item in items)
        {
            // Back before T, so a menu already in Arabic turns back into English when the language
            // is English.
            item.Text = T(Back(item.Text));
            if (item is ToolStripDropDownItem menu) Swap(menu.DropDownItems);
        }
    }

    /// <summary>The English of a text shown in either language.</summary>
    private static string Back(string text) => text is not null && EnglishFor.Value.TryGetValue(text, out var english) ? english : text;
}
