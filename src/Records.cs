namespace Localka;

/// <summary>A computer running Localka, heard by discovery, found by a scan or added by hand.</summary>
public record Device(string Id, string Name, string Host, int Port, DateTime Seen)
{
    /// <summary>"host:port", IPv6 in brackets; <see cref="Lan.ParseAddress"/> reads it back.</summary>
    public string Address => (Host.Contains(':') && !Host.StartsWith('[') ? "[" + Host + "]" : Host) + ":" + Port;
}

/// <summary>A line of the device list.</summary>
public record DeviceRow(string Id, string Name, string Description, Device? Device, bool Invited);

/// <summary>A shared folder as the other side sees it (JSON of /api/shares).</summary>
public record RemoteShare(string Id, string Name);

/// <summary>A file or folder inside a share (JSON of /api/list).</summary>
public record FileEntry(string Name, bool IsDirectory, long Size, DateTime Modified);

/// <summary>What a pairing window shows: who, from where, the code both screens show.</summary>
public record PairPrompt(string Name, string Address, string Code, bool Remote);

/// <summary>A live invite; Uses is the number of connections left.</summary>
public record InviteInfo(string Id, string Label, DateTime Expires, int Uses);
