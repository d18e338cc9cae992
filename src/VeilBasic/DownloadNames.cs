using System.Globalization;

namespace VeilBasic;

/// <summary>Names for saved files that never replace another: "a.pdf", then "a (1).pdf", "a (2).pdf"...</summary>
internal static class DownloadNames
{
    /// <summary>The full path in the folder for the file, the first one <paramref name="taken"/> says is free.</summary>
    public static string Unique(string folder, string fileName, Func<string, bool> taken)
    {
        var name = E2Contract.SafeName(fileName, "download");
        var stem = Path.GetFileNameWithoutExtension(name);
        var extension = Path.GetExtension(name);
        var path = Path.Combine(folder, name);
        for (var n = 1; taken(path); n++)
            path = Path.Combine(folder, stem + " (" + n.ToString(CultureInfo.InvariantCulture) + ")" + extension);
        return path;
    }
}
