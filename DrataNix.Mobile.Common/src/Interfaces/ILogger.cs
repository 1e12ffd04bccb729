/*
 * Interface for logging plain event messages, and exceptions with optional extra key-value data.
 */
using System;
using System.Collections.Generic;

namespace DrataNix.Mobile.Common.Interfaces
{
  public interface ILogger
  {
    void LogEvent(string message);
    void LogError(Exception ex, Dictionary<string, string> sundryData = null);
  }
}
