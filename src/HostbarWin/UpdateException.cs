namespace HostbarWin;

/// <summary>A self-update step failed; the message is shown to the user.</summary>
public sealed class UpdateException : Exception
{
    public UpdateException(string message)
        : base(message)
    {
    }

    /// <summary>
    /// Keeps the underlying failure as InnerException, while only the message is meant for the
    /// user.
    /// </summary>
    public UpdateException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
