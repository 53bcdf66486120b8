using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanvaNo.GUI.Tests;

/// <summary>
/// Runs one MainForm on the tests' UI thread with a message loop, as Program.Main does, against the
/// client core stand-in built beside it, with a fresh per-user data folder. Message boxes are
/// recorded and answered (queued answers first, else OK, Yes, or No to an update offer); other
/// modal dialogs go to the test's handler and to <see cref="Dialog"/>.
/// </summary>
internal sealed class UiSession
{
    private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;
    private readonly HashSet<Form> handledDialogs = new();
    private readonly List<Form> arrivedDialogs = new();
    private bool exitExpected;

    private UiSession(bool preview)
    {
        Form = new MainForm(preview);
    }

    public MainForm Form { get; }
    public List<string> Messages { get; } = new();
    public Queue<DialogResult> Answers { get; } = new();
    public Action<Form>? OnDialog { get; set; }
    /// <summary>How long a message box stays open before it is answered, as a user reading it.</summary>
    public TimeSpan AnswerDelay { get; set; }
    private readonly Dictionary<Form, DateTime> messageShownAt = new();
    public static string DataFolder { get; private set; } = "";

    /// <summary>Starts with fresh per-user state, or keeps the previous session's when asked.</summary>
    public static void Run(Func<UiSession, Task> body, bool preview = false, bool keepData = false, Action? beforeStart = null)
    {
        if (!keepData)
        {
            DataFolder = Path.Combine(Path.GetTempPath(), "lanvano-ui-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataFolder);
            // Mono reads LocalApplicationData from XDG_DATA_HOME, and the client core inherits it.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataFolder);
        }
        beforeStart?.Invoke();
        ExceptionDispatchInfo? failure = null;
        bool completed = false, expectedExit = false;
        using var finished = new ManualResetEventSlim();
        UiWork.Add(() =>
        {
            try
            {
                var session = new UiSession(preview);
                using var dialogs = new System.Windows.Forms.Timer { Interval = 100 };
                dialogs.Tick += (_, _) => session.AnswerDialogs();
                dialogs.Start();
                session.Form.Shown += async (_, _) =>
                {
                    try
                    {
                        await body(session);
                        completed = true;
                    }
                    catch (Exception error)
                    {
                        failure = ExceptionDispatchInfo.Capture(error);
                    }
                    finally
                    {
                        // Once the program has ended its window, a late continuation runs in the
                        // next session's loop and must leave it alone.
                        if (!session.Form.IsDisposed) session.Close();
                    }
                };
                Application.Run(session.Form);
                session.Form.Dispose();
                expectedExit = session.exitExpected;
            }
            catch (Exception error)
            {
                failure ??= ExceptionDispatchInfo.Capture(error);
            }
            finally
            {
                finished.Set();
            }
        });
        Assert.True(finished.Wait(TimeSpan.FromMinutes(3)), "the window did not finish within three minutes");
        failure?.Throw();
        Assert.True(completed || expectedExit, "the window closed before the test finished");
    }

    private void Close()
    {
        Set("exitRequested", true);
        // Dialogs a failed test left open would keep their modal loops running.
        foreach (var open in Application.OpenForms.Cast<Form>().Where(form => form != Form).Reverse().ToArray())
        {
            open.Close();
        }
        Form.BeginInvoke(new Action(Quit));
    }

    /// <summary>
    /// Quits once no modal loop runs above the main one: under Mono an unwinding modal loop takes
    /// the quit for itself, and a quit sent after the main window closed is lost.
    /// </summary>
    private async void Quit()
    {
        while (new System.Diagnostics.StackTrace().GetFrames().Count(frame => frame.GetMethod()?.Name == "RunLoop") > 1)
        {
            await Task.Delay(50);
        }
        typeof(Form).Assembly.GetType("System.Windows.Forms.XplatUI")!.GetMethod("PostQuitMessage", Members)!.Invoke(null, new object[] { 0 });
    }

    /// <summary>For a test whose action ends the program: passes when the window's loop ends by itself.</summary>
    public Task ProgramExit(int seconds = 30)
    {
        exitExpected = true;
        return Until(() => Form.IsDisposed, seconds);
    }

    /// <summary>
    /// All sessions share one STA thread: Mono's WindowsFormsSynchronizationContext posts through a
    /// control of the first thread that used it, so awaits on a later UI thread never resume.
    /// </summary>
    private static readonly System.Collections.Concurrent.BlockingCollection<Action> UiWork = StartUiThread();

    private static System.Collections.Concurrent.BlockingCollection<Action> StartUiThread()
    {
        var work = new System.Collections.Concurrent.BlockingCollection<Action>();
        var thread = new Thread(() =>
        {
            foreach (var item in work.GetConsumingEnumerable())
            {
                item();
            }
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return work;
    }

    public static string StatePath => Path.Combine(DataFolder, "LanvaNo", "client-core-state.json");

    public static string State() => File.ReadAllText(StatePath);

    /// <summary>Edits the core's state by hand, replacing the file whole as the core does.</summary>
    public static void EditState(string pattern, string replacement)
    {
        File.WriteAllText(StatePath + ".edit", Regex.Replace(State(), pattern, replacement));
        File.Replace(StatePath + ".edit", StatePath, null);
    }

    public static string LocalFile(string name) => Path.Combine(DataFolder, "LanvaNo", name);

    public static void WriteLocalFile(string name, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(LocalFile(name))!);
        File.WriteAllText(LocalFile(name), text);
    }

    /// <summary>A file of the window's, its \uXXXX escapes read back.</summary>
    public static string Read(string name) => Regex.Unescape(File.ReadAllText(LocalFile(name)));

    public static string? Id(object? region) => region is null ? null : (string?)Property(region, "Id");

    public static string[] Texts(Control root) => All(root).Select(control => control.Text).ToArray();

    public string? Selected() => Id(Get<ComboBox>("regionBox").SelectedItem);

    /// <summary>Selects a region with its quick-node button, once that can be clicked.</summary>
    public async Task Select(string name)
    {
        var node = Get<Button[]>("quickNodeButtons").First(button => (string?)Property(button.Tag!, "Name") == name);
        await Until(() => node.Enabled);
        Click(node);
        await Until(() => Selected() == Id(node.Tag));
    }

    public Task Idle(bool connected) => Until(() => Get<bool>("connected") == connected && !Get<bool>("busy"));

    public async Task Connect(string name)
    {
        await Select(name);
        Click(Get<Button>("heroConnectButton"));
        await Idle(connected: true);
    }

    public async Task SignIn(string email, string password)
    {
        var dialog = await Dialog("登录 LanvaNo");
        var boxes = All(dialog).OfType<TextBox>().ToArray();
        boxes[0].Text = email;
        boxes[1].Text = password;
        Press(dialog, "登录");
    }

    /// <summary>Waits, with the message loop running, until the startup check has finished.</summary>
    public Task Started() => Until(() => Get<System.Windows.Forms.Timer>("telemetryTimer").Enabled, 40);

    public async Task Until(Func<bool> condition, int seconds = 20, [CallerLineNumber] int line = 0)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, $"timed out (line {line}); messages: " + string.Join(" | ", Messages));
            await Task.Delay(50);
        }
    }

    public T Get<T>(string name) => (T)Field(name).GetValue(Form)!;

    public void Set(string name, object? value) => Field(name).SetValue(Form, value);

    public object? Invoke(string name, params object?[] arguments)
    {
        var method = typeof(MainForm).GetMethods(Members).Single(candidate => candidate.Name == name && candidate.GetParameters().Length == arguments.Length);
        return method.Invoke(method.IsStatic ? null : Form, arguments);
    }

    /// <summary>A property or field of the object, also a private one of a base class.</summary>
    public static object? Property(object target, string name)
    {
        var type = target.GetType();
        while (type.GetProperty(name, Members) is null && type.GetField(name, Members) is null)
        {
            type = type.BaseType ?? throw new MissingMemberException(target.GetType().Name, name);
        }
        return type.GetProperty(name, Members)?.GetValue(target) ?? type.GetField(name, Members)?.GetValue(target);
    }

    /// <summary>Waits until a message box (title：text) containing this text has been answered.</summary>
    public Task Shows(string text, int times = 1, int seconds = 20, [CallerLineNumber] int line = 0) =>
        Until(() => Messages.Count(message => message.Contains(text)) >= times, seconds, line);

    /// <summary>Clicks after the current message, so a modal dialog it opens does not block the test.</summary>
    public void Click(object target) => Form.BeginInvoke(new Action(() =>
    {
        switch (target)
        {
            case Button button: button.PerformClick(); break;
            case ToolStripItem item: item.PerformClick(); break;
            default: typeof(Control).GetMethod("OnClick", Members)!.Invoke(target, new object[] { EventArgs.Empty }); break;
        }
    }));

    /// <summary>Opens the account menu (built anew on each click) and clicks one entry if it is enabled.</summary>
    public async Task<ToolStripMenuItem> Menu(string text, [CallerLineNumber] int line = 0)
    {
        var button = Get<Button>("accountMenuButton");
        await Until(() => button.Enabled && Form.Visible, line: line);
        button.PerformClick();
        var toolStrips = (List<WeakReference>)typeof(ToolStripManager).GetField("toolstrips", Members)!.GetValue(null)!;
        var menu = toolStrips.Select(reference => reference.Target).OfType<ContextMenuStrip>().Last(strip => strip.Visible);
        var item = menu.Items.OfType<ToolStripMenuItem>().First(entry => entry.Text == text);
        menu.Close();
        if (item.Enabled) Click(item);
        return item;
    }

    public void TrayMenu(string text) =>
        Click(Get<NotifyIcon>("trayIcon").ContextMenuStrip.Items.OfType<ToolStripMenuItem>().First(entry => entry.Text == text));

    /// <summary>Waits for the next modal dialog with this title.</summary>
    public async Task<Form> Dialog(string title, int seconds = 20, [CallerLineNumber] int line = 0)
    {
        await Until(() => arrivedDialogs.Any(dialog => dialog.Text == title), seconds, line);
        var found = arrivedDialogs.First(dialog => dialog.Text == title);
        arrivedDialogs.Remove(found);
        return found;
    }

    /// <summary>Fills in Mono's save dialog (a Form with the FileDialog's controls) and presses Save.</summary>
    public async Task SaveAs(string title, string path, [CallerLineNumber] int line = 0)
    {
        var dialog = await Dialog(title, line: line);
        var owner = Property(dialog, "owner")!;
        ((ComboBox)Property(owner, "fileNameComboBox")!).Text = path;
        Click(Property(owner, "openSaveButton")!);
    }

    public static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(All(child)));

    public static T One<T>(Control root) where T : Control => All(root).OfType<T>().Single();

    public void Press(Control root, string text) => Click(Find<Button>(root, text));

    public static T Find<T>(Control root, string text) where T : Control =>
        All(root).OfType<T>().First(control => control.Text == text);

    private FieldInfo Field(string name) =>
        typeof(MainForm).GetField(name, Members) ?? throw new MissingFieldException(nameof(MainForm), name);

    private void AnswerDialogs()
    {
        foreach (var dialog in Application.OpenForms.Cast<Form>().Where(form => form != Form && form.Visible).ToArray())
        {
            if (dialog.GetType().Name == "MessageBoxForm")
            {
                if (!messageShownAt.TryGetValue(dialog, out var shownAt)) messageShownAt[dialog] = shownAt = DateTime.UtcNow;
                if (DateTime.UtcNow - shownAt < AnswerDelay) continue;
                var text = dialog.GetType().GetField("msgbox_text", Members)?.GetValue(dialog) as string ?? "";
                Messages.Add(dialog.Text + "：" + text);
                // Mono adds the box's buttons only when it paints.
                var yesNo = Property(dialog, "msgbox_buttons") is MessageBoxButtons.YesNo or MessageBoxButtons.YesNoCancel;
                // The startup update offer is declined unless a test queues an answer for it.
                dialog.DialogResult = Answers.Count > 0 ? Answers.Dequeue()
                    : !yesNo ? DialogResult.OK
                    : dialog.Text.Contains("更新") ? DialogResult.No : DialogResult.Yes;
            }
            else if (handledDialogs.Add(dialog))
            {
                arrivedDialogs.Add(dialog);
                OnDialog?.Invoke(dialog);
            }
        }
    }
}

/// <summary>Sends WM_DELETE_WINDOW, as a window manager's close box does, to top-level windows with a title.</summary>
internal static class X11Window
{
    [StructLayout(LayoutKind.Sequential, Size = 192)]
    private struct ClientMessage
    {
        public int Type;
        public IntPtr Serial;
        public int SendEvent;
        public IntPtr Display, Window, MessageType;
        public int Format;
        public IntPtr Data0;
    }

    public static bool Close(string title)
    {
        var display = XOpenDisplay(IntPtr.Zero);
        XQueryTree(display, XDefaultRootWindow(display), out _, out _, out var children, out var count);
        var found = false;
        for (var index = 0; index < count; index++)
        {
            var window = Marshal.ReadIntPtr(children, index * IntPtr.Size);
            if (XFetchName(display, window, out var name) == 0 || Marshal.PtrToStringAnsi(name) != title) continue;
            var message = new ClientMessage
            {
                Type = 33, Display = display, Window = window, Format = 32,
                MessageType = XInternAtom(display, "WM_PROTOCOLS", false),
                Data0 = XInternAtom(display, "WM_DELETE_WINDOW", false)
            };
            found = XSendEvent(display, window, false, IntPtr.Zero, ref message) != 0;
        }
        XCloseDisplay(display);
        return found;
    }

    [DllImport("libX11.so.6")] private static extern IntPtr XOpenDisplay(IntPtr name);
    [DllImport("libX11.so.6")] private static extern IntPtr XDefaultRootWindow(IntPtr display);
    [DllImport("libX11.so.6")] private static extern int XQueryTree(IntPtr display, IntPtr window, out IntPtr root, out IntPtr parent, out IntPtr children, out int count);
    [DllImport("libX11.so.6")] private static extern int XFetchName(IntPtr display, IntPtr window, out IntPtr name);
    [DllImport("libX11.so.6")] private static extern IntPtr XInternAtom(IntPtr display, string name, bool onlyIfExists);
    [DllImport("libX11.so.6")] private static extern int XSendEvent(IntPtr display, IntPtr window, bool propagate, IntPtr mask, ref ClientMessage message);
    [DllImport("libX11.so.6")] private static extern int XCloseDisplay(IntPtr display);
}
