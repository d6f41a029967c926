/*
 * Command-line entry point that turns its arguments into a list of profile paths, three conversion
 * flags and an optional output folder, then converts each profile in turn with
 * ProfileConverter.Convert. For each input it resolves an absolute source path and an output
 * folder, asks OutputPathHelper for a destination, and asks for a unique variant unless
 * overwriting. A failure on one profile is caught, counted and reported on standard error without
 * stopping the rest. Exit code is 0 for help or full success, 1 if any profile failed, and 2 for
 * argument errors.
 */
using System.Text;
using StreamDeckGalleon;

internal class Program
{
        private static int Main(string[] args)
        {
            // UTF-8 output lets the arrow, check mark and ellipsis in the messages print as
            // intended.
            Console.OutputEncoding = Encoding.UTF8;
            // A help flag anywhere wins before parsing, so an unknown option next to it does not
            // trigger Fail.
            if (args.Length == 0 || args.Any(argument => argument is "--help" or "-h" or "/?"))
            {
                PrintHelp();
                return 0;
            }

            void PrintHelp()
            {
                Console.WriteLine("""
                    Stream Deck → Galleon 100 SD Profile Converter

                    Usage:
                      galleon-convert <profile> [more profiles] [options]

                    Options:
                      -o, --output <folder>  Write converted profiles to this folder.
                      --compact              Pack occupied actions without preserving blank slots.
                      --keep-name            Do not append “Galleon 100 SD” to the profile name.
                      --overwrite            Replace an existing converted output file.
                      -h, --help             Show this help.

                    The source profile is never modified.
                    """);
            }

            var profiles = new List<string>();
            string? outputDirectory = null;
            // Defaults keep blank slots, append the name suffix and never overwrite; each option
            // only flips one of these.
            var preserveEmptySlots = true;
            var appendSuffix = true;
            var overwrite = false;

            for (var index = 0; index < args.Length; index++)
            {
                var argument = args[index];
                switch (argument)
                {
                    case "--output" or "-o":
                        // The pre-increment consumes the next argument as the folder; for
                        // "x.streamDeckProfile -o", index becomes 2, equal to the length, so it
                        // fails.
                        if (++index >= args.Length) return Fail("--output requires a directory.");
                        outputDirectory = args[index];
                        break;
                    case "--compact":
                        preserveEmptySlots = false;
                        break;
                    case "--keep-name":
                        appendSuffix = false;
                        break;
                    case "--overwrite":
                        overwrite = true;
                        break;
                    default:
                        // Any other dash-prefixed argument is rejected, so profile paths cannot
                        // start with '-'.
                        if (argument.StartsWith('-')) return Fail("Unknown option: " + argument);
                        profiles.Add(argument);
                        break;
                }
            }

            if (profiles.Count == 0) return Fail("Provide at least one .streamDeckProfile file.");

            var failures = 0;
            foreach (var profile in profiles)
            {
                try
                {
                    var source = Path.GetFullPath(profile);
                    // The folder is the -o value, else the source's own directory, else the
                    // current directory.
                    var folder = Path.GetFullPath(outputDirectory ?? Path.GetDirectoryName(source) ?? Environment.CurrentDirectory);
                    var destination = OutputPathHelper.SuggestedPath(source, folder);
                    if (!overwrite) destination = OutputPathHelper.EnsureUnique(destination);

                    Console.WriteLine($"Converting {Path.GetFileName(source)} …");
                    var result = ProfileConverter.Convert(source, destination, new ConversionOptions
                    {
                        PreserveEmptySlots = preserveEmptySlots,
                        AppendProfileNameSuffix = appendSuffix,
                        Overwrite = overwrite
                    });

                    Console.WriteLine($"  ✓ {result.OutputPath}");
                    Console.WriteLine($"    {result.OriginalActionsPreserved} actions preserved; {result.SourcePages} source pages → {result.OutputPages} Galleon pages");
                    // Distinct prints each repeated warning text once, keeping first-seen order.
                    foreach (var warning in result.Warnings.Distinct())
                        Console.WriteLine("    Note: " + warning);
                }
                catch (Exception ex)
                {
                    failures++;
                    Console.Error.WriteLine($"  ✗ {Path.GetFileName(profile)}: {ex.Message}");
                }
            }

            return failures == 0 ? 0 : 1;
        }
        /// <summary>
        /// Returning 2 lets Main exit with a single "return Fail(...)".
        /// </summary>
        internal static int Fail(string message)
        {
            Console.Error.WriteLine("Error: " + message);
            Console.Error.WriteLine("Run galleon-convert --help for usage.");
            return 2;
        }
}
