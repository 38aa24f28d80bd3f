namespace Localka.Tests;

/// <summary>A folder of its own for each test, removed afterwards.</summary>
public sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("localka-test-").FullName;

    public string Combine(params string[] parts) => System.IO.Path.Combine([Path, .. parts]);

    public void Dispose()
    {
        // Deletion failures are ignored so a file still held open does not fail a test that
        // passed.
        try { Directory.Delete(Path, true); } catch (IOException) { }
    }
}
