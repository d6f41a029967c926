/*
 * Converts exported profile archives (ZIP files of JSON manifests and assets) from other
 * key-and-dial layouts into the 3-column, 4-row, two-dial layout named by TargetModel. Convert
 * checks the paths, then ConvertArchive reads package.json and every root profile manifest. An
 * archive without package.json is first rebuilt in memory from the older folder layout by
 * NormalizeLegacyArchive, then converted the same way. AnalyzeProfile reads each page, picks the
 * source layout, splits pages that do not fit into several output pages with BuildPageOutputs, and
 * rewrites page references to the new ids. The result goes to a temporary archive, which
 * ValidateConvertedArchive reads back to check coordinates and that every source ActionID
 * survived; only then is it moved to the output path, while a shared warnings list collects notes
 * from every step.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace StreamDeckGalleon;

public static class ProfileConverter
{
    /// <summary>
    /// Written into package.json and into each root manifest's Device.Model.
    /// ValidateConvertedArchive compares it with ordinal, case-sensitive equality, so the two uses
    /// must match exactly.
    /// </summary>
    public const string TargetModel = "GRETSCH";
    /// <summary>
    /// The target grid is 3 × 4 = 12 key slots, which is the single-page capacity in
    /// CalculateOutputCount and KeyCapacity. On split pages "0,3" (bottom-left) and "2,3"
    /// (bottom-right) are reserved for navigation.
    /// </summary>
    public const int TargetColumns = 3;
    public const int TargetRows = 4;
    /// <summary>
    /// Two dials with two layers each give four dial slots per output page, addressed as
    /// "dial,layer" by TargetEncoderPositions and checked in the same ranges by
    /// ValidateConvertedArchive.
    /// </summary>
    public const int TargetEncoders = 2;
    public const int TargetEncoderLayers = 2;

    /// <summary>
    /// Presence of this entry at the archive root decides whether an archive uses the current
    /// layout or goes through NormalizeLegacyArchive.
    /// </summary>
    private const string PackagePath = "package.json";
    /// <summary>
    /// Plugin UUID of the page-navigation actions that BuildPageOutputs adds to split main pages;
    /// UpdatePackage adds it to RequiredPlugins when such a split happens.
    /// </summary>
    private const string PagesPlugin = "com.elgato.streamdeck.page";
    /// <summary>
    /// Used both as the plugin UUID and the action UUID of the "More" key that opens the next
    /// output of a split folder page.
    /// </summary>
    private const string OpenChildPlugin = "com.elgato.streamdeck.profile.openchild";
    /// <summary>
    /// Used both as the plugin UUID and the action UUID of the key that returns from a later output
    /// of a split folder page.
    /// </summary>
    private const string BackToParentPlugin = "com.elgato.streamdeck.profile.backtoparent";
    /// <summary>
    /// Paths relative to each output page folder. WriteProfile writes the arrow SVGs there, and the
    /// navigation actions' state images point at the same relative paths, so the two must stay in
    /// step.
    /// </summary>
    private const string PreviousIconName = "Images/GALLEON_CONVERTER_PREVIOUS.svg";
    private const string NextIconName = "Images/GALLEON_CONVERTER_NEXT.svg";
    /// <summary>
    /// Written verbatim as a text entry by WriteProfile only for outputs that carry a previous or
    /// back key; NextSvg below is used the same way for next or "More" keys.
    /// </summary>
    private const string PreviousSvg = "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 160 160\">\n  <rect width=\"160\" height=\"160\" rx=\"24\" fill=\"#171b24\"/>\n  <path d=\"M95 37 52 80l43 43 13-13-30-30 30-30z\" fill=\"#55d6ff\"/>\n</svg>";
    private const string NextSvg = "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 160 160\">\n  <rect width=\"160\" height=\"160\" rx=\"24\" fill=\"#171b24\"/>\n  <path d=\"m65 37 43 43-43 43-13-13 30-30-30-30z\" fill=\"#55d6ff\"/>\n</svg>";
    /// <summary>
    /// Matches a current-layout root manifest after NormalizePath, e.g.
    /// "Profiles/ABC.sdProfile/manifest.json", capturing "ABC.sdProfile". The anchors and the [^/]+
    /// group exclude the deeper page manifests under ".../Profiles/".
    /// </summary>
    private static readonly Regex RootManifestPattern = new(
        "^Profiles/(?<folder>[^/]+\\.sdProfile)/manifest\\.json$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    /// <summary>
    /// Legacy root manifest at the top of the archive, e.g. "ABC.sdProfile/manifest.json"; page
    /// manifests nested under its Profiles folder do not match.
    /// </summary>
    private static readonly Regex LegacyRootManifestPattern = new(
        "^(?<folder>[^/]+\\.sdProfile)/manifest\\.json$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// Maps source device model codes to their key columns, key rows, dial count and a display
    /// name, with case-insensitive lookup. Models not listed fall back to DetectLayout's inference
    /// from occupied coordinates. The TargetModel entry lets an already-converted profile be read
    /// with the 3 × 4 grid.
    /// </summary>
    private static readonly Dictionary<string, DeviceLayout> KnownLayouts = new(StringComparer.OrdinalIgnoreCase)
    {
        [TargetModel] = new DeviceLayout(TargetColumns, TargetRows, TargetEncoders, "Galleon 100 SD"),
        ["20GAT9901"] = new DeviceLayout(8, 4, 0, "Stream Deck XL"),
        ["20GAT9902"] = new DeviceLayout(8, 4, 0, "Stream Deck XL"),
        ["10GAT9901"] = new DeviceLayout(8, 4, 0, "Stream Deck XL"),
        ["20GAA9901"] = new DeviceLayout(5, 3, 0, "Stream Deck"),
        ["20GAA9902"] = new DeviceLayout(5, 3, 0, "Stream Deck"),
        ["20GBA9901"] = new DeviceLayout(5, 3, 0, "Stream Deck"),
        ["20GBL9901"] = new DeviceLayout(5, 3, 0, "Stream Deck"),
        ["10GAA9901"] = new DeviceLayout(5, 3, 0, "Stream Deck"),
        ["10GAA9902"] = new DeviceLayout(5, 3, 0, "Stream Deck"),
        ["20GAI9901"] = new DeviceLayout(3, 2, 0, "Stream Deck Mini"),
        ["10GAI9901"] = new DeviceLayout(3, 2, 0, "Stream Deck Mini"),
        ["20GBD9901"] = new DeviceLayout(4, 2, 4, "Stream Deck +"),
        ["20GBD9902"] = new DeviceLayout(4, 2, 4, "Stream Deck +"),
        ["20GBJ9901"] = new DeviceLayout(4, 2, 0, "Stream Deck Neo"),
        ["20GBX9901"] = new DeviceLayout(9, 4, 6, "Stream Deck + XL"),
    };

    /// <summary>
    /// Converts one archive file to a new file and reports counts and warnings. Either the output
    /// path ends up with a validated archive, or an exception is thrown and the temporary file is
    /// removed.
    /// </summary>
    public static ConversionResult Convert(string inputPath, string outputPath, ConversionOptions? options = null)
    {
        // A null options argument means the defaults of a fresh ConversionOptions.
        options ??= new ConversionOptions();
        // Full paths let ValidatePaths catch an output that names the input file through a
        // different relative spelling.
        inputPath = Path.GetFullPath(inputPath);
        outputPath = Path.GetFullPath(outputPath);
        ValidatePaths(inputPath, outputPath, options);

        // The output's parent folder is created before the temporary file is opened. The
        // null-forgiving operator relies on a full file path always having a parent directory.
        Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);
        var warnings = new List<string>();
        // Beside the output with a random suffix, e.g. "out.streamDeckProfile.3f2a…(32 hex
        // digits).tmp". The output path is touched only by the final Move, so a failed run leaves
        // no partial file there.
        var temporaryPath = outputPath + $".{Guid.NewGuid():N}.tmp";

        try
        {
            ConversionStats stats;

            // The input is opened for reading with read sharing. Closing this using block releases
            // it before the temporary archive is reopened for validation.
            using (var inputStream = new FileStream(inputPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var inputArchive = new ZipArchive(inputStream, ZipArchiveMode.Read, leaveOpen: false))
            {
                stats = ConvertArchive(inputArchive, temporaryPath, options, warnings);
            }

            // Reads back the temporary archive that was just written. Any failure throws and
            // reaches the catch blocks below, which delete the temporary file.
            ValidateConvertedArchive(temporaryPath, stats.OriginalActionIds);
            // If the output appeared after ValidatePaths ran and Overwrite is false, File.Move
            // throws an IOException, which the second catch wraps.
            File.Move(temporaryPath, outputPath, options.Overwrite);

            return new ConversionResult
            {
                InputPath = inputPath,
                OutputPath = outputPath,
                ProfilesConverted = stats.ProfileCount,
                SourcePages = stats.SourcePages,
                OutputPages = stats.OutputPages,
                OriginalActionsPreserved = stats.OriginalActionIds.Count,
                Warnings = warnings.AsReadOnly(),
            };
        }
        catch (ProfileConversionException)
        {
            // The converter's own exceptions already carry a readable message and are rethrown
            // unchanged after cleanup.
            SafeDelete(temporaryPath);
            throw;
        }
        catch (Exception exception) when (exception is InvalidDataException or JsonException or IOException or UnauthorizedAccessException)
        {
            // ZIP, JSON and file-access failures are wrapped with the input file name, so callers
            // need to handle only ProfileConversionException for these cases.
            SafeDelete(temporaryPath);
            throw new ProfileConversionException($"Could not convert '{Path.GetFileName(inputPath)}': {exception.Message}", exception);
        }
        catch
        {
            // Anything else still removes the temporary file but propagates with its own type.
            SafeDelete(temporaryPath);
            throw;
        }
    }

    /// <summary>
    /// Converts an open archive into a new archive at temporaryPath and returns counts plus every
    /// ActionID found in the source pages. Legacy archives are rebuilt in memory and passed through
    /// this same method again.
    /// </summary>
    private static ConversionStats ConvertArchive(
        ZipArchive source,
        string temporaryPath,
        ConversionOptions options,
        List<string> warnings)
    {
        // Runs first because FindEntry and the later dictionaries match paths case-insensitively
        // after normalization. Two entries such as "a\\x" and "A/x" would otherwise collide
        // silently.
        RejectDuplicateEntries(source);

        var package = FindEntry(source, PackagePath);

        // NormalizeLegacyArchive always writes package.json, so the recursive call takes the
        // normal path and recurses at most once.
        if (package is null)
        {
            // The in-memory archive is disposed only after the recursive call has finished writing
            // to temporaryPath.
            using var legacyStream = NormalizeLegacyArchive(source, warnings);
            using var normalizedArchive = new ZipArchive(legacyStream, ZipArchiveMode.Read, leaveOpen: false);
            return ConvertArchive(normalizedArchive, temporaryPath, options, warnings);
        }

        var rootPackage = ReadJsonObject(package, PackagePath);

        // One archive may hold several root profiles. Each match is analyzed and written
        // independently under a new root folder.
        var rootEntries = source.Entries
            .Select(entry => new
            {
                Entry = entry,
                Match = RootManifestPattern.Match(NormalizePath(entry.FullName)),
            })
            .Where(item => item.Match.Success)
            .ToList();

        if (rootEntries.Count == 0)
        {
            throw new ProfileConversionException("No Stream Deck v7 profile manifest was found inside the archive.");
        }

        // Fallback model for profiles whose root manifest lacks Device.Model; empty when
        // package.json has none either.
        var packageModel = rootPackage["DeviceModel"]?.GetValue<string>() ?? string.Empty;
        var contexts = new List<ProfileContext>();
        // Filled while the pages are read and later used by ValidateConvertedArchive as the list
        // of ActionIDs that must still exist.
        var originalActionIds = new List<string>();

        foreach (var rootEntry in rootEntries)
        {
            var entry = rootEntry.Entry;

            // Strips "/manifest.json", e.g. "Profiles/ABC.sdProfile/manifest.json" becomes
            // "Profiles/ABC.sdProfile", the prefix under which this profile's pages and assets
            // live.
            var prefix = NormalizePath(entry.FullName)[..^"/manifest.json".Length];
            var rootManifest = ReadJsonObject(entry, entry.FullName);
            contexts.Add(AnalyzeProfile(source, prefix, rootManifest, packageModel, options, warnings, originalActionIds));
        }

        // Must follow analysis of all profiles, because the navigation plugins it adds depend on
        // which pages were split.
        UpdatePackage(rootPackage, contexts);

        // CreateNew fails rather than overwrite if the temporary name already exists.
        using var destinationStream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);
        using var destination = new ZipArchive(destinationStream, ZipArchiveMode.Create, leaveOpen: false);

        WriteJsonEntry(destination, PackagePath, rootPackage);
        // Copies every entry not owned by a profile page or root manifest. WriteProfile writes
        // those, so no entry is written twice.
        CopyUnmanagedEntries(source, destination, contexts);

        foreach (var context in contexts)
        {
            WriteProfile(source, destination, context);
        }

        // Reads the list after UpdatePackage, so added navigation plugins alone also trigger this
        // warning.
        if (rootPackage["RequiredPlugins"] is JsonArray plugins && plugins.Count > 0)
        {
            warnings.Add("Plugin actions were preserved; install any plugins listed by Stream Deck after import.");
        }

        // For example, one profile whose two pages become 1 and 3 outputs gives ProfileCount 1,
        // SourcePages 2 and OutputPages 4.
        return new ConversionStats(contexts.Count, contexts.Sum(context => context.Pages.Count), contexts.Sum(context => context.Pages.Sum(page => page.Outputs.Count)), originalActionIds);
    }

    /// <summary>
    /// Rebuilds a legacy archive, with one root folder whose own manifest is the first page and
    /// nested .sdProfile folders as further pages, into the current layout in a rewound
    /// MemoryStream that the caller owns.
    /// </summary>
    private static MemoryStream NormalizeLegacyArchive(ZipArchive source, List<string> warnings)
    {
        var legacyRootEntries = source.Entries
            .Select(entry => new
            {
                Entry = entry,
                Match = LegacyRootManifestPattern.Match(NormalizePath(entry.FullName)),
            })
            .Where(item => item.Match.Success)
            .ToList();

        if (legacyRootEntries.Count == 0)
        {
            // The error message lists up to four file paths (directories excluded) so an unrelated
            // ZIP can be recognized from the text.
            var topLevelEntries = source.Entries
                .Where(entry => !IsDirectory(entry))
                .Select(entry => NormalizePath(entry.FullName))
                .Take(4)
                .ToArray();
            var details = topLevelEntries.Length == 0 ? "the archive is empty" : $"it starts with {string.Join(", ", topLevelEntries)}";
            throw new ProfileConversionException(
                "This is not a supported exported Stream Deck profile: package.json is missing and no legacy .sdProfile manifest was found (" + details + ").");
        }

        if (legacyRootEntries.Count > 1)
        {
            throw new ProfileConversionException(
                "This legacy archive contains more than one top-level profile. Export each profile separately and convert them one at a time.");
        }

        var rootEntry = legacyRootEntries[0];
        // For example "ABC.sdProfile/manifest.json" gives "ABC.sdProfile".
        var oldRootPrefix = NormalizePath(rootEntry.Entry.FullName)[..^"/manifest.json".Length];
        var sourceManifest = ReadJsonObject(rootEntry.Entry, rootEntry.Entry.FullName);
        // The root manifest is itself the first page, so without Actions there is nothing to
        // convert.
        if (sourceManifest["Actions"] is not JsonObject)
        {
            throw new ProfileConversionException("The archive has a legacy folder layout, but its root manifest does not contain an Actions object.");
        }

        // Collects the root manifest plus every ".sdProfile/manifest.json" anywhere below the
        // root's Profiles folder, at any depth. Each page id is its folder name without extension,
        // e.g. ".../Profiles/DEF.sdProfile/manifest.json" gives "DEF".
        var pages = source.Entries
            .Where(entry =>
            {
                var path = NormalizePath(entry.FullName);
                return path.Equals($"{oldRootPrefix}/manifest.json", StringComparison.OrdinalIgnoreCase)
                    || (path.StartsWith($"{oldRootPrefix}/Profiles/", StringComparison.OrdinalIgnoreCase)
                        && path.EndsWith(".sdProfile/manifest.json", StringComparison.OrdinalIgnoreCase));
            })
            .Select(entry =>
            {
                var path = NormalizePath(entry.FullName);
                var directory = path[..^"/manifest.json".Length];
                return new LegacyPage(Path.GetFileNameWithoutExtension(directory.Split('/').Last()), directory, ReadJsonObject(entry, entry.FullName));
            })
            .ToList();

        // Ids become output folder names and dictionary keys, so two pages with the same id
        // (ignoring case) cannot both be kept.
        var duplicateId = pages.GroupBy(page => page.Id, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(group => group.Count() > 1)?.Key;
        if (duplicateId is not null)
        {
            throw new ProfileConversionException($"The legacy archive uses page ID '{duplicateId}' more than once.");
        }

        // The root page's id comes from the captured root folder name, e.g. "ABC.sdProfile" gives
        // "ABC".
        var firstPageId = Path.GetFileNameWithoutExtension(rootEntry.Match.Groups["folder"].Value);
        var pageById = pages.ToDictionary(page => page.Id, StringComparer.OrdinalIgnoreCase);
        if (!pageById.TryGetValue(firstPageId, out var firstPage))
        {
            throw new ProfileConversionException("The legacy archive's first page could not be identified.");
        }

        // Only pages reached through next or previous links become main pages. Other pages are
        // written but left out of the root page list.
        var orderedPages = OrderLegacyMainPages(firstPage, pageById);
        var deviceModel = sourceManifest["DeviceModel"]?.GetValue<string>() ?? string.Empty;
        var profileName = sourceManifest["Name"]?.GetValue<string>() ?? "Imported legacy profile";
        // Uppercase like the root ids AnalyzeProfile creates; the new root lives at
        // "Profiles/<id>.sdProfile" as RootManifestPattern expects.
        var newRootId = NewId(upper: true);
        var newRootPrefix = $"Profiles/{newRootId}.sdProfile";
        var requiredPlugins = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // leaveOpen keeps the stream usable after the archive is disposed, which completes the
        // ZIP's central directory before the stream is rewound.
        var normalized = new MemoryStream();
        using (var archive = new ZipArchive(normalized, ZipArchiveMode.Create, leaveOpen: true))
        {
            // Plugin ids come from every page, not only the main ones.
            foreach (var page in pages)
            {
                CollectRequiredPluginIds(page.Manifest, requiredPlugins);
            }

            // Package fields for the rebuilt archive. RequiredPlugins is sorted so the same input
            // gives the same list.
            var package = new JsonObject
            {
                ["AppVersion"] = "7.2.1.22472",
                ["DeviceModel"] = deviceModel,
                ["DeviceSettings"] = null,
                ["FormatVersion"] = 1,
                ["OSType"] = "Windows",
                ["OSVersion"] = Environment.OSVersion.Version.ToString(),
                ["RequiredPlugins"] = new JsonArray(requiredPlugins.OrderBy(value => value).Select(value => JsonValue.Create(value)).ToArray()),
            };
            WriteJsonEntry(archive, PackagePath, package);

            // Page ids are lowercased here, while page folders are written uppercase below;
            // AnalyzeProfile matches them case-insensitively.
            var rootManifest = new JsonObject
            {
                ["Device"] = new JsonObject
                {
                    ["Model"] = deviceModel,
                    ["UUID"] = NewId(upper: false),
                },
                ["Name"] = profileName,
                ["Pages"] = new JsonObject
                {
                    ["Current"] = "00000000-0000-0000-0000-000000000000",
                    ["Default"] = firstPage.Id.ToLowerInvariant(),
                    ["Pages"] = new JsonArray(orderedPages.Select(page => JsonValue.Create(page.Id.ToLowerInvariant())).ToArray()),
                },
                ["Version"] = "3.0",
            };
            WriteJsonEntry(archive, $"{newRootPrefix}/manifest.json", rootManifest);

            // Every legacy page, including pages not in the main order, becomes a direct child
            // folder of the new root's Profiles, which is the depth AnalyzeProfile scans.
            foreach (var page in pages)
            {
                var pageDestination = $"{newRootPrefix}/Profiles/{page.Id.ToUpperInvariant()}";
                WriteJsonEntry(archive, $"{pageDestination}/manifest.json", ConvertLegacyPageManifest(page.Manifest));
                CopyLegacyPageAssets(source, archive, page.SourceDirectory, pageDestination);
            }
        }

        // Rewound so the ZipArchive the caller opens reads from the start.
        normalized.Position = 0;
        warnings.Add($"'{profileName}' used the legacy Stream Deck export format; it was upgraded before conversion.");
        return normalized;
    }

    /// <summary>
    /// Builds the main page order from firstPage by following next-page links. When a page has no
    /// usable next link, it falls back to an unvisited page whose previous-page link names the
    /// current page.
    /// </summary>
    private static IReadOnlyList<LegacyPage> OrderLegacyMainPages(LegacyPage firstPage, IReadOnlyDictionary<string, LegacyPage> pageById)
    {
        var ordered = new List<LegacyPage> { firstPage };
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { firstPage.Id };
        var current = firstPage;

        while (true)
        {
            var nextTarget = FindLegacyNavigationTarget(current.Manifest, "com.elgato.streamdeck.page.next");
            LegacyPage? next = null;
            if (!string.IsNullOrWhiteSpace(nextTarget))
            {
                // A target may carry an extension, which is stripped before lookup. An unknown id
                // leaves next null so the fallback below runs.
                pageById.TryGetValue(Path.GetFileNameWithoutExtension(nextTarget), out next);
            }

            next ??= pageById.Values.FirstOrDefault(candidate =>
                !visited.Contains(candidate.Id)
                && string.Equals(Path.GetFileNameWithoutExtension(FindLegacyNavigationTarget(candidate.Manifest, "com.elgato.streamdeck.page.previous") ?? string.Empty), current.Id, StringComparison.OrdinalIgnoreCase));

            // Stops at the end of the chain or at a page already visited, so a cycle A → B → A
            // yields [A, B] and ends.
            if (next is null || !visited.Add(next.Id))
            {
                break;
            }

            ordered.Add(next);
            current = next;
        }

        return ordered;
    }

    /// <summary>
    /// Depth-first search of a manifest for the first action with the given UUID whose
    /// Settings.ProfileUUID is a string, returning that string or null.
    /// </summary>
    private static string? FindLegacyNavigationTarget(JsonNode? node, string actionUuid)
    {
        if (node is JsonObject obj)
        {
            if (string.Equals(obj["UUID"]?.GetValue<string>(), actionUuid, StringComparison.OrdinalIgnoreCase)
                && obj["Settings"] is JsonObject settings
                && settings["ProfileUUID"] is JsonValue profileUuid
                && profileUuid.TryGetValue<string>(out var target))
            {
                return target;
            }

            foreach (var item in obj)
            {
                var found = FindLegacyNavigationTarget(item.Value, actionUuid);
                if (found is not null)
                {
                    return found;
                }
            }
        }
        else if (node is JsonArray array)
        {
            foreach (var item in array)
            {
                var found = FindLegacyNavigationTarget(item, actionUuid);
                if (found is not null)
                {
                    return found;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Turns a legacy page manifest into the current shape. The cloned manifest loses Actions,
    /// DeviceModel and Version, and its actions move into a single Keypad controller after each is
    /// modernized.
    /// </summary>
    private static JsonObject ConvertLegacyPageManifest(JsonObject sourceManifest)
    {
        var manifest = sourceManifest.DeepClone().AsObject();
        // A page without an Actions object yields an empty keypad rather than failing.
        var actions = manifest["Actions"] as JsonObject ?? new JsonObject();
        manifest.Remove("Actions");
        manifest.Remove("DeviceModel");
        manifest.Remove("Version");

        // Each top-level key is the action's coordinate, e.g. "2,1". It is passed down so that
        // state images of nested actions get the same coordinate prefix as the files
        // CopyLegacyPageAssets renames.
        foreach (var action in actions.ToList())
        {
            ModernizeLegacyAction(action.Value, action.Key);
        }

        manifest["Controllers"] = new JsonArray(new JsonObject
        {
            ["Actions"] = actions,
            ["Type"] = "Keypad",
        });
        // Keeps any existing name and sets a default only when Name is absent or null.
        manifest["Name"] ??= "Legacy page";
        return manifest;
    }

    /// <summary>
    /// An object counts as an action when its UUID is a non-blank string and it has Settings,
    /// States, State or Actions. Such actions get a new ActionID, LinkedTitle and an inferred
    /// Plugin when these are missing. Recursion into every child except Plugin reaches actions
    /// nested inside multi-action lists.
    /// </summary>
    private static void ModernizeLegacyAction(JsonNode? node, string assetCoordinate)
    {
        if (node is JsonObject action)
        {
            if (action["UUID"] is JsonValue uuidValue
                && uuidValue.TryGetValue<string>(out var actionUuid)
                && !string.IsNullOrWhiteSpace(actionUuid)
                && (action.ContainsKey("Settings") || action.ContainsKey("States") || action.ContainsKey("State") || action.ContainsKey("Actions")))
            {
                action["ActionID"] ??= NewId(upper: false);
                action["LinkedTitle"] ??= true;

                // Only fills Plugin when it is absent and the UUID has one of the prefixes
                // InferPlugin recognizes.
                if (action["Plugin"] is null && InferPlugin(actionUuid) is { } plugin)
                {
                    action["Plugin"] = plugin;
                }
            }

            // States are converted here; the recursion below visits them again, but they normally
            // have no UUID and are not treated as actions.
            if (action["States"] is JsonArray states)
            {
                foreach (var state in states.OfType<JsonObject>())
                {
                    ModernizeLegacyState(state, assetCoordinate);
                }
            }

            foreach (var nested in action.ToList())
            {
                if (!nested.Key.Equals("Plugin", StringComparison.OrdinalIgnoreCase))
                {
                    ModernizeLegacyAction(nested.Value, assetCoordinate);
                }
            }
        }
        else if (node is JsonArray actions)
        {
            foreach (var item in actions)
            {
                ModernizeLegacyAction(item, assetCoordinate);
            }
        }
    }

    /// <summary>
    /// Renames the short legacy font and title keys to their long forms, converting sizes to
    /// integers and on/off flags to booleans. Image file names are rewritten into the Images
    /// folder, and OutlineThickness gets a default.
    /// </summary>
    private static void ModernizeLegacyState(JsonObject state, string assetCoordinate)
    {
        MoveProperty(state, "FFamily", "FontFamily");
        MoveProperty(state, "FStyle", "FontStyle");
        if (state["FSize"] is JsonValue fontSize)
        {
            // Accepts numbers or numeric strings, e.g. "16" gives 16, while an unparseable value
            // such as "big" gives 12.
            state["FontSize"] = TryReadInt(fontSize, out var parsedSize) ? parsedSize : 12;
            state.Remove("FSize");
        }
        if (state["FUnderline"] is JsonValue underline)
        {
            state["FontUnderline"] = LegacyBoolean(underline);
            state.Remove("FUnderline");
        }
        if (state["TitleShow"] is JsonValue titleShow)
        {
            state["ShowTitle"] = LegacyBoolean(titleShow);
            state.Remove("TitleShow");
        }
        // Produces the same path that CopyLegacyPageAssets gives the copied image file, so the
        // reference and the file agree.
        if (state["Image"] is JsonValue image && image.TryGetValue<string>(out var imageName) && !string.IsNullOrWhiteSpace(imageName))
        {
            state["Image"] = LegacyImagePath(assetCoordinate, imageName);
        }
        // Fills only a missing or null value and leaves an existing thickness untouched.
        state["OutlineThickness"] ??= 2;
    }

    /// <summary>
    /// Flattens a legacy image reference into the page's Images folder. For example coordinate
    /// "2,1" and image "CustomImages\\icon.png" give "Images/2_1_icon.png"; characters other than
    /// letters, digits, "_" and "-" become "_".
    /// </summary>
    private static string LegacyImagePath(string assetCoordinate, string image)
    {
        var safeCoordinate = Regex.Replace(assetCoordinate, "[^A-Za-z0-9_-]", "_");
        var fileName = image.Replace('\\', '/').Split('/').Last();
        return $"Images/{safeCoordinate}_{fileName}";
    }

    /// <summary>
    /// Renames a property when present. The value is deep-cloned because a JsonNode that still has
    /// a parent cannot be attached to a second property.
    /// </summary>
    private static void MoveProperty(JsonObject value, string oldName, string newName)
    {
        if (value[oldName] is { } legacyValue)
        {
            value[newName] = legacyValue.DeepClone();
            value.Remove(oldName);
        }
    }

    /// <summary>
    /// True for a JSON true or for the strings "on", "true" or "1" in any case; any other value,
    /// including false or a number, is false.
    /// </summary>
    private static bool LegacyBoolean(JsonValue value)
    {
        if (value.TryGetValue<bool>(out var boolean))
        {
            return boolean;
        }
        return value.TryGetValue<string>(out var text)
            && (text.Equals("on", StringComparison.OrdinalIgnoreCase)
                || text.Equals("true", StringComparison.OrdinalIgnoreCase)
                || text.Equals("1", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Builds a Plugin object for built-in action UUIDs by prefix. System actions map to a fixed
    /// system plugin id, page actions to PagesPlugin, and profile actions use their own UUID as the
    /// plugin id; any other prefix returns null.
    /// </summary>
    private static JsonObject? InferPlugin(string actionUuid)
    {
        var (name, uuid) = actionUuid switch
        {
            var value when value.StartsWith("com.elgato.streamdeck.system.", StringComparison.OrdinalIgnoreCase) => ("System", "com.elgato.streamdeck.system"),
            var value when value.StartsWith("com.elgato.streamdeck.page.", StringComparison.OrdinalIgnoreCase) => ("Pages", PagesPlugin),
            var value when value.StartsWith("com.elgato.streamdeck.profile.", StringComparison.OrdinalIgnoreCase) => ("Profiles", actionUuid),
            _ => (string.Empty, string.Empty),
        };

        return uuid.Length == 0
            ? null
            : new JsonObject
            {
                ["Name"] = name,
                ["UUID"] = uuid,
                ["Version"] = "1.0",
            };
    }

    /// <summary>
    /// Adds to destination each object's explicit Plugin.UUID, or when that is missing, the plugin
    /// InferPlugin gives for its UUID. It recurses through the whole tree, so nested actions count
    /// as well.
    /// </summary>
    private static void CollectRequiredPluginIds(JsonNode? node, ISet<string> destination)
    {
        if (node is JsonObject obj)
        {
            if (obj["Plugin"] is JsonObject plugin
                && plugin["UUID"] is JsonValue uuid
                && uuid.TryGetValue<string>(out var pluginId)
                && !string.IsNullOrWhiteSpace(pluginId))
            {
                destination.Add(pluginId);
            }
            else if (obj["UUID"] is JsonValue value
                && value.TryGetValue<string>(out var actionId)
                && InferPlugin(actionId) is { } inferred
                && inferred["UUID"] is JsonValue inferredUuid
                && inferredUuid.TryGetValue<string>(out var inferredPluginId))
            {
                destination.Add(inferredPluginId);
            }

            foreach (var item in obj)
            {
                CollectRequiredPluginIds(item.Value, destination);
            }
        }
        else if (node is JsonArray array)
        {
            foreach (var item in array)
            {
                CollectRequiredPluginIds(item, destination);
            }
        }
    }

    /// <summary>
    /// Copies a legacy page's files into its new folder, skipping the page manifest (written
    /// separately) and the nested Profiles tree (other pages copy their own). Files under
    /// "&lt;coordinate&gt;/CustomImages/" are renamed, e.g. "2,1/CustomImages/icon.png" becomes
    /// "Images/2_1_icon.png", to match LegacyImagePath.
    /// </summary>
    private static void CopyLegacyPageAssets(ZipArchive source, ZipArchive destination, string sourceDirectory, string destinationDirectory)
    {
        var prefix = sourceDirectory + "/";
        foreach (var entry in source.Entries)
        {
            var path = NormalizePath(entry.FullName);
            if (IsDirectory(entry) || !path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var relative = path[prefix.Length..];
            if (relative.Equals("manifest.json", StringComparison.OrdinalIgnoreCase)
                || relative.StartsWith("Profiles/", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var customImage = Regex.Match(relative, "^(?<coordinate>[^/]+)/CustomImages/(?<file>[^/]+)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            var normalizedRelative = customImage.Success
                ? LegacyImagePath(customImage.Groups["coordinate"].Value, customImage.Groups["file"].Value)
                : relative;
            CopyEntry(entry, destination, $"{destinationDirectory}/{normalizedRelative}");
        }
    }

    /// <summary>
    /// Reads one current-layout profile and prepares everything WriteProfile needs. This covers the
    /// pages with their split outputs, the new ids and the rewritten root manifest. Page references
    /// inside actions are remapped to the new ids, and each source ActionID is appended to
    /// originalActionIds.
    /// </summary>
    private static ProfileContext AnalyzeProfile(
        ZipArchive source,
        string oldRootPrefix,
        JsonObject rootManifest,
        string packageModel,
        ConversionOptions options,
        List<string> warnings,
        List<string> originalActionIds)
    {
        // For example "Profiles/ABC.sdProfile" gives "ABC", the id that actions may cite as a
        // ProfileUUID.
        var oldRootId = Path.GetFileNameWithoutExtension(oldRootPrefix.Split('/').Last());
        var newRootId = NewId(upper: true);
        var newRootPrefix = $"Profiles/{newRootId}.sdProfile";
        var pagePrefix = oldRootPrefix + "/Profiles/";

        // Keeps only direct child page folders. For prefix "Profiles/ABC.sdProfile/Profiles/" (3
        // slashes), "…/Profiles/P1/manifest.json" has 4 slashes and matches, while deeper
        // manifests do not.
        var sourcePages = source.Entries
            .Where(entry =>
            {
                var path = NormalizePath(entry.FullName);
                return path.StartsWith(pagePrefix, StringComparison.OrdinalIgnoreCase)
                    && path.EndsWith("/manifest.json", StringComparison.OrdinalIgnoreCase)
                    && path.Count(character => character == '/') == pagePrefix.Count(character => character == '/') + 1;
            })
            .Select(entry =>
            {
                var path = NormalizePath(entry.FullName);
                var directory = path[..^"/manifest.json".Length];
                // The folder name is used as is, so the id is whatever name the page folder
                // carries.
                var id = directory.Split('/').Last();
                var manifest = ReadJsonObject(entry, entry.FullName);
                // Runs during ToList, so every page's ActionIDs are recorded before any output is
                // built.
                CollectActionIds(manifest, originalActionIds);
                return new SourcePage(id, directory, manifest);
            })
            .ToList();

        if (sourcePages.Count == 0)
        {
            // The error names the profile by its Name, or by its folder id when Name is missing.
            throw new ProfileConversionException($"Profile '{rootManifest["Name"]?.GetValue<string>() ?? oldRootId}' contains no page manifests.");
        }

        var pagesObject = rootManifest["Pages"] as JsonObject
            ?? throw new ProfileConversionException("The profile-level Pages object is missing.");
        // The ids of the main pages in display order. Null and empty entries are dropped, and a
        // missing array gives an empty list.
        var sourcePageOrder = (pagesObject["Pages"] as JsonArray)?
            .Select(node => node?.GetValue<string>() ?? string.Empty)
            .Where(value => value.Length > 0)
            .ToList() ?? [];
        var defaultPageId = pagesObject["Default"]?.GetValue<string>() ?? string.Empty;
        var mainPageIds = new HashSet<string>(sourcePageOrder, StringComparer.OrdinalIgnoreCase);
        // Device.Model from the root manifest wins over the package's model.
        var layout = DetectLayout(
            ((rootManifest["Device"] as JsonObject)?["Model"]?.GetValue<string>()) ?? packageModel,
            sourcePages,
            warnings);

        // Ids cannot collide here because RejectDuplicateEntries already made the normalized paths
        // unique, ignoring case.
        var pagesById = sourcePages.ToDictionary(page => page.OriginalId, StringComparer.OrdinalIgnoreCase);
        foreach (var page in sourcePages)
        {
            // A page listed in the root Pages array is a main page. Any other page is reached
            // through folder actions, which changes the navigation keys BuildPageOutputs adds.
            page.IsMain = mainPageIds.Contains(page.OriginalId);
            page.IsDefault = page.OriginalId.Equals(defaultPageId, StringComparison.OrdinalIgnoreCase);
            BuildPageOutputs(page, layout, options, warnings);
        }

        // Each source page maps to its first output. Outputs[0] always exists because
        // CalculateOutputCount returns at least 1.
        var pageOutputById = sourcePages.ToDictionary(page => page.OriginalId, page => page.Outputs[0].Id, StringComparer.OrdinalIgnoreCase);
        // Maps a source page index to the index of its first output in the new list. For example
        // main pages A, B and C with 1, 3 and 1 outputs give {0: 0, 1: 1, 2: 4}.
        var firstOutputIndex = new Dictionary<int, int>();
        var orderedOutputIds = new List<string>();
        for (var sourceIndex = 0; sourceIndex < sourcePageOrder.Count; sourceIndex++)
        {
            if (!pagesById.TryGetValue(sourcePageOrder[sourceIndex], out var page))
            {
                // A missing page gets no firstOutputIndex entry, so go-to actions pointing at its
                // index keep their old value.
                warnings.Add($"A page listed in the profile manifest ({sourcePageOrder[sourceIndex]}) was missing and could not be converted.");
                continue;
            }

            firstOutputIndex[sourceIndex] = orderedOutputIds.Count;
            orderedOutputIds.AddRange(page.Outputs.Select(outputPage => outputPage.Id.ToLowerInvariant()));
        }

        // Page ids map to their first output ids, and the old root id maps to the new root id.
        var idMap = new Dictionary<string, string>(pageOutputById, StringComparer.OrdinalIgnoreCase)
        {
            [oldRootId] = newRootId,
        };

        foreach (var page in sourcePages)
        {
            foreach (var outputPage in page.Outputs)
            {
                // Runs after every page has its output ids, because an action may point to any
                // page of the profile.
                RewriteActionReferences(outputPage.Manifest, idMap, firstOutputIndex);
            }
        }

        var newRoot = rootManifest.DeepClone().AsObject();
        var originalName = newRoot["Name"]?.GetValue<string>() ?? "Converted profile";
        // The suffix is skipped when the name already contains the target name, in any case, so
        // converting twice does not append it again.
        if (options.AppendProfileNameSuffix && !originalName.Contains("Galleon", StringComparison.OrdinalIgnoreCase))
        {
            newRoot["Name"] = originalName + " — Galleon 100 SD";
        }

        // Any other Device fields are kept; the model is replaced and a fresh lowercase device
        // UUID is assigned.
        var device = newRoot["Device"] as JsonObject ?? new JsonObject();
        device["Model"] = TargetModel;
        device["UUID"] = NewId(upper: false);
        newRoot["Device"] = device;

        var pages = newRoot["Pages"] as JsonObject ?? new JsonObject();
        // Lists only outputs of main pages; outputs of folder pages are reached through their
        // open-child keys.
        pages["Pages"] = new JsonArray(orderedOutputIds.Select(id => JsonValue.Create(id)).ToArray());
        // MapId returns ids it does not know unchanged, so a Default that names no converted page
        // passes through as it was.
        pages["Default"] = MapId(defaultPageId, pageOutputById);
        var sourceCurrent = pages["Current"]?.GetValue<string>() ?? string.Empty;
        // Current is remapped only when IsZeroId does not match; otherwise the source value stays.
        if (!IsZeroId(sourceCurrent))
        {
            pages["Current"] = MapId(sourceCurrent, pageOutputById);
        }

        newRoot["Pages"] = pages;
        // Sets a default Version only when it is missing.
        newRoot["Version"] ??= "3.0";

        return new ProfileContext(oldRootId, oldRootPrefix, newRootId, newRootPrefix, newRoot, sourcePages, layout);
    }

    /// <summary>
    /// Splits one source page into as many output pages as its keys and dials need and appends them
    /// to page.Outputs. Keys fill each output's free slots in row-major order. Dials fill four
    /// slots per output, and split pages get navigation keys in the reserved bottom corners.
    /// </summary>
    private static void BuildPageOutputs(SourcePage page, DeviceLayout layout, ConversionOptions options, List<string> warnings)
    {
        var controllers = page.Manifest["Controllers"] as JsonArray ?? [];
        var keypad = FindController(controllers, "Keypad");
        var encoder = FindController(controllers, "Encoder");
        var keySequence = BuildKeySequence(keypad, layout, options.PreserveEmptySlots, warnings, page.DisplayName);
        var encoderSequence = BuildEncoderSequence(encoder, layout, options.PreserveEmptySlots, warnings, page.DisplayName);
        // For example 32 keys from an 8 × 4 grid need 3 outputs (11 + 10 + 11 free key slots).
        var outputCount = CalculateOutputCount(keySequence.Count, encoderSequence.Count);
        // All ids are created up front so the open-child key on one output can name the next
        // output's id.
        var outputIds = Enumerable.Range(0, outputCount).Select(_ => NewId(upper: true)).ToArray();

        var keyIndex = 0;
        var encoderIndex = 0;
        for (var outputIndex = 0; outputIndex < outputCount; outputIndex++)
        {
            // The first output gets only a next key, the last only a previous key, and middle
            // outputs both; a single output gets neither.
            var hasPreviousNavigation = outputCount > 1 && outputIndex > 0;
            var hasNextNavigation = outputCount > 1 && outputIndex < outputCount - 1;
            var keyActions = new JsonObject();
            foreach (var position in TargetPositions(hasPreviousNavigation, hasNextNavigation))
            {
                // Remaining slots on this output stay empty once the sequence is used up.
                if (keyIndex >= keySequence.Count)
                {
                    break;
                }
                var action = keySequence[keyIndex++];
                // A null entry keeps its slot empty but still uses it, which is how
                // PreserveEmptySlots keeps gaps.
                if (action is not null)
                {
                    keyActions[position] = action.DeepClone();
                }
            }
            if (hasPreviousNavigation)
            {
                // Main pages use page navigation. Folder pages use the back-to-parent key, which
                // leaves the output reached through the previous output's open-child key.
                keyActions["0,3"] = page.IsMain ? CreatePageNavigationAction(previous: true) : CreateBackToParentAction();
            }
            if (hasNextNavigation)
            {
                // Folder pages open the next output as a child by its id.
                keyActions["2,3"] = page.IsMain ? CreatePageNavigationAction(previous: false) : CreateOpenChildAction(outputIds[outputIndex + 1]);
            }

            var encoderActions = new JsonObject();
            foreach (var position in TargetEncoderPositions())
            {
                if (encoderIndex >= encoderSequence.Count)
                {
                    break;
                }
                var action = encoderSequence[encoderIndex++];
                if (action is not null)
                {
                    encoderActions[position] = action.DeepClone();
                }
            }

            page.Outputs.Add(new OutputPage(
                outputIds[outputIndex],
                BuildOutputPageManifest(page.Manifest, keypad, encoder, keyActions, encoderActions, outputIndex, outputCount),
                hasPreviousNavigation,
                hasNextNavigation));
        }

        if (outputCount > 1)
        {
            var navigationKind = page.IsMain ? "page navigation" : "folder navigation";
            warnings.Add($"'{page.DisplayName}' expanded to {outputCount} Galleon pages; {navigationKind} buttons were added so no actions are lost.");
        }

        // More than four dial actions means dials were spread over the outputs even when keys
        // alone would fit.
        if (encoderSequence.Count > TargetEncoders * TargetEncoderLayers)
        {
            warnings.Add($"'{page.DisplayName}' used more than the Galleon's four dial-action slots; its dial actions were spread across {outputCount} pages.");
        }

        if (encoder is not null && encoder["Background"] is not null)
        {
            warnings.Add($"'{page.DisplayName}' has an LCD/touch-strip background. It was preserved, but its crop may need adjustment for the Galleon display.");
        }
    }

    /// <summary>
    /// Makes the manifest of one output page from a clone of the source page. The first Keypad and
    /// first Encoder controllers get this output's actions, other controllers are cloned as they
    /// are, and a missing Keypad or Encoder is added. Split pages get a "(n/total)" name.
    /// </summary>
    private static JsonObject BuildOutputPageManifest(
        JsonObject sourceManifest,
        JsonObject? sourceKeypad,
        JsonObject? sourceEncoder,
        JsonObject keyActions,
        JsonObject encoderActions,
        int outputIndex,
        int outputCount)
    {
        var manifest = sourceManifest.DeepClone().AsObject();
        var sourceControllers = sourceManifest["Controllers"] as JsonArray ?? [];
        var controllers = new JsonArray();
        var hasKeypad = false;
        var hasEncoder = false;

        foreach (var node in sourceControllers)
        {
            if (node is not JsonObject controller)
            {
                // Non-object entries, including nulls, are copied through unchanged.
                controllers.Add(node?.DeepClone());
                continue;
            }

            var type = controller["Type"]?.GetValue<string>();
            if (type?.Equals("Keypad", StringComparison.OrdinalIgnoreCase) == true && !hasKeypad)
            {
                controllers.Add(CloneControllerWithActions(controller, keyActions));
                hasKeypad = true;
            }
            else if (type?.Equals("Encoder", StringComparison.OrdinalIgnoreCase) == true && !hasEncoder)
            {
                controllers.Add(CloneEncoderController(controller, encoderActions));
                hasEncoder = true;
            }
            else
            {
                controllers.Add(controller.DeepClone());
            }
        }

        if (!hasKeypad)
        {
            // Every output ends up with exactly one Keypad and one Encoder controller, both
            // rewritten to this output's actions.
            controllers.Add(CloneControllerWithActions(sourceKeypad ?? new JsonObject { ["Type"] = "Keypad" }, keyActions));
        }

        if (!hasEncoder)
        {
            controllers.Add(CloneEncoderController(sourceEncoder ?? new JsonObject { ["Type"] = "Encoder" }, encoderActions));
        }

        manifest["Controllers"] = controllers;
        if (outputCount > 1)
        {
            var originalName = sourceManifest["Name"]?.GetValue<string>() ?? string.Empty;
            // For example a page named "Home" split into three outputs gives "Home (2/3)" for the
            // second output, and a page without a name gives "Converted 2/3".
            manifest["Name"] = string.IsNullOrWhiteSpace(originalName)
                ? $"Converted {outputIndex + 1}/{outputCount}"
                : $"{originalName} ({outputIndex + 1}/{outputCount})";
        }

        return manifest;
    }

    /// <summary>
    /// Clones a controller and sets its actions. An empty action set is stored as null rather than
    /// as an empty object.
    /// </summary>
    private static JsonObject CloneControllerWithActions(JsonObject source, JsonObject actions)
    {
        var controller = source.DeepClone().AsObject();
        controller["Type"] = "Keypad";
        controller["Actions"] = actions.Count == 0 ? null : actions;
        return controller;
    }

    /// <summary>
    /// Like CloneControllerWithActions for dials. Routers is replaced with an identity map for each
    /// target dial's layer 0, i.e. "0,0" → "0,0" and "1,0" → "1,0".
    /// </summary>
    private static JsonObject CloneEncoderController(JsonObject source, JsonObject actions)
    {
        var controller = source.DeepClone().AsObject();
        controller["Type"] = "Encoder";
        controller["Actions"] = actions.Count == 0 ? null : actions;
        var routers = new JsonObject();
        for (var encoder = 0; encoder < TargetEncoders; encoder++)
        {
            routers[$"{encoder},0"] = $"{encoder},0";
        }
        controller["Routers"] = routers;
        return controller;
    }

    /// <summary>
    /// Turns the keypad's actions into a row-major sequence. The grid is at least the source layout
    /// and grows to the highest used coordinate, so keys outside the nominal layout are still kept.
    /// </summary>
    private static List<JsonNode?> BuildKeySequence(JsonObject? controller, DeviceLayout layout, bool preserveEmptySlots, List<string> warnings, string pageName)
    {
        if (controller?["Actions"] is not JsonObject actions || actions.Count == 0)
        {
            return [];
        }

        return BuildCoordinateSequence(
            actions,
            Math.Max(layout.Columns, MaxCoordinate(actions, horizontal: true) + 1),
            Math.Max(layout.Rows, MaxCoordinate(actions, horizontal: false) + 1),
            preserveEmptySlots,
            columnMajor: false,
            warnings,
            pageName,
            "key");
    }

    /// <summary>
    /// Turns dial actions into a column-major sequence, so all layers of one dial stay together.
    /// For example four dials "0,0" to "3,0" give columns 4, rows 1 and indexes 0 to 3, which land
    /// on "0,0", "0,1", "1,0" and "1,1" of the target.
    /// </summary>
    private static List<JsonNode?> BuildEncoderSequence(JsonObject? controller, DeviceLayout layout, bool preserveEmptySlots, List<string> warnings, string pageName)
    {
        if (controller?["Actions"] is not JsonObject actions || actions.Count == 0)
        {
            return [];
        }

        // At least one column even for layouts with no dials, so a source with dial actions still
        // yields a sequence.
        var columns = Math.Max(Math.Max(layout.Encoders, 1), MaxCoordinate(actions, horizontal: true) + 1);
        var rows = Math.Max(1, MaxCoordinate(actions, horizontal: false) + 1);
        return BuildCoordinateSequence(actions, columns, rows, preserveEmptySlots, columnMajor: true, warnings, pageName, "dial");
    }

    /// <summary>
    /// Flattens coordinate-keyed actions into a list. With PreserveEmptySlots, each action sits at
    /// its grid index with null gaps, and trailing nulls are removed. Otherwise the actions are
    /// packed in row order (or column order for dials). Keys that are not a non-negative
    /// "column,row" go at the end with a warning.
    /// </summary>
    private static List<JsonNode?> BuildCoordinateSequence(
        JsonObject actions,
        int columns,
        int rows,
        bool preserveEmptySlots,
        bool columnMajor,
        List<string> warnings,
        string pageName,
        string controllerName)
    {
        var coordinates = new List<(int Column, int Row, JsonNode? Action)>();
        var unmapped = new List<JsonNode?>();

        foreach (var item in actions)
        {
            // Negative values parse but are treated like malformed keys, because they have no grid
            // index.
            if (TryParseCoordinate(item.Key, out var column, out var row) && column >= 0 && row >= 0)
            {
                coordinates.Add((column, row, item.Value));
            }
            else
            {
                unmapped.Add(item.Value);
                warnings.Add($"'{pageName}' contains an unusual {controllerName} coordinate '{item.Key}'; the action was packed into the next available slot.");
            }
        }

        if (!preserveEmptySlots)
        {
            // Compact mode: sorted by row then column for keys, or by column then row for dials.
            // For example "1,0", "0,1" and "0,0" become "0,0", "1,0", "0,1".
            return coordinates
                .OrderBy(item => columnMajor ? item.Column : item.Row)
                .ThenBy(item => columnMajor ? item.Row : item.Column)
                .Select(item => item.Action)
                .Concat(unmapped)
                .ToList();
        }

        // The grid is at least one cell, so a zero-sized layout still gives a valid list.
        var capacity = Math.Max(1, columns * rows);
        var sequence = Enumerable.Repeat<JsonNode?>(null, capacity).ToList();

        foreach (var item in coordinates)
        {
            // Row-major example: on a 5 × 3 grid, key "2,1" goes to 1 × 5 + 2 = 7. Column-major
            // example with 2 rows: dial "1,0" goes to 1 × 2 + 0 = 2.
            var index = columnMajor
                ? item.Column * rows + item.Row
                : item.Row * columns + item.Column;

            // Grows the list if an index lies beyond the computed capacity.
            while (sequence.Count <= index)
            {
                sequence.Add(null);
            }

            sequence[index] = item.Action;
        }

        // Trailing empty cells are removed so they do not force extra output pages.
        while (sequence.Count > 0 && sequence[^1] is null)
        {
            sequence.RemoveAt(sequence.Count - 1);
        }

        sequence.AddRange(unmapped);
        return sequence;
    }

    /// <summary>
    /// Finds the smallest page count whose key and dial capacity covers both sequences. For example
    /// 5 keys and 6 dial actions: one page fails (6 &gt; 4), and two pages give 22 key slots and 8
    /// dial slots, so the result is 2.
    /// </summary>
    private static int CalculateOutputCount(int keyCellCount, int encoderCellCount)
    {
        if (keyCellCount <= TargetColumns * TargetRows && encoderCellCount <= TargetEncoders * TargetEncoderLayers)
        {
            return 1;
        }

        var outputCount = 2;
        while (KeyCapacity(outputCount) < keyCellCount
               || outputCount * TargetEncoders * TargetEncoderLayers < encoderCellCount)
        {
            outputCount++;
        }
        return outputCount;
    }

    /// <summary>
    /// One page has 12 key slots. With n ≥ 2 pages, the first and last lose one slot to navigation
    /// (11 each) and the middle ones lose two (10 each): 11 + 11 + 10 × (n − 2) = 10n + 2, e.g. 32
    /// for n = 3.
    /// </summary>
    private static int KeyCapacity(int pageCount)
    {
        return pageCount <= 1 ? TargetColumns * TargetRows : 10 * pageCount + 2;
    }

    /// <summary>
    /// Yields key coordinates "column,row" in row-major order, skipping the bottom-left slot when a
    /// previous key is reserved and the bottom-right slot when a next key is reserved.
    /// </summary>
    private static IEnumerable<string> TargetPositions(bool reservePrevious, bool reserveNext)
    {
        for (var row = 0; row < TargetRows; row++)
        {
            for (var column = 0; column < TargetColumns; column++)
            {
                if (reservePrevious && column == 0 && row == TargetRows - 1)
                {
                    continue;
                }
                if (reserveNext && column == TargetColumns - 1 && row == TargetRows - 1)
                {
                    continue;
                }

                yield return $"{column},{row}";
            }
        }
    }

    /// <summary>
    /// Yields "dial,layer" with layers varying fastest, "0,0", "0,1", "1,0", "1,1", matching the
    /// column-major order of BuildEncoderSequence.
    /// </summary>
    private static IEnumerable<string> TargetEncoderPositions()
    {
        for (var encoder = 0; encoder < TargetEncoders; encoder++)
        {
            for (var layer = 0; layer < TargetEncoderLayers; layer++)
            {
                yield return $"{encoder},{layer}";
            }
        }
    }

    /// <summary>
    /// Creates a previous or next page key with a fresh ActionID. Its state image is the arrow icon
    /// that WriteProfile writes into the same output folder.
    /// </summary>
    private static JsonObject CreatePageNavigationAction(bool previous)
    {
        return new JsonObject
        {
            ["ActionID"] = NewId(upper: false),
            ["LinkedTitle"] = true,
            ["Name"] = previous ? "Previous Page" : "Next Page",
            ["Plugin"] = new JsonObject
            {
                ["Name"] = "Pages",
                ["UUID"] = PagesPlugin,
                ["Version"] = "1.0",
            },
            ["Resources"] = null,
            ["Settings"] = new JsonObject(),
            ["State"] = 0,
            ["States"] = new JsonArray
            {
                new JsonObject
                {
                    ["Image"] = previous ? PreviousIconName : NextIconName,
                },
            },
            ["UUID"] = previous ? "com.elgato.streamdeck.page.previous" : "com.elgato.streamdeck.page.next",
        };
    }

    /// <summary>
    /// Creates the "More" key that opens the given output page as a child. The id is stored in
    /// lowercase, like the other ProfileUUID values written by this code.
    /// </summary>
    private static JsonObject CreateOpenChildAction(string targetPageId)
    {
        return new JsonObject
        {
            ["ActionID"] = NewId(upper: false),
            ["LinkedTitle"] = true,
            ["Name"] = "More",
            ["Plugin"] = new JsonObject
            {
                ["Name"] = "Create Folder",
                ["UUID"] = OpenChildPlugin,
                ["Version"] = "1.0",
            },
            ["Resources"] = null,
            ["Settings"] = new JsonObject
            {
                ["ProfileUUID"] = targetPageId.ToLowerInvariant(),
            },
            ["State"] = 0,
            ["States"] = new JsonArray
            {
                new JsonObject
                {
                    ["Image"] = NextIconName,
                },
            },
            ["UUID"] = OpenChildPlugin,
        };
    }

    /// <summary>
    /// Creates the key shown on later outputs of a split folder page to return to the output that
    /// opened it. AutoExit is enabled with a delay of 10.
    /// </summary>
    private static JsonObject CreateBackToParentAction()
    {
        return new JsonObject
        {
            ["ActionID"] = NewId(upper: false),
            ["AutoExit"] = new JsonObject
            {
                ["Delay"] = 10,
                ["Enabled"] = true,
            },
            ["LinkedTitle"] = true,
            ["Name"] = "Previous",
            ["Plugin"] = new JsonObject
            {
                ["Name"] = "Open Parent Folder",
                ["UUID"] = BackToParentPlugin,
                ["Version"] = "1.0",
            },
            ["Resources"] = null,
            ["Settings"] = new JsonObject(),
            ["State"] = 0,
            ["States"] = new JsonArray
            {
                new JsonObject
                {
                    ["Image"] = PreviousIconName,
                },
            },
            ["UUID"] = BackToParentPlugin,
        };
    }

    /// <summary>
    /// Walks a manifest and updates every Settings object. A ProfileUUID found in idMap is replaced
    /// with the lowercase new id. For go-to-page actions, PageIndex is moved to the first output of
    /// that source page.
    /// </summary>
    private static void RewriteActionReferences(JsonNode? node, IReadOnlyDictionary<string, string> idMap, IReadOnlyDictionary<int, int> pageIndexMap)
    {
        if (node is JsonObject obj)
        {
            var uuid = obj["UUID"]?.GetValue<string>();
            if (obj["Settings"] is JsonObject settings)
            {
                if (settings["ProfileUUID"] is JsonValue profileUuid
                    && profileUuid.TryGetValue<string>(out var profileId)
                    && idMap.TryGetValue(profileId, out var mapped))
                {
                    settings["ProfileUUID"] = mapped.ToLowerInvariant();
                }

                // For example with firstOutputIndex {0: 0, 1: 1, 2: 4}, a go-to action with
                // PageIndex 2 becomes 4. Indexes not in the map, or values that do not parse, are
                // left as they are.
                if (uuid?.Equals("com.elgato.streamdeck.page.goto", StringComparison.OrdinalIgnoreCase) == true
                    && TryReadInt(settings["PageIndex"], out var sourceIndex)
                    && pageIndexMap.TryGetValue(sourceIndex, out var destinationIndex))
                {
                    settings["PageIndex"] = destinationIndex;
                }
            }

            foreach (var item in obj.ToList())
            {
                RewriteActionReferences(item.Value, idMap, pageIndexMap);
            }
        }
        else if (node is JsonArray array)
        {
            foreach (var item in array)
            {
                RewriteActionReferences(item, idMap, pageIndexMap);
            }
        }
    }

    /// <summary>
    /// Retargets package.json to TargetModel and clears DeviceSettings. AppVersion is raised when
    /// it is too old or unreadable. RequiredPlugins gets the navigation plugins that were actually
    /// used, with no duplicates.
    /// </summary>
    private static void UpdatePackage(JsonObject package, IReadOnlyList<ProfileContext> contexts)
    {
        package["DeviceModel"] = TargetModel;
        package["DeviceSettings"] = null;
        // For example "6.9" and "7.1.0" are raised, "7.2.0" and "8.0" are kept, and "7" is raised
        // because its minor part does not parse.
        if (IsOlderThanGalleonSupport(package["AppVersion"]?.GetValue<string>()))
        {
            package["AppVersion"] = "7.2.1.22472";
        }

        // A missing RequiredPlugins becomes a new array, which is stored back at the end.
        var plugins = package["RequiredPlugins"] as JsonArray ?? [];
        var existing = new HashSet<string>(plugins.Select(node => node?.GetValue<string>() ?? string.Empty), StringComparer.OrdinalIgnoreCase);
        if (contexts.Any(context => context.Pages.Any(page => page.IsMain && page.Outputs.Count > 1)))
        {
            AddPlugin(plugins, existing, PagesPlugin);
        }
        if (contexts.Any(context => context.Pages.Any(page => !page.IsMain && page.Outputs.Count > 1)))
        {
            AddPlugin(plugins, existing, OpenChildPlugin);
            AddPlugin(plugins, existing, BackToParentPlugin);
        }
        package["RequiredPlugins"] = plugins;
    }

    /// <summary>
    /// Writes one profile's new root manifest and, for every output page, the copied page assets,
    /// the output manifest and the arrow icons that the navigation keys need.
    /// </summary>
    private static void WriteProfile(ZipArchive source, ZipArchive destination, ProfileContext context)
    {
        WriteJsonEntry(destination, $"{context.NewRootPrefix}/manifest.json", context.RootManifest);

        foreach (var page in context.Pages)
        {
            foreach (var outputPage in page.Outputs)
            {
                var outputDestination = $"{context.NewRootPrefix}/Profiles/{outputPage.Id}";
                // Each output of a split page gets all of its source page's assets, because any of
                // its actions may land on any output.
                CopyPageAssets(source, destination, page.SourceDirectory, outputDestination);
                WriteJsonEntry(destination, $"{outputDestination}/manifest.json", outputPage.Manifest);
                if (outputPage.HasPreviousNavigation)
                {
                    WriteTextEntry(destination, $"{outputDestination}/{PreviousIconName}", PreviousSvg);
                }
                if (outputPage.HasNextNavigation)
                {
                    WriteTextEntry(destination, $"{outputDestination}/{NextIconName}", NextSvg);
                }
            }
        }
    }

    /// <summary>
    /// Copies entries that belong to no profile's pages, such as top-level files and non-page files
    /// inside a profile root. Files under a profile root move to the new root prefix; its manifest
    /// and Profiles subtree are skipped because WriteProfile rewrites them.
    /// </summary>
    private static void CopyUnmanagedEntries(ZipArchive source, ZipArchive destination, IReadOnlyList<ProfileContext> contexts)
    {
        foreach (var entry in source.Entries)
        {
            var path = NormalizePath(entry.FullName);
            if (path.Equals(PackagePath, StringComparison.OrdinalIgnoreCase) || IsDirectory(entry))
            {
                continue;
            }

            ProfileContext? owner = null;
            foreach (var context in contexts)
            {
                // The first profile whose old root prefix matches owns the entry.
                if (path.StartsWith(context.OldRootPrefix + "/", StringComparison.OrdinalIgnoreCase))
                {
                    owner = context;
                    break;
                }
            }

            if (owner is null)
            {
                CopyEntry(entry, destination, path);
            }
            else if (!path.Equals(owner.OldRootPrefix + "/manifest.json", StringComparison.OrdinalIgnoreCase)
                     && !path.StartsWith(owner.OldRootPrefix + "/Profiles/", StringComparison.OrdinalIgnoreCase))
            {
                // Rebased under the new root, e.g. "Profiles/ABC.sdProfile/Images/x.png" becomes
                // "Profiles/<new id>.sdProfile/Images/x.png".
                CopyEntry(entry, destination, owner.NewRootPrefix + path[owner.OldRootPrefix.Length..]);
            }
        }
    }

    /// <summary>
    /// Copies every file in a page folder except its manifest into an output folder, keeping the
    /// relative path, e.g. ".../P1/Images/a.png" becomes "&lt;output&gt;/Images/a.png". Nested
    /// folders are copied too.
    /// </summary>
    private static void CopyPageAssets(ZipArchive source, ZipArchive destination, string sourceDirectory, string outputDirectory)
    {
        var prefix = sourceDirectory + "/";
        foreach (var entry in source.Entries)
        {
            var path = NormalizePath(entry.FullName);
            if (IsDirectory(entry) || !path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) || path.Equals(prefix + "manifest.json", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            CopyEntry(entry, destination, outputDirectory + path[sourceDirectory.Length..]);
        }
    }

    /// <summary>
    /// Re-reads the written archive. It checks for duplicate entries and the target model, that
    /// every Keypad coordinate is inside 3 × 4 and every Encoder coordinate inside 2 × 2, and that
    /// every source ActionID is still present somewhere.
    /// </summary>
    private static void ValidateConvertedArchive(string path, IReadOnlyCollection<string> originalActionIds)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var archive = new ZipArchive(stream, ZipArchiveMode.Read);
        RejectDuplicateEntries(archive);

        var package = ReadJsonObject(FindEntry(archive, PackagePath) ?? throw new ProfileConversionException("Converted archive has no package.json."), PackagePath);
        if (!string.Equals(package["DeviceModel"]?.GetValue<string>(), TargetModel, StringComparison.Ordinal))
        {
            throw new ProfileConversionException("Converted archive failed validation: target device metadata is incorrect.");
        }

        var foundActionIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in archive.Entries.Where(entry => NormalizePath(entry.FullName).EndsWith("/manifest.json", StringComparison.OrdinalIgnoreCase)))
        {
            var manifest = ReadJsonObject(entry, entry.FullName);
            // Manifests without Controllers, such as root manifests, are skipped, and so are their
            // action ids.
            if (manifest["Controllers"] is not JsonArray controllers)
            {
                continue;
            }

            CollectActionIds(manifest, foundActionIds);
            foreach (var controller in controllers.OfType<JsonObject>())
            {
                var type = controller["Type"]?.GetValue<string>();
                if (controller["Actions"] is not JsonObject actions)
                {
                    continue;
                }

                foreach (var item in actions)
                {
                    if (!TryParseCoordinate(item.Key, out var column, out var row))
                    {
                        throw new ProfileConversionException($"Converted archive contains an invalid coordinate '{item.Key}'.");
                    }
                    // Keypad coordinates must fall within 3 columns × 4 rows and Encoder
                    // coordinates within 2 dials × 2 layers; controllers of any other type accept
                    // any parsed coordinate.
                    var valid = type?.Equals("Keypad", StringComparison.OrdinalIgnoreCase) == true
                        ? column is >= 0 and < TargetColumns && row is >= 0 and < TargetRows
                        : type?.Equals("Encoder", StringComparison.OrdinalIgnoreCase) != true
                            || (column is >= 0 and < TargetEncoders
                                && row is >= 0 and < TargetEncoderLayers);
                    if (!valid)
                    {
                        throw new ProfileConversionException($"Converted archive contains an out-of-range {type} coordinate '{item.Key}'.");
                    }
                }
            }
        }

        // Only the source ids are required. New navigation keys bring extra ids, which are
        // allowed.
        var missing = originalActionIds.FirstOrDefault(id => !foundActionIds.Contains(id));
        if (missing is not null)
        {
            throw new ProfileConversionException($"Converted archive failed validation: action {missing} was not preserved.");
        }
    }

    /// <summary>
    /// Uses the built-in table for known models. Otherwise it infers the grid from the highest
    /// occupied key and dial coordinates across all pages and adds a warning.
    /// </summary>
    private static DeviceLayout DetectLayout(string model, IReadOnlyList<SourcePage> pages, List<string> warnings)
    {
        if (KnownLayouts.TryGetValue(model, out var known))
        {
            return known;
        }

        var maxKeyColumn = -1;
        var maxKeyRow = -1;
        var maxEncoder = -1;
        foreach (var page in pages)
        {
            if (page.Manifest["Controllers"] is not JsonArray controllers)
            {
                continue;
            }

            foreach (var controller in controllers.OfType<JsonObject>())
            {
                var type = controller["Type"]?.GetValue<string>();
                if (controller["Actions"] is not JsonObject actions)
                {
                    continue;
                }

                if (type?.Equals("Keypad", StringComparison.OrdinalIgnoreCase) == true)
                {
                    maxKeyColumn = Math.Max(maxKeyColumn, MaxCoordinate(actions, horizontal: true));
                    maxKeyRow = Math.Max(maxKeyRow, MaxCoordinate(actions, horizontal: false));
                }
                else if (type?.Equals("Encoder", StringComparison.OrdinalIgnoreCase) == true)
                {
                    maxEncoder = Math.Max(maxEncoder, MaxCoordinate(actions, horizontal: true));
                }
            }
        }

        // For example keys up to "6,2" and no dials give a 7 × 3 grid with 0 dials; a profile with
        // no parseable keys gives 1 × 1.
        var inferred = new DeviceLayout(Math.Max(1, maxKeyColumn + 1), Math.Max(1, maxKeyRow + 1), Math.Max(0, maxEncoder + 1), string.IsNullOrWhiteSpace(model) ? "unknown device" : model);
        warnings.Add($"The source device model '{inferred.Name}' is not in the built-in model table; its {inferred.Columns}×{inferred.Rows} layout was inferred from occupied keys.");
        return inferred;
    }

    /// <summary>
    /// Returns the first controller of that type (any case), or null when there is none.
    /// </summary>
    private static JsonObject? FindController(JsonArray controllers, string type)
    {
        return controllers.OfType<JsonObject>()
            .FirstOrDefault(controller => controller["Type"]?.GetValue<string>()?.Equals(type, StringComparison.OrdinalIgnoreCase) == true);
    }

    /// <summary>
    /// Returns the highest column or row among keys that parse, or -1 when none do; callers add 1
    /// to get a size.
    /// </summary>
    private static int MaxCoordinate(JsonObject actions, bool horizontal)
    {
        var maximum = -1;
        foreach (var item in actions)
        {
            if (TryParseCoordinate(item.Key, out var column, out var row))
            {
                maximum = Math.Max(maximum, horizontal ? column : row);
            }
        }
        return maximum;
    }

    /// <summary>
    /// Parses "column,row" with spaces trimmed, e.g. " 1, 2" gives (1, 2). Anything other than
    /// exactly two integers fails and sets both outputs to 0.
    /// </summary>
    private static bool TryParseCoordinate(string value, out int column, out int row)
    {
        var pieces = value.Split(',', StringSplitOptions.TrimEntries);
        if (pieces.Length == 2 && int.TryParse(pieces[0], out column) && int.TryParse(pieces[1], out row))
        {
            return true;
        }

        column = 0;
        row = 0;
        return false;
    }

    /// <summary>
    /// Accepts a JSON integer or a string holding an integer, e.g. 3 or "3". Any other value,
    /// including null, gives false and 0.
    /// </summary>
    private static bool TryReadInt(JsonNode? node, out int value)
    {
        if (node is JsonValue json)
        {
            if (json.TryGetValue<int>(out value))
            {
                return true;
            }
            if (json.TryGetValue<string>(out var text) && int.TryParse(text, out value))
            {
                return true;
            }
        }
        value = 0;
        return false;
    }

    /// <summary>
    /// Adds every non-blank string ActionID anywhere in the tree. Duplicates are added again when
    /// destination is a list.
    /// </summary>
    private static void CollectActionIds(JsonNode? node, ICollection<string> destination)
    {
        if (node is JsonObject obj)
        {
            if (obj["ActionID"] is JsonValue value && value.TryGetValue<string>(out var actionId) && !string.IsNullOrWhiteSpace(actionId))
            {
                destination.Add(actionId);
            }

            foreach (var item in obj)
            {
                CollectActionIds(item.Value, destination);
            }
        }
        else if (node is JsonArray array)
        {
            foreach (var item in array)
            {
                CollectActionIds(item, destination);
            }
        }
    }

    /// <summary>
    /// The set lookup ignores case, so a plugin already listed with different casing is not added
    /// twice.
    /// </summary>
    private static void AddPlugin(JsonArray array, ISet<string> existing, string plugin)
    {
        if (existing.Add(plugin))
        {
            array.Add(plugin);
        }
    }

    /// <summary>
    /// True when the version is blank or its first two dot-separated parts do not both parse, or
    /// when it is below major 7, minor 2.
    /// </summary>
    private static bool IsOlderThanGalleonSupport(string? appVersion)
    {
        if (string.IsNullOrWhiteSpace(appVersion))
        {
            return true;
        }

        var parts = appVersion.Split('.');
        return !int.TryParse(parts.ElementAtOrDefault(0), out var major)
               || !int.TryParse(parts.ElementAtOrDefault(1), out var minor)
               || major < 7
               || (major == 7 && minor < 2);
    }

    /// <summary>
    /// Returns the mapped id in lowercase, or the input unchanged when it is not in the map.
    /// </summary>
    private static string MapId(string value, IReadOnlyDictionary<string, string> map)
    {
        return map.TryGetValue(value, out var mapped) ? mapped.ToLowerInvariant() : value;
    }

    private static bool IsZeroId(string value)
    {
        return value.Equals("00000000-0000-0000-0000-000000000000", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A new GUID in the "D" format (hyphenated) as uppercase or lowercase; folder and page ids
    /// here use uppercase, ids stored in JSON use lowercase.
    /// </summary>
    private static string NewId(bool upper)
    {
        var value = Guid.NewGuid().ToString("D");
        return upper ? value.ToUpperInvariant() : value.ToLowerInvariant();
    }

    /// <summary>
    /// Runs before anything is created. The input must exist, both paths need the profile
    /// extension, the output must differ from the input ignoring case, and an existing output is
    /// refused unless Overwrite is set.
    /// </summary>
    private static void ValidatePaths(string inputPath, string outputPath, ConversionOptions options)
    {
        if (!File.Exists(inputPath))
        {
            throw new ProfileConversionException($"Input profile was not found: {inputPath}");
        }
        if (!inputPath.EndsWith(".streamDeckProfile", StringComparison.OrdinalIgnoreCase))
        {
            throw new ProfileConversionException("Input files must use the .streamDeckProfile extension.");
        }
        if (!outputPath.EndsWith(".streamDeckProfile", StringComparison.OrdinalIgnoreCase))
        {
            throw new ProfileConversionException("Output files must use the .streamDeckProfile extension.");
        }
        if (inputPath.Equals(outputPath, StringComparison.OrdinalIgnoreCase))
        {
            throw new ProfileConversionException("The converter will not overwrite the source profile. Choose a different output path.");
        }
        if (File.Exists(outputPath) && !options.Overwrite)
        {
            throw new ProfileConversionException($"Output already exists: {outputPath}");
        }
    }

    /// <summary>
    /// Treats entries as duplicates when their normalized paths match ignoring case; directory
    /// entries are not checked.
    /// </summary>
    private static void RejectDuplicateEntries(ZipArchive archive)
    {
        var observed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in archive.Entries.Where(entry => !IsDirectory(entry)))
        {
            var path = NormalizePath(entry.FullName);
            if (!observed.Add(path))
            {
                throw new ProfileConversionException("Archive contains a duplicate entry: " + path);
            }
        }
    }

    /// <summary>
    /// Finds the first entry whose normalized path equals path ignoring case, or null.
    /// </summary>
    private static ZipArchiveEntry? FindEntry(ZipArchive archive, string path)
    {
        return archive.Entries.FirstOrDefault(entry => NormalizePath(entry.FullName).Equals(path, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Reads a whole entry as text (UTF-8 unless a byte-order mark says otherwise) and requires a
    /// JSON object at the top level.
    /// </summary>
    private static JsonObject ReadJsonObject(ZipArchiveEntry entry, string displayPath)
    {
        using var stream = entry.Open();
        using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        return JsonNode.Parse(reader.ReadToEnd()) as JsonObject ?? throw new ProfileConversionException($"'{displayPath}' does not contain a JSON object.");
    }

    private static void WriteJsonEntry(ZipArchive archive, string path, JsonObject value)
    {
        WriteTextEntry(archive, path, value.ToJsonString());
    }

    /// <summary>
    /// The entry name is normalized, and text is written as UTF-8 without a byte-order mark.
    /// </summary>
    private static void WriteTextEntry(ZipArchive archive, string path, string value)
    {
        using var stream = archive.CreateEntry(NormalizePath(path), CompressionLevel.Optimal).Open();
        using var writer = new StreamWriter(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        writer.Write(value);
    }

    /// <summary>
    /// Copies an entry's bytes under a new name. The timestamp is carried over only from 1980 on,
    /// since ZIP entry times cannot express earlier dates.
    /// </summary>
    private static void CopyEntry(ZipArchiveEntry source, ZipArchive destination, string outputPath)
    {
        var output = destination.CreateEntry(NormalizePath(outputPath), CompressionLevel.Optimal);
        if (source.LastWriteTime.Year >= 1980)
        {
            output.LastWriteTime = source.LastWriteTime;
        }
        using var input = source.Open();
        using var outputStream = output.Open();
        input.CopyTo(outputStream);
    }

    /// <summary>
    /// Directory entries either have an empty file name or end with a slash.
    /// </summary>
    private static bool IsDirectory(ZipArchiveEntry entry)
    {
        return string.IsNullOrEmpty(entry.Name) || NormalizePath(entry.FullName).EndsWith('/');
    }

    /// <summary>
    /// Unifies path spelling for matching, e.g. "\\Profiles\\X\\manifest.json" becomes
    /// "Profiles/X/manifest.json".
    /// </summary>
    private static string NormalizePath(string path) => path.Replace('\\', '/').TrimStart('/');

    private static void SafeDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // The original exception is more useful; temporary cleanup is best-effort.
        }
    }

    /// <summary>
    /// Source key grid size, dial count and the name used in warnings.
    /// </summary>
    private sealed record DeviceLayout(int Columns, int Rows, int Encoders, string Name);

    /// <summary>
    /// A source page with its manifest and folder. IsMain and IsDefault are set by AnalyzeProfile,
    /// and Outputs is filled by BuildPageOutputs in display order.
    /// </summary>
    private sealed class SourcePage(string originalId, string sourceDirectory, JsonObject manifest)
    {
        public string OriginalId { get; } = originalId;
        public string SourceDirectory { get; } = sourceDirectory;
        public JsonObject Manifest { get; } = manifest;
        public List<OutputPage> Outputs { get; } = [];
        public bool IsMain { get; set; }
        public bool IsDefault { get; set; }
        /// <summary>
        /// The page's Name, or "page " plus the first eight characters of its id when Name is
        /// blank.
        /// </summary>
        public string DisplayName =>
            !string.IsNullOrWhiteSpace(Manifest["Name"]?.GetValue<string>()) ? Manifest["Name"]!.GetValue<string>() : $"page {OriginalId[..Math.Min(8, OriginalId.Length)]}";
    }

    /// <summary>
    /// One output page: its new id, its manifest, and whether WriteProfile must add the previous or
    /// next arrow icon.
    /// </summary>
    private sealed record OutputPage(string Id, JsonObject Manifest, bool HasPreviousNavigation, bool HasNextNavigation);
    /// <summary>
    /// A legacy page: id without extension, source folder and parsed manifest.
    /// </summary>
    private sealed record LegacyPage(string Id, string SourceDirectory, JsonObject Manifest);

    /// <summary>
    /// Everything WriteProfile and CopyUnmanagedEntries need for one profile: old and new root ids
    /// and prefixes, the rewritten root manifest and the analyzed pages.
    /// </summary>
    private sealed record ProfileContext(
        string OldRootId,
        string OldRootPrefix,
        string NewRootId,
        string NewRootPrefix,
        JsonObject RootManifest,
        IReadOnlyList<SourcePage> Pages,
        DeviceLayout SourceLayout);

    /// <summary>
    /// Counts for ConversionResult. OriginalActionIds is also the list ValidateConvertedArchive
    /// checks.
    /// </summary>
    private sealed record ConversionStats(int ProfileCount, int SourcePages, int OutputPages, IReadOnlyList<string> OriginalActionIds);
}
