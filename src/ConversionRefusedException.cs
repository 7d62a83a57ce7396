namespace Filee.Core.Conversion;

/// <summary>
/// A refusal that the caller words itself: ErrorKey picks the sentence from the host's texts and
/// Detail names what it is about, so the installer carries no user-facing text of its own.
/// </summary>
sealed class ConversionRefusedException(string errorKey, string? detail) : Exception(errorKey)
{
    public string ErrorKey { get; } = errorKey;
    public string? Detail { get; } = detail;
}
