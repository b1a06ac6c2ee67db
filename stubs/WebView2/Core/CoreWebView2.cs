// Stand-in for the WebView2 runtime (a renderer, which Mono can't host): only the members Vesper calls.
// Navigate loads the page over HTTP and takes its <title>; the page's side, which its script would do,
// comes from standard input, a line each: "post TEXT", "go URL", "open URL". What happens is printed.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core {
  public class CoreWebView2Environment {
    /// <summary>
    /// Ignores the browser folder and always completes, unlike WebView2, whose CreateAsync fails
    /// when no runtime is installed.
    /// </summary>
    public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder) {
      Directory.CreateDirectory(userDataFolder);
      return Task.FromResult(new CoreWebView2Environment());
    }
  }

  public class CoreWebView2Settings {
    public bool IsStatusBarEnabled { get; set; }
    public bool AreDevToolsEnabled { get; set; }
    /// <summary>
    /// All three settings start false here, whereas WebView2 defaults each of them to true.
    /// </summary>
    public bool IsZoomControlEnabled { get; set; }
  }

  public class CoreWebView2 {
    public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
    public string Source { get; private set; } = "about:blank";
    public string DocumentTitle { get; private set; } = "";
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
    public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
    public event EventHandler<object> DocumentTitleChanged;

    // ui runs an action on the window's thread, where the page's lines are handled
    internal CoreWebView2(Action<Action> ui) {
      new Thread(() => {
        string line;
        while ((line = Console.ReadLine()) != null) { string l = line; ui(() => Page(l)); }
      }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Runs synchronously: NavigationStarting, the download and DocumentTitleChanged all happen
    /// before Navigate returns, while WebView2 returns at once and raises its events later.
    /// </summary>
    public void Navigate(string uri) {
      var ev = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
      NavigationStarting?.Invoke(this, ev);
      if (ev.Cancel) { Console.WriteLine("cancelled " + uri); return; }
      Source = uri;
      DocumentTitle = "";
      try {
        using (var wc = new WebClient { Encoding = Encoding.UTF8 }) {
          Match m = Regex.Match(wc.DownloadString(uri), "<title>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
          DocumentTitle = WebUtility.HtmlDecode(m.Groups[1].Value.Trim());
        }
      } catch {}
      DocumentTitleChanged?.Invoke(this, null);
      Console.WriteLine("navigated " + uri);
    }

    /// <summary>
    /// Only prints, where WebView2 would deliver the text to the page's script.
    /// </summary>
    public void PostWebMessageAsString(string text) { Console.WriteLine("page got " + text); }

    void Page(string line) {
      string arg = line.Substring(line.IndexOf(' ') + 1);
      if (line.StartsWith("post ")) WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { Message = arg });
      else if (line.StartsWith("go ")) Navigate(arg);
      else if (line.StartsWith("open ")) {
        var ev = new CoreWebView2NewWindowRequestedEventArgs { Uri = arg };
        NewWindowRequested?.Invoke(this, ev);
        if (!ev.Handled) Console.WriteLine("popup " + arg);
      }
    }
  }

  public class CoreWebView2NavigationStartingEventArgs : EventArgs {
    public string Uri { get; internal set; }
    public bool Cancel { get; set; }
  }

  public class CoreWebView2NewWindowRequestedEventArgs : EventArgs {
    public string Uri { get; internal set; }
    public bool Handled { get; set; }
  }

  public class CoreWebView2WebMessageReceivedEventArgs : EventArgs {
    internal string Message;
    public string TryGetWebMessageAsString() { return Message; }
  }
}
