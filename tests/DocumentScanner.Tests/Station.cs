/*
 * Runs the program's main window as Program does, on its own UI thread with a message loop, and
 * drives it as an operator would: buttons, settings, the dialogs it opens. Each test gets a fresh
 * folder of page images (the stand-in scanner's paper), a fresh output folder and, where it asks,
 * a saved licence that the test API grants.
 */
using System.Reflection;
using System.Runtime.ExceptionServices;
using DocumentScanner.Services;
using PdfSharp.Fonts;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DocumentScanner.Tests;

internal sealed class Station
{
    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

    public readonly string Pages = NewFolder("pages");
    public string Output = NewFolder("out");
    public MainForm Form = null!;

    static Station()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", NewFolder("config"));
        Environment.SetEnvironmentVariable("SCAN_API_URL", TestApi.BaseUrl);
        GlobalFontSettings.FontResolver = new PdfFontResolver();
    }

    public Station(bool licensed = true)
    {
        Environment.SetEnvironmentVariable("WIA_PAGES_DIR", Pages);
        TestApi.Reset();
        new PdfService().ClearTemp();
        AuthService.ClearSavedLicense();
        if (licensed)
        {
            string file = (string)typeof(AuthService).GetField("_licenseFile", Private)!.GetValue(null);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("TEST-KEY")));
        }
    }

    public static string NewFolder(string name)
    {
        string dir = Path.Combine(Path.GetTempPath(), "scanner-tests", name + "-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// One UI thread with a message loop serves every test, as Mono's Windows Forms keeps to the
    /// thread that first opened a window. A loop that Application.Exit ends is started again.
    /// </summary>
    private static readonly SynchronizationContext Ui = StartUi();
    private static Exception? _failure;

    private static SynchronizationContext StartUi()
    {
        var ready = new TaskCompletionSource<SynchronizationContext>();
        var thread = new Thread(() =>
        {
            Application.ThreadException += (_, e) => _failure ??= e.Exception;
            var context = new WindowsFormsSynchronizationContext();
            ready.SetResult(context);
            while (true)
            {
                // Mono's Application.Run leaves a plain context behind when Application.Exit ends
                // it, which would send the next window's awaits to the thread pool.
                SynchronizationContext.SetSynchronizationContext(context);
                Application.Run();
            }
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return ready.Task.Result;
    }

    /// <summary>
    /// Opens the main window and runs the test body on the UI thread once it is shown, then
    /// closes the window; anything the window's handlers throw fails the test.
    /// </summary>
    public void Run(Func<Task> body)
    {
        _failure = null;
        bool ran = false;
        var done = new TaskCompletionSource<bool>();
        Ui.Post(_ =>
        {
            Form = new MainForm();
            Set("_outputDir", Output);
            // Posted before the window shows, so it also runs inside a modal dialog that the
            // window's Shown handlers open.
            Ui.Post(async _ =>
            {
                try { await body(); ran = true; }
                catch (Exception ex) { _failure ??= ex; }
                try { Form.Close(); }
                catch (Exception ex) { _failure ??= ex; }
                done.SetResult(true);
            }, null);
            Form.Show();
        }, null);
        Assert.True(done.Task.Wait(TimeSpan.FromMinutes(3)), "the test did not finish");
        if (_failure != null) ExceptionDispatchInfo.Capture(_failure).Throw();
        Assert.True(ran);
    }

    public T Get<T>(string field) => (T)typeof(MainForm).GetField(field, Private)!.GetValue(Form);
    public void Set(string field, object value) => typeof(MainForm).GetField(field, Private)!.SetValue(Form, value);
    public string Status => Get<ToolStripStatusLabel>("_tsStatus").Text;
    public string Label(string field) => Get<Label>(field).Text;

    public static async Task Until(Func<bool> condition, int seconds = 60)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.Now > end) throw new TimeoutException("condition not met in time");
            await Task.Delay(50);
        }
    }

    /// <summary>Waits until the login has filled the dashboard.</summary>
    public Task LoggedIn() => Until(() => Label("_lblClientName") != "User: -");

    /// <summary>Waits until the window is no longer scanning.</summary>
    public Task Scanned() => Until(() => Get<object>("_state").ToString() != "Scanning");

    /// <summary>Clicks a toolbar button and waits until the window is no longer scanning.</summary>
    public Task Click(string button)
    {
        Get<Button>(button).PerformClick();
        return Scanned();
    }

    /// <summary>Presses a keyboard shortcut and waits until the window is no longer scanning.</summary>
    public Task Key(Keys keys)
    {
        typeof(Control).GetMethod("OnKeyDown", Private)!.Invoke(Form, new object[] { new KeyEventArgs(keys) });
        return Scanned();
    }

    /// <summary>Logs in with the saved licence and starts a session on the stand-in device.</summary>
    public async Task StartOnDevice()
    {
        await LoggedIn();
        Get<ComboBox>("_cmbScanner").SelectedIndex = 1;
        await Click("_btnStart");
    }

    public PictureBox[] Thumbnails => Get<FlowLayoutPanel>("_thumbnailGrid").Controls.Cast<PictureBox>().ToArray();

    /// <summary>Drops one thumbnail on another, as a mouse drag does.</summary>
    public static void Drag(PictureBox source, PictureBox target) =>
        typeof(Control).GetMethod("OnDragDrop", Private)!.Invoke(target, new object[]
            { new DragEventArgs(new DataObject(source), 0, 0, 0, DragDropEffects.Move, DragDropEffects.Move) });

    /// <summary>Presses and releases the left mouse button on a control, as a click does.</summary>
    public static void LeftClick(Control control)
    {
        var wndProc = typeof(Control).GetMethod("WndProc", Private)!;
        foreach (int msg in new[] { 0x201, 0x202 })
            wndProc.Invoke(control, new object[] { Message.Create(control.Handle, msg, (IntPtr)1, (IntPtr)((20 << 16) | 20)) });
    }

    /// <summary>Waits for the dialog with this caption or type name and returns it.</summary>
    public static async Task<Form> Dialog(string titleOrType)
    {
        Form? found = null;
        await Until(() => (found = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && (f.Text == titleOrType || f.GetType().Name == titleOrType))) != null, 30);
        return found!;
    }

    /// <summary>Presses the button with this text on the dialog.</summary>
    public static void Press(Form dialog, string text) =>
        Controls(dialog).OfType<Button>().First(b => b.Text.Replace("&", "") == text).PerformClick();

    public static IEnumerable<Control> Controls(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Controls(c)));

    /// <summary>A page image: dark text lines on white.</summary>
    public static Bitmap Page(params string[] lines)
    {
        var page = new Bitmap(1240, 1754);
        using (var g = Graphics.FromImage(page))
        using (var font = new Font("DejaVu Sans", 40))
        {
            g.Clear(Color.White);
            for (int i = 0; i < lines.Length; i++)
                g.DrawString(lines[i], font, Brushes.Black, 120, 200 + i * 120);
        }
        return page;
    }

    /// <summary>Writes a page image into the paper folder.</summary>
    public void AddPage(string name, params string[] lines)
    {
        using var page = Page(lines);
        page.Save(Path.Combine(Pages, name), System.Drawing.Imaging.ImageFormat.Png);
    }

    /// <summary>The file names saved under the ID's folder of the output, in name order.</summary>
    public string[] Saved(string id) =>
        Directory.GetFiles(Path.Combine(Output, id)).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal).ToArray();

    /// <summary>The text of a PDF as pdftotext reads it.</summary>
    public static string PdfText(string pdf)
    {
        var psi = new System.Diagnostics.ProcessStartInfo("pdftotext", $"-raw \"{pdf}\" -") { UseShellExecute = false, RedirectStandardOutput = true };
        using var process = System.Diagnostics.Process.Start(psi)!;
        string text = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return text;
    }
}
