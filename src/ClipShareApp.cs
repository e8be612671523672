/*
 * Runs a hidden form whose tray icon offers Throw, which posts the clipboard text to
 * HOST/api/push, and Catch, which fetches text from HOST/api/retrieve into the clipboard. Each
 * request carries an OAuth Authorization header built from the consumer pair in Auth and the
 * access token and secret kept in user settings. Signing in goes through an Auth window that calls
 * back OAuthAuthorized, and SignOut clears the same settings. AdjustMenu re-derives the menu state
 * from those settings after each change. A per-device id, generated once and saved as OPENUDID,
 * travels as oid with every push and retrieve, and a per-user Run registry value controls launch
 * at startup.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Text;
using System.Net;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Web;
using System.Text.RegularExpressions;

namespace clip.share {
  public class ClipShareApp : Form {

    private const string ACCOUNT_SIGN_IN  = "Sign in...";
    private const string ACCOUNT_SIGNING_IN = "Signing in...";
    private const string ACCOUNT_SIGN_OUT = "Sign out";
    /// <summary>
    /// Maximum characters of clipboard text quoted in a balloon, applied through LengthLimited.
    /// </summary>
    private const int DISPLAY_LIMIT = 200;

    private IContainer components;
    /// <summary>
    /// Used as the value name under the Run key by both OnLaunchAction and RefreshLaunchMenu.
    /// </summary>
    private readonly string APP_NAME = AppDomain.CurrentDomain.FriendlyName;

    private NotifyIcon trayIcon;
    private ContextMenu trayMenu;

    private MenuItem accountMenuItem;
    private MenuItem launchMenuItem;
    private MenuItem throwMenuItem;
    private MenuItem catchMenuItem;

    /// <summary>
    /// When true, AdjustMenu disables Throw and Catch whatever the sign-in state.
    /// </summary>
    private Boolean isWorking = false;

    protected override void Dispose(bool disposing) {
      if (disposing && components != null) {
        components.Dispose();
      }
      base.Dispose(disposing);
    }
    private void InitializeComponent() {
      this.components = new System.ComponentModel.Container();
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.Text = "Form1";
    }

    public ClipShareApp() {

      throwMenuItem = new MenuItem("Throw", OnPush);
      catchMenuItem = new MenuItem("Catch", OnRetrieve);
      accountMenuItem = new MenuItem(ACCOUNT_SIGN_IN, OnAccountAction);
      launchMenuItem = new MenuItem("Launch at startup", OnLaunchAction);

      trayMenu = new ContextMenu();
      trayMenu.MenuItems.Add(throwMenuItem);
      trayMenu.MenuItems.Add(catchMenuItem);
      trayMenu.MenuItems.Add("-");
      trayMenu.MenuItems.Add(accountMenuItem);
      trayMenu.MenuItems.Add("-");
      trayMenu.MenuItems.Add(launchMenuItem);
      trayMenu.MenuItems.Add("-");
      trayMenu.MenuItems.Add("Exit", OnExit);

      // Create a tray icon using the executable's own icon.
      trayIcon = new NotifyIcon();
      trayIcon.Text = "clip.share";

      // Add menu to tray icon and show it.
      trayIcon.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
      trayIcon.ContextMenu = trayMenu;
      trayIcon.Visible = true;

      // On the first run, forcing Checked to false sends OnLaunchAction down its add branch, so
      // startup launch is turned on and the setting is recorded.
      if (!Properties.Settings.Default.LAUNCH_SETTING_SET) {
        launchMenuItem.Checked = false;
        OnLaunchAction(null, null);
      }

      // A user still signed in from an earlier run gets Throw and Catch enabled at once.
      // RefreshLaunchMenu then sets the check mark from the registry itself.
      AdjustMenu();
      RefreshLaunchMenu();

    }

    /// <summary>
    /// The form exists only to host the tray icon, so it is hidden and kept off the taskbar.
    /// </summary>
    protected override void OnLoad(EventArgs e) {
      Visible = false; // Hide form window.
      ShowInTaskbar = false; // Remove from taskbar.

      base.OnLoad(e);
    }
    private void OnExit(Object sender, EventArgs e) {
      // Disposing the icon first removes it from the tray right away instead of leaving it behind
      // until the shell notices.
      trayIcon.Dispose();
      Application.Exit();
    }

    private void OnPush(Object sender, EventArgs e) {

      // GetText gives an empty string when the clipboard holds no text, and that empty item is
      // still sent.
      String content = Clipboard.GetText();

      StringBuilder postBody = new StringBuilder();
      postBody.AppendFormat("oid={0}",  HttpUtility.UrlEncode(OpenUDID, Encoding.UTF8));
      postBody.AppendFormat("&item={0}", HttpUtility.UrlEncode(content, Encoding.UTF8));
      // ASCII suffices because UrlEncode has already turned every non-ASCII character into %XX
      // escapes of its UTF-8 bytes, e.g. é becomes %c3%a9.
      Byte[] postBodyBytes = Encoding.ASCII.GetBytes(postBody.ToString());

      OAuth.Manager mgr = new OAuth.Manager();
      mgr["consumer_key"] = Auth.CONSUMER_KEY;
      mgr["consumer_secret"] = Auth.CONSUMER_SECRET;
      mgr["token"] = Properties.Settings.Default.ACCESS_KEY;
      mgr["token_secret"] = Properties.Settings.Default.ACCESS_KEY_SECRET;
      // oid and item mirror the form body, so GenerateAuthzHeader has the same parameters the
      // request carries.
      mgr["oid"] = OpenUDID;
      mgr["item"] = content;
      String uri = Auth.HOST + "/api/push";
      String method = "POST";
      String authzHeader = mgr.GenerateAuthzHeader(uri, method);

      HttpWebRequest apiRequest = (HttpWebRequest)HttpWebRequest.Create(uri);
      apiRequest.Method = method;
      apiRequest.PreAuthenticate = true;
      apiRequest.AllowWriteStreamBuffering = true;
      apiRequest.ContentLength = postBodyBytes.Length;
      apiRequest.ContentType = "application/x-www-form-urlencoded";
      apiRequest.Headers.Add("Authorization", authzHeader);

      try {
        Stream postStream = apiRequest.GetRequestStream();
        postStream.Write(postBodyBytes, 0, postBodyBytes.Length);
        postStream.Close();

        // GetResponse throws a WebException for error statuses, so this branch sees only other
        // non-200 replies. Failures reach the catch, which shows the exception message.
        using (HttpWebResponse resp = (HttpWebResponse)apiRequest.GetResponse()) {
          if (resp.StatusCode != HttpStatusCode.OK) {
            WarnProblem(resp);
          } else { // ok!
            NoticeInformation("Clipboard thrown", ReviewContent(content) + " \"" + LengthLimited(content, DISPLAY_LIMIT) + "\" threw to others.");
          }
        }
      } catch (Exception ex) {
        WarnProblem(ex);
      }

    }

    private void OnRetrieve(Object sender, EventArgs e) {

      OAuth.Manager mgr = new OAuth.Manager();
      mgr["consumer_key"] = Auth.CONSUMER_KEY;
      mgr["consumer_secret"] = Auth.CONSUMER_SECRET;
      mgr["token"] = Properties.Settings.Default.ACCESS_KEY;
      mgr["token_secret"] = Properties.Settings.Default.ACCESS_KEY_SECRET;
      mgr["oid"] = OpenUDID;

      String uri = Auth.HOST + "/api/retrieve";
      String method = "GET";
      String authzHeader = mgr.GenerateAuthzHeader(uri, method);

      // The oid goes in the query string and is also given to the signer above.
      HttpWebRequest apiRequest = (HttpWebRequest)HttpWebRequest.Create(uri + "?oid=" + HttpUtility.UrlEncode(OpenUDID));
      apiRequest.Method = method;
      apiRequest.PreAuthenticate = true;
      apiRequest.AllowWriteStreamBuffering = true;
      apiRequest.Headers.Add("Authorization", authzHeader);

      try {
        using (HttpWebResponse resp = (HttpWebResponse)apiRequest.GetResponse()) {
          if (resp.StatusCode != HttpStatusCode.OK) {
            if (resp.StatusCode == HttpStatusCode.NotFound) {
              NoticeInformation("Clipboard empty", "No clipboard item found.");
            } else {
              WarnProblem(resp);
            }
          } else { // ok!
            // The whole response body replaces the clipboard text.
            String text = GetBodyText(resp.GetResponseStream());
            Clipboard.SetText(text);
            NoticeInformation("Clipboard caught", ReviewContent(text) + " \"" + LengthLimited(text, DISPLAY_LIMIT) +"\" caught to the clipboard.");
          }
        }
      } catch (Exception ex) {
        // Because GetResponse throws on 404, an empty-store reply normally arrives here. The
        // response is taken from the exception, and a missing or non-HTTP response leaves
        // errorResponse null, which leads to a warning.
        if (ex is WebException) {
          // No text found message here
          using (HttpWebResponse errorResponse = ((WebException)ex).Response as HttpWebResponse) {
            if (errorResponse != null && errorResponse.StatusCode == HttpStatusCode.NotFound) {
              NoticeInformation("Clipboard empty", "No clipboard item found.");
            } else {
              WarnProblem(ex);
            }
          }
        } else {
          WarnProblem(ex);
        }
      }

    }

    private void OnAccountAction(Object sender, EventArgs e) {
      if (IsSignedIn) {
        SignOut();
      } else {
        StartOAuth();
      }
    }

    /// <summary>
    /// Checked mirrors the current state. When checked, the Run value is deleted, and a missing
    /// value doesn't throw because of the false flag. When unchecked, the executable path is
    /// written. Either way the setting is recorded so the constructor doesn't force the change
    /// again.
    /// </summary>
    private void OnLaunchAction(Object sender, EventArgs e) {

      if (launchMenuItem.Checked) {
        using (RegistryKey key = LaunchAtStartupRegistryKey) {
          key.DeleteValue(APP_NAME, false);
        }
        SetLaunchAtStartupRegistrySetting();
        launchMenuItem.Checked = false;
      } else {
        using (RegistryKey key = LaunchAtStartupRegistryKey) {
          key.SetValue(APP_NAME, Application.ExecutablePath);
        }
        SetLaunchAtStartupRegistrySetting();
        launchMenuItem.Checked = true;
      }

    }
    /// <summary>
    /// Saves only the first time, and later toggles leave the setting as it is.
    /// </summary>
    private void SetLaunchAtStartupRegistrySetting() {
      if (!Properties.Settings.Default.LAUNCH_SETTING_SET) {
        Properties.Settings.Default.LAUNCH_SETTING_SET = true;
        Properties.Settings.Default.Save();
      }
    }

    private void StartOAuth() {

      // Stays disabled until AdjustMenu runs: after sign-in succeeds, when the service can't give a
      // request token, or when closing the window calls SignOut.
      accountMenuItem.Text = ACCOUNT_SIGNING_IN;
      accountMenuItem.Enabled = false;

      Auth autho = new Auth();
      autho.Instance = this;
      // The request token must exist before ShowAuthorization builds the authorize URL from it.
      try {
        autho.GetRequestToken();
        autho.Show();
        autho.ShowAuthorization();
      } catch (Exception ex) {
        AdjustMenu();
        WarnProblem(ex);
      }
    }

    public void OAuthAuthorized(String accessKey, String accessKeySecret) {
      // Tokens are saved before the account check. A failed check clears them again through
      // SignOut.
      Properties.Settings.Default.ACCESS_KEY = accessKey;
      Properties.Settings.Default.ACCESS_KEY_SECRET = accessKeySecret;
      Properties.Settings.Default.Save();

      OAuth.Manager mgr = new OAuth.Manager();
      mgr["consumer_key"] = Auth.CONSUMER_KEY;
      mgr["consumer_secret"] = Auth.CONSUMER_SECRET;
      mgr["token"] = accessKey;
      mgr["token_secret"] = accessKeySecret;
      String uri = Auth.HOST + "/api/account";
      String authzHeader = mgr.GenerateAuthzHeader(uri, "GET");

      HttpWebRequest apiRequest = (HttpWebRequest)HttpWebRequest.Create(uri);
      apiRequest.Method = "GET";
      apiRequest.PreAuthenticate = true;
      apiRequest.AllowWriteStreamBuffering = true;
      apiRequest.Headers.Add("Authorization", authzHeader);

      try {
        using (HttpWebResponse resp = (HttpWebResponse)apiRequest.GetResponse()) {
          if (resp.StatusCode != HttpStatusCode.OK) { // Ahh... didn't work...
            SignOut();
            WarnProblem(resp);
          } else { // ok!

            // The body is taken as the account's email address and later appears in the menu as
            // Sign out followed by the address.
            String email = GetBodyText(resp.GetResponseStream());
            NoticeInformation("Welcome!", "Signed in as " + email);
            Properties.Settings.Default.EMAIL = email;
            Properties.Settings.Default.Save();
            AdjustMenu();
          }
        }
      } catch (Exception ex) {
        SignOut();
        WarnProblem(ex);
      }

    }

    /// <summary>
    /// Nulls make IsSignedIn false, so AdjustMenu disables Throw and Catch and re-enables the
    /// account item that StartOAuth disabled.
    /// </summary>
    internal void SignOut() {
      Properties.Settings.Default.ACCESS_KEY = null;
      Properties.Settings.Default.ACCESS_KEY_SECRET = null;
      Properties.Settings.Default.EMAIL = null;
      Properties.Settings.Default.Save();
      AdjustMenu();
    }

    /// <summary>
    /// Any string stored under APP_NAME counts as on, and its path isn't compared with the running
    /// executable.
    /// </summary>
    private void RefreshLaunchMenu() {
      Object val;
      using (RegistryKey key = LaunchAtStartupRegistryKey) {
        val = key.GetValue(APP_NAME);
      }

      if (val != null && val is String) {
        launchMenuItem.Checked = true;
      } else {
        launchMenuItem.Checked = false;
      }
    }
    private RegistryKey LaunchAtStartupRegistryKey {
      get {
        // Entries under the per-user Run key start when this user signs in to Windows. The key is
        // opened writable on every access, and the caller closes it.
        return Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true);
      }
    }

    /// <summary>
    /// Both the token and its secret must be non-empty to count as signed in.
    /// </summary>
    private Boolean IsSignedIn {
      get {
        String accessKey = Properties.Settings.Default.ACCESS_KEY;
        String accessKeySecret = Properties.Settings.Default.ACCESS_KEY_SECRET;

        // Ugh... unset...
        if (accessKey == null || String.IsNullOrEmpty(accessKey)
          || accessKeySecret == null || String.IsNullOrEmpty(accessKeySecret)) {
          return false;
        } else {
          return true;
        }
      }
    }

    /// <summary>
    /// Falls back to &lt;unknown&gt; when no address has been saved.
    /// </summary>
    private String Email {
      get {
        String val = Properties.Settings.Default.EMAIL;
        return (val == null || String.IsNullOrEmpty(val)) ? "<unknown>" : val;
      }

    }

    /// <summary>
    /// Generated on first use and saved, so every later push and retrieve from this user profile
    /// sends the same id.
    /// </summary>
    private String OpenUDID {
      get {
        String val = Properties.Settings.Default.OPENUDID;
        if (val == null || String.IsNullOrEmpty(val))
          GenerateSystemHash();

        return Properties.Settings.Default.OPENUDID;
      }
    }

    /// <summary>
    /// Reads the whole stream with StreamReader's default UTF-8 decoding.
    /// </summary>
    public static String GetBodyText(Stream st) {
      return new StreamReader(st).ReadToEnd();
    }

    /// <summary>
    /// HMAC-SHA1 over the startup path plus the current tick count, so every generation differs.
    /// The 20-byte digest becomes a 28-character Base64 string.
    /// </summary>
    private void GenerateSystemHash() {
      StringBuilder sb = new StringBuilder();

      sb.Append(Application.StartupPath);
      sb.Append(DateTime.Now.Ticks.ToString());
      KeyedHashAlgorithm sha1 = new HMACSHA1();
      sha1.Key = Encoding.ASCII.GetBytes("YOUR_DEVICE_ID_KEY");
      Byte[] input = Encoding.ASCII.GetBytes(sb.ToString());
      Byte[] output = sha1.ComputeHash(input);
      Properties.Settings.Default.OPENUDID = Convert.ToBase64String(output);
      Properties.Settings.Default.Save();
    }

    /// <summary>
    /// Labels content for the balloon and tests in this order: email address, phone number, URL,
    /// and Text when nothing else matches.
    /// </summary>
    private String ReviewContent(String content) {

      Console.WriteLine("reviewContent [" + content + "]");

      Regex emailRegex = new Regex(@"^[A-Z0-9._%+-]+@[A-Z0-9.-]+\.[A-Z]{2,4}$", RegexOptions.IgnoreCase);
      Match match = emailRegex.Match(content);
      if (match.Success) {
        return "Email address";
      }

      char[] delimiterChars = ":()-./+ ".ToCharArray();
      String[] terms = content.Split(delimiterChars, StringSplitOptions.RemoveEmptyEntries);
      // Needs more than 8 characters and exactly 3 number groups, or 4 when a leading + is
      // present. For (555) 123-4567 the groups are 555, 123 and 4567, all numeric.
      Boolean isPhone = content.Length > 8 && (terms.Length == 3 || content.StartsWith("+") && terms.Length == 4);
      if (isPhone) {
        Boolean first = content.StartsWith("+");
        foreach (String term in terms) {
          int val;
          if (!first && !Int32.TryParse(term, out val)) {
            isPhone = false;
            break;
          }
          // && binds tighter than ||, so any group longer than 5 characters rejects the number.
          // For +1 555-123-4567, the first group is exempt from the numeric test but not from the
          // length test.
          if (!first && term.Length == 0 || term.Length > 5) {
            isPhone = false;
            break;
          }
          first = false;
       }
      }

      if (isPhone) {
        return "Phone number";
      }

      // Only http and https prefixes count, checked after the email and phone tests.
      Boolean isUrl = content.StartsWith("http://") || content.StartsWith("https://");
      if (isUrl) {
        return "URL";
      }

      return "Text";

    }
    /// <summary>
    /// Always leaves the account item enabled, which is what restores it after StartOAuth disabled
    /// it.
    /// </summary>
    private void AdjustMenu () {
      if (IsSignedIn) {
        accountMenuItem.Text = ACCOUNT_SIGN_OUT + " " + Email;
        accountMenuItem.Enabled = true;
      } else {
        accountMenuItem.Text = ACCOUNT_SIGN_IN;
        accountMenuItem.Enabled = true;
      }

      if (isWorking) {
        throwMenuItem.Enabled = false;
        catchMenuItem.Enabled = false;
      } else {
        if (IsSignedIn) {
          throwMenuItem.Enabled = true;
          catchMenuItem.Enabled = true;
        } else {
          throwMenuItem.Enabled = false;
          catchMenuItem.Enabled = false;
        }
      }
    }

    /// <summary>
    /// Shows the server's status description.
    /// </summary>
    private void WarnProblem(HttpWebResponse response) {
      ShowBalloon("clip.share Problem", response.StatusDescription, ToolTipIcon.Warning);
    }
    private void WarnProblem(Exception ex) {
      ShowBalloon("clip.share Problem", ex.Message, ToolTipIcon.Warning);
    }
    private void NoticeInformation(String title, String text) {
      ShowBalloon(title, text, ToolTipIcon.Info);
    }
    private void ShowBalloon(String title, String text, ToolTipIcon icon) {
      trayIcon.ShowBalloonTip(5000, title, text, icon);
    }

    /// <summary>
    /// Trims the text, cuts it to length - 3 characters, trims again and appends " ...". A
    /// 250-character text with a limit of 200 keeps at most 197 characters and ends at up to 201
    /// with the suffix.
    /// </summary>
    private String LengthLimited(String content, int length) {
      content = content.Trim();
      if (content.Length <= length) {
        return content;
      } else {
        content = content.Substring(0, length - 3).Trim();
        return content + " ...";
      }
    }

  }

}
