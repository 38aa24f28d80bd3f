/*
 * Stores user preferences as JSON under the local application data folder, falling back to
 * defaults when the file is missing, unreadable or malformed. The download folder falls back to
 * Downloads, or Documents, when unset or gone.
 */
using System;
using System.IO;
using System.Text.Json;

namespace Localka;

public sealed class AppSettings
{
    public bool Dark { get; set; } = true;

    public bool AcceptRequests { get; set; } = true;

    /// <summary>Empty falls back to <see cref="DefaultDownloadFolder"/>.</summary>
    public string? DownloadFolder { get; set; }

    public bool AllowInternet { get; set; }

    public string? PublicAddress { get; set; }

    public static string DirectoryPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Localka");

    /// <summary>
    /// The Downloads folder in the user's profile, or Documents when it does not exist.
    /// </summary>
    public static string DefaultDownloadFolder
    {
        get
        {
            string downloads = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            if (Directory.Exists(downloads)) return downloads;
            return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        }
    }

    /// <summary>The chosen folder while that folder is still there, the default one otherwise.</summary>
    public string ResolveDownloadFolder()
    {
        try
        {
            // A blank or vanished folder, or a path that makes these calls throw, is ignored so
            // the caller gets the default instead.
            if (!string.IsNullOrWhiteSpace(DownloadFolder) && Directory.Exists(DownloadFolder))
                return Path.GetFullPath(DownloadFolder);
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException) { }
        return DefaultDownloadFolder;
    }

    public static AppSettings Load()
    {
        // A file holding the JSON literal null deserializes to null, hence the fallback to fresh
        // defaults.
        try { return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(Path.Combine(DirectoryPath, "settings.json"))) ?? new(); }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return new(); }
    }

    public void Save()
    {
        // Created here because Load tolerates the folder being absent.
        Directory.CreateDirectory(DirectoryPath);
        string final = Path.Combine(DirectoryPath, "settings.json");
        string temp = final + ".tmp";
        // Writing the side file first leaves the previous settings.json intact if serialization or
        // writing fails.
        File.WriteAllText(temp, JsonSerializer.Serialize(this));
        File.Move(temp, final, overwrite: true);
    }
}
