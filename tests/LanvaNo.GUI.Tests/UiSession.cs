using System.Reflection;
using System.Runtime.ExceptionServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanvaNo.GUI.Tests;

/// <summary>
/// Runs one MainForm on its own UI thread with a message loop, as Program.Main does, against the
/// client core stand-in built beside it, with a fresh per-user data folder. Message boxes are
/// recorded and answered (queued answers first, else OK, Yes, or No to an update offer); other
/// modal dialogs go to the test's handler.
/// </summary>
internal sealed class UiSession
{
    private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;
    private readonly HashSet<Form> handledDialogs = new();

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
        var thread = new Thread(() =>
        {
            // Mono's WindowsFormsSynchronizationContext posts every continuation through one static
            // control, made on the first UI thread; each session's thread gets its own, or the awaits
            // of a second session in the same process never resume.
            var invoker = new Control();
            invoker.CreateControl();
            typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.Static | BindingFlags.NonPublic)?.SetValue(null, invoker);
            var session = new UiSession(preview);
            using var dialogs = new System.Windows.Forms.Timer { Interval = 100 };
            dialogs.Tick += (_, _) => session.AnswerDialogs();
            dialogs.Start();
            session.Form.Shown += async (_, _) =>
            {
                try
                {
                    await body(session);
                }
                catch (Exception error)
                {
                    failure = ExceptionDispatchInfo.Capture(error);
                }
                finally
                {
                    session.Set("exitRequested", true);
                    // Dialogs left open (a failed step) are closed, and the window leaves from its own
                    // message loop: an exit asked for inside a modal loop ends only that loop.
                    foreach (var open in Application.OpenForms.Cast<Form>().Where(form => form != session.Form).ToArray()) open.Close();
                    for (var wait = 0; wait < 100 && Application.OpenForms.Count > 1; wait++) await Task.Delay(50);
                    await Task.Delay(200);
                    Application.ExitThread();
                }
            };
            Application.Run(session.Form);
            session.Form.Dispose();
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        Assert.True(thread.Join(TimeSpan.FromMinutes(3)), "the window did not finish within three minutes");
        failure?.Throw();
    }

    public static string StatePath => Path.Combine(DataFolder, "LanvaNo", "client-core-state.json");

    /// <summary>Waits, with the message loop running, until the startup check has finished.</summary>
    public Task Started() => Until(() => Get<System.Windows.Forms.Timer>("telemetryTimer").Enabled, 40);

    public async Task Until(Func<bool> condition, int seconds = 20)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out; messages: " + string.Join(" | ", Messages));
            await Task.Delay(50);
        }
    }

    public T Get<T>(string name) => (T)Field(name).GetValue(Form)!;

    public void Set(string name, object? value) => Field(name).SetValue(Form, value);

    public Task Call(string name, params object?[] arguments) => (Task)Invoke(name, arguments)!;

    public object? Invoke(string name, params object?[] arguments)
    {
        var method = typeof(MainForm).GetMethods(Members).Single(candidate => candidate.Name == name && candidate.GetParameters().Length == arguments.Length);
        return method.Invoke(method.IsStatic ? null : Form, arguments);
    }

    public static object? Property(object target, string name) => target.GetType().GetProperty(name, Members)!.GetValue(target);

    public static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(All(child)));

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
                var yesNo = dialog.Controls.OfType<Button>().Any(button => button.DialogResult == DialogResult.Yes);
                // The startup update offer is declined unless a test queues an answer for it.
                dialog.DialogResult = Answers.Count > 0 ? Answers.Dequeue()
                    : !yesNo ? DialogResult.OK
                    : dialog.Text.Contains("更新") ? DialogResult.No : DialogResult.Yes;
            }
            else if (handledDialogs.Add(dialog))
            {
                OnDialog?.Invoke(dialog);
            }
        }
    }
}
