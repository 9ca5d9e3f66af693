namespace BraviNia.Shared.Tests;

/// <summary>A new empty folder under the temporary folder, for one test.</summary>
static class TempDir
{
    public static string New() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "bn-" + Guid.NewGuid().ToString("N"))).FullName;
}
