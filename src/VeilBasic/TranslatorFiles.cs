namespace VeilBasic;

/// <summary>
/// The on-device translator: the page, transformers.js and an ONNX translation model the user places in the
/// translator folder beside Veil E2. Nothing is fetched while running and none of it is shipped.
/// </summary>
internal static class TranslatorFiles
{
    /// <summary>The folder, when the page, the library and a model are all there; otherwise null.</summary>
    public static string? Folder()
    {
        var folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "translator");
        var models = Path.Combine(folder, "models");
        return File.Exists(Path.Combine(folder, "index.html")) && File.Exists(Path.Combine(folder, "transformers.min.js"))
               && Directory.Exists(models) && Directory.EnumerateFiles(models, "*", SearchOption.AllDirectories).Any()
            ? folder : null;
    }
}
