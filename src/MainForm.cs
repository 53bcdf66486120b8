/*
 * Builds and runs the main window of a desktop VPN client. The constructor loads the brand image,
 * preferences and connection history, then lays out a fixed header over a connection card, sets up
 * the tray icon and two timers, and subscribes to network change events. In normal mode the first
 * Shown event refreshes state and runs a silent update check, and only then starts the 15-second
 * refresh timer and the 3-second connection monitor. Preview mode skips that start-up and gives
 * three regions fixed latencies instead, so the recommendation and quick-node buttons have data to
 * show. Header buttons open the invite, help and support dialogs and an account menu that is
 * rebuilt on each click. The many flag and timestamp fields hold connection, reconnect,
 * route-optimisation and support-notification state shared across the window's handlers.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace LanvaNo.GUI;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Resolved against AppContext.BaseDirectory, not the current working directory, so it points
    /// beside the running application however it was launched.
    /// </summary>
    private readonly string clientPath = Path.Combine(AppContext.BaseDirectory, "LanvaNo.exe");
    /// <summary>
    /// The preferences, connection history and support draft files all live in one subfolder of the
    /// per-user LocalApplicationData folder.
    /// </summary>
    private readonly string preferencesPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "LanvaNo", "preferences.json");
    private readonly string connectionHistoryPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "LanvaNo", "connection-history.json");
    private readonly Label statusBadge = new();
    private readonly Label subscriptionSummary = new();
    private readonly Button accountMenuButton = new();
    private ContextMenuStrip? accountMenu;
    private readonly Button shareButton = new();
    private readonly Button helpButton = new();
    private readonly Button supportButton = new();
    private readonly Button walletButton = new();
    /// <summary>
    /// Delays are in milliseconds: a quarter second before a header tooltip first appears, and five
    /// seconds before it hides.
    /// </summary>
    private readonly ToolTip headerToolTip = new() { InitialDelay = 250, ReshowDelay = 100, AutoPopDelay = 5000 };
    private readonly TextBox emailBox = new();
    private readonly TextBox passwordBox = new();
    private readonly string supportDraftPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "LanvaNo", "support-draft.json");
    private readonly Panel loginView = new();
    private readonly Panel accountView = new();
    private readonly Label signedInEmail = new();
    private readonly Button logoutButton = new();
    private readonly Button updateButton = new();
    private readonly Button diagnosticsButton = new();
    private readonly Button protectionButton = new();
    private readonly Button historyButton = new();
    private readonly ComboBox regionBox = new();
    private readonly Button recommendNodeButton = new();
    private readonly Button favoriteNodeButton = new();
    private readonly Button loginButton = new();
    private readonly Button testButton = new();
    private readonly Button heroConnectButton = new();
    /// <summary>
    /// Exactly three quick-node buttons exist, created here once and reused.
    /// </summary>
    private readonly Button[] quickNodeButtons = { new(), new(), new() };
    private readonly Button disconnectButton = new();
    private readonly Button refreshButton = new();
    private readonly Label connectionDetails = new();
    private readonly RealtimeTrafficChart trafficChart = new();
    private readonly CheckBox autoReconnectBox = new();
    private readonly CheckBox smartFailoverBox = new();
    private readonly TextBox logBox = new();
    private readonly RoundedLabel recommendationPill = new() { CornerRadius = 16 };
    private readonly Label routeStrategySummary = new();
    private readonly Label connectionModeSummary = new();
    private readonly NotifyIcon trayIcon = new();
    private readonly System.Windows.Forms.Timer refreshTimer = new();
    private readonly System.Windows.Forms.Timer telemetryTimer = new();
    private readonly Image brandMarkImage;
    private readonly List<Image> generatedIcons = new();
    /// <summary>
    /// Two clients are kept because HttpClient.Timeout covers a whole request. Ordinary calls give
    /// up after 10 seconds, while downloads get 10 minutes so a large file is not cut off.
    /// </summary>
    private readonly HttpClient httpClient = new() { Timeout = TimeSpan.FromSeconds(10) };
    private readonly HttpClient downloadHttpClient = new() { Timeout = TimeSpan.FromMinutes(10) };
    private bool busy;
    private bool authenticated;
    private bool connected;
    private bool reconnectInProgress;
    private bool renewalInProgress;
    /// <summary>
    /// These DateTimeOffset fields start at MinValue, which lies before any real timestamp, until a
    /// real time is stored in them.
    /// </summary>
    private DateTimeOffset lastRenewalAttempt = DateTimeOffset.MinValue;
    private DateTimeOffset lastControlPlaneHeartbeatAt = DateTimeOffset.MinValue;
    private bool connectionExpected;
    private int reconnectFailureCount;
    private DateTimeOffset nextReconnectAttempt = DateTimeOffset.MinValue;
    private DateTimeOffset recoveryCheckAfter = DateTimeOffset.MinValue;
    private DateTimeOffset recoveryTriggeredAt = DateTimeOffset.MinValue;
    private string recoveryReason = "";
    /// <summary>
    /// Captured once at construction from NetworkInterface.GetIsNetworkAvailable, which reports
    /// whether any network connection is currently available.
    /// </summary>
    private bool networkAvailable = NetworkInterface.GetIsNetworkAvailable();
    private string physicalNetworkSignature = "";
    private bool routeReselectionPending;
    private bool latencyRefreshInProgress;
    private DateTimeOffset lastLatencyRefresh = DateTimeOffset.MinValue;
    private bool routeOptimizationInProgress;
    private DateTimeOffset nextRouteOptimizationAt = DateTimeOffset.MinValue;
    private DateTimeOffset lastRouteOptimizationSwitchAt = DateTimeOffset.MinValue;
    private DateTimeOffset nextEndToEndMeasurementAt = DateTimeOffset.MinValue;
    private bool endToEndMeasurementInProgress;
    private bool supportNotificationCheckInProgress;
    private DateTimeOffset nextSupportNotificationCheckAt = DateTimeOffset.MinValue;
    private bool supportNotificationBalloonVisible;
    private string connectedRouteId = "";
    private string connectedRouteDescription = "";
    private int connectedEstimatedPathLatencyMs;
    private string pendingOptimizedRouteId = "";
    private int pendingOptimizedRouteConfirmations;
    private NodePreferences preferences = new();
    private List<ConnectionRecord> connectionHistory = new();
    private ActiveConnection? activeConnection;
    private DateTimeOffset historyRecordingStartedAt = DateTimeOffset.MinValue;
    private bool preferencesReady;
    /// <summary>
    /// Defaults to the sg-central region id, which is also one of the three ids given fixed
    /// latencies in preview mode.
    /// </summary>
    private string lastConnectedRegion = "sg-central";
    private bool exitRequested;
    private bool exitInProgress;
    private bool trayHintShown;
    private AccountSnapshot? currentAccount;
    private ulong previousTrafficReceiveBytes;
    private ulong previousTrafficSendBytes;
    private DateTimeOffset previousTrafficSampleAt = DateTimeOffset.MinValue;
    private List<RegionOption> allRegionOptions = new();

    /// <summary>
    /// The order matters: brandMarkImage is readonly, so it can only be set here, and it must be
    /// loaded before BuildInterface, because BuildHeader places it in a PictureBox.
    /// </summary>
    public MainForm(bool previewMode = false)
    {
        brandMarkImage = LoadBrandMark();
        LoadPreferences();
        LoadConnectionHistory();
        Text = "LanvaNo";
        // ExtractAssociatedIcon can return null, and then the stock shield icon is used instead.
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Shield;
        BackColor = Background;
        ForeColor = TextPrimary;
        Font = new Font("Microsoft YaHei UI", 10.5f);
        ClientSize = new Size(936, 690);
        // SizeFromClientSize turns the 840x620 client area into an outer window size that includes
        // borders and the title bar, so the usable area never shrinks below that.
        MinimumSize = SizeFromClientSize(new Size(840, 620));
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi;
        AccessibleName = "LanvaNo 主窗口";
        AccessibleDescription = "用于选择节点、连接 VPN、查看账户状态和联系在线客服。";

        BuildInterface();
        ApplyAccessibilityMetadata(this);
        // Takes a baseline of the current network state before the network change events are
        // subscribed further down.
        physicalNetworkSignature = PhysicalNetworkSignature();
        if (previewMode)
        {
            // The comparer ignores case, so region ids match however their case is written. For
            // example, a region whose Id is HK-HongKong still gets 62 ms.
            var simulatedLatencies = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
            {
                ["hk-hongkong"] = 62,
                ["cn-default"] = 88,
                ["sg-central"] = 142
            };
            // Cast<RegionOption> expects every item in regionBox to be a RegionOption, and an item
            // of any other type throws InvalidCastException during the loop.
            foreach (var region in regionBox.Items.Cast<RegionOption>())
            {
                if (simulatedLatencies.TryGetValue(region.Id, out var simulatedLatencyMs))
                {
                    region.LatencyMs = simulatedLatencyMs;
                    region.LatencyMeasured = true;
                    // Each seeded region is marked as measured with five successful samples, so
                    // preview data looks like completed measurements rather than estimates.
                    region.SuccessfulSamples = 5;
                }
            }
            UpdateNodeRecommendation(regionBox.Items.Cast<RegionOption>());
            UpdateQuickNodeButtons();
        }
        ConfigureTray();
        // Windows Forms timers raise Tick on the UI thread, so these handlers can touch controls
        // directly. The intervals are 15 seconds for data refresh and 3 seconds for connection
        // monitoring.
        refreshTimer.Interval = 15_000;
        refreshTimer.Tick += async (_, _) => await RefreshNetworkDataAsync(logFailures: false);
        telemetryTimer.Interval = 3_000;
        telemetryTimer.Tick += async (_, _) => await MonitorConnectionAsync();
        if (!previewMode)
        {
            // Shown fires once, on first display. The timers start only after the initial refresh
            // and the silent update check have completed, so the first timed refresh comes 15
            // seconds after that.
            Shown += async (_, _) =>
            {
                await RefreshStateAsync();
                await CheckForUpdatesAsync(interactive: false);
                refreshTimer.Start();
                telemetryTimer.Start();
            };
        }
        // Minimising does not leave a taskbar window; the form is sent to the tray instead.
        Resize += (_, _) =>
        {
            if (WindowState == FormWindowState.Minimized)
            {
                HideToTray();
            }
        };
        // NetworkChange raises these events on thread-pool threads, not on the UI thread.
        NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
        NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
        FormClosing += OnFormClosing;
    }

    /// <summary>
    /// The shell has two rows: a fixed-height header and a content row that takes all the remaining
    /// height. The content row holds only the connection card, with 8 px side padding.
    /// </summary>
    private void BuildInterface()
    {
        var shell = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(0),
            ColumnCount = 1,
            RowCount = 2,
            BackColor = Background
        };
        // 126 px fits the header: 12 px top padding plus 65 and 37 px rows plus 8 px bottom
        // padding makes 122, which leaves 4 px spare.
        shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 126));
        shell.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        Controls.Add(shell);

        shell.Controls.Add(BuildHeader(), 0, 0);

        var content = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 1,
            Padding = new Padding(8, 0, 8, 0)
        };
        content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        content.Controls.Add(BuildConnectionCard(), 0, 0);
        shell.Controls.Add(content, 0, 1);
    }

    /// <summary>
    /// Column 0 stretches for the brand, and the next four fixed columns hold icon buttons. Row 1
    /// is a subscription strip spanning all five columns.
    /// </summary>
    private Control BuildHeader()
    {
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 5,
            RowCount = 2,
            Padding = new Padding(34, 12, 28, 8)
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Four 48 px columns, one for each header icon button in order: share, help, support, then
        // the account menu.
        for (var index = 0; index < 4; index++)
        {
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 48));
        }
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 65));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 37));

        // The brand panel uses absolute positions. The 52 px mark sits at x 0, the title at x 64
        // (a 12 px gap), and the tagline at x 66, 40 px lower.
        var brand = new Panel { Dock = DockStyle.Fill };
        brand.Controls.Add(new PictureBox
        {
            Image = brandMarkImage,
            SizeMode = PictureBoxSizeMode.Zoom,
            Size = new Size(52, 52),
            Location = new Point(0, 2)
        });
        brand.Controls.Add(new Label
        {
            Text = "LANVANO",
            ForeColor = TextPrimary,
            Font = new Font("Microsoft YaHei UI", 19f, FontStyle.Bold),
            AutoSize = true,
            Location = new Point(64, 2)
        });
        brand.Controls.Add(new Label
        {
            Text = "ONE TAP PRIVACY",
            ForeColor = TextMuted,
            Font = new Font("Microsoft YaHei UI", 9.5f),
            AutoSize = true,
            Location = new Point(66, 42)
        });
        layout.Controls.Add(brand, 0, 0);

        ConfigureHeaderIcon(shareButton, NativeIcon.Share, "邀请好友");
        shareButton.Click += (_, _) => ShowInviteDialog();
        layout.Controls.Add(shareButton, 1, 0);

        ConfigureHeaderIcon(helpButton, NativeIcon.Help, "帮助中心");
        helpButton.Click += (_, _) => ShowHelpCenterDialog();
        layout.Controls.Add(helpButton, 2, 0);

        ConfigureHeaderIcon(supportButton, NativeIcon.Support, "客服支持");
        // The support dialog opens on the "technical" category with an empty second argument.
        supportButton.Click += async (_, _) => await ShowSupportDialogAsync("technical", "");
        layout.Controls.Add(supportButton, 3, 0);

        ConfigureHeaderIcon(accountMenuButton, NativeIcon.Settings, "设置与账户");
        accountMenuButton.Click += async (_, _) => await ShowAccountMenuAsync();
        layout.Controls.Add(accountMenuButton, 4, 0);

        // The summary text fills the first column and the wallet button takes a fixed 64 px
        // column. Clicking either one opens the same subscription center.
        var subscriptionPanel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            BackColor = Color.FromArgb(11, 25, 42),
            Margin = new Padding(0, 2, 0, 0)
        };
        subscriptionPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        subscriptionPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 64));

        subscriptionSummary.Text = "订阅状态：登录后查看";
        subscriptionSummary.ForeColor = TextMuted;
        subscriptionSummary.Dock = DockStyle.Fill;
        subscriptionSummary.Padding = new Padding(12, 0, 0, 0);
        subscriptionSummary.TextAlign = ContentAlignment.MiddleLeft;
        subscriptionSummary.Cursor = Cursors.Hand;
        subscriptionSummary.Click += async (_, _) => await ShowSubscriptionCenterAsync();
        subscriptionPanel.Controls.Add(subscriptionSummary, 0, 0);

        ConfigureButton(walletButton, "", Color.FromArgb(11, 25, 42), Color.FromArgb(67, 211, 238));
        SetButtonIcon(walletButton, NativeIcon.Wallet, 21, Color.FromArgb(67, 211, 238));
        walletButton.Margin = new Padding(4, 1, 0, 1);
        walletButton.AccessibleName = "充值购买";
        walletButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(18, 68, 100);
        headerToolTip.SetToolTip(walletButton, "充值购买");
        walletButton.Click += async (_, _) => await ShowSubscriptionCenterAsync();
        subscriptionPanel.Controls.Add(walletButton, 1, 0);

        layout.Controls.Add(subscriptionPanel, 0, 1);
        // Spanning all five columns lets the strip run under the brand and every icon button.
        layout.SetColumnSpan(subscriptionPanel, 5);
        return layout;
    }

    /// <summary>
    /// The first entry is a disabled status line. It shows the signed-in email only when
    /// authenticated and the label is not blank, and otherwise a not-signed-in text. The
    /// login/switch and sign-out entries depend on authenticated, read at the moment of the click.
    /// </summary>
    private async Task ShowAccountMenuAsync()
    {
        // The menu is built anew on each click; the previous one, long closed, is released here.
        accountMenu?.Dispose();
        var menu = accountMenu = new ContextMenuStrip
        {
            BackColor = Card,
            ForeColor = TextPrimary,
            Font = new Font("Microsoft YaHei UI", 10f),
            ShowImageMargin = false,
            Padding = new Padding(6)
        };

        // Disabled items cannot be clicked, so this entry only reports state. Its colour marks
        // signed in (Primary) versus signed out (TextMuted).
        var status = new ToolStripMenuItem(authenticated && !string.IsNullOrWhiteSpace(signedInEmail.Text)
            ? signedInEmail.Text
            : "尚未登录")
        {
            Enabled = false,
            ForeColor = authenticated ? Primary : TextMuted
        };
        menu.Items.Add(status);

        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("系统设置", null, (_, _) => ShowSystemSettingsDialog());
        menu.Items.Add("检测出口 IP", null, async (_, _) => await ShowPublicIPAsync());
        menu.Items.Add("保护预检", null, async (_, _) => await RunProtectionReadinessAsync());
        menu.Items.Add("泄漏自检", null, async (_, _) => await RunLeakCheckAsync());
        // Follows the handshake test's own availability: never while connected. Dimmed by hand like
        // the status entry, since Mono draws a disabled entry in the menu's fore colour.
        var handshakeTest = menu.Items.Add("安全握手测试", null, async (_, _) => await TestConnectionAsync());
        handshakeTest.Enabled = testButton.Enabled;
        handshakeTest.ForeColor = testButton.Enabled ? TextPrimary : TextMuted;
        menu.Items.Add("个人中心", null, async (_, _) => await ShowAccountCenterAsync());
        if (authenticated)
        {
            // The login dialog opens only if LogoutAsync actually cleared authenticated. If logout
            // fails, the old session is left as it was, with no login prompt on top of it.
            menu.Items.Add("切换账户", null, async (_, _) =>
            {
                await LogoutAsync();
                if (!authenticated)
                {
                    await ShowLoginDialogAsync();
                }
            });
        }
        else
        {
            menu.Items.Add("登录账户", null, async (_, _) => await ShowLoginDialogAsync());
        }

        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("检查更新", null, async (_, _) => await CheckForUpdatesAsync(interactive: true));
        menu.Items.Add("导出诊断", null, async (_, _) => await ExportDiagnosticsAsync());
        menu.Items.Add("关于 LanvaNo", null, (_, _) => ShowAboutDialog());
        // Signing out is offered only when authenticated, while the exit entry is always added
        // last.
        if (authenticated)
        {
            menu.Items.Add("退出当前账户", null, async (_, _) => await LogoutAsync());
        }
        menu.Items.Add("退出程序", null, async (_, _) => await RequestExitAsync());

        // The menu opens at the button's left edge, directly below it, at an offset of (0, button
        // height).
        menu.Show(accountMenuButton, new Point(0, accountMenuButton.Height));
    }

    /// <summary>
    /// The buttons have no text, so the tooltip string also becomes the AccessibleName that screen
    /// readers announce. Each gets a 22 px icon.
    /// </summary>
    private void ConfigureHeaderIcon(Button button, NativeIcon icon, string tooltip)
    {
        ConfigureButton(button, "", Background, TextPrimary);
        SetButtonIcon(button, icon, 22, TextPrimary);
        button.Margin = new Padding(5, 5, 0, 8);
        button.AccessibleName = tooltip;
        button.FlatAppearance.MouseOverBackColor = Color.FromArgb(20, 42, 66);
        headerToolTip.SetToolTip(button, tooltip);
    }

    /// <summary>
    /// UseShellExecute is required on .NET Core and later for a URL to open in the default browser.
    /// Without it, Process.Start treats the string as an executable path. Mono's shell execute of a
    /// URL fails on Linux, so there the desktop's xdg-open is asked directly.
    /// </summary>
    private static void OpenWeb(string url) => Process.Start(Type.GetType("Mono.Runtime") is not null && RuntimeInformation.IsOSPlatform(OSPlatform.Linux)
        ? new ProcessStartInfo("xdg-open", "\"" + url + "\"") { UseShellExecute = false }
        : new ProcessStartInfo(url) { UseShellExecute = true });

    /// <summary>
    /// The using declaration disposes the dialog once ShowDialog returns. Rows are 55, 80, 54 and
    /// 64 px, and the last row takes the remaining height.
    /// </summary>
    private void ShowInviteDialog()
    {
        using var dialog = CreateUtilityDialog("邀请好友", new Size(520, 350));
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(26), RowCount = 5, ColumnCount = 1 };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 55));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 80));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        dialog.Controls.Add(layout);

        layout.Controls.Add(new Label
        {
            Text = "邀请好友体验 LanvaNo",
            Dock = DockStyle.Fill,
            ForeColor = TextPrimary,
            Font = new Font(Font.FontFamily, 16f, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleLeft
        }, 0, 0);
        layout.Controls.Add(new Label
        {
            Text = "分享官网邀请链接。好友注册及奖励资格以官网最新活动规则为准，不会读取你的通讯录。",
            Dock = DockStyle.Fill,
            ForeColor = TextMuted,
            TextAlign = ContentAlignment.MiddleLeft
        }, 0, 1);

        var inviteLink = new TextBox
        {
            Text = "https://www.vpn-portal.example/?utm_source=windows_invite",
            ReadOnly = true,
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(26, 40, 67),
            ForeColor = TextPrimary,
            BorderStyle = BorderStyle.FixedSingle
        };
        layout.Controls.Add(inviteLink, 0, 2);

        var copy = new Button();
        ConfigureButton(copy, "复制邀请链接", Primary, Color.FromArgb(4, 25, 20));
        SetButtonIcon(copy, NativeIcon.Copy, 17, Color.FromArgb(4, 25, 20));
        copy.Click += (_, _) =>
        {
            // This copies the fixed link string itself, not the text box contents. The button's
            // new text confirms the copy and stays until the dialog closes.
            Clipboard.SetText("https://www.vpn-portal.example/?utm_source=windows_invite");
            copy.Text = "已复制，可以发送给好友";
        };
        layout.Controls.Add(copy, 0, 3);

        var website = new LinkLabel
        {
            Text = "查看官网活动与公告 →",
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            LinkColor = Color.FromArgb(117, 172, 224)
        };
        // Click is handled rather than LinkClicked, so a click anywhere on the label opens the
        // announcements page through OpenWeb.
        website.Click += (_, _) => OpenWeb("https://www.vpn-portal.example/announcements");
        layout.Controls.Add(website, 0, 4);
        // ShowDialog(this) blocks until the dialog closes, with the main form as its owner.
        dialog.ShowDialog(this);
    }
}
