/*
 * Builds output file names for converted profiles and keeps them from landing on files that
 * already exist.
 */
namespace StreamDeckGalleon;

public static class OutputPathHelper
{
    private const string Extension = ".streamDeckProfile";

    /// <summary>
    /// Only the source's base name is used; for example "in/desk.streamDeckProfile" with folder
    /// "out" gives "out/desk - Galleon 100 SD.streamDeckProfile".
    /// </summary>
    public static string SuggestedPath(string sourcePath, string folder)
    {
        return Path.Combine(folder, $"{Path.GetFileNameWithoutExtension(sourcePath)} - Galleon 100 SD{Extension}");
    }

    public static string EnsureUnique(string path)
    {
        var folder = Path.GetDirectoryName(path) ?? string.Empty;
        var name = Path.GetFileNameWithoutExtension(path);
        var extension = Path.GetExtension(path);
        var candidate = path;
        // A free path is returned unchanged; otherwise "x (2)", "x (3)" and so on are tried until
        // one does not exist.
        for (var number = 2; File.Exists(candidate); number++)
        {
            candidate = Path.Combine(folder, $"{name} ({number}){extension}");
        }
        return candidate;
    }
}
