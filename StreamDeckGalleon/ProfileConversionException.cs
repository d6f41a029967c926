/*
 * Exception for failed conversions, optionally wrapping the underlying cause.
 */
namespace StreamDeckGalleon;

public sealed class ProfileConversionException(string message, Exception? innerException = null)
    : Exception(message, innerException);
