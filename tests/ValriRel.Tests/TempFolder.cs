namespace ValriRel.Tests;

/// <summary>Carpeta temporal propia de una prueba, borrada al terminar.</summary>
public sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("valrirel-").FullName;

    public string File(string name) => System.IO.Path.Combine(Path, name);

    /// <summary>
    /// Recursive, so files the test left behind go too.
    /// </summary>
    public void Dispose() => Directory.Delete(Path, true);
}
