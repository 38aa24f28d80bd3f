using System.Net;

namespace Localka.Tests;

public sealed class LanTests
{
    /// <summary>
    /// Surrounding spaces are trimmed, a bare host gets port 45832, and a bare IPv6 host gets
    /// brackets.
    /// </summary>
    [Theory]
    [InlineData("192.168.1.5:45832", "https://192.168.1.5:45832/")]
    [InlineData(" pc-name ", "https://pc-name:45832/")]
    [InlineData("[::1]:5000", "https://[::1]:5000/")]
    [InlineData("fe80::1", "https://[fe80::1]:45832/")]
    public void ParseAddressReadsHostAndPort(string text, string expected) => Assert.Equal(new Uri(expected), Lan.ParseAddress(text));

    /// <summary>
    /// Empty text, a non-numeric port, a port over 65535, an unclosed bracket, a space, and a
    /// second colon are all refused with a message.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("host:port")]
    [InlineData("host:70000")]
    [InlineData("[::1")]
    [InlineData("a b")]
    [InlineData("1.2.3.4:5:6")]
    public void ParseAddressRefusesBadText(string text) =>
        Assert.False(string.IsNullOrEmpty(Assert.Throws<ArgumentException>(() => Lan.ParseAddress(text)).Message));

    [Fact]
    public void ADevicesAddressReadsBack() =>
        Assert.Equal(new Uri("https://[::1]:5000/"), Lan.ParseAddress(new Device("a", "b", "::1", 5000, DateTime.UtcNow).Address));

    /// <summary>
    /// 172.16/12 ends at 172.31, so 172.32 is public. A mapped IPv4 address is judged by its IPv4
    /// part, and fd00::/8 and fe80:: count as local.
    /// </summary>
    [Theory]
    [InlineData("10.1.2.3", true)]
    [InlineData("172.31.0.1", true)]
    [InlineData("172.32.0.1", false)]
    [InlineData("192.168.0.1", true)]
    [InlineData("169.254.1.1", true)]
    [InlineData("8.8.8.8", false)]
    [InlineData("::ffff:192.168.1.2", true)]
    [InlineData("::ffff:8.8.8.8", false)]
    [InlineData("fe80::1", true)]
    [InlineData("fd12::1", true)]
    [InlineData("2001:db8::1", false)]
    public void IsLocalTellsPrivateFromPublic(string address, bool local) => Assert.Equal(local, Lan.IsLocal(IPAddress.Parse(address)));
}

public sealed class DownloadTests
{
    [Theory]
    [InlineData(@"../dir\a.txt", "a.txt")]
    [InlineData("a<b>:c|?*\".txt. .", "a_b__c____.txt")]
    [InlineData(null, "Файл")]
    public void SanitizeKeepsOneSafeName(string? name, string expected) => Assert.Equal(expected, Download.Sanitize(name, "Файл"));

    /// <summary>
    /// The filename* form wins over the plain filename. A header without any name gives null.
    /// </summary>
    [Theory]
    [InlineData("attachment; filename=\"plain.txt\"; filename*=UTF-8''%D0%BE%D1%82%D1%87%D1%91%D1%82.txt", "отчёт.txt")]
    [InlineData("attachment; filename=\"plain.txt\"", "plain.txt")]
    [InlineData("attachment", null)]
    public void NameFromPrefersFilenameStar(string? header, string? expected) => Assert.Equal(expected, Download.NameFrom(header));

    [Fact]
    public void UniquePathNumbersAClash()
    {
        using var temp = new TempFolder();
        Assert.Equal(temp.Combine("a.txt"), Download.UniquePath(temp.Path, "a.txt"));
        File.WriteAllText(temp.Combine("a.txt"), "");
        File.WriteAllText(temp.Combine("a (1).txt"), "");
        // Numbering skips taken numbers: with "a (1).txt" present, the next free name is "a
        // (2).txt".
        Assert.Equal(temp.Combine("a (2).txt"), Download.UniquePath(temp.Path, "a.txt"));
    }
}
