using PriveRex.Utilities;
using System;

namespace PriveRex.Managers
{
    /// <summary>
    /// Carries the failure kind; the message text comes from the kind's description.
    /// </summary>
    public class AuthenticationException : Exception
    {
        AuthenticationExceptionType Type { get; set; }
        public AuthenticationException(AuthenticationExceptionType type) : base(type.GetDescription())
        {
            Type = type;
        }
    }
}
