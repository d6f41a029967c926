/*
 * Builds a profile in the test's temporary folder and then launches galleon-convert.dll under
 * dotnet with that folder as the working directory, so relative names given on the command line
 * resolve inside it. Each test checks the exit code (0 on success, 1 when any profile fails, 2 for
 * usage errors), the text printed to stdout and stderr, and the archives left in the folder, which
 * Profiles.Read opens.
 */
using System.Diagnostics;

namespace GalleonConvert.Tests;

// Runs the built galleon-convert the way a user does and reads what it prints and writes.
public sealed class ProgramTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("galleon-program-").FullName;

    public void Dispose() => Directory.Delete(folder, recursive: true);

    private (int Code, string Output, string Error) Run(params string[] arguments)
    {
        var start = new ProcessStartInfo("dotnet")
        {
            WorkingDirectory = folder,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // The program's dll is expected in the test assembly's own output folder.
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "galleon-convert.dll"));
        foreach (var argument in arguments)
        {
            start.ArgumentList.Add(argument);
        }
        using var process = Process.Start(start)!;
        // Stderr is drained in the background while stdout is read, so a child that fills one pipe
        // cannot stall waiting on the other.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output, error.Result);
    }

    /// <summary>
    /// Key b sits at source "4,0", reading-order index 4, which normally lands at Galleon "1,1".
    /// </summary>
    private string SimpleProfile() =>
        Profiles.Current(folder, "20GAA9901", ("MAIN", Profiles.Page("Main", $$"""{"0,0":{{Profiles.Action("a")}},"4,0":{{Profiles.Action("b")}}}""")));

    /// <summary>
    /// The default matches OutputPathHelper.SuggestedPath for desk.streamDeckProfile beside the
    /// source.
    /// </summary>
    private string Converted(string name = "desk - Galleon 100 SD.streamDeckProfile") => Path.Combine(folder, name);

    /// <summary>
    /// With no arguments, or with -h among other arguments, usage is printed, nothing is written
    /// and the named profile need not exist.
    /// </summary>
    [Theory]
    [InlineData]
    [InlineData("desk.streamDeckProfile", "-o", "-h")]
    public void HelpPrintsUsageAndExitsZero(params string[] arguments)
    {
        var (code, output, _) = Run(arguments);

        Assert.Equal(0, code);
        Assert.Contains("galleon-convert <profile> [more profiles] [options]", output);
        Assert.Empty(Directory.GetFiles(folder));
    }

    [Fact]
    public void ConvertsCurrentProfileBesideTheSource()
    {
        // A has 12 actions with slot 1 empty, B has a goto and a folder opener, and folder F has
        // 13 keys but is not a main page.
        var source = Profiles.Current(folder, "20GAA9901",
            ("MAIN-A", Profiles.Page("A", Profiles.Keys(13, blank: 1))),
            ("MAIN-B", Profiles.Page("B", $$"""
                {"0,0":{{Profiles.Action("goto", "com.elgato.streamdeck.page.goto", """{"PageIndex":1}""")}},
                 "1,0":{{Profiles.Action("open", "com.elgato.streamdeck.profile.openchild", """{"ProfileUUID":"folder-f"}""")}}}
                """)),
            ("FOLDER-F", Profiles.Page("F", Profiles.Keys(13))));
        var before = File.ReadAllBytes(source);

        var (code, output, _) = Run("desk.streamDeckProfile");

        Assert.Equal(0, code);
        Assert.Contains($"✓ {Converted()}", output);
        // 12 + 2 + 13 = 27 actions; A splits into 2 pages, B stays 1 and F splits into 2, giving
        // 5.
        Assert.Contains("27 actions preserved; 3 source pages → 5 Galleon pages", output);
        // The source archive is only read, never changed.
        Assert.Equal(before, File.ReadAllBytes(source));
        var result = Profiles.Read(Converted());
        Assert.Equal("GRETSCH", (string?)result.Package["DeviceModel"]);
        // The source's own plugin stays first, followed by the navigation plugins that the added
        // actions need.
        Assert.Equal(
            ["com.example.tool", "com.elgato.streamdeck.page", "com.elgato.streamdeck.profile.openchild", "com.elgato.streamdeck.profile.backtoparent"],
            result.Package["RequiredPlugins"]!.AsArray().Select(plugin => (string?)plugin));
        Assert.Equal("Desk — Galleon 100 SD", (string?)result.Root["Name"]);

        // A's two pages come before B, and folder pages are not in the list.
        var (first, second, pageB) = (result.PageOrder[0], result.PageOrder[1], result.PageOrder[2]);
        Assert.Equal(first, (string?)result.Root["Pages"]!["Default"]);
        var firstKeys = result.Names(first);
        // Twelve slots minus Next Page; the blank source key stays empty at "1,0" because empty
        // slots are kept by default.
        Assert.Equal(11, firstKeys.Count);
        Assert.False(firstKeys.ContainsKey("1,0"));
        // k2 to k10 keep their reading-order index, placed at column index % 3 and row index / 3.
        Assert.All(Enumerable.Range(2, 9), index => Assert.Equal($"k{index}", firstKeys[$"{index % 3},{index / 3}"]));
        Assert.Equal("Next Page", firstKeys["2,3"]);
        Assert.Equal(new Dictionary<string, string?> { ["0,0"] = "k11", ["1,0"] = "k12", ["0,3"] = "Previous Page" }, result.Names(second));
        // Each split page gets its own copy of the page image.
        Assert.Contains(result.Entries, entry => entry.EndsWith($"{second.ToUpperInvariant()}/Images/icon.png"));

        var pageBActions = result.Controller(pageB)["Actions"]!;
        // Goto index 1 (B) becomes 2 because A now fills output pages 0 and 1.
        Assert.Equal(2, (int)pageBActions["0,0"]!["Settings"]!["PageIndex"]!);
        var folderId = (string)pageBActions["1,0"]!["Settings"]!["ProfileUUID"]!;
        // The overflowing folder page continues through a "More" child page rather than Next Page.
        var more = result.Controller(folderId)["Actions"]!["2,3"]!;
        Assert.Equal("More", (string?)more["Name"]);
        var moreTarget = (string)more["Settings"]!["ProfileUUID"]!;
        Assert.Equal("Previous", result.Names(moreTarget)["0,3"]);
        // The continuation page goes back with backtoparent at "0,3".
        Assert.Equal("com.elgato.streamdeck.profile.backtoparent", (string?)result.Controller(moreTarget)["Actions"]!["0,3"]!["UUID"]);
    }

    [Fact]
    public void CompactPacksOccupiedActions()
    {
        SimpleProfile();

        Assert.Equal(0, Run("desk.streamDeckProfile", "--compact").Code);

        var result = Profiles.Read(Converted());
        // Compact ignores source positions, so b moves from its default "1,1" to "1,0" next to a.
        Assert.Equal(new Dictionary<string, string?> { ["0,0"] = "a", ["1,0"] = "b" }, result.Names(result.PageOrder[0]));
    }

    [Fact]
    public void KeepNameLeavesTheProfileName()
    {
        SimpleProfile();

        Assert.Equal(0, Run("desk.streamDeckProfile", "--keep-name").Code);

        Assert.Equal("Desk", (string?)Profiles.Read(Converted()).Root["Name"]);
    }

    [Fact]
    public void OutputWritesIntoTheFolder()
    {
        SimpleProfile();

        // The relative folder "out" is resolved against the working directory and created there.
        var (code, output, _) = Run("desk.streamDeckProfile", "--output", "out");

        Assert.Equal(0, code);
        var expected = Converted("out/desk - Galleon 100 SD.streamDeckProfile");
        Assert.Contains($"✓ {expected}", output);
        Assert.True(File.Exists(expected));
        Assert.False(File.Exists(Converted()));
    }

    [Fact]
    public void ExistingOutputIsKeptUnlessOverwriting()
    {
        SimpleProfile();
        Run("desk.streamDeckProfile");
        var first = File.ReadAllBytes(Converted());

        // Without --overwrite the second run goes to "(2)" and leaves the first file as it was.
        var (_, output, _) = Run("desk.streamDeckProfile");
        Assert.Contains($"✓ {Converted("desk - Galleon 100 SD (2).streamDeckProfile")}", output);
        Assert.Equal(first, File.ReadAllBytes(Converted()));

        Assert.Equal(0, Run("desk.streamDeckProfile", "--overwrite").Code);
        // Overwriting rewrites the first file in place, so the folder holds only the source, the
        // first output and the "(2)" copy.
        Assert.NotEqual(first, File.ReadAllBytes(Converted()));
        Assert.Equal(3, Directory.GetFiles(folder).Length);
    }

    [Fact]
    public void ReportsEachProfileAndFailsWhenOneFails()
    {
        SimpleProfile();
        File.WriteAllText(Path.Combine(folder, "broken.streamDeckProfile"), "not a zip");

        // The broken file is first, yet the second profile is still converted; failures go to
        // stderr and successes to stdout.
        var (code, output, error) = Run("broken.streamDeckProfile", "desk.streamDeckProfile");

        Assert.Equal(1, code);
        Assert.Contains("✗ broken.streamDeckProfile: Could not convert 'broken.streamDeckProfile'", error);
        Assert.Contains($"✓ {Converted()}", output);
        Assert.Contains("Note: Plugin actions were preserved", output);
    }

    [Theory]
    [InlineData("Error: Unknown option: --bogus", "desk.streamDeckProfile", "--bogus")]
    [InlineData("Error: --output requires a directory.", "desk.streamDeckProfile", "-o")]
    [InlineData("Error: Provide at least one .streamDeckProfile file.", "--compact")]
    public void UsageErrorsExitTwo(string message, params string[] arguments)
    {
        var (code, _, error) = Run(arguments);

        // Usage errors exit 2 and end with a hint to run --help.
        Assert.Equal(2, code);
        Assert.Contains(message, error);
        Assert.Contains("Run galleon-convert --help for usage.", error);
    }
}
