using System.IO;
using System.Text.Json;

namespace Localka;

/// <summary>A shared folder: its name is the folder's own.</summary>
public record SharedFolder(string Id, string Name, string Path);

/// <summary>The shared folders, kept as JSON; each has a token that is cancelled when it is removed.</summary>
public sealed class ShareStore
{
    /// <summary>
    /// The gate guards both folders and tokens; every folder in the list has a token under the same
    /// id.
    /// </summary>
    private readonly string path;
    private readonly object gate = new();
    private readonly List<SharedFolder> folders = [];
    private readonly Dictionary<string, CancellationTokenSource> tokens = [];

    /// <summary>A sentence for the user when the file exists but could not be read, else null.</summary>
    public string? LoadWarning { get; }

    public ShareStore(string path)
    {
        this.path = path;
        try
        {
            // A missing file means no shares and no warning. An unreadable or malformed file
            // leaves the list empty and sets LoadWarning.
            if (File.Exists(path))
                foreach (var folder in JsonSerializer.Deserialize<List<SharedFolder>>(File.ReadAllText(path)) ?? [])
                    Put(folder);
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            LoadWarning = "Не удалось прочитать список общих папок (" + e.Message + "). Добавьте папки заново.";
        }
    }

    /// <summary>
    /// Returns a copy, so callers can iterate while others add or remove.
    /// </summary>
    public List<SharedFolder> All() { lock (gate) return [.. folders]; }

    public SharedFolder Add(string folder)
    {
        // The path is normalised and its trailing separator dropped, so "C:\a\" and "C:\a" count
        // as the same share. Duplicates are matched case-insensitively.
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        if (!Directory.Exists(full)) throw new DirectoryNotFoundException("Папка не найдена: " + full);
        lock (gate)
        {
            var existing = folders.FirstOrDefault(f => string.Equals(f.Path, full, StringComparison.OrdinalIgnoreCase));
            if (existing != null) return existing;
            var name = new DirectoryInfo(full).Name;
            // The id is the first 12 hex digits of a GUID.
            var added = Put(new SharedFolder(Guid.NewGuid().ToString("N")[..12], name, full));
            try { Save(); }
            catch { folders.Remove(added); tokens.Remove(added.Id); throw; } // not saved: not shared
            return added;
        }
    }

    public void Remove(string id)
    {
        lock (gate)
        {
            folders.RemoveAll(f => f.Id == id);
            // Cancelling reaches every List and transfer that got this token from Resolve.
            if (tokens.Remove(id, out var token)) token.Cancel();
            Save();
        }
    }

    /// <summary>
    /// The absolute path of a '/'-separated path inside a share, and the share's token. A path that
    /// leaves the share or passes through a link throws UnauthorizedAccessException.
    /// </summary>
    public (string Absolute, CancellationToken Expires) Resolve(string id, string relative)
    {
        SharedFolder folder; CancellationToken expires;
        lock (gate)
        {
            folder = folders.FirstOrDefault(f => f.Id == id) ?? throw new KeyNotFoundException("Общая папка не найдена.");
            // This cannot miss, because Put always adds the folder and its token together.
            expires = tokens[id].Token;
        }
        var root = Path.GetFullPath(folder.Path);
        // GetFullPath collapses "..", so escape is judged on the result. For example,
        // "../secret.txt" gives inside "..\secret.txt", which is refused.
        var absolute = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        var inside = Path.GetRelativePath(root, absolute);
        if (inside == ".") return (root, expires);
        if (inside == ".." || inside.StartsWith(".." + Path.DirectorySeparatorChar) || Path.IsPathRooted(inside))
            throw new UnauthorizedAccessException("Путь выходит за пределы общей папки.");
        var current = root;
        // Each existing step is checked for a reparse point, so a junction or symlink inside the
        // share cannot lead outside it. Steps that do not exist yet are allowed.
        foreach (var part in inside.Split(Path.DirectorySeparatorChar))
        {
            current = Path.Combine(current, part);
            var attributes = new FileInfo(current).Attributes; // -1 when it does not exist
            if ((int)attributes != -1 && (attributes & FileAttributes.ReparsePoint) != 0)
                throw new UnauthorizedAccessException("Путь проходит через ссылку.");
        }
        return (absolute, expires);
    }

    /// <summary>The entries of a folder inside a share, folders first; links are left out.</summary>
    public FileEntry[] List(string id, string path, CancellationToken token)
    {
        var (absolute, expires) = Resolve(id, path);
        var rows = new List<FileEntry>();
        foreach (var entry in new DirectoryInfo(absolute).EnumerateFileSystemInfos())
        {
            token.ThrowIfCancellationRequested(); expires.ThrowIfCancellationRequested();
            // A hard cap of 25000 entries bounds the memory and the JSON of one listing.
            if (rows.Count >= 25000) throw new IOException("В папке слишком много файлов.");
            try
            {
                if ((entry.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                rows.Add(new(entry.Name, entry is DirectoryInfo, (entry as FileInfo)?.Length ?? 0, entry.LastWriteTimeUtc));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        // Sorting descending on IsDirectory puts true first, so folders lead.
        return rows.OrderByDescending(f => f.IsDirectory).ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    private SharedFolder Put(SharedFolder folder)
    {
        folders.Add(folder);
        tokens[folder.Id] = new CancellationTokenSource();
        return folder;
    }

    private void Save()
    {
        // Writing a temp file and then moving it over means an interrupted write leaves the
        // previous list intact.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        string temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(folders));
        File.Move(temp, path, overwrite: true);
    }
}
