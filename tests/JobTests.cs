// The jobs of ../shared/JOBS.md, run as a user runs them: the built VesperSetup.exe and Vesper.exe under mono,
// each run with its own HOME (Mono keeps the registry there), stubs/ on PATH and VESPER_SITE at a small
// HTTP listener on 127.0.0.1. Where a job reaches a step Mono can't host, its test stops at that step.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xunit;

/// <summary>
/// Each test takes a fresh home from NewHome, so tests share only the built binaries and the one
/// listener behind Site.
/// </summary>
public class JobTests {
  const string Uninstall = "software/microsoft/windows/currentversion/uninstall/vesper";
  /// <summary>
  /// The test assembly's output folder, where both programs are expected to sit beside it.
  /// </summary>
  static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
  static readonly string Setup = Path.Combine(Bin, "VesperSetup.exe"), App = Path.Combine(Bin, "Vesper.exe");
  /// <summary>
  /// Set by the static initializer on first use of the class, so one listener serves every test and
  /// lives until the test process exits.
  /// </summary>
  static readonly string Site = Serve();

  // serves the built installer at download/VesperSetup.exe and a titled page anywhere else
  static string Serve() {
    // Port 0 lets the system pick a free port, which is read and released so HttpListener can
    // claim it.
    var free = new TcpListener(IPAddress.Loopback, 0);
    free.Start(); int port = ((IPEndPoint)free.LocalEndpoint).Port; free.Stop();
    string site = "http://127.0.0.1:" + port + "/";
    var http = new HttpListener();
    http.Prefixes.Add(site); http.Start();
    new Thread(() => {
      while (true) {
        HttpListenerContext c = http.GetContext();
        // Every other path, including the root, gets the same page titled Chat, so any navigation
        // to Site yields a title.
        byte[] body = c.Request.Url.AbsolutePath == "/download/VesperSetup.exe" ? File.ReadAllBytes(Setup) : Encoding.UTF8.GetBytes("<title>Chat</title>");
        c.Response.OutputStream.Write(body, 0, body.Length); c.Response.Close();
      }
    }) { IsBackground = true }.Start();
    return site;
  }

  /// <summary>
  /// Wraps a path in double quotes so spaces survive the mono command line.
  /// </summary>
  static string Q(string s) { return "\"" + s + "\""; }
  static string NewHome() { return Directory.CreateDirectory(Path.Combine(Bin, "home", Guid.NewGuid().ToString("N"))).FullName; }
  /// <summary>
  /// Mono puts LocalApplicationData under HOME only while XDG_DATA_HOME is unset, which Run
  /// ensures.
  /// </summary>
  static string Local(string home, string path) { return Path.Combine(home, ".local/share", path); } // LocalApplicationData
  /// <summary>
  /// Mono's file-backed registry keeps each key as a folder, so a deleted key is checked as a
  /// missing folder.
  /// </summary>
  static string Key(string home, string key) { return Path.Combine(home, ".mono/registry/CurrentUser", key); }
  /// <summary>
  /// Maps each value element's name attribute to its text; the default value has the empty name, as
  /// the link test reads it, and a repeated name would make ToDictionary throw.
  /// </summary>
  static Dictionary<string, string> Values(string home, string key) {
    return XDocument.Load(Path.Combine(Key(home, key), "values.xml")).Root.Elements("value").ToDictionary(v => (string)v.Attribute("name"), v => v.Value);
  }

  // runs a program under mono with the page's lines as input, until it and all it started close their output
  static string Run(string home, string exe, string args, string input = "") {
    var psi = new ProcessStartInfo("mono", Q(exe) + " " + args) { UseShellExecute = false, WorkingDirectory = home,
      RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
    // HOME moves the registry and app data into the test's home; TMPDIR sends temp files there
    // too, which is why the update test looks for VesperSetup-update.exe in home.
    psi.EnvironmentVariables["HOME"] = psi.EnvironmentVariables["TMPDIR"] = home;
    psi.EnvironmentVariables.Remove("XDG_DATA_HOME");
    psi.EnvironmentVariables["VESPER_SITE"] = Site;
    // Four levels up from Bin is the stubs folder, put first so it is searched before the
    // inherited PATH.
    psi.EnvironmentVariables["PATH"] = Path.GetFullPath(Path.Combine(Bin, "../../../../stubs")) + ":" + psi.EnvironmentVariables["PATH"];
    var output = new StringBuilder();
    // Each stream signals once, on its null end-of-data line, so the wait ends only after both
    // stdout and stderr close, including copies held by processes the program started.
    var ended = new CountdownEvent(2);
    // Lock because the two streams' handlers can run on different threads.
    DataReceivedEventHandler take = (o, e) => { if (e.Data == null) ended.Signal(); else lock (output) output.AppendLine(e.Data); };
    using (Process p = Process.Start(psi)) {
      p.OutputDataReceived += take; p.ErrorDataReceived += take;
      p.BeginOutputReadLine(); p.BeginErrorReadLine();
      // Closing stdin after the input gives the stub's reader end-of-file once the last page line
      // is read.
      p.StandardInput.Write(input); p.StandardInput.Close();
      // Waits 60 s; on timeout the process is killed and the assertion fails showing everything
      // printed so far.
      bool done = ended.Wait(60000);
      if (!done) p.Kill();
      Assert.True(done, "still running: " + output);
      p.WaitForExit();
    }
    lock (output) return output.ToString();
  }

  [Fact]
  public void SilentInstallCopiesThePayloadAndRegisters() {
    string home = NewHome(), dir = Path.Combine(home, "app");
    Assert.Contains("installed to " + dir, Run(home, Setup, "--silent --no-shortcuts --dir " + Q(dir)));
    Assert.Equal(File.ReadAllBytes(App), File.ReadAllBytes(Path.Combine(dir, "Vesper.exe")));
    foreach (string f in new[] { "vesper.ico", "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "WebView2Loader.dll" })
      Assert.True(File.Exists(Path.Combine(dir, f)), f);
    Dictionary<string, string> values = Values(home, Uninstall);
    Assert.Equal("1.4", values["DisplayVersion"]);
    Assert.Equal(dir, values["InstallLocation"]);
    Assert.Equal(Q(Path.Combine(dir, "Vesper.exe")) + " --uninstall", values["UninstallString"]);
  }

  [Fact]
  public void SilentInstallWithoutRegistryOrWithABadFolder() {
    string home = NewHome();
    Assert.Contains("installed to", Run(home, Setup, "--silent --no-shortcuts --no-registry --dir " + Q(Path.Combine(home, "app"))));
    Assert.False(Directory.Exists(Key(home, Uninstall)));
    File.WriteAllText(Path.Combine(home, "file"), "");
    // The folder sits under a regular file, so it can't be created and no success line may appear.
    Assert.DoesNotContain("installed to", Run(home, Setup, "--silent --no-shortcuts --dir " + Q(Path.Combine(home, "file", "app"))));
  }

  [Fact]
  public void SnapshotDrawsTheWindowAndItsDoneStateInstallingNothing() {
    string home = NewHome(), dir = Path.Combine(home, "app");
    // Runs once without and once with --done; the first run passes an empty string, leaving a
    // trailing space on the command line.
    foreach (string done in new[] { "", "--done" }) {
      string png = Path.Combine(home, "shot" + done + ".png");
      Run(home, Setup, "--dir " + Q(dir) + " --snapshot " + Q(png) + " " + done);
      using (Image shot = Image.FromFile(png)) Assert.Equal(new Size(600, 420), shot.Size);
    }
    // Neither snapshot run may create the install folder or the uninstall key.
    Assert.False(Directory.Exists(dir));
    Assert.False(Directory.Exists(Key(home, Uninstall)));
  }

  [Fact]
  public void UpdateInstallsThenStartsVesper() {
    string home = NewHome(), dir = Path.Combine(home, "app");
    // The close line reaches the Vesper window the installer starts; "navigated Site" proves it
    // ran, and window.txt appears when it closes.
    string output = Run(home, Setup, "--update --no-shortcuts --dir " + Q(dir), "post close\n");
    Assert.Equal(File.ReadAllBytes(App), File.ReadAllBytes(Path.Combine(dir, "Vesper.exe")));
    Assert.Contains("navigated " + Site, output);
    Assert.True(File.Exists(Local(home, "Vesper/window.txt")));
  }

  [Fact]
  public void StartRegistersTheLinksAndOpensTheSite() {
    string home = NewHome();
    // The address carries the query string Vesper adds; each link's open command must end with a
    // quoted %1 argument.
    Assert.Contains("navigated " + Site + "?app=windows&v=1.4&shell=native", Run(home, App, "", "post close\n"));
    foreach (string link in new[] { "vesper-open", "vesper-update" })
      Assert.EndsWith(" \"%1\"", Values(home, "software/classes/" + link + "/shell/open/command")[""]);
    // With no saved bounds, the stored width and height end up 1240 by 860.
    Assert.EndsWith(",1240,860", File.ReadAllText(Local(home, "Vesper/window.txt")));
  }

  [Fact]
  public void SavedBoundsComeBackOnlyWhileTheyMeetAScreen() {
    string home = NewHome(), bounds = Local(home, "Vesper/window.txt");
    Directory.CreateDirectory(Path.GetDirectoryName(bounds));
    File.WriteAllText(bounds, "100,80,800,600");
    Run(home, App, "", "post close\n");
    // Bounds that meet a screen are written back unchanged.
    Assert.Equal("100,80,800,600", File.ReadAllText(bounds));
    File.WriteAllText(bounds, "-9000,-9000,800,600");
    Run(home, App, "", "post close\n");
    // Bounds at -9000,-9000 meet no screen, so they are replaced and the saved size is 1240 by 860
    // again.
    Assert.EndsWith(",1240,860", File.ReadAllText(bounds));
  }

  [Fact]
  public void PageMessagesReadyAndClose() {
    // The ready message must be answered with the window state sent back to the page.
    Assert.Contains("page got state:normal", Run(NewHome(), App, "", "post ready\npost close\n"));
  }

  [Fact]
  public void NavigationKeepsTheSiteAndGoogleSignInInside() {
    // Each go passes through NavigationStarting and each open through NewWindowRequested, so
    // "cancelled" and a missing "popup" show where Vesper intervened.
    string output = Run(NewHome(), App, "", "go " + Site + "chat\ngo https://accounts.google.com/signin\n" +
      "go https://other.example/\ngo vesper-open:https://other.example/\nopen https://accounts.google.com/o\nopen https://other.example/w\npost close\n");
    Assert.Contains("navigated " + Site + "chat", output);
    Assert.Contains("navigated https://accounts.google.com/signin", output);
    Assert.Contains("cancelled https://other.example/", output);
    Assert.Contains("cancelled vesper-open:https://other.example/", output);
    Assert.Contains("popup https://accounts.google.com/o", output);
    // The site popup is marked handled, so the stub prints no popup line for it.
    Assert.DoesNotContain("popup https://other.example/w", output);
  }

  [Fact]
  public void OpenHandsOnlyPlainSitePagesToTheBrowser() {
    string home = NewHome();
    // Empty output means nothing was started and nothing was thrown for these addresses.
    Assert.Equal("", Run(home, App, "--open https://other.example/"));
    Assert.Equal("", Run(home, App, "vesper-open:" + Uri.EscapeDataString(Site + "a b")));
    Assert.Equal("", Run(home, App, "vesper-open:" + Uri.EscapeDataString(Site + "a\"b")));
    // Mono can't hand a URL to the browser: the failed start shows the address was let through
    string output = Run(home, App, "vesper-open://" + Uri.EscapeDataString(Site + "chat"));
    // Mono's stack trace names the exception and the method that tried to start the browser.
    Assert.Contains("Win32Exception", output);
    Assert.Contains("VesperApp.OpenOutside", output);
  }

  [Fact]
  public void UpdateLinkDownloadsAndStartsTheInstaller() {
    string home = NewHome(), tmp = Path.Combine(home, "VesperSetup-update.exe");
    // the started installer installs to its default folder, then waits at Mono's shortcut failure: end it there
    Task.Run(() => {
      // Polls up to 300 times 200 ms, 60 s, the same as Run's timeout.
      for (int i = 0; i < 300 && !File.Exists(Local(home, "Programs/Vesper/Vesper.exe")); i++) Thread.Sleep(200);
      // pkill -f matches the full command line, which contains the downloaded installer's path.
      Process.Start("pkill", "-f " + tmp).WaitForExit();
    });
    Run(home, App, "vesper-update:");
    // The downloaded file must equal the installer the listener serves at
    // download/VesperSetup.exe.
    Assert.Equal(File.ReadAllBytes(Setup), File.ReadAllBytes(tmp));
    Assert.True(File.Exists(Local(home, "Programs/Vesper/Vesper.exe")));
  }

  [Fact]
  public void EdgeOpensTheAppInABrowserWithItsOwnProfile() {
    string home = NewHome();
    // FindBrowser's paths are relative here, with literal backslashes, and mono starts that path with slashes
    Directory.CreateDirectory(Path.Combine(home, "Microsoft/Edge/Application"));
    // Both spellings exist so the path is found however mono resolves it; each is a copy of echo,
    // so the output is the browser's argument list.
    foreach (string browser in new[] { @"Microsoft\Edge\Application\msedge.exe", "Microsoft/Edge/Application/msedge.exe" })
      File.Copy("/bin/echo", Path.Combine(home, browser));
    string opened = "--app=" + Site + "?app=windows&v=1.4 --user-data-dir=" + Local(home, "Vesper/profile") + " --window-size=1240,860";
    Assert.Contains(opened, Run(home, App, "--edge"));
    Assert.True(Directory.Exists(Local(home, "Vesper/profile")));
    // a web view that can't start (its data folder can't be made) falls back to the same browser window
    File.WriteAllText(Local(home, "Vesper/webview"), "");
    Assert.Contains(opened, Run(home, App, ""));
  }

  [Fact]
  public void UninstallRemovesTheKeysTheDataAndTheFolders() {
    string home = NewHome(), dir = Path.Combine(home, "app"), exe = Path.Combine(dir, "Vesper.exe");
    Run(home, Setup, "--silent --no-shortcuts --dir " + Q(dir));
    Run(home, exe, "", "post close\n");
    Directory.CreateDirectory(Local(home, "Vesper/profile"));
    Run(home, exe, "--uninstall --quiet");
    foreach (string key in new[] { Uninstall, "software/classes/vesper-open", "software/classes/vesper-update" })
      Assert.False(Directory.Exists(Key(home, key)), key);
    // The install folder may still exist when Run returns, so this polls for up to 10 s before
    // asserting.
    for (int i = 0; i < 50 && Directory.Exists(dir); i++) Thread.Sleep(200);
    Assert.False(Directory.Exists(dir));
    Assert.False(Directory.Exists(Local(home, "Vesper")));
  }
}
