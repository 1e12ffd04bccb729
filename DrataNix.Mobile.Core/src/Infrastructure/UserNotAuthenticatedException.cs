/*
 * Exception for an unauthenticated user, with a default or caller-supplied message; BaseService
 * throws it on a 401 status.
 */
using System;

namespace DrataNix.Mobile.Core.Infrastructure
{
    public class UserNotAuthenticatedException : Exception
    {
        public UserNotAuthenticatedException() : base("User is not authenticated.") { }
        public UserNotAuthenticatedException(string message) : base (message) { }
    }
}
