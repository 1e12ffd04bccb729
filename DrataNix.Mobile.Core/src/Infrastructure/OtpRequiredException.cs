/*
 * Exception whose fixed message states that an OTP is required to authenticate.
 */
using System;

namespace DrataNix.Mobile.Core.Infrastructure
{
    public class OtpRequiredException : Exception
    {
        public OtpRequiredException() : base("OTP required to authenticate.") {}
    }
}
