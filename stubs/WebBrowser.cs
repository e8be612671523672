// Stand-in for the renderer that Mono's WebBrowser loads when MONO_BROWSER_ENGINE=webkit. It draws
// nothing: a navigation fetches the page, following redirects, and reports the address it ended on.
using System;
using System.Net;
using Mono.WebBrowser;
using Mono.WebBrowser.DOM;

namespace Mono.WebKit {
  public class WebBrowser : IWebBrowser, INavigation {

    public bool Load(IntPtr handle, int width, int height) { return true; }

    public INavigation Navigation { get { return this; } }

    /// <summary>
    /// Unlike a real engine, the page is fetched synchronously on the calling thread and only
    /// LoadFinished is raised, with no LoadStarted or progress events; a failed request throws out
    /// of Go.
    /// </summary>
    public void Go(string url) {
      HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
      using (WebResponse response = request.GetResponse()) {
        url = response.ResponseUri.AbsoluteUri;
      }
      if (LoadFinished != null) {
        LoadFinished(this, new LoadFinishedEventArgs(url));
      }
    }

    public void Go(string url, LoadFlags flags) { Go(url); }

    public event LoadFinishedEventHandler LoadFinished;

    // Nothing below is drawn or kept.
    public void Shutdown() { }
    public void FocusIn(FocusOption focus) { }
    public void FocusOut() { }
    public void Activate() { }
    public void Deactivate() { }
    public void Resize(int width, int height) { }
    public void Render(byte[] data) { }
    public void Render(string html) { }
    public void Render(string html, string uri, string contentType) { }
    public void ExecuteScript(string script) { }
    public bool Initialized { get { return true; } }
    public IWindow Window { get { return null; } }
    /// <summary>
    /// Document is always null here, where a real engine gives the loaded page's DOM.
    /// </summary>
    public IDocument Document { get { return null; } }
    public bool Offline { get; set; }
    public bool CanGoBack { get { return false; } }
    public bool CanGoForward { get { return false; } }
    public bool Back() { return false; }
    public bool Forward() { return false; }
    public void Home() { }
    public void Reload() { }
    public void Reload(ReloadOption option) { }
    public void Stop() { }
    public void Go(int index) { }
    public void Go(int index, bool relative) { }
    public int HistoryCount { get { return 0; } }

    public event NodeEventHandler KeyDown, KeyPress, KeyUp, MouseClick, MouseDoubleClick, MouseDown,
      MouseEnter, MouseLeave, MouseMove, MouseUp;
    public event EventHandler Focus;
    public event CreateNewWindowEventHandler CreateNewWindow;
    public event AlertEventHandler Alert;
    public event LoadStartedEventHandler LoadStarted;
    public event LoadCommitedEventHandler LoadCommited;
    public event ProgressChangedEventHandler ProgressChanged;
    public event StatusChangedEventHandler StatusChanged;
    public event SecurityChangedEventHandler SecurityChanged;
    public event ContextMenuEventHandler ContextMenuShown;
    public event NavigationRequestedEventHandler NavigationRequested;
  }
}
