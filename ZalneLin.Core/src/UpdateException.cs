namespace ZalneLin.Core;

/// <summary>A download, install or server request that failed; the message is shown to the player.</summary>
public sealed class UpdateException : Exception
{
    public UpdateException(string message) : base(message)
    {
    }

    public UpdateException(string message, Exception inner) : base(message, inner)
    {
    }
}
