using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace clip.share.Tests {
  /// <summary>
  /// Runs each test against a fresh stand-in service that HOST points at, with the renderer stand-in and
  /// the Run key that Windows always has, starting signed out.
  /// </summary>
  public abstract class AppTest : IDisposable {

    protected const string ACCOUNT = "tester@example.com";
    protected const string RUN_KEY = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run";
    /// <summary>
    /// The app's own Settings.Default instance, found by name, so values written here are the ones
    /// the app reads.
    /// </summary>
    protected static readonly ApplicationSettingsBase Settings = (ApplicationSettingsBase)typeof(ClipShareApp).Assembly
      .GetType("clip.share.Properties.Settings").GetProperty("Default").GetValue(null);

    private readonly Process service;

    static AppTest() {
      // Runs once before the first test, so every test uses the same HOST.
      Settings["HOST"] = "http://127.0.0.1:8643";
    }

    protected AppTest() {
      Environment.SetEnvironmentVariable("MONO_BROWSER_ENGINE", "webkit");
      Registry.CurrentUser.CreateSubKey(RUN_KEY).Close();
      // Cleared so each test starts signed out.
      Settings["ACCESS_KEY"] = Settings["ACCESS_KEY_SECRET"] = Settings["EMAIL"] = null;

      string root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
      service = Process.Start(new ProcessStartInfo("python3", "stubs/server.py 8643 " + ACCOUNT) {
        WorkingDirectory = root, UseShellExecute = false, RedirectStandardError = true });
      // Standard error is read and discarded so the service never blocks on a full pipe.
      service.ErrorDataReceived += (sender, e) => { };
      service.BeginErrorReadLine();
      // Tries up to 51 times, 100 ms apart: at i = 50 the filter is false and the SocketException
      // escapes, failing the test after about 5 seconds.
      for (int i = 0; ; i++) {
        try {
          new TcpClient("127.0.0.1", 8643).Close();
          break;
        } catch (SocketException) when (i < 50) {
          Thread.Sleep(100);
        }
      }
    }

    /// <summary>
    /// Tests call this early to stop the service, so it checks HasExited before killing; xUnit
    /// calls it again at the end.
    /// </summary>
    public void Dispose() {
      if (!service.HasExited) {
        service.Kill();
        service.WaitForExit();
      }
    }

    protected static MenuItem Item(ClipShareApp app, string name) {
      return (MenuItem)Field(app, name);
    }

    protected static object Field(ClipShareApp app, string name) {
      return typeof(ClipShareApp).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(app);
    }

    /// <summary>
    /// An exception thrown by the invoked method arrives wrapped in TargetInvocationException.
    /// </summary>
    protected static object Call(Form form, string method, params object[] args) {
      return form.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, args);
    }

    /// <summary>
    /// The tests assert right after this returns, so sign-in must complete within the click.
    /// </summary>
    protected static ClipShareApp SignedIn() {
      ClipShareApp app = new ClipShareApp();
      Item(app, "accountMenuItem").PerformClick();
      return app;
    }
  }
}
