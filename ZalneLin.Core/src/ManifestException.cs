namespace ZalneLin.Core;

/// <summary>A manifest that cannot be read or does not pass validation.</summary>
public sealed class ManifestException : Exception
{
    /// <summary>
    /// The message alone is kept; no inner exception is carried.
    /// </summary>
    public ManifestException(string message) : base(message)
    {
    }
}
