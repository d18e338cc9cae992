using System.Text.Json.Nodes;
using Valnovik.Common;

namespace VeilBasic;

/// <summary>
/// Saving one chat's media: the page sends each file in base64 chunks, numbered from 0, the last one marked. A file is
/// put together in the temp folder and moved into the chosen folder, under a name no other file there has, only once
/// its last chunk is in; a file left unfinished is thrown away. One job at a time.
/// </summary>
internal sealed class MediaJobs(string tempFolder) : IDisposable
{
    private string? _folder;
    private int _files;
    private string? _partial;
    private string _name = "";
    private double _nextSeq;

    /// <summary>Opens a job on the folder the user chose; null means the user cancelled.</summary>
    public JsonObject Begin(JsonNode? id, string? chosenFolder)
    {
        Close();
        if (chosenFolder is null) return new() { ["id"] = id?.DeepClone(), ["ok"] = false, ["cancelled"] = true };
        _folder = chosenFolder;
        return new() { ["id"] = id?.DeepClone(), ["ok"] = true, ["folder"] = chosenFolder };
    }

    /// <summary>Null when the chunk was taken; otherwise the error reply (no open job, a chunk out of order, bad data,
    /// a file that couldn't be written). After an error the file starts again at chunk 0.</summary>
    public JsonObject? Chunk(JsonNode? id, string name, string mime, double seq, bool last, string data)
    {
        if (_folder is null) return Error(id, "no-job");
        if (seq != 0 && seq != _nextSeq) { Discard(); return Error(id, "order"); }
        byte[] bytes;
        try { bytes = Convert.FromBase64String(data); }
        catch (FormatException) { bytes = []; }
        if (bytes.Length == 0) { Discard(); return Error(id, "data"); }
        try
        {
            if (seq == 0)
            {
                Discard();
                Directory.CreateDirectory(tempFolder);
                _partial = Path.Combine(tempFolder, Guid.NewGuid().ToString("N") + ".part");
                _name = FileName(name, mime);
            }
            using (var file = new FileStream(_partial!, FileMode.Append)) file.Write(bytes, 0, bytes.Length);
            _nextSeq = seq + 1;
            if (!last) return null;
            Directory.CreateDirectory(_folder);
            File.Move(_partial!, DownloadNames.Unique(_folder, _name, File.Exists));
            _partial = null;
            _nextSeq = 0;
            _files++;
            return null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Discard();
            return Error(id, "write");
        }
    }

    /// <summary>Closes the job: the folder and how many files were saved into it.</summary>
    public JsonObject End(JsonNode? id)
    {
        if (_folder is null) return Error(id, "no-job");
        var reply = new JsonObject { ["id"] = id?.DeepClone(), ["ok"] = true, ["folder"] = _folder, ["files"] = _files };
        Close();
        return reply;
    }

    public void Close()
    {
        Discard();
        _folder = null;
        _files = 0;
    }

    /// <summary>While a job is open, a download the page starts goes into its folder too, under a free name.</summary>
    public string? Route(string suggestedFileName, Func<string, bool> taken)
        => _folder is null ? null : DownloadNames.Unique(_folder, suggestedFileName, p => taken(p) || File.Exists(p));

    /// <summary>A routed download has ended; it counts when it was saved into the open job's folder.</summary>
    public void RoutedDone(string folder, bool ok)
    {
        if (ok && AppPaths.SamePath(folder, _folder)) _files++;
    }

    public void Dispose()
    {
        Close();
        try { if (Directory.Exists(tempFolder)) Directory.Delete(tempFolder, true); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    private void Discard()
    {
        if (_partial is not null)
            try { File.Delete(_partial); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        _partial = null;
        _nextSeq = 0;
    }

    /// <summary>The page's name for the file, with an extension from its type when it has none.</summary>
    private static string FileName(string name, string mime)
    {
        var safe = E2Contract.SafeName(Path.GetFileName(name.Replace('\\', '/')), "media");
        if (Path.HasExtension(safe)) return safe;
        var sub = mime.Split('/').ElementAtOrDefault(1)?.Split(';')[0].Trim().ToLowerInvariant() ?? "";
        if (sub == "jpeg") sub = "jpg";
        return sub.Length is > 0 and <= 5 && sub.All(char.IsLetterOrDigit) ? safe + "." + sub : safe;
    }

    private static JsonObject Error(JsonNode? id, string error) => new() { ["id"] = id?.DeepClone(), ["ok"] = false, ["error"] = error };
}
