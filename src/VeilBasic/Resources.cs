namespace VeilBasic;

/// <summary>The files built into Veil E2 (the page scripts), read by their manifest resource names.</summary>
internal static class Resources
{
    /// <summary>Where they are read from: this assembly's manifest. Tests hand in their own files.</summary>
    internal static Func<string, Stream?> Open = name => typeof(Resources).Assembly.GetManifestResourceStream(name);

    /// <summary>The file's text, or "" when there is no such file.</summary>
    public static string Text(string resourceName)
    {
        using var stream = Open(resourceName);
        if (stream is null) return "";
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
