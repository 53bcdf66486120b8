using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using static LanvaNo.GUI.Tests.UiSession;

namespace LanvaNo.GUI.Tests;

/// <summary>
/// The window's features against the service stand-in, each started from its own control. Tickets on
/// the shared server are global, so each test finds its own by a unique subject.
/// </summary>
public class ServiceTests
{
    private const string Support = "https://support-portal.example";
    private const string Releases = "/var/lib/lanvano-stub/releases";
    private const BindingFlags Hidden = BindingFlags.Instance | BindingFlags.NonPublic;
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    [Fact]
    public void SupportDialogChecksInputKeepsTheDraftAndSendsTicketsRepliesAndCopies()
    {
        var tag = Tag();
        string first = "无法连接 " + tag, second = "账单核对 " + tag, answer = "请更新后重试 " + tag, text = "点连接后一直转圈然后超时";
        UiSession.Run(async session =>
        {
            await session.Started();
            session.Messages.Clear();
            var header = session.Get<Button>("supportButton");
            var dialog = await OpenSupport(session, header);
            Assert.Contains(All(dialog), control => control.Text == "Telegram 客服群（测试）");
            var (subject, message, _) = Boxes(dialog);
            (subject.Text, message.Text) = ("连不上", text);
            await Submit(session, dialog, 1);
            (subject.Text, message.Text) = (first, "连不上");
            await Submit(session, dialog, 2);
            Assert.Equal(new[] { "Cyvofen：请用 4 个字以上说明问题标题。", "Cyvofen：请尽量详细描述问题，至少 10 个字。" }, session.Messages);
            message.Text = text;
            // Sent right after typing, and the confirmation read as a user reads it.
            session.AnswerDelay = TimeSpan.FromSeconds(1.5);
            await Submit(session, dialog, 3);
            await Closed(session, dialog);
            session.AnswerDelay = TimeSpan.Zero;
            Assert.Contains("工单已提交", session.Messages.Last());

            // The next ticket starts empty; typed and closed, it outlives the other entry points.
            dialog = await OpenSupport(session, header);
            (subject, message, _) = Boxes(dialog);
            Assert.Equal("", subject.Text);
            (subject.Text, message.Text, Diagnostic(dialog).Checked) = (second, text, false);
            await Close(session, dialog);
            await Menu(session, "个人中心");
            var account = await Opened(session, "个人中心");
            dialog = await OpenSupport(session, Find<Button>(account, "在线客服"));
            Assert.Equal(("账户问题", "账户问题"), (Category(dialog), Boxes(dialog).Subject.Text));
            await Close(session, dialog, account);
            Click(session, session.Get<Button>("walletButton"));
            var plan = await Opened(session, "订阅与余额");
            foreach (var (button, category) in new[] { ("申请购买或升级套餐", "升级套餐"), ("充值与账单客服", "付款与账单") })
            {
                dialog = await OpenSupport(session, Find<Button>(plan, button));
                Assert.Equal(category, Category(dialog));
                await Close(session, dialog);
            }
            await Close(session, plan);
            dialog = await OpenSupport(session, header);
            (subject, message, _) = Boxes(dialog);
            Assert.Equal((second, text, false), (subject.Text, message.Text, Diagnostic(dialog).Checked));
            await Submit(session, dialog, 4);
            await Closed(session, dialog);

            // Both tickets exist, each made once, and only the first carries the diagnostic.
            dialog = await OpenSupport(session, header);
            var list = All(dialog).OfType<ListView>().Single();
            var details = All(dialog).OfType<RichTextBox>().Single();
            var id = (string)Item(list, first).Tag;
            Assert.NotEqual(id, Item(list, second).Tag);
            var tickets = Api(HttpMethod.Get, Support + "/api/support").GetProperty("tickets").EnumerateArray().ToList();
            JsonElement Attached(string title) => tickets.Single(ticket => ticket.GetProperty("subject").GetString() == title).GetProperty("diagnostic");
            Assert.StartsWith("LanvaNo ", Attached(first).GetProperty("summary").GetString());
            Assert.Equal(JsonValueKind.Null, Attached(second).ValueKind);

            Item(list, first).Selected = true;
            await session.Until(() => details.Text.StartsWith("标题：" + first));
            var reply = Boxes(dialog).Reply;
            reply.Text = " 好 ";
            Click(session, Find<Button>(dialog, "发送追问"));
            await session.Until(() => Status(dialog).Text == "追问内容至少需要 2 个字符");
            reply.Text = "换成手机热点也一样";
            Click(session, Find<Button>(dialog, "发送追问"));
            await session.Until(() => details.Text.Contains("我：\n换成手机热点也一样") && Status(dialog).Text.StartsWith("追问已发送"));
            Api(HttpMethod.Post, $"{Support}/admin/support/{id}/reply", new { message = answer });
            Click(session, Find<Button>(dialog, "刷新"));
            await session.Until(() => list.Items.Count > 0 && Item(list, first).Text == "● 已回复");
            Item(list, first).Selected = true;
            await session.Until(() => details.Text.Contains("客服：\n" + answer));
            list.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(item => item.Text == "复制客服回复").PerformClick();
            Assert.Equal($"工单 {id}\n客服回复\n{answer}", Clipboard.GetText());
            await Close(session, dialog);
        }, beforeStart: () => ClientCoreTests.SignInThroughCore());
    }

    [Fact]
    public void AdminReplyRaisesOneBalloonWhoseClickOpensTheSupportDialog()
    {
        var subject = "通知测试 " + Tag();
        var id = "";
        UiSession.Run(async session =>
        {
            var balloons = new List<Form>();
            session.OnDialog = form => { if (form.GetType().Name == "BalloonWindow") balloons.Add(form); };
            await session.Started();
            // The first check for the account only learns the reply already there.
            await session.Until(() => (bool)Property(session.Get<object>("preferences"), "SupportNotificationsInitialized")!);
            Assert.Empty(balloons);
            Api(HttpMethod.Post, $"{Support}/admin/support/{id}/reply", new { message = "已定位问题，请重试" });
            session.Set("nextSupportNotificationCheckAt", DateTimeOffset.MinValue);
            await session.Until(() => balloons.Count > 0);
            string? Read(Form balloon, string field) => balloon.GetType().GetField(field, Hidden)!.GetValue(balloon) as string;
            void Press(Form balloon) => balloon.GetType().GetMethod("HandleMouseDown", Hidden)!.Invoke(balloon, new object[] { balloon, new MouseEventArgs(MouseButtons.Left, 1, 4, 4, 0) });
            Assert.Equal(("客服已回复", subject), (Read(balloons.Single(), "title"), Read(balloons.Single(), "text")));
            Press(balloons.Single());
            var dialog = await Opened(session, "在线客服");
            Assert.Equal("● 已回复", Item(All(dialog).OfType<ListView>().Single(), subject).Text);
            await Close(session, dialog);

            // The same reply is not announced twice.
            session.Set("nextSupportNotificationCheckAt", DateTimeOffset.MinValue);
            await session.Until(() => session.Get<DateTimeOffset>("nextSupportNotificationCheckAt") > DateTimeOffset.UtcNow && !session.Get<bool>("supportNotificationCheckInProgress"));
            Assert.Single(balloons);

            // A support balloon left alone gives way to the tray hint, whose click opens nothing.
            Api(HttpMethod.Post, $"{Support}/admin/support/{id}/reply", new { message = "问题已修复" });
            session.Set("nextSupportNotificationCheckAt", DateTimeOffset.MinValue);
            await session.Until(() => balloons.Count == 2);
            session.Form.Close();
            await session.Until(() => balloons.Count == 3);
            Assert.StartsWith("程序仍在系统托盘运行", Read(balloons[2], "text"));
            Press(balloons[2]);
            Assert.False(session.Form.Visible);
        }, beforeStart: () =>
        {
            ClientCoreTests.SignInThroughCore();
            id = Api(HttpMethod.Post, Support + "/api/support", new { category = "technical", subject, message = "连接后没有下载流量，上传正常" }).GetProperty("id").GetString()!;
            Api(HttpMethod.Post, $"{Support}/admin/support/{id}/reply", new { message = "收到，正在排查" });
        });
    }

    [Fact]
    public void HelpCentreShowsTopicsExportAndSupportAndInviteCopiesAndOpensTheLink()
    {
        var bin = Folder("open");
        var opened = Path.Combine(bin, "opened.txt");
        // The desktop's URL handler, recording what it was asked to open.
        Script(Path.Combine(bin, "xdg-open"), $"echo \"$1\" >> '{opened}'");
        WithPath(bin, () => UiSession.Run(async session =>
        {
            await session.Started();
            session.Messages.Clear();
            Click(session, session.Get<Button>("helpButton"));
            var help = await Opened(session, "帮助中心");
            var topics = All(help).OfType<ListBox>().Single();
            var content = All(help).OfType<RichTextBox>().Single();
            Assert.Equal(7, topics.Items.Count);
            Assert.StartsWith("快速连接\n\n登录账户后", content.Text);
            topics.SelectedItem = "更换线路";
            Assert.StartsWith("更换线路\n\n断开当前连接后", content.Text);
            // The export's save dialog, cancelled, writes and says nothing.
            Click(session, Find<Button>(help, "导出诊断"));
            Find<Button>(await Opened(session, "导出诊断信息", 40), "Cancel").PerformClick();
            await session.Until(() => !session.Get<bool>("busy"));
            var support = await OpenSupport(session, Find<Button>(help, "在线客服"));
            Assert.Equal("技术问题", Category(support));
            await Close(session, support, help);
            Assert.Empty(session.Messages);

            Click(session, session.Get<Button>("shareButton"));
            var invite = await Opened(session, "邀请好友");
            var copy = Find<Button>(invite, "复制邀请链接");
            copy.PerformClick();
            Assert.Equal((All(invite).OfType<TextBox>().Single().Text, "已复制，可以发送给好友"), (Clipboard.GetText(), copy.Text));
            typeof(Control).GetMethod("OnClick", Hidden)!.Invoke(All(invite).OfType<LinkLabel>().Single(), new object[] { EventArgs.Empty });
            await session.Until(() => File.Exists(opened) && File.ReadAllText(opened) == "https://www.vpn-portal.example/announcements\n");
            await Close(session, invite);
        }, beforeStart: () => ClientCoreTests.SignInThroughCore()));
    }

    [Fact]
    public void ExitIpShowsTheAddressTheServiceSaw()
    {
        UiSession.Run(async session =>
        {
            await session.Started();
            session.Messages.Clear();
            await Menu(session, "检测出口 IP");
            await session.Until(() => session.Messages.Count > 0);
            Assert.Equal("LanvaNo：当前公网出口 IP：127.0.0.1\n\nVPN 未连接，此地址是当前本地网络出口。", session.Messages.Single());
        }, beforeStart: () => ClientCoreTests.SignInThroughCore());
    }

    [Fact]
    public void UpdatesFindNothingNewerAndRefuseAWrongSizeHashOrSigner()
    {
        string shipped = Path.Combine(Releases, "9.9.0"), aside = shipped + "-aside", older = "0.9.0.7", newer = "9.9.0.7";
        var bin = Folder("mono");
        var mono = Environment.GetEnvironmentVariable("PATH")!.Split(':').Select(folder => Path.Combine(folder, "mono")).First(File.Exists);
        // The window verifies by running "mono <its executable>", here the test host; this runs the program.
        Script(Path.Combine(bin, "mono"), $"[ \"$2\" = --verify-update-signature ] && shift && exec '{mono}' '{GuiProcess.Executable}' \"$@\"\nexec '{mono}' \"$@\"");
        try
        {
            WithPath(bin, () => UiSession.Run(async session =>
            {
                await session.Started();
                Assert.Contains("已是最新版本（1.0.0）", session.Get<TextBox>("logBox").Text);
                Assert.Empty(session.Messages);
                await Menu(session, "检查更新");
                await session.Until(() => session.Messages.Count > 0);
                Assert.Equal("LanvaNo：已是最新版本（1.0.0）。", session.Messages.Single());

                // The stand-in's test release, whose signer the committed policy does not name.
                Publish();
                await Update(session, "签名验证未通过，已拒绝安装：签名者不在受信任列表中（CN=LanvaNo Stub Test Signer）。");
                Directory.CreateDirectory(Path.GetDirectoryName(Installer(newer))!);
                File.Copy(Installer("9.9.0"), Installer(newer), true);
                Publish();
                File.AppendAllText(Installer(newer), "x");
                await Update(session, "安装包大小不符，已拒绝安装。请稍后重试，或从官网下载。");
                Publish();
                var bytes = File.ReadAllBytes(Installer(newer));
                bytes[bytes.Length - 1] ^= 1;
                File.WriteAllBytes(Installer(newer), bytes);
                await Update(session, "安装包校验失败，已拒绝安装。请稍后重试，或从官网下载。");
            }, beforeStart: () =>
            {
                ClientCoreTests.SignInThroughCore();
                // Publishes a release that is not newer; the shipped folder is back at once.
                Directory.Move(shipped, aside);
                Directory.CreateDirectory(Path.Combine(Releases, older));
                File.Copy(Path.Combine(aside, "LanvaNo-Setup-9.9.0.exe"), Installer(older), true);
                Publish();
                Directory.Move(aside, shipped);
            }));
        }
        finally
        {
            if (Directory.Exists(aside) && !Directory.Exists(shipped)) Directory.Move(aside, shipped);
            foreach (var version in new[] { older, newer }.Where(version => Directory.Exists(Path.Combine(Releases, version))))
            {
                Directory.Delete(Path.Combine(Releases, version), true);
            }
            Publish();
        }
    }

    [Fact]
    public void ExportedDiagnosticsHoldTheCoreReportAndNoAddressTokenOrKey()
    {
        var file = Path.Combine(Folder("export"), "diagnostics.json");
        var key = Convert.ToBase64String(Enumerable.Range(1, 32).Select(value => (byte)(value * 7)).ToArray());
        var secrets = new[] { "demo@lanvano.test", "203.0.113.7", "2001:db8::7", "s3cr3t-token", "eyJhbGciOiJIUzI1NiJ9.eyJzdWIiOiIxIn0.c2lnbmF0dXJl", key };
        UiSession.Run(async session =>
        {
            await session.Started();
            session.Invoke("WriteDiagnosticEvent", $"login {secrets[0]} from {secrets[1]} and {secrets[2]} token={secrets[3]} Authorization: Bearer {secrets[4]} peer {key}");
            session.Messages.Clear();
            await Menu(session, "导出诊断");
            var save = await Opened(session, "导出诊断信息", 40);
            All(save).OfType<ComboBox>().Single(box => box.GetType() == typeof(ComboBox) && box.DropDownStyle == ComboBoxStyle.DropDown).Text = file;
            Find<Button>(save, "Save").PerformClick();
            await session.Until(() => session.Messages.Count > 0);
            Assert.StartsWith("LanvaNo：诊断信息已导出：\n" + file, session.Messages.Single());
        }, beforeStart: () => ClientCoreTests.SignInThroughCore());

        var text = File.ReadAllText(file);
        using var report = JsonDocument.Parse(text);
        var core = report.RootElement.GetProperty("diagnostics");
        Assert.Equal(AssemblyName.GetAssemblyName(Path.Combine(AppContext.BaseDirectory, "LanvaNo.exe")).Version!.ToString(), core.GetProperty("clientVersion").GetString());
        Assert.True(core.GetProperty("authenticated").GetBoolean() && core.GetProperty("availableRegions").GetInt32() > 0);
        Assert.Contains(report.RootElement.GetProperty("recentEvents").EnumerateArray(), line => line.GetString()!.Contains("login [已隐藏邮箱] from [已隐藏IP] and [已隐藏IP]"));
        Assert.All(secrets.Append("127.0.0.1"), secret => Assert.DoesNotContain(secret, text));
    }

    [Fact]
    public void AboutNamesTheVersionAndTheSite()
    {
        UiSession.Run(async session =>
        {
            await session.Started();
            session.Messages.Clear();
            await Menu(session, "关于 LanvaNo");
            await session.Until(() => session.Messages.Count > 0);
            Assert.Equal("关于 LanvaNo：LanvaNo\n\n版本：1.0.0\n官网：https://www.product-site.example\n\n基于 WireGuard 的安全网络连接。", session.Messages.Single());
        });
    }

    private static string Tag() => Guid.NewGuid().ToString("N").Substring(0, 8);

    private static string Folder(string name) => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), $"lanvano-{name}-{Tag()}")).FullName;

    private static void Click(UiSession session, Button button) => session.Form.BeginInvoke(new Action(button.PerformClick));

    private static async Task Menu(UiSession session, string text)
    {
        var button = session.Get<Button>("accountMenuButton");
        await session.Until(() => button.CanSelect);
        button.PerformClick();
        var strips = (System.Collections.IEnumerable)typeof(ToolStripManager).GetField("toolstrips", BindingFlags.Static | BindingFlags.NonPublic)!.GetValue(null)!;
        var menu = strips.Cast<object>().Select(entry => entry is WeakReference reference ? reference.Target : entry)
            .OfType<ContextMenuStrip>().Last(strip => strip.Visible && strip.Items.Cast<ToolStripItem>().Any(item => item.Text == text));
        var target = menu.Items.Cast<ToolStripItem>().Single(item => item.Text == text);
        menu.Close();
        session.Form.BeginInvoke(new Action(target.PerformClick));
    }

    private static async Task<Form> Opened(UiSession session, string title, int seconds = 20)
    {
        Form? Find() => Application.OpenForms.Cast<Form>().LastOrDefault(form => form.Text == title && form.Visible);
        await session.Until(() => Find() is not null, seconds);
        return Find()!;
    }

    private static Task<Form> OpenSupport(UiSession session, Button button)
    {
        Click(session, button);
        return Opened(session, "在线客服");
    }

    private static async Task Submit(UiSession session, Form dialog, int messages)
    {
        Click(session, Find<Button>(dialog, "提交工单"));
        await session.Until(() => session.Messages.Count == messages, 40);
    }

    private static Task Closed(UiSession session, Form form) => session.Until(() => form.IsDisposed || !form.Visible);

    private static async Task Close(UiSession session, params Form[] forms)
    {
        foreach (var form in forms)
        {
            form.Close();
            await Closed(session, form);
        }
    }

    private static (TextBox Subject, TextBox Message, TextBox Reply) Boxes(Form dialog)
    {
        var boxes = All(dialog).OfType<TextBox>().ToList();
        return (boxes.Single(box => box.MaxLength == 120), boxes.Single(box => box.MaxLength == 3000), boxes.Single(box => box.MaxLength == 4000));
    }

    private static CheckBox Diagnostic(Form dialog) => All(dialog).OfType<CheckBox>().Single();

    private static string Category(Form dialog) => All(dialog).OfType<ComboBox>().Single().Text;

    private static Label Status(Form dialog) => Find<Button>(dialog, "刷新").Parent!.Controls.OfType<Label>().Single();

    private static ListViewItem Item(ListView list, string subject) => list.Items.Cast<ListViewItem>().Single(item => item.SubItems[2].Text == subject);

    private static async Task Update(UiSession session, string refusal)
    {
        session.Messages.Clear();
        session.Answers.Enqueue(DialogResult.Yes);
        await Menu(session, "检查更新");
        await session.Until(() => session.Messages.Count == 2, 60);
        Assert.StartsWith("LanvaNo 更新：发现新版本", session.Messages[0]);
        Assert.EndsWith(refusal, session.Messages[1]);
    }

    private static string Installer(string version) => Path.Combine(Releases, version, $"LanvaNo-Setup-{version}.exe");

    private static void Publish() => Api(HttpMethod.Post, "https://www.product-site.example/admin/releases/publish");

    private static void Script(string path, string body)
    {
        File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
        System.Diagnostics.Process.Start("chmod", $"+x \"{path}\"")!.WaitForExit();
    }

    /// <summary>Runs with a folder first on PATH, where the window looks for the programs it starts.</summary>
    private static void WithPath(string folder, Action action)
    {
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", folder + ":" + path);
        try
        {
            action();
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    private static JsonElement Api(HttpMethod method, string url, object? body = null) => Task.Run(async () =>
    {
        using var request = new HttpRequestMessage(method, url);
        request.Headers.Add("Idempotency-Key", Guid.NewGuid().ToString("N"));
        request.Content = new StringContent(body is null ? "" : JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        using var response = await Http.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, url + " " + text);
        using var document = JsonDocument.Parse(text);
        return document.RootElement.Clone();
    }).GetAwaiter().GetResult();
}
