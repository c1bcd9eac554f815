namespace ObbeRa.Tests;

/// <summary>
/// Files and folders for one test run, under a fresh temporary folder.
/// </summary>
internal static class TestFiles
{
    private static readonly string Root = System.IO.Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "obbera-tests", Guid.NewGuid().ToString("N"))).FullName;

    public static string Directory(string name) => System.IO.Directory.CreateDirectory(Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N"))).FullName;

    public static string Write(string name, string text)
    {
        var path = Path.Combine(Directory("file"), name);
        File.WriteAllText(path, text);
        return path;
    }
}
