namespace JalveLix.Core.Auth;

/// <summary>
/// No usable sign-in: nobody is signed in, or the session could not be refreshed. The message is
/// shown to the user as it is.
/// </summary>
public sealed class NotSignedInException : Exception
{
    public NotSignedInException(string message = "Sign in with Battle.net to upload.") : base(message)
    {
    }
}
