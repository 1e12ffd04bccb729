// Stand-in for Xamarin.Essentials.Preferences: values kept in a JSON file in the user's
// personal folder (the device's data folder when the app runs on the device stand-in).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Xamarin.Essentials
{
  public static class Preferences
  {
    static readonly object _lock = new object();

    static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), ".xamarin_essentials_preferences.json");

    static Dictionary<string, string> Load()
    {
      var path = FilePath;
      return File.Exists(path)
        ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path))
        : new Dictionary<string, string>();
    }

    public static string Get(string key, string defaultValue)
    {
      lock (_lock)
      {
        return Load().TryGetValue(key, out var value) ? value : defaultValue;
      }
    }

    public static void Set(string key, string value)
    {
      lock (_lock)
      {
        var values = Load();
        values[key] = value;
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
        File.WriteAllText(FilePath, JsonSerializer.Serialize(values));
      }
    }
  }
}
