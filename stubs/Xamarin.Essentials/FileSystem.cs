// Stand-in for Xamarin.Essentials.FileSystem: the app's data folder is the user's personal
// folder (the device's data folder when the app runs on the device stand-in).
using System;

namespace Xamarin.Essentials
{
  public static class FileSystem
  {
    public static string AppDataDirectory => Environment.GetFolderPath(Environment.SpecialFolder.Personal);
  }
}
