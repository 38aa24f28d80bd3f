using System.IO;
using System.Net.Http.Headers;

namespace Localka;

/// <summary>Names and paths of downloaded files.</summary>
public static class Download
{
    private static readonly char[] Forbidden = [.. "<>:\"/\\|?*", .. Enumerable.Range(0, 32).Select(c => (char)c)];

    /// <summary>The last path segment, with the characters Windows refuses replaced; the fallback when nothing is left.</summary>
    public static string Sanitize(string? name, string fallback)
    {
        name ??= "";
        name = name[(name.LastIndexOfAny(['/', '\\']) + 1)..];
        name = string.Concat(name.Select(c => Forbidden.Contains(c) ? '_' : c)).TrimEnd('.', ' ');
        return name.Trim().Length == 0 ? fallback : name;
    }

    /// <summary>The file name of a Content-Disposition header: filename* before filename; null when there is none.</summary>
    public static string? NameFrom(string? contentDisposition)
    {
        if (!ContentDispositionHeaderValue.TryParse(contentDisposition, out var header)) return null;
        var name = header.FileNameStar ?? header.FileName?.Trim('"');
        return string.IsNullOrEmpty(name) ? null : name;
    }

    /// <summary>The path for the name in the folder, or "name (1).ext", "name (2).ext"… the first that is free.</summary>
    public static string UniquePath(string folder, string name)
    {
        string path = Path.Combine(folder, name);
        string stem = Path.GetFileNameWithoutExtension(name), extension = Path.GetExtension(name);
        for (int number = 1; File.Exists(path) || Directory.Exists(path); number++)
            path = Path.Combine(folder, $"{stem} ({number}){extension}");
        return path;
    }
}
