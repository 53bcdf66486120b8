using System.Diagnostics;
using System.Text.RegularExpressions;
using static LanvaNo.GUI.Tests.UiSession;

namespace LanvaNo.GUI.Tests;

/// <summary>
/// The window's features against the client core stand-in, each started from its own control as the
/// program wires it.
/// </summary>
public class ClientCoreTests
{
    private const string Demo = "demo@lanvano.test", DemoPassword = "LanvaNo-demo-2026";

    internal static void SignInThroughCore(string email = Demo, string password = DemoPassword)
    {
        var startInfo = new ProcessStartInfo("mono", $"\"{Path.Combine(AppContext.BaseDirectory, "LanvaNo.exe")}\" login --email {email} --password-stdin")
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true
        };
        using var process = Process.Start(startInfo)!;
        process.StandardInput.WriteLine(password);
        process.StandardInput.Close();
        process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
    }

    [Fact]
    public void StartupCheckShowsAccountRegionsLatenciesAndRecommendation()
    {
        UiSession.Run(async session =>
        {
            await session.Started();

            Assert.True(session.Get<bool>("authenticated"));
            Assert.Contains("专业版", session.Get<Label>("subscriptionSummary").Text);
            var regions = session.Get<ComboBox>("regionBox").Items.Cast<object>().Select(item => item.ToString()).ToArray();
            Assert.Contains(regions, text => text!.Contains("香港") && text.Contains("ms"));
            Assert.Contains(regions, text => text!.Contains("美国西部") && text.Contains("测速超时"));
            var quickNodes = session.Get<Button[]>("quickNodeButtons");
            Assert.All(quickNodes, button => Assert.NotNull(button.Tag));
            Assert.Contains(quickNodes, button => button.Enabled);
            Assert.StartsWith("智能推荐 · ", session.Get<Label>("recommendationPill").Text);
            Assert.Contains(" ms", session.Get<Label>("recommendationPill").Text);
            Assert.DoesNotContain(session.Messages, message => !message.StartsWith("LanvaNo 更新"));
        }, beforeStart: () => SignInThroughCore());
    }

    [Fact]
    public void SignInFromMenuAndDialogsSwitchAccountAndSignOut()
    {
        UiSession.Run(async session =>
        {
            await session.Started();
            var summary = session.Get<Label>("subscriptionSummary");
            // The wallet needs an account; its login dialog refuses a bad e-mail before the core runs.
            session.Click(session.Get<Button>("walletButton"));
            await session.SignIn("demo@", DemoPassword);
            await session.Shows("LanvaNo：请输入有效邮箱和密码。");
            await session.Menu("登录账户");
            await session.SignIn(Demo, "wrong-password");
            await session.Shows("LanvaNo：邮箱或密码不正确。");
            await session.Menu("登录账户");
            await session.SignIn(Demo, DemoPassword);
            await session.Shows("登录成功");
            Assert.StartsWith("订阅状态：专业版（月付）", summary.Text);

            await session.Menu("切换账户");
            await session.SignIn("trial@lanvano.test", "LanvaNo-trial-2026");
            await session.Shows("登录成功", times: 2);
            Assert.Equal("订阅状态：免费计划 · 尚未订阅", summary.Text);
            await session.Menu("退出当前账户");
            await session.Shows("已经安全退出登录。", times: 2);
            Assert.Equal("订阅状态：登录后查看", summary.Text);

            // The account centre asks for sign-in first, then signs out from its own button.
            await session.Menu("个人中心");
            await session.SignIn(Demo, DemoPassword);
            session.Press(await session.Dialog("个人中心"), "退出登录");
            await session.Shows("已经安全退出登录。", times: 3);
            Assert.False(session.Get<bool>("authenticated"));
            Assert.Contains("\"accountId\": null", State());
        });
    }

    [Fact]
    public void HeroButtonConnectsFailsOverAndRecordsOrRefusesWithoutFailover()
    {
        UiSession.Run(async session =>
        {
            await session.Started();
            session.Get<CheckBox>("smartFailoverBox").Checked = true;
            await session.Select("新加坡");
            Assert.Equal("sg-central", session.Selected());
            var hero = session.Get<Button>("heroConnectButton");
            session.Click(hero);
            // sg-central answers gateway_unavailable; its same-name gateway takes over and says so.
            await session.Dialog("原节点不可用，已切换到 新加坡。");
            await session.Idle(connected: true);
            Assert.Contains("\"regionId\": \"sg-backup\"", State());
            Assert.Equal("隐私保护已开启", session.Get<Label>("statusBadge").Text);
            Assert.Equal("断开", hero.Text);
            Assert.Equal("LanvaNo - 已连接 新加坡", session.Get<NotifyIcon>("trayIcon").Text);
            var samples = (Queue<double>)Property(session.Get<Control>("trafficChart"), "downloadSamples")!;
            await session.Until(() => samples.Count(rate => rate > 0) >= 2, 15);
            Assert.Matches(@"^连接时长：00:00:\d\d　下载：[\d.]+ (KB|MB)　上传：[\d.]+ (B|KB|MB)\n连接质量：(优质|良好|一般)　配置有效期：至 \d\d:\d\d$",
                session.Get<Label>("connectionDetails").Text);

            session.Click(hero);
            await session.Idle(connected: false);
            Assert.Matches("\"RegionId\": \"sg-backup\"[^}]*\"Ending\": \"用户断开\"", Read("connection-history.json"));
        }, beforeStart: () => SignInThroughCore());

        // A new launch has forgotten the failed gateway's cool-down; without failover it is refused.
        UiSession.Run(async session =>
        {
            await session.Started();
            session.Get<CheckBox>("smartFailoverBox").Checked = false;
            await session.Select("新加坡");
            Assert.Equal("sg-central", session.Selected());
            session.Click(session.Get<Button>("heroConnectButton"));
            await session.Shows("LanvaNo：节点网关暂时无法连接，请稍后重试或选择其他节点。");
            Assert.False(session.Get<bool>("connected"));
        }, keepData: true);
    }

    [Fact]
    public void QuickNodesPillAndSpeedRefreshSelectAndMeasure()
    {
        UiSession.Run(async session =>
        {
            await session.Started();
            var nodes = session.Get<Button[]>("quickNodeButtons");
            var recommended = (string)session.Get<Button>("recommendNodeButton").Tag;
            var other = nodes.First(button => Id(button.Tag) != recommended);
            session.Click(other);
            await session.Until(() => session.Selected() == Id(other.Tag));
            session.Click(session.Get<Label>("recommendationPill"));
            await session.Until(() => session.Selected() == recommended);
            string? Name() => (string?)Property(session.Get<ComboBox>("regionBox").SelectedItem!, "Name");
            var chosen = Name();

            // While "刷新测速" measures, the quick nodes are disabled and a click on one is ignored.
            var measuredAt = session.Get<DateTimeOffset>("lastLatencyRefresh");
            Find<Button>(session.Form, "刷新测速").PerformClick();
            Assert.All(nodes, button => Assert.False(button.Enabled));
            other.PerformClick();
            await session.Until(() => !session.Get<bool>("busy"));
            Assert.True(session.Get<DateTimeOffset>("lastLatencyRefresh") > measuredAt);
            Assert.Equal(chosen, Name());
        }, beforeStart: () => SignInThroughCore());
    }

    [Fact]
    public void StrategyDialogsSaveAndRowsShowTheChoice()
    {
        UiSession.Run(async session =>
        {
            await session.Started();
            var route = session.Get<Label>("routeStrategySummary");
            var mode = session.Get<Label>("connectionModeSummary");
            async Task<Form> Open(string row, string title)
            {
                session.Click(All(session.Form).OfType<Button>().First(button => button.AccessibleName == row));
                return await session.Dialog(title);
            }

            // Closing the dialog without saving changes nothing.
            var dialog = await Open("线路设置", "线路策略");
            Find<RadioButton>(dialog, "固定线路").Checked = true;
            dialog.Close();
            await session.Until(() => !dialog.Visible);
            Assert.Equal("智能线路", route.Text);

            dialog = await Open("线路设置", "线路策略");
            Find<RadioButton>(dialog, "固定线路").Checked = true;
            var routes = One<ComboBox>(dialog);
            routes.SelectedItem = routes.Items.Cast<object>().First(item => Id(item) == "hk-hongkong");
            session.Press(dialog, "保存线路策略");
            await session.Until(() => route.Text == "固定线路 · 香港");
            Assert.Equal("hk-hongkong", session.Selected());

            // The preferences file held a mode this version no longer offers; the dialog sets global.
            Assert.Equal("split", mode.Text);
            dialog = await Open("模式设置", "连接模式");
            session.Press(dialog, "确定");
            await session.Until(() => mode.Text == "全局保护");
            Assert.Matches("\"RouteStrategy\": \"fixed\"[^}]*\"ConnectionMode\": \"global\"", Read("preferences.json"));
        }, beforeStart: () =>
        {
            SignInThroughCore();
            WriteLocalFile("preferences.json", "{\"ConnectionMode\": \"split\"}");
        });
    }

    [Fact]
    public void SystemSettingsAndConnectionHistoryDialogs()
    {
        var now = DateTimeOffset.UtcNow;
        string Record(int daysAgo) => $"{{\"RegionId\":\"hk-hongkong\",\"RegionName\":\"香港\",\"StartedAt\":\"{now.AddDays(-daysAgo).AddHours(-1):O}\"," +
            $"\"EndedAt\":\"{now.AddDays(-daysAgo):O}\",\"ReceiveBytes\":2048,\"SendBytes\":1024,\"Ending\":\"用户断开\"}}";
        UiSession.Run(async session =>
        {
            await session.Started();
            await session.Connect("香港");
            var openedAt = DateTimeOffset.UtcNow;
            Form settings = null!, history = null!;
            async Task Open()
            {
                await session.Menu("系统设置");
                settings = await session.Dialog("系统设置");
                session.Press(settings, "连接记录与隐私设置");
                history = await session.Dialog("LanvaNo 连接记录");
            }
            async Task Save()
            {
                history.Close();
                session.Press(settings, "保存设置");
                await session.Until(() => !settings.Visible);
            }
            CheckBox Box(Form dialog, string text) => Find<CheckBox>(dialog, text);
            TextBox Records() => One<TextBox>(history);
            string[] choices = ["节点故障时自动选择备用线路", "关闭窗口时继续在系统托盘运行", "登录 Windows 后自动启动 LanvaNo"];

            await Open();
            Assert.Equal(2, Records().Lines.Length);
            Assert.Contains(Texts(history), text => text.StartsWith("本月汇总："));
            One<ComboBox>(history).SelectedItem = "7 天";
            Assert.Single(Records().Lines);
            var csv = Path.Combine(UiSession.DataFolder, "history.csv");
            session.Press(history, "导出 CSV");
            await session.SaveAs("导出 LanvaNo 连接记录", csv);
            await session.Shows("连接记录已导出");
            Assert.EndsWith("\"香港\",\"hk-hongkong\",3600,2048,1024,\"用户断开\"", File.ReadAllLines(csv)[1]);
            // A name under a file cannot be written: the export says so instead of failing the window.
            session.Press(history, "导出 CSV");
            await session.SaveAs("导出 LanvaNo 连接记录", Path.Combine(csv, "history.csv"));
            await session.Shows("连接记录导出失败");
            // Declining to turn history off keeps the running session, recorded from its start.
            session.Answers.Enqueue(DialogResult.No);
            Box(history, "保存本地连接记录").Checked = false;
            Assert.True(Box(history, "保存本地连接记录").Checked);
            Box(settings, choices[0]).Checked = true;
            Box(settings, choices[1]).Checked = false;
            Box(settings, choices[2]).Checked = true;
            await Save();
            session.Click(session.Get<Button>("heroConnectButton"));
            await session.Idle(connected: false);
            var started = Regex.Matches(Read("connection-history.json"), "\"StartedAt\": \"([^\"]+)\"");
            Assert.Equal(2, started.Count);
            Assert.True(DateTimeOffset.Parse(started[0].Groups[1].Value) < openedAt);

            // The choices come back; clear, off and on; start-up turned off again.
            await Open();
            Assert.Equal([true, false, true], choices.Select(text => Box(settings, text).Checked));
            Box(settings, choices[2]).Checked = false;
            session.Press(history, "清空本地记录");
            await session.Until(() => Records().Text == "暂无连接记录。");
            Assert.False(File.Exists(LocalFile("connection-history.json")));
            Box(history, "保存本地连接记录").Checked = false;
            Assert.Equal("本地连接记录已关闭。", Records().Text);
            Box(history, "保存本地连接记录").Checked = true;
            await Save();
            Assert.Matches("\"ConnectionHistoryEnabled\": true,\\s*\"ConnectionHistoryRetentionDays\": 7", Read("preferences.json"));
            Assert.False((bool)session.Invoke("IsAutoStartEnabled")!);
        }, beforeStart: () =>
        {
            SignInThroughCore();
            WriteLocalFile("connection-history.json", $"[{Record(0)},{Record(10)}]");
        });
    }

    [Fact]
    public void AccountAndSubscriptionCentresShowTheAccountAndOpenSupport()
    {
        UiSession.Run(async session =>
        {
            await session.Started();
            var expiry = new DateTimeOffset(2027, 6, 30, 0, 0, 0, TimeSpan.Zero).LocalDateTime.ToString("yyyy-MM-dd HH:mm");
            async Task SupportCategory(Form owner, string button, string category)
            {
                session.Press(owner, button);
                var support = await session.Dialog("在线客服", 30);
                Assert.Equal(category, One<ComboBox>(support).Text);
                support.Close();
                await session.Until(() => !support.Visible);
            }

            await session.Menu("个人中心");
            var centre = await session.Dialog("个人中心");
            Assert.Subset(new HashSet<string>(Texts(centre)), new HashSet<string> { Demo, "已验证", "专业版（月付）", "200 Mbps" });
            Assert.Contains(Texts(centre), text => text.StartsWith(expiry + "（剩余 "));
            await SupportCategory(centre, "在线客服", "账户问题");
            centre.Close();

            session.Click(session.Get<Button>("walletButton"));
            var subscription = await session.Dialog("订阅与余额");
            Assert.Subset(new HashSet<string>(Texts(subscription)), new HashSet<string> { "专业版（月付）", "12.50 USDT", "200 Mbps" });
            Assert.Contains(Texts(subscription), text => text.StartsWith(expiry + "\n剩余 "));
            await SupportCategory(subscription, "申请购买或升级套餐", "升级套餐");
            await SupportCategory(subscription, "充值与账单客服", "付款与账单");
            subscription.Close();

            // A core that fails for another reason than a lost sign-in leaves the user signed in.
            var accounts = Path.Combine(AppContext.BaseDirectory, "accounts.json");
            File.Move(accounts, accounts + ".aside");
            try
            {
                session.Click(session.Get<Button>("walletButton"));
                await session.Shows("LanvaNo：订阅信息暂时无法同步，请稍后重试。");
                await session.Menu("个人中心");
                await session.Shows("LanvaNo：账户资料暂时无法同步，请稍后重试。");
                Assert.True(session.Get<bool>("authenticated"));
            }
            finally
            {
                File.Move(accounts + ".aside", accounts);
            }
        }, beforeStart: () => SignInThroughCore());
    }

    [Fact]
    public void TrayHidesAndReopensAndExitWhileConnectedAsksAndDisconnects()
    {
        UiSession.Run(async session =>
        {
            await session.Started();
            await session.Connect("香港");
            session.Form.Close();
            await session.Until(() => !session.Form.Visible);
            session.TrayMenu("打开 LanvaNo");
            await session.Until(() => session.Form.Visible);

            // Declining the exit question keeps the window and the tunnel.
            session.Answers.Enqueue(DialogResult.No);
            await session.Menu("退出程序");
            await session.Shows("安全退出 LanvaNo：");
            await session.Until(() => !session.Get<bool>("exitInProgress"));
            Assert.True(session.Get<bool>("connected"));
            session.TrayMenu("退出");
            await session.ProgramExit();
        }, beforeStart: () => SignInThroughCore());
        Assert.Contains("\"connected\": false", State());

        UiSession.Run(async session =>
        {
            await session.Started();
            await session.Connect("香港");
            session.TrayMenu("关闭窗口时隐藏到托盘");
            await session.Until(() => Read("preferences.json").Contains("\"CloseWindowToTray\": false"));
            session.Form.Close();
            await session.ProgramExit();
        }, keepData: true);
        Assert.Contains("\"connected\": false", State());

        // The program's own process ends too (an unreachable proxy keeps the update offer away).
        var startInfo = new ProcessStartInfo("mono", $"\"{GuiProcess.Executable}\"") { UseShellExecute = false };
        startInfo.EnvironmentVariables["https_proxy"] = "http://127.0.0.1:9";
        using var program = Process.Start(startInfo)!;
        try
        {
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (!X11Window.Close("LanvaNo") && DateTime.UtcNow < deadline) Thread.Sleep(200);
            Assert.True(program.WaitForExit(20_000), "the program kept running after its window closed");
        }
        finally
        {
            if (!program.HasExited) program.Kill();
        }
    }

    [Fact]
    public void ConnectedTunnelRecoversRenewsAndRunsTheChecks()
    {
        UiSession.Run(async session =>
        {
            await session.Started();
            await session.Menu("泄漏自检");
            await session.Shows("VPN 尚未连接。请在正式连接后运行泄漏自检。");
            await session.Menu("保护预检");
            await session.Shows("持续保护原型环境尚未准备完成");
            await session.Select("香港");
            await session.Menu("安全握手测试");
            await session.Shows("握手成功，测试隧道已自动断开。");

            // A tunnel the core drops comes back through auto-reconnect.
            await session.Connect("香港");
            Assert.False((await session.Menu("安全握手测试")).Enabled);
            var connectedAt = Regex.Match(State(), "\"connectedAt\": \"[^\"]+\"").Value;
            EditState("\"connected\": true", "\"connected\": false");
            await session.Until(() => State().Contains("\"connected\": true") && !State().Contains(connectedAt), 30);
            Assert.Contains("\"Ending\": \"连接中断\"", Read("connection-history.json"));

            // A configuration about to expire is renewed.
            EditState("\"expiresAt\": \"[^\"]+\"", $"\"expiresAt\": \"{DateTimeOffset.UtcNow.AddMinutes(3):O}\"");
            await session.Dialog("VPN 配置已自动续期。", 30);
            Assert.True(DateTimeOffset.Parse(Regex.Match(State(), "\"expiresAt\": \"([^\"]+)\"").Groups[1].Value) > DateTimeOffset.UtcNow.AddMinutes(50));

            await session.Menu("泄漏自检");
            await session.Shows("IPv4 默认路由：通过");
        }, beforeStart: () => SignInThroughCore());
    }
}
