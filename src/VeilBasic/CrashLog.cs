using Valnovik.Common;

namespace VeilBasic;

/// <summary>Errors the user never sees, kept in crash.log in the data folder for Copy Diagnostics and support.</summary>
internal static class CrashLog
{
    private static readonly object Gate = new();

    public static string FilePath => Path.Combine(AppPaths.ForCurrentUser(Program.Product).LocalDataDir, "crash.log");

    public static void Write(Exception e)
    {
        // A log that can't be written never throws into the caller.
        try
        {
            // The lock stops entries written from two threads in this process from interleaving.
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.AppendAllText(FilePath, $"{DateTime.UtcNow:u} {Program.Product.Version} {e}\n\n");
            }
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException) { }
    }
}
