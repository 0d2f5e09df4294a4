/*
 * Defines the exception the authentication code throws, tagged with a reason from
 * AuthenticationExceptionType.
 */
using PriveRex.Utilities;
using System;
using System.ComponentModel;

namespace PriveRex.Managers
{
    public class AuthenticationException : Exception
    {
        AuthenticationExceptionType Type { get; set; }
        /// <summary>
        /// The message is taken from type.GetDescription(), and each enum member carries its text
        /// in a Description attribute.
        /// </summary>
        public AuthenticationException(AuthenticationExceptionType type) : base(type.GetDescription())
        {
            Type = type;
        }
    }

    public enum AuthenticationExceptionType
    {
        [Description("The Entra account for this resource no longer exists, please update the connecction settings.")]
        EntraAccountMissing,
        [Description("Failed to Authenticate - Logged in with incorrect accountg.")]
        FailedWrongAccount,
        [Description("Failed to Authenticate")]
        FailedOther,
        [Description("The Entra account already exists")]
        DuplicateAccount
    }
}
