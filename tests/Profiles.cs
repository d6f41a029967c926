/*
 * Writes archives from (entry name, text) pairs through Write, which Current uses to lay out a
 * package.json, a root manifest and, for every page, a manifest and a placeholder icon. Action,
 * Keys and Page only build JSON text, which tests nest into one another. Read parses every
 * manifest.json and package.json in an output archive and sorts them by path depth into a
 * Converted record, whose helpers walk from the root's page list to a page's controller and its
 * actions.
 */
using System.IO.Compression;
using System.Text.Json.Nodes;

namespace GalleonConvert.Tests;

// Builds small exported profiles for the tests and reads back what the converter wrote.
internal static class Profiles
{
    /// <summary>
    /// The name fills both the ActionID suffix and Name, so tests identify actions by name.
    /// </summary>
    public static string Action(string name, string uuid = "com.example.tool.run", string settings = "{}") =>
        $$"""{"ActionID":"id-{{name}}","Name":"{{name}}","UUID":"{{uuid}}","Settings":{{settings}},"States":[{}]}""";

    // Keys k0, k1, … in reading order on a five-column source; the key at index `blank` is left out.
    public static string Keys(int count, int blank = -1) =>
        "{" + string.Join(",", Enumerable.Range(0, count).Where(index => index != blank)
            .Select(index => $"\"{index % 5},{index / 5}\":{Action($"k{index}")}")) + "}";

    /// <summary>
    /// extraController goes straight after the Keypad controller, so it must begin with a comma.
    /// </summary>
    public static string Page(string name, string keys, string extraController = "") =>
        $$"""{"Name":"{{name}}","Controllers":[{"Type":"Keypad","Actions":{{keys}}}{{extraController}}]}""";

    // A current-format profile; every page except those whose ID starts with FOLDER is a main page.
    public static string Current(string folder, string model, params (string Id, string Manifest)[] pages)
    {
        var root = "Profiles/ROOT.sdProfile";
        // IDs are lower-cased in the page list while entry folders keep their case; FOLDER pages
        // are left out, so only an action pointing at them reaches them.
        var mainIds = string.Join(",", pages.Where(page => !page.Id.StartsWith("FOLDER")).Select(page => $"\"{page.Id.ToLowerInvariant()}\""));
        var entries = new List<(string, string)>
        {
            ("package.json", $$"""{"AppVersion":"6.8.0","DeviceModel":"{{model}}","RequiredPlugins":["com.example.tool"]}"""),
            ($"{root}/manifest.json", $$$"""{"Name":"Desk","Device":{"Model":"{{{model}}}"},"Pages":{"Current":"00000000-0000-0000-0000-000000000000","Default":"{{{pages[0].Id.ToLowerInvariant()}}}","Pages":[{{{mainIds}}}]}}"""),
        };
        foreach (var (id, manifest) in pages)
        {
            entries.Add(($"{root}/Profiles/{id}/manifest.json", manifest));
            // A 200-character placeholder icon that each page's copies and the damaged-archive
            // test both rely on.
            entries.Add(($"{root}/Profiles/{id}/Images/icon.png", new string('A', 200)));
        }
        // Always the same file name, which ProgramTests passes on the command line.
        return Write(Path.Combine(folder, "desk.streamDeckProfile"), [.. entries]);
    }

    public static string Write(string path, params (string Name, string Content)[] entries)
    {
        using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, content) in entries)
        {
            // CreateEntry allows repeated names, which lets a test write an archive with duplicate
            // entries.
            using var writer = new StreamWriter(archive.CreateEntry(name).Open());
            writer.Write(content);
        }
        return path;
    }

    public static Converted Read(string path)
    {
        using var archive = ZipFile.OpenRead(path);
        // Keyed by full entry path; ToDictionary throws if the output repeats a path.
        var json = archive.Entries.Where(entry => entry.Name == "manifest.json" || entry.Name == "package.json")
            .ToDictionary(entry => entry.FullName, entry => JsonNode.Parse(entry.Open())!.AsObject());
        // Only the root manifest has two slashes ("Profiles/X/manifest.json"), and Single throws
        // unless there is exactly one.
        var rootPath = json.Keys.Single(name => name.Count(character => character == '/') == 2);
        // Page manifests sit four slashes deep, under Profiles/root/Profiles/ID/, and are keyed by
        // the lower-cased ID so they match the root's page list.
        var pages = json.Where(item => item.Key.Count(character => character == '/') == 4)
            .ToDictionary(item => item.Key.Split('/')[3].ToLowerInvariant(), item => item.Value);
        return new Converted(json["package.json"], json[rootPath], pages, archive.Entries.Select(entry => entry.FullName).ToList());
    }
}

internal sealed record Converted(JsonObject Package, JsonObject Root, Dictionary<string, JsonObject> Pages, List<string> Entries)
{
    /// <summary>
    /// Only the pages in the root's list, in order; folder pages are reached through the IDs in
    /// actions instead.
    /// </summary>
    public List<string> PageOrder => Root["Pages"]!["Pages"]!.AsArray().Select(id => id!.GetValue<string>()).ToList();

    /// <summary>
    /// Single throws when a page has no controller of the type or more than one.
    /// </summary>
    public JsonObject Controller(string pageId, string type = "Keypad") =>
        Pages[pageId]["Controllers"]!.AsArray().Single(controller => (string)controller!["Type"]! == type)!.AsObject();

    // The names of the actions on a page's controller, by coordinate.
    public Dictionary<string, string?> Names(string pageId, string type = "Keypad") =>
        Controller(pageId, type)["Actions"]?.AsObject().ToDictionary(item => item.Key, item => (string?)item.Value!["Name"])
        ?? [];
}
