using System;
using System.Windows.Forms;
using Xunit;

namespace clip.share.Tests {
  public class AccountTests : AppTest {

    [Fact]
    public void SignInSavesTokensAndEmailAndEnablesThrowAndCatch() {
      ClipShareApp app = SignedIn();

      Assert.False(String.IsNullOrEmpty((string)Settings["ACCESS_KEY"]));
      Assert.False(String.IsNullOrEmpty((string)Settings["ACCESS_KEY_SECRET"]));
      Assert.Equal(ACCOUNT, Settings["EMAIL"]);
      Assert.Equal("Sign out " + ACCOUNT, Item(app, "accountMenuItem").Text);
      Assert.True(Item(app, "throwMenuItem").Enabled);
      Assert.True(Item(app, "catchMenuItem").Enabled);
    }

    [Fact]
    public void SignOutAndClosingTheAuthWindowBeforeTheCallbackClearTheAccount() {
      ClipShareApp app = SignedIn();
      // While signed in this item signs out, as its "Sign out" label shows.
      Item(app, "accountMenuItem").PerformClick();
      AssertSignedOut(app);

      app = SignedIn();
      // A new request token is fetched and the window is closed before any callback, which must
      // clear the account SignedIn set up.
      Auth auth = new Auth();
      auth.Instance = app;
      auth.GetRequestToken();
      auth.Show();
      auth.Close();
      AssertSignedOut(app);
    }

    [Fact]
    public void AFailedSignInEndsSignedOutWithSignInEnabled() {
      ClipShareApp app = new ClipShareApp();
      // An authorization with made-up tokens must still end signed out.
      app.OAuthAuthorized("unknown", "unknown");
      AssertSignedOut(app);

      // The service refuses the callback's verifier, then can't be reached for the access token.
      for (int i = 0; i < 2; i++) {
        Auth auth = new Auth();
        auth.Instance = app;
        auth.GetRequestToken();
        auth.Show();
        Item(app, "accountMenuItem").Enabled = false; // as StartOAuth leaves it while the window is open
        if (i == 1) {
          // On the second pass the service is stopped first, so the access-token request cannot
          // connect.
          Dispose();
        }
        // The private handler is invoked directly with the callback address the renderer would
        // report.
        Call(auth, "Web_DocumentCompleted", null,
          new WebBrowserDocumentCompletedEventArgs(new Uri(Settings["HOST"] + "/oauth-callback.html?oauth_verifier=refused")));
        AssertSignedOut(app);
      }

      // Sign-in stays usable afterwards, and with the service down another attempt fails back to
      // signed out.
      Item(app, "accountMenuItem").PerformClick();
      AssertSignedOut(app);
    }

    /// <summary>
    /// Only ACCESS_KEY is checked among the tokens, not its secret.
    /// </summary>
    private static void AssertSignedOut(ClipShareApp app) {
      Assert.True(String.IsNullOrEmpty((string)Settings["ACCESS_KEY"]));
      Assert.True(String.IsNullOrEmpty((string)Settings["EMAIL"]));
      Assert.Equal("Sign in...", Item(app, "accountMenuItem").Text);
      Assert.True(Item(app, "accountMenuItem").Enabled);
      Assert.False(Item(app, "throwMenuItem").Enabled);
      Assert.False(Item(app, "catchMenuItem").Enabled);
    }
  }
}
