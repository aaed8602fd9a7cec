using System;

namespace NORRAROClient.Exceptions
{
    /// <summary>
    /// The server answered a login without the user's data.
    /// </summary>
    public class NullUserInfoException : Exception
    {
        public NullUserInfoException() : base("User info is missing.")
        {
        }
    }
}
