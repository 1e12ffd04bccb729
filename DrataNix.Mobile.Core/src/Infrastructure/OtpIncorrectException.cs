/*
 * Exception with a fixed message for an incorrect one-time password.
 */
using System;

namespace DrataNix.Mobile.Core.Infrastructure
{
    public class OtpIncorrectException : Exception
    {
        public OtpIncorrectException() : base("Incorrect OTP provided.") { }
    }
}
