namespace PriveVia.Tests;

/// <summary>A temporary folder for the small files a test writes.</summary>
internal sealed class TestFiles : IDisposable
{
    /// <summary>
    /// Each instance gets a fresh uniquely named folder, so parallel tests never share files.
    /// </summary>
    public string Folder { get; } = Directory.CreateTempSubdirectory("privevia-tests-").FullName;

    public string Write(string name, string text)
    {
        string path = Path.Combine(Folder, name);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// A recursive delete removes everything the test wrote.
    /// </summary>
    public void Dispose() => Directory.Delete(Folder, true);
}
