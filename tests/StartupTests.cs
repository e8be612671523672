/*
 * Checks the launch-at-startup item through the current user's Run registry value, named after the
 * running app domain, and checks that Exit ends the message loop with the saved email kept.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace clip.share.Tests {
  public class StartupTests : AppTest {

    /// <summary>
    /// The value name the tests expect under the Run key.
    /// </summary>
    private static readonly string APP_NAME = AppDomain.CurrentDomain.FriendlyName;

    private static object RunValue() {
      using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RUN_KEY)) {
        return run.GetValue(APP_NAME);
      }
    }

    [Fact]
    public void FirstRunTurnsLaunchAtStartupOnWithThrowAndCatchDisabled() {
      // Simulates a first run: the flag is cleared and any Run value is removed, and DeleteValue
      // with false does nothing if the value is absent.
      Settings["LAUNCH_SETTING_SET"] = false;
      using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RUN_KEY, true)) {
        run.DeleteValue(APP_NAME, false);
      }

      ClipShareApp app = new ClipShareApp();

      Assert.NotNull(RunValue());
      Assert.True((bool)Settings["LAUNCH_SETTING_SET"]);
      Assert.True(Item(app, "launchMenuItem").Checked);
      Assert.False(Item(app, "throwMenuItem").Enabled);
      Assert.False(Item(app, "catchMenuItem").Enabled);
      Assert.Equal("Sign in...", Item(app, "accountMenuItem").Text);
    }

    [Fact]
    public void LaunchAtStartupItemRemovesAndAddsTheRunValue() {
      ClipShareApp app = new ClipShareApp();
      Item(app, "launchMenuItem").PerformClick();
      Assert.Null(RunValue());
      Assert.False(Item(app, "launchMenuItem").Checked);

      Item(app, "launchMenuItem").PerformClick();
      Assert.NotNull(RunValue());
      Assert.True(Item(app, "launchMenuItem").Checked);
    }

    [Fact]
    public void ExitEndsTheProgramAndKeepsTheAccount() {
      ClipShareApp app = SignedIn();
      // A Windows Forms timer ticks inside the message loop started below, so the click happens
      // after Application.Run has begun.
      Timer click = new Timer { Interval = 100 };
      click.Tick += (sender, e) => {
        // Stopped first so the click fires once; item 7 of the tray menu is taken to be Exit.
        click.Stop();
        ((ContextMenu)Field(app, "trayMenu")).MenuItems[7].PerformClick();
      };
      click.Start();

      // Returns only after the Exit click ends the loop.
      Application.Run(app);
      Assert.Equal(ACCOUNT, Settings["EMAIL"]);
    }
  }
}
