using System.Drawing.Text;
using System.Reflection;
using System.Runtime.InteropServices;
using Valnovik.Common;

namespace VeilBasic;

/// <summary>
/// Loads the bundled Montserrat Arabic fonts and swaps the stock Windows interface faces (Segoe UI and friends)
/// for them. When the bundle cannot be loaded nothing is swapped and the forms keep the faces they have.
/// </summary>
internal static class BrandFont
{
    private static readonly Dictionary<string, FontFamily> Families = new(StringComparer.Ordinal);
    private static readonly Dictionary<(float pt, int weight, FontStyle synth), Font?> Cache = new();

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    private static extern int AddFontResourceEx(string path, uint flags, IntPtr reserved);

    private static PrivateFontCollection _pfc;  // held for the process lifetime — disposing it unloads the fonts

    internal static bool Available { get; private set; }

    internal static void Load()
    {
        try
        {
            string dir = System.IO.Path.Combine(AppPaths.ForCurrentUser(Program.Product).LocalDataDir, "fonts");
            Directory.CreateDirectory(dir);

            _pfc = new PrivateFontCollection();
            Assembly asm = typeof(BrandFont).Assembly;
            foreach (string res in asm.GetManifestResourceNames().Where(n =>
                n.StartsWith("font.", StringComparison.Ordinal) && n.EndsWith(".ttf", StringComparison.Ordinal)))
            {
                // Extract to a real file: AddFontResourceEx needs a path, and the registration stays private
                // to this process, never installed system-wide.
                string file = System.IO.Path.Combine(dir, res.Substring("font.".Length));
                using (Stream s = asm.GetManifestResourceStream(res)!)
                {
                    // A file already on disk with the resource's length is reused, not rewritten
                    // on every start.
                    if (!File.Exists(file) || new FileInfo(file).Length != s.Length)
                    {
                        using FileStream fs = File.Create(file);
                        s.CopyTo(fs);
                    }
                }
                _pfc.AddFontFile(file);
                // The collection supplies the FontFamily objects. The private GDI registration
                // lets GDI text drawing in this process find the same faces by name.
                AddFontResourceEx(file, 0x10, IntPtr.Zero);  // FR_PRIVATE
            }
            foreach (FontFamily family in _pfc.Families)
            {
                Families[family.Name] = family;
            }

            // Get falls back to the regular family for any weight it can't find, so nothing is
            // swapped unless that family loaded.
            Available = Families.ContainsKey("Montserrat-Arabic");
        }
        catch
        {
            // Any failure, including one partway through the resources, leaves every form on its
            // stock faces.
            Available = false;
        }
    }

    /// <summary>Montserrat at the given size. weight picks the static instance:
    /// <c>&lt;=450</c> Regular, <c>&lt;=550</c> Medium, <c>&lt;=650</c> SemiBold, beyond that Bold.</summary>
    internal static Font? Get(float points, int weight, FontStyle extra = FontStyle.Regular)
    {
        if (!Available) return null;
        (string face, FontStyle synth) = weight switch
        {
            <= 450 => ("Montserrat-Arabic", FontStyle.Regular),
            <= 550 => ("Montserrat-Arabic Medium", FontStyle.Regular),
            <= 650 => ("Montserrat-Arabic SemiBold", FontStyle.Regular),
            _ => ("Montserrat-Arabic", FontStyle.Bold),
        };
        // Keep the weight axis ON the static instances: the face already carries the weight, so only the
        // italic/underline bits of `extra` may be synthesized (never re-do a weight the static lacks).
        synth |= extra & (FontStyle.Italic | FontStyle.Underline | FontStyle.Strikeout);

        // A weight whose face did not load falls back to the regular family, which is present
        // whenever Available is true.
        if (!Families.TryGetValue(face, out FontFamily family)) family = Families["Montserrat-Arabic"];
        // For example, 9.1pt becomes 9pt and 9.2pt becomes 9.25pt.
        float pt = MathF.Round(points * 4) / 4f;  // quantize sizes so the cache stays bounded
        lock (Cache)
        {
            // The key holds the requested weight, not the face, so 500 and 550 are separate
            // entries with equal fonts. Cached fonts are handed to every caller, so callers must
            // not dispose them.
            if (Cache.TryGetValue((pt, weight, synth), out Font cached)) return cached;
            // A style the family lacks falls back to Regular. A failed construction is not cached,
            // so the next call tries again.
            try { Font f = new(family, pt, family.IsStyleAvailable(synth) ? synth : FontStyle.Regular, GraphicsUnit.Point); Cache[(pt, weight, synth)] = f; return f; }
            catch (ArgumentException) { return null; }
        }
    }

    private static bool IsBrand(Font f) => f.Name.StartsWith("Montserrat-Arabic", StringComparison.Ordinal);

    /// <summary>The Montserrat twin of <paramref name="f"/> (weight and size preserved), or null if <paramref name="f"/>
    /// is not a face this swaps — INCLUDING when the bundle is unavailable: on a failed <see cref="Load"/> there is
    /// simply no twin, and every caller keeps the face the form already has. Shared by the window
    /// (<see cref="Apply(Control)"/>) and its menu strip (<see cref="Apply(ToolStripItem)"/>).
    /// </summary>
    internal static Font? Swap(Font f)
    {
        // A face that is already Montserrat gives null, so applying twice changes nothing.
        if (!Available || IsBrand(f)) return null;
        int weight;
        switch (f.Name)
        {
            case "Segoe UI": case "Microsoft Sans Serif": case "Tahoma":
            case "Segoe UI Variable Text": case "Segoe UI Variable Display": case "Segoe UI Variable":
                weight = 400; break;
            case "Segoe UI Semibold": case "Segoe UI Variable Display Semib": case "Segoe UI Variable Text Semibold":
                weight = 600; break;
            case "Segoe UI Semilight": case "Segoe UI Light":
                weight = 400; break;
            case "Segoe UI Black":
                weight = 700; break;
            default:
                return null;  // Consolas, Cascadia, user faces
        }
        // A bold stock face maps to 700, which Get renders as the regular family with synthesized
        // Bold.
        if (f.Bold) weight = 700;
        return Get(f.SizeInPoints, weight, f.Style);
    }

    /// <summary>Swap a window/dialog/panel's own face; children that have not overridden <c>Font</c> follow it.</summary>
    internal static void Apply(Control c)
    {
        Font? nf = Swap(c.Font);
        if (nf is not null && !ReferenceEquals(nf, c.Font)) c.Font = nf;
    }

    /// <inheritdoc cref="Apply(Control)" path="/summary"/>
    internal static void Apply(ToolStripItem it)
    {
        Font? nf = Swap(it.Font);
        if (nf is not null && !ReferenceEquals(nf, it.Font)) it.Font = nf;
    }
}
