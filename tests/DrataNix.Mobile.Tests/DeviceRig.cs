using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace DrataNix.Mobile.Tests
{
  // The app on the device stand-in: stubs/AndroidHost run as a child process with the app's manifest,
  // the test server's phone folder as its storage and the server's addresses as its settings. A second
  // host on the same server is the app started again on the same phone.
  public sealed class DeviceHost : IDisposable
  {
    /// <summary>
    /// Walks up from the test binaries to the folder holding DrataNixMobile.slnx; the host and
    /// manifest paths are built from it.
    /// </summary>
    static readonly string Root = FindRoot(AppContext.BaseDirectory);
    readonly Process _process;
    /// <summary>
    /// Lines the host writes, filled by the output reader and completed when the host's output
    /// ends, so a reader waiting on it then fails at once instead of blocking.
    /// </summary>
    readonly BlockingCollection<string> _output = new BlockingCollection<string>();

    public DeviceHost(TestServer server, params string[] options)
    {
      // The host is built beside the tests, in the same configuration: bin/<configuration>/<framework>.
      var framework = new DirectoryInfo(AppContext.BaseDirectory);
      // Commands go in and answers come back as lines; redirection needs UseShellExecute off.
      var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false, WorkingDirectory = Root };
      foreach (var argument in new[]
      {
        Path.Combine(Root, "stubs", "AndroidHost", "bin", framework.Parent.Name, framework.Name, "AndroidHost.dll"),
        Path.Combine(Root, "DrataNix.Mobile.Droid.Ui", "AndroidManifest.xml"),
        "--data", server.PhoneFolder,
        "--meta", $"ApiDiscoveryUrl={server.Address}/regions",
        "--meta", $"GeocodingUrl={server.Address}/geocode/json?address="
      }.Concat(options))
        info.ArgumentList.Add(argument);
      _process = Process.Start(info);
      _process.OutputDataReceived += (s, e) =>
      {
        // Null data means the host's output has closed.
        if (e.Data != null)
          _output.Add(e.Data);
        else
          _output.CompleteAdding();
      };
      _process.BeginOutputReadLine();
      // The host's start-up output runs to its first "<idle>"; reading it here keeps it out of the
      // first Send's answer.
      ReadUntilIdle();
    }

    // One device command; its answer, up to the host's "<idle>".
    public string Send(string command)
    {
      _process.StandardInput.WriteLine(command);
      return ReadUntilIdle();
    }

    public string Screen() => Send("screen");

    public string LogIn(string email, string password)
    {
      Send("type txtEmail " + email);
      Send("type txtPassword " + password);
      Send("click btnLogin");
      return Screen();
    }

    // The screen's line for the view with that id, without its indentation; null when it is not shown.
    public static string View(string screen, string id) => Lines(screen).FirstOrDefault(l => l.StartsWith(id + " "));

    /// <summary>
    /// The class name after the last dot of the "activity" line; First throws when the screen has
    /// no such line.
    /// </summary>
    public static string Activity(string screen) => Lines(screen).First(l => l.StartsWith("activity ")).Split('.').Last();

    /// <summary>
    /// Trimming also drops the '\r' that AppendLine leaves on Windows, so StartsWith and equality
    /// see bare text.
    /// </summary>
    static string[] Lines(string screen) => screen.Split('\n').Select(l => l.Trim()).ToArray();

    string ReadUntilIdle()
    {
      var answer = new StringBuilder();
      // Each line may take up to 60 seconds; false on that timeout or once the host's output has
      // ended.
      while (_output.TryTake(out var line, TimeSpan.FromSeconds(60)))
      {
        if (line == "<idle>")
          return answer.ToString();
        answer.AppendLine(line);
      }
      throw new InvalidOperationException("the device stopped or did not come to rest:\n" + answer);
    }

    /// <summary>
    /// With no solution file above, the walk reaches the drive root, where GetDirectoryName gives
    /// null and Path.Combine throws.
    /// </summary>
    static string FindRoot(string folder) =>
      File.Exists(Path.Combine(folder, "DrataNixMobile.slnx")) ? folder : FindRoot(Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar)));

    public void Dispose()
    {
      try
      {
        // "quit" lets the host end itself; after 10 seconds the host and its children are killed.
        _process.StandardInput.WriteLine("quit");
        if (!_process.WaitForExit(10000))
          _process.Kill(true);
      }
      finally
      {
        _process.Dispose();
      }
    }
  }
}
