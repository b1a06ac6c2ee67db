/*
 * Installs an application for the current user from files embedded as resources in this
 * executable, either with no window or through a WinForms window. Main reads the flags and then
 * takes one of three paths: it calls the static Install directly (silent), it renders the window
 * to an image file (snapshot), or it runs the form and may start an update once the form is shown.
 * The form's DoInstall runs Install on a worker thread. Install reports each stage through a
 * callback that BeginInvoke carries back to the UI thread, where it sets the status text and a
 * target fraction. A timer eases the amber fill toward that target. Install writes the payload
 * files, then the shortcuts, then a per-user uninstall registry key.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

// Vesper's installer — a small, polished WinForms window (an outlined card, a
// warm amber accent, a dark canvas) that unpacks the payload baked in as
// resources, adds a Start-menu shortcut, registers in Apps & features, and
// hands off to Vesper. Per-user: no admin prompt, removable any time.
internal class Setup : Form {
    /// <summary>
    /// Written only as DisplayVersion in the uninstall key; the header label repeats the number as
    /// its own literal, so both must change together.
    /// </summary>
    private const string Version = "1.4";
    /// <summary>
    /// The glow in OnPaint fades to a transparent copy of Bg, so the top glow blends into the
    /// canvas.
    /// </summary>
    private static readonly Color Bg   = Color.FromArgb(0x0b, 0x0b, 0x0d);
    private static readonly Color Card = Color.FromArgb(0x14, 0x13, 0x17);
    private static readonly Color Ink  = Color.FromArgb(0xec, 0xe6, 0xda);
    private static readonly Color Mute = Color.FromArgb(0x96, 0x91, 0x87);
    private static readonly Color Faint = Color.FromArgb(0x5c, 0x59, 0x53);
    private static readonly Color Amber = Color.FromArgb(0xf0, 0xb4, 0x5a);
    private static readonly Color Line  = Color.FromArgb(0x28, 0x26, 0x22);

    private string dir;
    /// <summary>
    /// Set by ShowDone; after that the main button launches the installed app instead of installing
    /// again.
    /// </summary>
    private bool installed;
    private Label status;
    private Button go, close;
    private Panel bar, fill;
    private CheckBox desk, launch;
    private Image logo;
    private Timer anim;
    /// <summary>
    /// shown is the fraction of the bar currently drawn and want is the target set by progress
    /// steps; the timer moves shown toward want.
    /// </summary>
    private float shown, want;

    [DllImport("user32.dll")]     static extern bool SetProcessDPIAware();
    [DllImport("dwmapi.dll")]     static extern int  DwmSetWindowAttribute(IntPtr h, int attr, ref int v, int size);

    [STAThread]
    static void Main(string[] args) {
        // A per-user folder under LocalApplicationData, which is why no elevation is needed.
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Vesper");
        bool sc = true, reg = true, silent = false;
        // Found anywhere in args, apart from the loop below, which ignores this flag.
        bool update = Array.IndexOf(args, "--update") >= 0;
        for (int i = 0; i < args.Length; i++) {
            // --dir takes the next argument as the path; a trailing --dir with nothing after it is
            // ignored, and a later --dir overrides an earlier one.
            if (args[i] == "--dir" && i + 1 < args.Length) dir = args[++i];
            else if (args[i] == "--no-shortcuts") sc = false;
            else if (args[i] == "--no-registry") reg = false;
            else if (args[i] == "--silent") silent = true;
        }
        // Silent mode passes desktop as true, so a desktop shortcut is added whenever shortcuts
        // are enabled, and it passes no progress callback.
        if (silent) { Install(dir, sc, reg, true, null); Console.WriteLine("installed to " + dir); return; }
        // Any failure here is swallowed; real DPI is then read in the constructor to compute
        // scale.
        try { SetProcessDPIAware(); } catch { }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Snapshot mode builds the form, optionally in its finished state, pumps messages once so
        // it paints, and saves the client area to the path that follows the flag.
        int snap = Array.IndexOf(args, "--snapshot");
        if (snap >= 0 && snap + 1 < args.Length) {
            var f = new Setup(dir, sc, reg);
            if (Array.IndexOf(args, "--done") >= 0) f.ShowDone();
            f.Show(); Application.DoEvents();
            using (var bmp = new Bitmap(f.ClientSize.Width, f.ClientSize.Height))
            { f.DrawToBitmap(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height)); bmp.Save(args[snap + 1]); }
            f.Close(); return;
        }
        var form = new Setup(dir, sc, reg);
        // Hooked to Shown so the update begins only after the window is visible.
        if (update) form.Shown += (o, e) => form.StartUpdate();   // open the installer and update in place, then relaunch the app
        Application.Run(form);
    }
    void StartUpdate() {
        Text = "Updating Vesper";
        // An update keeps a desktop shortcut only if one already exists, and it forces launch so
        // DoInstall reopens the app and closes the window.
        desk.Checked = File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Vesper.lnk"));
        launch.Checked = true;
        DoInstall();
    }

    // dpi-scale a pixel coordinate (so it looks right on 125/150/200% screens)
    int D(int px) { return (int)Math.Round(px * scale); }
    bool shortcuts = true, registry = true;
    float scale = 1f;
    Setup(string dir, bool sc, bool reg) {
        this.dir = dir; shortcuts = sc; registry = reg;
        // AutoScaleMode is None below, so every position and size is scaled by hand through D
        // using this factor.
        using (var g = CreateGraphics()) scale = g.DpiX / 96f;
        Text = "Vesper Setup"; FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen; AutoScaleMode = AutoScaleMode.None;
        BackColor = Bg; ForeColor = Ink; DoubleBuffered = true;
        ClientSize = new Size(D(600), D(420)); Font = new Font("Segoe UI", 10f);
        // Both resources are optional; a missing one leaves the default icon or no logo.
        using (var s = Res("vesper.ico")) if (s != null) Icon = new Icon(s);
        // The bytes are copied into their own MemoryStream because Image.FromStream needs its
        // stream for the image's lifetime, and s is disposed here.
        using (var s = Res("vesper-256.png")) if (s != null) logo = Image.FromStream(new MemoryStream(ReadAll(s)));

        Controls.Add(Lbl("Vesper", new Font("Georgia", 28f), Ink, D(156), D(40)));
        Controls.Add(Lbl("A small AI that Orin designed and trained from scratch.", Font, Mute, D(159), D(92)));
        Controls.Add(Lbl("Version 1.4  ·  Publisher: Orin  ·  about 1.3 MB", new Font("Segoe UI", 8.5f), Faint, D(159), D(118)));

        var info = new Panel { BackColor = Card, Location = new Point(D(32), D(164)), Size = new Size(D(536), D(92)) };
        // Width-1 and Height-1 keep the one-pixel border inside the panel's bounds.
        info.Paint += (o, e) => { using (var p = new Pen(Line)) e.Graphics.DrawRectangle(p, 0, 0, info.Width - 1, info.Height - 1); };
        info.Controls.Add(Lbl("What this does", new Font("Segoe UI Semibold", 9.5f), Ink, D(14), D(10)));
        info.Controls.Add(Lbl("•  Adds the Vesper app to your Start menu (no admin needed)\n" +
                              "•  Opens Vesper in its own window. Your chats stay on your PC\n" +
                              "•  Remove it any time in Settings › Apps", new Font("Segoe UI", 9f), Mute, D(14), D(32)));
        Controls.Add(info);

        desk   = Chk("Add a desktop shortcut", true, D(32), D(268));
        launch = Chk("Open Vesper when done", true, D(240), D(268));
        Controls.Add(desk); Controls.Add(launch);

        // Hidden until an install starts; the height is at least 3 pixels even at low scale.
        bar = new Panel { BackColor = Line, Location = new Point(D(32), D(306)), Size = new Size(D(536), Math.Max(3, D(4))), Visible = false };
        fill = new Panel { BackColor = Amber, Location = new Point(0, 0), Size = new Size(0, Math.Max(3, D(4))) };
        bar.Controls.Add(fill); Controls.Add(bar);
        status = Lbl("", new Font("Segoe UI", 9f), Mute, D(32), D(316));
        Controls.Add(status);

        go = Btn("Install", Amber, Color.FromArgb(17, 13, 6), new Point(D(32), D(352)), D(170));
        // One button serves two roles: before install it runs DoInstall, after ShowDone it opens
        // the app and closes.
        go.Click += (o, e) => { if (installed) { Open(); Close(); } else DoInstall(); };
        close = Btn("Cancel", Color.FromArgb(30, 29, 34), Ink, new Point(D(212), D(352)), D(110));
        close.Click += (o, e) => Close();
        var terms = Link("Terms", "https://vesper.example/terms", D(462)); var priv = Link("Privacy", "https://vesper.example/privacy", D(512));
        Controls.AddRange(new Control[] { go, close, terms, priv });

        anim = new Timer { Interval = 15 };
        // Each 15 ms tick closes 18% of the remaining gap. Example: from 0 toward 0.25, shown
        // becomes 0.045 and then about 0.082. The timer never stops.
        anim.Tick += (o, e) => { shown += (want - shown) * 0.18f; fill.Width = (int)(bar.Width * shown); };
        anim.Start();
    }
    protected override void OnHandleCreated(EventArgs e) {
        base.OnHandleCreated(e);
        // Both calls are best effort; the return codes are ignored and any exception, such as a
        // missing entry point, is swallowed.
        try { int dark = 1; DwmSetWindowAttribute(Handle, 20, ref dark, 4);
              int corner = 2; DwmSetWindowAttribute(Handle, 33, ref corner, 4); } catch { }
    }
    Label   Lbl(string t, Font f, Color c, int x, int y) { return new Label { Text = t, Font = f, ForeColor = c, AutoSize = true, Location = new Point(x, y), BackColor = Color.Transparent }; }
    CheckBox Chk(string t, bool on, int x, int y)        { return new CheckBox { Text = t, Checked = on, AutoSize = true, Location = new Point(x, y), ForeColor = Mute, BackColor = Color.Transparent, Font = new Font("Segoe UI", 9f) }; }
    /// <summary>
    /// A failure to open the link is ignored.
    /// </summary>
    LinkLabel Link(string t, string url, int x) { var l = new LinkLabel { Text = t, AutoSize = true, Location = new Point(x, D(364)), LinkColor = Mute, ActiveLinkColor = Amber, BackColor = Color.Transparent, Font = new Font("Segoe UI", 9f) }; l.Click += (o, e) => { try { System.Diagnostics.Process.Start(url); } catch { } }; return l; }
    Button  Btn(string text, Color back, Color fore, Point at, int w) {
        var b = new Button { Text = text, BackColor = back, ForeColor = fore, FlatStyle = FlatStyle.Flat, Location = at, Size = new Size(w, D(42)), Font = new Font("Segoe UI Semibold", 10.5f), Cursor = Cursors.Hand };
        // The hover color is the back color lightened by 15%.
        b.FlatAppearance.BorderSize = 0; b.FlatAppearance.MouseOverBackColor = ControlPaint.Light(back, .15f); return b;
    }
    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias; g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        using (var gp = new GraphicsPath()) {                                   // soft warm glow at the top
            gp.AddEllipse(-D(160), -D(200), D(620), D(480));
            using (var pg = new PathGradientBrush(gp)) { pg.CenterColor = Color.FromArgb(40, 0xf0, 0xaa, 0x50); pg.SurroundColors = new[] { Color.FromArgb(0, 0x0b, 0x0b, 0x0d) }; g.FillPath(pg, gp); }
        }
        if (logo != null) g.DrawImage(logo, D(32), D(36), D(104), D(104));
        // Divider between the status area and the buttons at y 352.
        using (var p = new Pen(Line)) g.DrawLine(p, D(32), D(340), D(568), D(340));
    }
    void ShowDone() {
        // Setting shown together with want makes the bar appear full at once, with no animation,
        // which the --done snapshot relies on.
        installed = true; want = shown = 1f; bar.Visible = true; desk.Visible = launch.Visible = false;
        status.Text = "Vesper is installed. You'll find it in the Start menu.";
        go.Text = "Open Vesper"; close.Text = "Close";
    }
    void Open() { try { System.Diagnostics.Process.Start(Path.Combine(dir, "Vesper.exe")); } catch { } }

    async void DoInstall() {
        // Disabling every control blocks a second install while the worker runs.
        go.Enabled = close.Enabled = desk.Enabled = launch.Enabled = false;
        bar.Visible = true;
        // The checkbox is read here on the UI thread because the worker must not touch controls.
        string err = null; bool desktop = desk.Checked;
        var steps = new[] {
            "Copying Vesper…", "Adding it to the Start menu…", "Registering with Windows…", "Done"
        };
        await Task.Run(() => {
            // Stage i maps to want (i+1)/4, giving 0.25, 0.5, 0.75 and 1. Math.Min keeps the index
            // within steps. Only the desktop choice comes from a checkbox; shortcuts and registry
            // come from the flags.
            try { Install(dir, shortcuts, registry, desktop, i => BeginInvoke((Action)(() => { status.Text = steps[Math.Min(i, 3)]; want = (i + 1) / 4f; }))); }
            catch (Exception ex) { err = ex.Message; }
        });
        // On failure the message turns red and Install and Cancel are enabled again for a retry;
        // the checkboxes stay disabled.
        if (err != null) { status.Text = "Couldn't install: " + err; status.ForeColor = Color.FromArgb(0xf8, 0x71, 0x71); go.Enabled = close.Enabled = true; return; }
        // The 400 ms pause lets the bar ease close to full before the app opens and the window
        // closes.
        if (launch.Checked) { await Task.Delay(400); Open(); Close(); }
        else { ShowDone(); go.Enabled = close.Enabled = true; }
    }

    // ---- payload ----
    static void Install(string dir, bool shortcuts, bool registry, bool desktop, Action<int> step) {
        if (step != null) step(0);
        Directory.CreateDirectory(dir);
        // Each payload file must exist as a resource under exactly this name; the first missing
        // one throws, and files already written stay. WriteAllBytes overwrites existing files,
        // which lets an update run in place.
        foreach (string f in new[] { "Vesper.exe", "vesper.ico", "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "WebView2Loader.dll" })
            using (var s = Res(f)) { if (s == null) throw new Exception(f + " is missing from the installer"); File.WriteAllBytes(Path.Combine(dir, f), ReadAll(s)); }
        string exe = Path.Combine(dir, "Vesper.exe"), ico = Path.Combine(dir, "vesper.ico");
        // These pauses add 800 ms in total so each status line stays on screen long enough to
        // read.
        System.Threading.Thread.Sleep(250);
        if (step != null) step(1);
        if (shortcuts) {
            // Start menu Programs folder of the current user.
            Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Vesper.lnk"), exe, ico, dir);
            if (desktop) Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Vesper.lnk"), exe, ico, dir);
        }
        System.Threading.Thread.Sleep(250);
        if (step != null) step(2);
        if (registry) {
            // CreateSubKey opens the key if it exists, so a reinstall overwrites these values.
            using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\Vesper")) {
                k.SetValue("DisplayName", "Vesper"); k.SetValue("Publisher", "Orin"); k.SetValue("DisplayVersion", Version);
                k.SetValue("DisplayIcon", ico); k.SetValue("InstallLocation", dir);
                // The exe path is quoted so an install directory with spaces still parses; the
                // installed app receives --uninstall.
                k.SetValue("UninstallString", "\"" + exe + "\" --uninstall");
                k.SetValue("QuietUninstallString", "\"" + exe + "\" --uninstall --quiet");
                k.SetValue("NoModify", 1, RegistryValueKind.DWord); k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                // Uninstall entries give EstimatedSize in kilobytes, about 1.3 MB here.
                k.SetValue("EstimatedSize", 1300, RegistryValueKind.DWord);
                k.SetValue("URLInfoAbout", "https://vesper.example/about");
            }
        }
        System.Threading.Thread.Sleep(300);
        if (step != null) step(3);
    }
    static void Shortcut(string lnk, string target, string icon, string workdir) {
        // WScript.Shell is created and called late-bound through reflection, so no COM interop
        // assembly is referenced.
        Type t = Type.GetTypeFromProgID("WScript.Shell");
        object sh = Activator.CreateInstance(t); var o = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, sh, new object[] { lnk });
        var ws = o.GetType(); ws.InvokeMember("TargetPath", BindingFlags.SetProperty, null, o, new object[] { target });
        ws.InvokeMember("IconLocation", BindingFlags.SetProperty, null, o, new object[] { icon });
        ws.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, o, new object[] { workdir });
        ws.InvokeMember("Description", BindingFlags.SetProperty, null, o, new object[] { "Chat with Vesper" });
        // Save writes the .lnk file, replacing one already at that path.
        ws.InvokeMember("Save", BindingFlags.InvokeMethod, null, o, null);
    }
    /// <summary>
    /// Looks up a resource by its logical name and returns null when absent, which both callers
    /// check.
    /// </summary>
    static Stream Res(string name) { return Assembly.GetExecutingAssembly().GetManifestResourceStream(name); }
    /// <summary>
    /// Copies from the stream's current position to its end.
    /// </summary>
    static byte[] ReadAll(Stream s) { using (var m = new MemoryStream()) { s.CopyTo(m); return m.ToArray(); } }
}
