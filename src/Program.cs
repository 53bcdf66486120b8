/*
 * Main picks one mode from the command-line arguments: a UI policy self-test, an installer
 * signature check, a preview window, a preview screenshot, or a normal launch. A normal launch
 * installs crash logging first, then takes a session-local named mutex so that only one instance
 * runs. A later launch sets a named auto-reset event and exits. The first instance waits on that
 * event on a background thread and marshals a restore call onto the form. That listener is
 * cancelled and awaited only after the message loop ends.
 */
using System.Text;

namespace LanvaNo.GUI;

internal static class Program
{
    /// <summary>
    /// The Local\ prefix puts both kernel objects in the current logon session's namespace, so each
    /// user session can run its own instance.
    /// </summary>
    private const string SingleInstanceMutexName = @"Local\LanvaNo.GUI.SingleInstance";
    private const string ActivateEventName = @"Local\LanvaNo.GUI.Activate";

    [STAThread]
    private static void Main(string[] args)
    {
        // This runs before ApplicationConfiguration.Initialize, so no UI is set up. A failure
        // writes its message to stderr and sets exit code 43, while success leaves the exit code
        // at 0.
        if (args.Length == 1 && args[0].Equals("--ui-self-test", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                UiActionPolicy.RunSelfTest();
            }
            catch (Exception error)
            {
                Console.Error.WriteLine(error.Message);
                Environment.ExitCode = 43;
            }

            return;
        }

        // args[1] and args[2] go straight to VerifyInstallerAuthenticode. When a fourth argument
        // is present, it names a file that receives the failure message as UTF-8 without a BOM.
        // Any failure sets exit code 42.
        if (args.Length is 3 or 4
            && args[0].Equals("--verify-update-signature", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                MainForm.VerifyInstallerAuthenticode(args[1], args[2]);
            }
            catch (Exception error)
            {
                if (args.Length == 4)
                {
                    File.WriteAllText(args[3], error.Message, new UTF8Encoding(false));
                }

                Environment.ExitCode = 42;
            }

            return;
        }

        ApplicationConfiguration.Initialize();
        if (args.Length == 1 && args[0].Equals("--preview-ui", StringComparison.OrdinalIgnoreCase))
        {
            using var preview = new MainForm(previewMode: true);
            Application.Run(preview);
            return;
        }

        if (args.Length >= 2 && args[0].Equals("--preview-screenshot", StringComparison.OrdinalIgnoreCase))
        {
            using var preview = new MainForm(previewMode: true);
            // Width and height are applied only when both parse, and they are clamped. For
            // example, 500×2000 becomes 840×1200, while non-numeric values keep the form's default
            // size.
            if (args.Length >= 4 && int.TryParse(args[2], out var width)
                && int.TryParse(args[3], out var height))
            {
                preview.ClientSize = new Size(Math.Clamp(width, 840, 1920), Math.Clamp(height, 620, 1200));
            }

            preview.Show();
            // The form is shown without Application.Run, so pending window messages are pumped
            // once here before the form is drawn to the bitmap.
            Application.DoEvents();
            using var bitmap = new Bitmap(preview.Width, preview.Height);
            preview.DrawToBitmap(bitmap, new Rectangle(Point.Empty, preview.Size));
            bitmap.Save(Path.GetFullPath(args[1]), System.Drawing.Imaging.ImageFormat.Png);
            return;
        }

        ConfigureUnhandledExceptionLogging();
        // Requests initial ownership. firstInstance is false when the mutex already existed, and
        // the mutex stays held until Main returns.
        using var singleInstanceMutex = new Mutex(true, SingleInstanceMutexName, out var firstInstance);

        if (!firstInstance)
        {
            SignalRunningInstance();
            return;
        }

        // Auto-reset means each Set releases a single wait and then resets, so one secondary
        // launch produces one restore.
        using var activateEvent = new EventWaitHandle(
            false,
            EventResetMode.AutoReset,
            ActivateEventName);
        using var cancellation = new CancellationTokenSource();
        using var form = new MainForm();
        // The listener starts before Application.Run, so the form's handle may not exist yet when
        // a signal arrives.
        var activationListener = ListenForActivationAsync(form, activateEvent, cancellation.Token);
        try
        {
            Application.Run(form);
        }
        finally
        {
            // Cancelling signals the token's wait handle, which makes WaitAny return 1 and ends
            // the listener's loop.
            cancellation.Cancel();
            try
            {
                activationListener.GetAwaiter().GetResult();
            }
            catch (OperationCanceledException)
            {
                // The process is terminating; cancellation is the normal path.
            }
        }
    }

    private static async Task ListenForActivationAsync(
        MainForm form,
        EventWaitHandle activateEvent,
        CancellationToken cancellationToken)
    {
        // Not resumed on the UI thread: Main waits for this task after the message loop has
        // ended, so a continuation posted to that loop would never run and Main would hang.
        await Task.Run(
            () =>
            {
                // Index 0 is the activation event. Any other return index, meaning cancellation,
                // ends the loop.
                var waitHandles = new WaitHandle[] { activateEvent, cancellationToken.WaitHandle };
                while (WaitHandle.WaitAny(waitHandles) == 0)
                {
                    // A signal that arrives before the handle is created or after disposal is
                    // simply dropped, because the auto-reset event has already consumed it.
                    if (form.IsDisposed || !form.IsHandleCreated)
                    {
                        continue;
                    }

                    try
                    {
                        form.BeginInvoke(new Action(form.RestoreFromSecondaryLaunch));
                    }
                    catch (InvalidOperationException)
                    {
                        // The user closed the window or exited while another launch signalled.
                    }
                }
            },
            cancellationToken).ConfigureAwait(false);
    }

    private static void SignalRunningInstance()
    {
        try
        {
            // This throws when the first instance holds the mutex but has not yet created the
            // event, or has already disposed of it. In that case the user gets an informational
            // message instead.
            using var activateEvent = EventWaitHandle.OpenExisting(ActivateEventName);
            activateEvent.Set();
        }
        catch (WaitHandleCannotBeOpenedException)
        {
            MessageBox.Show(
                "LanvaNo 已在运行，请从系统托盘打开现有窗口。",
                "LanvaNo",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
    }

    private static void ConfigureUnhandledExceptionLogging()
    {
        // CatchException routes UI-thread exceptions to ThreadException, so the application logs
        // them and keeps running instead of terminating.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, eventArgs) =>
        {
            WriteCrashLog(eventArgs.Exception);
            MessageBox.Show(
                "LanvaNo 遇到意外错误。错误记录已保存到本机日志目录，请重新打开客户端；若问题持续，请导出诊断信息并联系支持。",
                "LanvaNo",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        };
        // This covers exceptions on other threads, where only logging is possible. ExceptionObject
        // need not be an Exception, so it is wrapped using its text.
        AppDomain.CurrentDomain.UnhandledException += (_, eventArgs) =>
            WriteCrashLog(eventArgs.ExceptionObject as Exception
                          ?? new InvalidOperationException(
                              eventArgs.ExceptionObject?.ToString() ?? "未知严重错误"));
        TaskScheduler.UnobservedTaskException += (_, eventArgs) =>
        {
            WriteCrashLog(eventArgs.Exception);
            // Marking the exception observed stops it from being escalated further once it has
            // been logged.
            eventArgs.SetObserved();
        };
    }

    private static void WriteCrashLog(Exception exception)
    {
        try
        {
            var directory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "LanvaNo",
                "logs");
            Directory.CreateDirectory(directory);
            // The file name uses the UTC date, so each UTC day has one appended log. Each record
            // header carries local time with its offset in round-trip format.
            var logPath = Path.Combine(
                directory,
                $"crash-{DateTime.UtcNow:yyyyMMdd}.log");
            var record =
                $"[{DateTimeOffset.Now:O}] LanvaNo {Application.ProductVersion}{Environment.NewLine}"
                + exception + Environment.NewLine + Environment.NewLine;
            File.AppendAllText(logPath, record, new UTF8Encoding(false));
        }
        catch
        {
            // Logging must never create a secondary crash while the application is already failing.
        }
    }
}
