/*
 * Checks throwing the clipboard text to the service and catching it back, with non-ASCII text, an
 * empty clipboard and a stopped service. Two private helpers are also called by reflection:
 * ReviewContent's label for each kind of content, and LengthLimited's trimming and cutting.
 */
using System;
using System.Windows.Forms;
using Xunit;

namespace clip.share.Tests {
  public class ClipboardTests : AppTest {

    [Fact]
    public void ThrownTextIsCaughtBackIntoTheClipboard() {
      ClipShareApp app = SignedIn();
      // The ü checks that non-ASCII text survives the round trip.
      Clipboard.SetText("thrown text ü");
      Item(app, "throwMenuItem").PerformClick();
      Clipboard.Clear();

      Item(app, "catchMenuItem").PerformClick();

      Assert.Equal("thrown text ü", Clipboard.GetText());

      // An empty clipboard is thrown too, so the text is not caught again.
      Clipboard.Clear();
      Item(app, "throwMenuItem").PerformClick();
      Item(app, "catchMenuItem").PerformClick();
      Assert.Equal("", Clipboard.GetText());
    }

    [Fact]
    public void CatchWithNothingThrownLeavesTheClipboard() {
      ClipShareApp app = SignedIn();
      Clipboard.SetText("kept");

      // Nothing has been thrown on this fresh service, so catch must leave the clipboard as it
      // was.
      Item(app, "catchMenuItem").PerformClick();

      Assert.Equal("kept", Clipboard.GetText());
    }

    [Fact]
    public void ThrowWithTheServiceDownWarnsInsteadOfFailing() {
      ClipShareApp app = SignedIn();
      // With the service stopped, the test passes only if the click raises nothing.
      Dispose();

      Item(app, "throwMenuItem").PerformClick();
    }

    [Fact]
    public void ReviewContentNamesTheKind() {
      ClipShareApp app = new ClipShareApp();
      Func<string, object> kind = content => Call(app, "ReviewContent", content);

      Assert.Equal("Email address", kind("someone@example.com"));
      // An address inside other words is not an email address.
      Assert.Equal("Text", kind("mail someone@example.com"));
      Assert.Equal("Phone number", kind("(555) 123-4567"));
      Assert.Equal("Phone number", kind("+1 555 123 4567"));
      Assert.Equal("Text", kind("one two three"));
      // Digit groups that don't form a phone number stay Text.
      Assert.Equal("Text", kind("123 4567 123456"));
      Assert.Equal("URL", kind("http://example.com/a"));
      Assert.Equal("URL", kind("https://example.com/a"));
      Assert.Equal("Text", kind("plain text"));
      Assert.Equal("Text", kind(""));
    }

    [Fact]
    public void LengthLimitedCutsLongText() {
      ClipShareApp app = new ClipShareApp();

      // 250 characters with a limit of 200 give 197 characters plus " ...", 201 in all.
      Assert.Equal(new string('a', 197) + " ...", Call(app, "LengthLimited", new string('a', 250), 200));
      // Short text comes back trimmed, not cut.
      Assert.Equal("short", Call(app, "LengthLimited", "  short  ", 200));
    }
  }
}
