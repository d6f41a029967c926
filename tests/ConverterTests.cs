/*
 * Calls ProfileConverter.Convert directly on small archives built by Profiles, converting each
 * into a fixed output path in the test's own temporary folder and checking both the returned
 * ConversionResult and the archive read back. The Galleon keypad here is three columns by four
 * rows, so source keys are re-laid in reading order and spill onto extra pages. The cases cover
 * page splitting, dial spreading, upgrading a legacy export, inferring an unknown model's layout,
 * and rejecting bad paths and archives without leaving files behind.
 */
using StreamDeckGalleon;

namespace GalleonConvert.Tests;

public sealed class ConverterTests : IDisposable
{
    /// <summary>
    /// xUnit makes one instance per test, so every test gets its own fresh folder, and Dispose
    /// deletes it with everything in it.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("galleon-converter-").FullName;

    public void Dispose() => Directory.Delete(folder, recursive: true);

    private string Output => Path.Combine(folder, "converted.streamDeckProfile");

    [Fact]
    public void ReturnsCountsAndNotes()
    {
        // Thirteen keys overflow the twelve Galleon slots, so Main becomes two pages; with the
        // folder page that gives 3 output pages from 2 source pages, and 13 + 2 = 15 preserved
        // actions.
        var source = Profiles.Current(folder, "20GAA9901", ("MAIN", Profiles.Page("Main", Profiles.Keys(13))), ("FOLDER", Profiles.Page("Folder", Profiles.Keys(2))));

        var result = ProfileConverter.Convert(source, Output);

        Assert.Equal((source, Output, 1, 2, 3, 15), (result.InputPath, result.OutputPath, result.ProfilesConverted, result.SourcePages, result.OutputPages, result.OriginalActionsPreserved));
        // The warning notes that an expanded page needed added navigation.
        Assert.Contains(result.Warnings, warning => warning.StartsWith("'Main' expanded to 2 Galleon pages; page navigation"));
        Assert.True(File.Exists(Output));
    }

    [Fact]
    public void SpreadsDialsOverTwoDialsAndTwoLayers()
    {
        // Six encoder actions at positions "0,0" to "5,0"; the output addresses them as
        // "dial,layer", four to a page.
        var dials = string.Join(",", Enumerable.Range(0, 6).Select(index => $"\"{index},0\":{Profiles.Action($"d{index}")}"));
        // Starts with a comma because Page splices this text after the Keypad controller in the
        // Controllers array.
        var encoder = """,{"Type":"Encoder","Background":"Images/strip.png","Actions":{""" + dials + "}}";
        var source = Profiles.Current(folder, "20GBD9901", ("MAIN", Profiles.Page("Dials", "{}", encoder)));

        var result = ProfileConverter.Convert(source, Output);

        var converted = Profiles.Read(Output);
        Assert.Equal(2, converted.PageOrder.Count);
        // d0 to d3 fill both layers of dials 0 and 1 in order, so d4 and d5 move to a second page.
        Assert.Equal(new Dictionary<string, string?> { ["0,0"] = "d0", ["0,1"] = "d1", ["1,0"] = "d2", ["1,1"] = "d3" }, converted.Names(converted.PageOrder[0], "Encoder"));
        Assert.Equal(new Dictionary<string, string?> { ["0,0"] = "d4", ["0,1"] = "d5" }, converted.Names(converted.PageOrder[1], "Encoder"));
        // The strip background is copied onto every output page, and a warning reports this.
        Assert.All(converted.PageOrder, page => Assert.Equal("Images/strip.png", (string?)converted.Controller(page, "Encoder")["Background"]));
        Assert.Contains(result.Warnings, warning => warning.Contains("more than the Galleon's four dial-action slots"));
        Assert.Contains(result.Warnings, warning => warning.Contains("touch-strip background"));
    }

    [Fact]
    public void UpgradesLegacyProfileBeforeConverting()
    {
        // Page order comes from L1's next action, then from L3's previous action pointing back at L2.
        var source = Profiles.Write(Path.Combine(folder, "legacy.streamDeckProfile"),
            ("L1.sdProfile/manifest.json", """
                {"Name":"Old","DeviceModel":"20GAA9901","Actions":{
                  "0,0":{"UUID":"com.elgato.streamdeck.system.hotkey","Settings":{},"States":[{"FSize":"9","TitleShow":"off","Image":"CustomImages/a.png"}]},
                  "1,0":{"UUID":"com.elgato.streamdeck.page.next","Settings":{"ProfileUUID":"L2"},"States":[{}]}}}
                """),
            ("L1.sdProfile/0,0/CustomImages/a.png", "image"),
            ("L1.sdProfile/Profiles/L3.sdProfile/manifest.json", """{"Actions":{"0,0":{"UUID":"com.elgato.streamdeck.page.previous","Settings":{"ProfileUUID":"L2"}}}}"""),
            ("L1.sdProfile/Profiles/L2.sdProfile/manifest.json", """{"Name":"Two","Actions":{}}"""));

        var result = ProfileConverter.Convert(source, Output);

        Assert.Contains("'Old' used the legacy Stream Deck export format; it was upgraded before conversion.", result.Warnings);
        var converted = Profiles.Read(Output);
        // The legacy archive has no package.json, yet the output lists plugins for its hotkey and
        // page actions.
        Assert.Equal(["com.elgato.streamdeck.page", "com.elgato.streamdeck.system"], converted.Package["RequiredPlugins"]!.AsArray().Select(plugin => (string?)plugin));
        // L2 follows L1 through the next action, and L3 comes last; having no Name, it is called
        // "Legacy page".
        Assert.Equal(["Old", "Two", "Legacy page"], converted.PageOrder.Select(page => (string?)converted.Pages[page]["Name"]));
        var first = converted.PageOrder[0];
        var state = converted.Controller(first)["Actions"]!["0,0"]!["States"]![0]!;
        // Legacy state fields are renamed and typed: FSize "9" becomes FontSize 9, TitleShow "off"
        // becomes ShowTitle false, and the image path moves under Images/ with the key coordinate
        // as a prefix.
        Assert.Equal((9, false, "Images/0_0_a.png"), ((int)state["FontSize"]!, (bool)state["ShowTitle"]!, (string?)state["Image"]));
        // The image is copied into the first page's folder, which is named by its upper-cased page
        // ID.
        Assert.Contains(converted.Entries, entry => entry.EndsWith($"{first.ToUpperInvariant()}/Images/0_0_a.png"));
        // The next action's target L2 is rewritten to the generated ID of the second output page.
        Assert.Equal(converted.PageOrder[1], (string?)converted.Controller(first)["Actions"]!["1,0"]!["Settings"]!["ProfileUUID"]);
    }

    [Fact]
    public void InfersLayoutOfUnknownModel()
    {
        // Occupied keys at columns 0 and 3 and rows 0 and 1 imply a 4×2 source layout.
        var source = Profiles.Current(folder, "MYSTERY", ("MAIN", Profiles.Page("Main", $$"""{"0,0":{{Profiles.Action("a")}},"3,1":{{Profiles.Action("b")}}}""")));

        var result = ProfileConverter.Convert(source, Output);

        Assert.Contains("The source device model 'MYSTERY' is not in the built-in model table; its 4×2 layout was inferred from occupied keys.", result.Warnings);
        var converted = Profiles.Read(Output);
        // Key "3,1" is reading-order index 1 × 4 + 3 = 7, which on three Galleon columns lands at
        // column 7 % 3 = 1, row 7 / 3 = 2.
        Assert.Equal(new Dictionary<string, string?> { ["0,0"] = "a", ["1,2"] = "b" }, converted.Names(converted.PageOrder[0]));
    }

    [Theory]
    [InlineData(12, 1)]
    [InlineData(13, 2)]
    [InlineData(23, 3)]
    public void SplitsPagesWhenKeysOverflow(int keys, int pages)
    {
        // A split page keeps its last slot for Next Page, so a first page holds 11 keys: 12 fit
        // unsplit, 13 need a second page, and 23 exceed two pages' 22 free slots.
        var source = Profiles.Current(folder, "20GAA9901", ("MAIN", Profiles.Page("Main", Profiles.Keys(keys))));

        Assert.Equal(pages, ProfileConverter.Convert(source, Output).OutputPages);
    }

    [Fact]
    public void RejectsBadPaths()
    {
        var source = Profiles.Current(folder, "20GAA9901", ("MAIN", Profiles.Page("Main", Profiles.Keys(1))));
        // Same bytes as a valid profile, so only the .zip extension can cause the rejection.
        var zip = Path.Combine(folder, "profile.zip");
        File.Copy(source, zip);
        // Taking the output path makes the final call, which runs without Overwrite, fail.
        File.WriteAllText(Output, "already here");

        Assert.Contains("was not found", Assert.Throws<ProfileConversionException>(() => ProfileConverter.Convert(Path.Combine(folder, "missing.streamDeckProfile"), Output)).Message);
        Assert.Contains("extension", Assert.Throws<ProfileConversionException>(() => ProfileConverter.Convert(zip, Output)).Message);
        Assert.Contains("will not overwrite the source", Assert.Throws<ProfileConversionException>(() => ProfileConverter.Convert(source, source)).Message);
        Assert.Contains("Output already exists", Assert.Throws<ProfileConversionException>(() => ProfileConverter.Convert(source, Output)).Message);
        // The refused conversion leaves the existing file untouched.
        Assert.Equal("already here", File.ReadAllText(Output));
    }

    [Fact]
    public void RejectsBadArchivesAndLeavesNothingBehind()
    {
        // ZipArchive accepts the repeated name when writing, so only the converter's own check
        // catches it.
        var duplicate = Profiles.Write(Path.Combine(folder, "duplicate.streamDeckProfile"), ("package.json", "{}"), ("package.json", "{}"));
        // Two .sdProfile folders at the top level, so there is no single root profile.
        var twoRoots = Profiles.Write(Path.Combine(folder, "two.streamDeckProfile"), ("A.sdProfile/manifest.json", "{}"), ("B.sdProfile/manifest.json", "{}"));
        // A valid zip with no profile inside it.
        var notProfile = Profiles.Write(Path.Combine(folder, "other.streamDeckProfile"), ("notes.txt", "hello"));
        // A page image whose compressed data is broken fails only once the output is being written.
        var damaged = Profiles.Current(folder, "20GAA9901", ("MAIN", Profiles.Page("Main", Profiles.Keys(1))));
        // Finds the entry name in the raw bytes; its first occurrence is the local file header,
        // where the two bytes before the name hold the extra-field length.
        var bytes = File.ReadAllBytes(damaged);
        var name = System.Text.Encoding.ASCII.GetBytes("Profiles/ROOT.sdProfile/Profiles/MAIN/Images/icon.png");
        var nameAt = bytes.AsSpan().IndexOf(name);
        // Name offset plus name length plus extra-field length is the start of the entry's
        // compressed data, whose first byte is overwritten.
        bytes[nameAt + name.Length + BitConverter.ToUInt16(bytes, nameAt - 2)] = 0xFF;
        File.WriteAllBytes(damaged, bytes);
        // Taken before any conversion runs, so the final check can catch any output or temporary
        // file left behind.
        var inputs = Directory.GetFiles(folder);

        Assert.Contains("duplicate entry: package.json", Assert.Throws<ProfileConversionException>(() => ProfileConverter.Convert(duplicate, Output)).Message);
        Assert.Contains("more than one top-level profile", Assert.Throws<ProfileConversionException>(() => ProfileConverter.Convert(twoRoots, Output)).Message);
        Assert.Contains("not a supported exported Stream Deck profile", Assert.Throws<ProfileConversionException>(() => ProfileConverter.Convert(notProfile, Output)).Message);
        // This archive opens and passes validation, so the decompression error is only raised
        // while writing and comes back wrapped as the InnerException.
        Assert.IsType<InvalidDataException>(Assert.Throws<ProfileConversionException>(() => ProfileConverter.Convert(damaged, Output)).InnerException);
        // No failed conversion left a file in the folder.
        Assert.Equal(inputs, Directory.GetFiles(folder));
    }
}
