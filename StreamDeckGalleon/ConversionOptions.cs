/*
 * Settings record for one conversion: empty-slot preservation and the name suffix default on,
 * while overwriting defaults off.
 */
namespace StreamDeckGalleon;

public sealed record ConversionOptions
{
    public bool PreserveEmptySlots { get; init; } = true;
    public bool AppendProfileNameSuffix { get; init; } = true;
    public bool Overwrite { get; init; }
}
