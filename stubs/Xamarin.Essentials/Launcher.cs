// Stand-in for Xamarin.Essentials.Launcher: opening a file hands it to the phone's viewer,
// which the device records as opened.
using System.Threading.Tasks;
using Android.StandIn;

namespace Xamarin.Essentials
{
  public class ReadOnlyFile
  {
    public ReadOnlyFile(string fullPath) => FullPath = fullPath;

    public string FullPath { get; }
  }

  public class OpenFileRequest
  {
    public ReadOnlyFile File { get; set; }
  }

  public static class Launcher
  {
    public static Task OpenAsync(OpenFileRequest request)
    {
      Phone.Opened.Add("file://" + request.File.FullPath);
      return Task.CompletedTask;
    }
  }
}
