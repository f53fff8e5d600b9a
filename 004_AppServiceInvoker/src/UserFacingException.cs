namespace App.ServiceInvoker;

// An operation failure whose message is meant to be shown to the user.
public sealed class UserFacingException : InvalidOperationException
{
    /// <summary>
    /// Deriving from InvalidOperationException lets handlers that catch that base type also catch
    /// this exception.
    /// </summary>
    public UserFacingException(string message) : base(message)
    {
    }

    /// <summary>
    /// Keeps the underlying fault for logging while only the message is meant for display.
    /// </summary>
    public UserFacingException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
