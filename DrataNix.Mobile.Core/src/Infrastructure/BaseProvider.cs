/*
 * Holds an injected logger in a protected field that derived providers share.
 */
using DrataNix.Mobile.Common.Interfaces;

namespace DrataNix.Mobile.Core.Infrastructure
{
    public class BaseProvider
    {
        protected readonly ILogger Logger;

        public BaseProvider(ILogger logger)
        {
            Logger = logger;
        }
    }
}
