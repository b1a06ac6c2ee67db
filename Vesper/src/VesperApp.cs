using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;

// Vesper for Windows - a native shell around the Vesper app.
// Rounded / shadowed / snapping window (borderless, DWM), real taskbar icon.
static class VesperApp {
  public const string Version = "1.4";
  // VESPER_SITE points the app at another server, such as one on this machine
  public static readonly string Site = Environment.GetEnvironmentVariable("VESPER_SITE") ?? "https://chat-host.example/";
  public static readonly string Url = Site + "?app=windows&v=" + Version;

  public static string Home {
    get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Vesper"); }
  }

  [STAThread]
  static void Main(string[] args) {
    if (args.Length > 0 && args[0] == "--uninstall") { Uninstall(args.Length > 1 && args[1] == "--quiet"); return; }
    if (args.Length > 0 && (args[0] == "--open" || args[0].StartsWith("vesper-open:", StringComparison.OrdinalIgnoreCase))) { OpenOutside(args[0] == "--open" ? (args.Length > 1 ? args[1] : "") : args[0]); return; }
    if (args.Length > 0 && args[0].StartsWith("vesper-update:", StringComparison.OrdinalIgnoreCase)) { Update(); return; }
    // register the vesper-open:// and vesper-update:// links. Normal startups only.
    RegisterOpener();
    if (Array.IndexOf(args, "--edge") >= 0) { EdgeApp(); return; }
    try {
      Application.EnableVisualStyles();
      Application.Run(new MainWindow());
    } catch (Exception) {
      EdgeApp();
    }
  }

  // vesper-open:// opens a link in the system browser - only to Vesper's own pages.
  public static void OpenOutside(string raw) {
    if (raw.StartsWith("vesper-open:", StringComparison.OrdinalIgnoreCase)) raw = raw.Substring("vesper-open:".Length);
    string url = Uri.UnescapeDataString(raw.Trim('/', ' ', '"'));
    if (url.StartsWith(Site, StringComparison.OrdinalIgnoreCase) && url.IndexOfAny(new char[]{'"',' ','\n'}) < 0)
      Process.Start(url);
  }

  public static void EdgeApp() {
    string exe = FindBrowser();
    if (exe == null) { Process.Start(Url); return; }
    string data = Path.Combine(Home, "profile");
    Directory.CreateDirectory(data);
    var psi = new ProcessStartInfo(exe,
      "--app=" + Url + " --user-data-dir=\"" + data + "\"" +
      " --window-size=1240,860 --no-first-run --no-default-browser-check") { UseShellExecute = false };
    Process.Start(psi);
  }

  static void RegisterOpener() {
    try {
      string exe = Process.GetCurrentProcess().MainModule.FileName;
      string[][] kinds = { new[]{"vesper-open","URL:Vesper sign-in"}, new[]{"vesper-update","URL:Vesper update"} };
      foreach (string[] k in kinds)
        using (RegistryKey root = Registry.CurrentUser.CreateSubKey("Software\\Classes\\" + k[0])) {
          root.SetValue("", k[1]); root.SetValue("URL Protocol", "");
          using (RegistryKey cmd = root.CreateSubKey("shell\\open\\command"))
            cmd.SetValue("", "\"" + exe + "\" \"%1\"");
        }
    } catch {}
  }

  // Fetch the new installer from the site and start it - then the installer closes this app, replaces the files and reopens.
  public static void Update() {
    string tmp = Path.Combine(Path.GetTempPath(), "VesperSetup-update.exe");
    try {
      ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
      using (var wc = new WebClient()) wc.DownloadFile(Site + "download/VesperSetup.exe", tmp);
      Process.Start(new ProcessStartInfo(tmp, "--update") { UseShellExecute = true });
    } catch (Exception ex) {
      MessageBox.Show("Couldn't download the update: " + ex.Message + "\n\nYou can get it from the Vesper website instead.",
                      "Update Vesper", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }
  }

  static string FindBrowser() {
    foreach (string p in new[] {
      Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Microsoft\\Edge\\Application\\msedge.exe"),
      Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Microsoft\\Edge\\Application\\msedge.exe"),
      Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Google\\Chrome\\Application\\chrome.exe"),
      Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Google\\Chrome\\Application\\chrome.exe"),
      Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Google\\Chrome\\Application\\chrome.exe") }) {
      if (File.Exists(p)) return p;
    }
    return null;
  }

  static void Uninstall(bool quiet) {
    if (!quiet) {
      var ans = MessageBox.Show("Remove Vesper from this PC?\n\nYour chats are saved inside the app and will be deleted too.",
        "Uninstall Vesper", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
      if (ans != DialogResult.Yes) return;
    }
    string desk = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
    string programs = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
    foreach (string lnk in new[] { Path.Combine(desk, "Vesper.lnk"), Path.Combine(programs, "Vesper.lnk") }) {
      try { if (File.Exists(lnk)) File.Delete(lnk); } catch {}
    }
    foreach (string key in new[] { "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\Vesper",
                                   "Software\\Classes\\vesper-open", "Software\\Classes\\vesper-update" }) {
      try { Registry.CurrentUser.DeleteSubKeyTree(key, false); } catch {}
    }
    foreach (string dir in new[] { "profile", "webview" }) {
      try { Directory.Delete(Path.Combine(Home, dir), true); } catch {}
    }
    // remove the (now empty) program folder a little later - deleting ourselves, can't right now
    string appDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
    var psi = new ProcessStartInfo("cmd.exe",
      "/c timeout /t 2 /nobreak >nul & rmdir /s /q \"" + appDir + "\" & rmdir /s /q \"" + Home + "\"") {
      WindowStyle = ProcessWindowStyle.Hidden, CreateNoWindow = true };
    Process.Start(psi);
    if (!quiet) MessageBox.Show("Vesper was removed.", "Uninstall Vesper", MessageBoxButtons.OK, MessageBoxIcon.Information);
  }
}

class MainWindow : Form {
  const int EDGE = 5; // frame thickness (resize border)
  WebView2 web;
  [DllImport("user32.dll")] static extern bool ReleaseCapture();
  [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, IntPtr l);
  [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(IntPtr h, int attr, ref int v, int size);

  static string BoundsFile { get { return Path.Combine(VesperApp.Home, "window.txt"); } }

  public MainWindow() {
    Text = "Vesper";
    FormBorderStyle = FormBorderStyle.None; // we draw our own frame
    BackColor = Color.FromArgb(7, 7, 8);
    Padding = new Padding(EDGE);            // the frame around everything
    StartPosition = FormStartPosition.Manual;
    MinimumSize = new Size(560, 420);
    Rectangle wa = Screen.PrimaryScreen.WorkingArea;
    Bounds = new Rectangle(wa.X + (wa.Width - 1240) / 2, wa.Y + (wa.Height - 860) / 2, Math.Min(1240, wa.Width), Math.Min(860, wa.Height));
    try {
      string[] p = File.ReadAllText(BoundsFile).Split(',');
      Rectangle saved = new Rectangle(int.Parse(p[0]), int.Parse(p[1]), int.Parse(p[2]), int.Parse(p[3]));
      if (Screen.AllScreens.Length > 0 && Array.Exists(Screen.AllScreens, s => s.WorkingArea.IntersectsWith(saved))) Bounds = saved;
      if (p.Length > 4 && p[4] == "max") WindowState = FormWindowState.Maximized;
    } catch {}
    try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch {}

    web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.FromArgb(7, 7, 8) };
    Controls.Add(web);
    Load += async (o, e) => { try { await Start(); } catch (Exception) { Close(); VesperApp.EdgeApp(); } }; // no web view runtime -> the browser
    Resize += delegate { Padding = new Padding(WindowState == FormWindowState.Maximized ? 0 : EDGE); Tell(); }; // frame only when restored
    FormClosing += delegate {
      try {
        Rectangle b = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
        Directory.CreateDirectory(VesperApp.Home);
        File.WriteAllText(BoundsFile, b.X + "," + b.Y + "," + b.Width + "," + b.Height + (WindowState == FormWindowState.Maximized ? ",max" : ""));
      } catch {}
    };
  }

  void Tell() { // tell the page when we're maximized, so it can drop the frame + rounding
    try { if (web != null && web.CoreWebView2 != null) web.CoreWebView2.PostWebMessageAsString(WindowState == FormWindowState.Maximized ? "state:max" : "state:normal"); } catch {}
  }

  protected override CreateParams CreateParams {
    get { CreateParams cp = base.CreateParams; cp.Style |= 0x00030000; return cp; } // minimize + maximize boxes
  }
  protected override void OnHandleCreated(EventArgs e) {
    base.OnHandleCreated(e);
    try { // Windows round/shadow the edges by themselves - that plus Snap Layouts, minus borders
      int dark = 1; DwmSetWindowAttribute(Handle, 20, ref dark, 4); // DWMWA_USE_IMMERSIVE_DARK_MODE
      int round = 2; DwmSetWindowAttribute(Handle, 33, ref round, 4); // DWMWCP_ROUND
    } catch {}
  }

  protected override void WndProc(ref Message m) {
    // resize from the frame edges while restored
    if (m.Msg == 0x84 && WindowState == FormWindowState.Normal) { // WM_NCHITTEST
      Point p = PointToClient(new Point((short)((long)m.LParam & 0xFFFF), (short)(((long)m.LParam >> 16) & 0xFFFF)));
      bool left = p.X < EDGE, right = p.X >= ClientSize.Width - EDGE, top = p.Y < EDGE, bottom = p.Y >= ClientSize.Height - EDGE;
      // HTTOPLEFT, HTTOPRIGHT, HTBOTTOMLEFT, HTBOTTOMRIGHT, HTLEFT, HTRIGHT, HTTOP, HTBOTTOM
      int hit = top && left ? 13 : top && right ? 14 : bottom && left ? 16 : bottom && right ? 17 : left ? 10 : right ? 11 : top ? 12 : bottom ? 15 : 0;
      if (hit != 0) { m.Result = (IntPtr)hit; return; }
    }
    base.WndProc(ref m);
  }

  protected override void OnLoad(EventArgs e) {
    // when the window is maximized, never cover the taskbar - Windows clamps the
    // maximized bounds to the current monitor's work area
    MaximizedBounds = Screen.FromHandle(Handle).WorkingArea;
    base.OnLoad(e);
  }
  protected override void OnMove(EventArgs e) {
    try {
      Rectangle wa = Screen.FromHandle(Handle).WorkingArea;
      MaximizedBounds = new Rectangle(wa.X - Screen.FromHandle(Handle).Bounds.X, wa.Y - Screen.FromHandle(Handle).Bounds.Y, wa.Width, wa.Height);
    } catch {}
    base.OnMove(e);
  }

  async System.Threading.Tasks.Task Start() {
    CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(VesperApp.Home, "webview"));
    await web.EnsureCoreWebView2Async(env);
    CoreWebView2 cw = web.CoreWebView2;
    cw.Settings.IsStatusBarEnabled = false;
    cw.Settings.AreDevToolsEnabled = false;
    cw.Settings.IsZoomControlEnabled = true;
    cw.WebMessageReceived += OnMessage;
    cw.NavigationStarting += delegate (object s, CoreWebView2NavigationStartingEventArgs ev) {
      // vesper-open:// -> hand it to the system, and stay in Vesper
      if (ev.Uri.StartsWith("vesper-open:", StringComparison.OrdinalIgnoreCase)) { ev.Cancel = true; VesperApp.OpenOutside(ev.Uri); return; }
      // vesper-update:// -> get the new version and reopen
      if (ev.Uri.StartsWith("vesper-update:", StringComparison.OrdinalIgnoreCase)) { ev.Cancel = true; VesperApp.Update(); return; }
      // keep Google sign-in and our own site inside; everything else -> real browser
      if (!ev.Uri.StartsWith(VesperApp.Site, StringComparison.OrdinalIgnoreCase) &&
          !ev.Uri.StartsWith("https://accounts.google.com", StringComparison.OrdinalIgnoreCase)) {
        ev.Cancel = true; OpenInBrowser(ev.Uri);
      }
    };
    cw.NewWindowRequested += delegate (object s, CoreWebView2NewWindowRequestedEventArgs ev) {
      if (ev.Uri.StartsWith("https://accounts.google.com", StringComparison.OrdinalIgnoreCase)) return; // allow the Google popup
      ev.Handled = true; OpenInBrowser(ev.Uri);
    };
    cw.DocumentTitleChanged += delegate { Text = string.IsNullOrEmpty(cw.DocumentTitle) ? "Vesper" : cw.DocumentTitle; };
    cw.Navigate(VesperApp.Url + "&shell=native");
  }

  // outside web links go to the default browser; other kinds of address are not launched
  static void OpenInBrowser(string uri) {
    Uri u;
    if (!Uri.TryCreate(uri, UriKind.Absolute, out u)) return;
    if (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps) return;
    try { Process.Start(u.AbsoluteUri); } catch {}
  }

  void OnMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e) {
    string code;
    try { code = e.TryGetWebMessageAsString(); } catch { return; }
    if (code == "min") WindowState = FormWindowState.Minimized;
    else if (code == "max") WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
    else if (code == "close") Close();
    else if (code == "drag") { ReleaseCapture(); SendMessage(Handle, 0xA1, (IntPtr)2, IntPtr.Zero); } // move the window like a title bar
    else if (code == "ready") Tell(); // the page is built and listening - tell it if we're maximized
  }
}
