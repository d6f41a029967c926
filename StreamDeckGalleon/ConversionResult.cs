/*
 * Immutable summary of one conversion: both paths, counts of profiles, source and output pages and
 * preserved actions, plus warning texts.
 */
namespace StreamDeckGalleon;

public sealed record ConversionResult
{
    public required string InputPath { get; init; }
    public required string OutputPath { get; init; }
    public int ProfilesConverted { get; init; }
    public int SourcePages { get; init; }
    public int OutputPages { get; init; }
    public int OriginalActionsPreserved { get; init; }
    /// <summary>
    /// Defaults to an empty list, so a result built without warnings never holds null here.
    /// </summary>
    public IReadOnlyList<string> Warnings { get; init; } = [];
}
