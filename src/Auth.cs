/*
 * Runs the browser half of an OAuth sign-in against HOST inside a small window. The caller sets
 * Instance, calls GetRequestToken so the shared Manager holds a request token, shows the form, and
 * then calls ShowAuthorization, which points the embedded browser at the service's authorize page
 * for that token. When the browser reaches the callback page, Web_DocumentCompleted reads
 * oauth_verifier from the query string. It trades the verifier for an access token and secret
 * through the same Manager and hands them to ClipShareApp.OAuthAuthorized.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using System.Web;
using System.Net;
using OAuth;

namespace clip.share {
  /// <summary>
  /// Displays the browser window and retrieves the verification code from OAuth provider.
  /// </summary>
  public class Auth : Form {

    public static readonly string HOST = Properties.Settings.Default.HOST;
    public const string CONSUMER_KEY = "YOUR_CONSUMER_KEY";
    public const string CONSUMER_SECRET = "YOUR_CONSUMER_SECRET";

    private const string RETURN_TEMP = "oauth-callback.html";
    /// <summary>
    /// The provider sends the browser here after approval, and Web_DocumentCompleted recognizes it
    /// by finding RETURN_TEMP in the loaded URL.
    /// </summary>
    private static readonly string CALLBACK = HOST + "/" + RETURN_TEMP;
    private const int INTERNET_OPTION_END_BROWSER_SESSION = 42;

    [DllImport("wininet.dll", EntryPoint = "InternetSetOption", SetLastError = true)]
    private static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int lpdwBufferLength);

    private ClipShareApp instance;
    private IContainer components;
    private WebBrowser Web;
    /// <summary>
    /// One Manager carries the request token from GetRequestToken through to the access-token
    /// exchange, so one Auth instance must serve the whole sign-in.
    /// </summary>
    private Manager oauth = new Manager(CONSUMER_KEY, CONSUMER_SECRET, null, null);

    #region Public Methods...
    public Auth() {

      InitializeComponent();
      FormClosing += new FormClosingEventHandler(Auth_FormClosing);

    }
    /// <summary>
    /// Closing the window, by cancelling before the callback or when the access token can't be had,
    /// clears stored tokens through SignOut. The success path only hides it, and the program's exit
    /// closing the hidden window keeps them.
    /// </summary>
    private void Auth_FormClosing(Object sender, FormClosingEventArgs e) {
      if (instance != null && e.CloseReason == CloseReason.UserClosing) {
        instance.SignOut();
      }
    }
    /// <summary>
    /// While this is null, a successful exchange reports to no one and closing the window signs no
    /// one out.
    /// </summary>
    public ClipShareApp Instance {
      set { this.instance = value; }
    }
    /// <summary>
    /// Must run before ShowAuthorization, which builds the authorize URL from oauth["token"] on
    /// this same Manager.
    /// </summary>
    public void GetRequestToken() {
      string uri = Auth.HOST + "/_ah/OAuthGetRequestToken";

      oauth["callback"] = Auth.CALLBACK;
      oauth.AcquireRequestToken(uri, "GET");
    }
    public void ShowAuthorization() {

      // Ends the WinINet browser session used by the WebBrowser control, dropping session cookies
      // so a sign-in left from an earlier attempt isn't reused.
      InternetSetOption(IntPtr.Zero, INTERNET_OPTION_END_BROWSER_SESSION, IntPtr.Zero, 0);

      StringBuilder uri = new StringBuilder(Auth.HOST + "/_ah/OAuthAuthorizeToken");
      uri.AppendFormat("?oauth_token={0}", oauth["token"]);

      // The handler fires for every page the browser finishes, including the provider's own
      // sign-in pages, and only the callback URL starts the exchange.
      Web.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(Web_DocumentCompleted);
      Web.Navigate(uri.ToString());
    }
    #endregion
    #region Private Methods...

    private void Web_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e) {
      Console.WriteLine(e.Url.AbsoluteUri);

      if (e.Url.AbsoluteUri.Contains(RETURN_TEMP)) {

        Hide();

        // The callback page carries the verification code in its query string
        String verifier = null;
        int pos = e.Url.AbsoluteUri.IndexOf('?');
        // pos > 0 skips URLs without a query. Pairs that don't split into exactly two parts are
        // ignored, and names match case-insensitively. A later oauth_verifier overrides an earlier
        // one, so a query of oauth_token=t&oauth_verifier=a%2Bb yields a+b.
        if (pos > 0) {
          String[] parameters = e.Url.AbsoluteUri.Substring(pos + 1).Split('&');
          foreach (string parameter in parameters) {
            String[] pair = parameter.Split('=');
            if (pair.Length == 2) {
              if (pair[0].ToLower().Equals("oauth_verifier")) {
                verifier = HttpUtility.UrlDecode(pair[1]);
              }
            }
          }
        }

        if (verifier != null) {

          // Clears the callback set in GetRequestToken before the same Manager makes the
          // access-token request.
          oauth["callback"] = "";

          try {

            // The verifier decoded above is encoded again for this request.
            OAuthResponse tokens = oauth.AcquireAccessToken(Auth.HOST + "/_ah/OAuthGetAccessToken", "GET", Manager.UrlEncode(verifier));
            String accessKey = tokens["oauth_token"];
            String accessKeySecret = tokens["oauth_token_secret"];

            if (instance != null) {
              instance.OAuthAuthorized(accessKey, accessKeySecret);
            }

          } catch (WebException webEx) {
            // The error reply's body goes to the console before the window closes.
            if (webEx.Response != null) {
              using (WebResponse response = webEx.Response)
              using (StreamReader reader = new StreamReader(response.GetResponseStream())) {
                Console.WriteLine(reader.ReadToEnd());
              }
            }
            Close();
          } catch (Exception ex) {
            Console.WriteLine(ex.ToString());
            Close();
          }

        }

      }
    }

    protected override void Dispose(bool disposing) {
      if (disposing && components != null) {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    private void InitializeComponent() {
      this.Web = new System.Windows.Forms.WebBrowser();
      this.SuspendLayout();
      //
      // Web
      //
      this.Web.AllowWebBrowserDrop = false;
      this.Web.Dock = System.Windows.Forms.DockStyle.Fill;
      this.Web.IsWebBrowserContextMenuEnabled = false;
      this.Web.Location = new System.Drawing.Point(0, 0);
      this.Web.MinimumSize = new System.Drawing.Size(20, 20);
      this.Web.Name = "Web";
      this.Web.ScriptErrorsSuppressed = true;
      this.Web.ScrollBarsEnabled = false;
      this.Web.Size = new System.Drawing.Size(1008, 480);
      this.Web.TabIndex = 0;
      this.Web.WebBrowserShortcutsEnabled = false;
      //
      // Auth
      //
      this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 12F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.ClientSize = new System.Drawing.Size(1008, 480);
      this.Controls.Add(this.Web);
      this.MaximizeBox = false;
      this.MinimizeBox = false;
      this.Name = "Auth";
      this.ShowIcon = false;
      this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
      this.Tag = "";
      this.Text = "clip.share Sign In...";
      this.ResumeLayout(false);
    }

    #endregion

  }
}
