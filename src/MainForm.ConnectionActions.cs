/*
 * Handles the main window's connection and lifecycle actions: the route-strategy and
 * connection-mode dialogs, the log card, the tray icon, window closing and exit, login and logout,
 * handshake tests, and connect or disconnect with failover. Most actions run inside RunBusyAsync
 * and issue commands through RunClientAsync. A nonzero ExitCode counts as failure: the output is
 * logged and usually thrown as InvalidOperationException. Shared fields tie these paths together,
 * mainly connected, connectionExpected, exitRequested, exitInProgress and preferences. Connecting
 * walks an ordered candidate list from ConnectionCandidates and puts regions that fail with
 * region-type errors into cooldown before trying the next one.
 */
using System.Globalization;

namespace LanvaNo.GUI;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Shows a modal dialog for choosing smart or fixed routing, and writes nothing unless it
    /// returns OK. Any RouteStrategy value other than "fixed", including null, preselects the smart
    /// option.
    /// </summary>
    private void ShowRouteStrategyDialog()
    {
        using var dialog = CreateUtilityDialog("线路策略", new Size(560, 430));
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(28),
            ColumnCount = 1,
            RowCount = 7
        };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 62));
        // The last row takes the remaining height and holds the save button, so enlarging the
        // dialog grows only that row.
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        dialog.Controls.Add(layout);
        layout.Controls.Add(new Label
        {
            Text = "选择线路策略",
            Dock = DockStyle.Fill,
            ForeColor = TextPrimary,
            Font = new Font(Font.FontFamily, 16, FontStyle.Bold)
        }, 0, 0);

        var smart = new RadioButton
        {
            Text = "智能线路（推荐）",
            Dock = DockStyle.Fill,
            ForeColor = TextPrimary,
            Checked = preferences.RouteStrategy != "fixed"
        };
        var fixedRoute = new RadioButton
        {
            Text = "固定线路",
            Dock = DockStyle.Fill,
            ForeColor = TextPrimary,
            Checked = preferences.RouteStrategy == "fixed"
        };
        layout.Controls.Add(smart, 0, 1);
        layout.Controls.Add(fixedRoute, 0, 2);
        layout.Controls.Add(new Label
        {
            Text = "固定节点",
            Dock = DockStyle.Fill,
            ForeColor = TextMuted,
            TextAlign = ContentAlignment.BottomLeft
        }, 0, 3);

        var fixedRegionBox = new ComboBox
        {
            Dock = DockStyle.Fill,
            DropDownStyle = ComboBoxStyle.DropDownList,
            BackColor = Color.FromArgb(26, 40, 67),
            ForeColor = TextPrimary,
            Font = Font
        };
        // The fixed-node list is filled with the RegionOption items currently in regionBox, in the
        // same order. Cast throws if regionBox holds any other item type.
        fixedRegionBox.Items.AddRange(regionBox.Items.Cast<RegionOption>().ToArray());
        // Preselects the preferred region by Id. If nothing matches, for example because no
        // preference is set, it falls back to the first item, or to null when the list is empty.
        fixedRegionBox.SelectedItem = fixedRegionBox.Items.Cast<RegionOption>()
            .FirstOrDefault(x => x.Id == preferences.PreferredRegionId)
            ?? fixedRegionBox.Items.Cast<object>().FirstOrDefault();
        // The node picker can only be changed while fixed routing is checked. The handler keeps
        // this in step as the radio buttons toggle.
        fixedRegionBox.Enabled = fixedRoute.Checked;
        fixedRoute.CheckedChanged += (_, _) => fixedRegionBox.Enabled = fixedRoute.Checked;
        layout.Controls.Add(fixedRegionBox, 0, 4);
        layout.Controls.Add(new Label
        {
            Text = "智能线路会综合入口延迟、节点可用性和容量自动推荐；固定线路始终优先使用你选择的节点。",
            Dock = DockStyle.Fill,
            ForeColor = TextMuted
        }, 0, 5);

        var save = new Button { DialogResult = DialogResult.OK };
        ConfigureButton(save, "保存线路策略", Primary, Color.FromArgb(4, 25, 20));
        layout.Controls.Add(save, 0, 6);
        dialog.AcceptButton = save;

        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        // The chosen node is saved even under smart routing, because the disabled combo box keeps
        // its selection. The main regionBox is moved to the same Id and keeps its current
        // selection when no item matches.
        preferences.RouteStrategy = fixedRoute.Checked ? "fixed" : "smart";
        if (fixedRegionBox.SelectedItem is RegionOption selected)
        {
            preferences.PreferredRegionId = selected.Id;
            regionBox.SelectedItem = regionBox.Items.Cast<RegionOption>()
                .FirstOrDefault(x => x.Id == selected.Id) ?? regionBox.SelectedItem;
        }
        // Summaries are refreshed after saving so they show the strategy just chosen.
        SavePreferences();
        UpdateConnectionStrategySummaries();
    }

    /// <summary>
    /// Only global mode is offered. Opening the dialog forces ConnectionMode to "global" and saves
    /// it only if the value differs, ignoring case, so "GLOBAL" is left as is. The result of
    /// ShowDialog is ignored, and summaries are refreshed however the dialog closes.
    /// </summary>
    private void ShowConnectionModeDialog()
    {
        if (!string.Equals(preferences.ConnectionMode, "global", StringComparison.OrdinalIgnoreCase))
        {
            preferences.ConnectionMode = "global";
            SavePreferences();
        }

        using var dialog = CreateUtilityDialog("连接模式", new Size(620, 360));
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(28),
            ColumnCount = 1,
            RowCount = 5
        };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 45));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
        dialog.Controls.Add(layout);
        layout.Controls.Add(new Label
        {
            Text = "选择连接模式",
            Dock = DockStyle.Fill,
            ForeColor = TextPrimary,
            Font = new Font(Font.FontFamily, 16, FontStyle.Bold)
        }, 0, 0);

        layout.Controls.Add(new RadioButton
        {
            Text = "全局保护",
            Dock = DockStyle.Fill,
            ForeColor = TextPrimary,
            Checked = true,
            Enabled = false
        }, 0, 1);
        layout.Controls.Add(new Label
        {
            Text = "当前正式版本使用全局保护：连接后，系统网络流量统一通过已选择的 VPN 线路，并启用 DNS 防泄漏与断线保护。",
            Dock = DockStyle.Fill,
            ForeColor = TextMuted,
            BackColor = Color.FromArgb(17, 34, 56),
            Padding = new Padding(16, 14, 16, 14)
        }, 0, 2);
        layout.Controls.Add(new Label
        {
            Text = "WireGuard · DNS 防泄漏 · 断线保护",
            Dock = DockStyle.Fill,
            ForeColor = Primary,
            TextAlign = ContentAlignment.MiddleLeft
        }, 0, 3);

        var close = new Button { DialogResult = DialogResult.OK };
        ConfigureButton(close, "确定", Primary, Color.FromArgb(4, 25, 20));
        layout.Controls.Add(close, 0, 4);
        dialog.AcceptButton = close;
        dialog.ShowDialog(this);
        UpdateConnectionStrategySummaries();
    }

    /// <summary>
    /// Builds the card that hosts the logBox field: a 36-pixel title row above a read-only,
    /// vertically scrolling multiline box that fills the rest. logBox is configured here rather
    /// than created, so text that other methods append through it appears in this card.
    /// </summary>
    private Control BuildLogCard()
    {
        var card = CreateCard(new Padding(20, 14, 20, 18));
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            RowCount = 2,
            ColumnCount = 1
        };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        card.Controls.Add(layout);
        layout.Controls.Add(SectionTitle("运行记录"), 0, 0);
        logBox.Dock = DockStyle.Fill;
        logBox.Multiline = true;
        logBox.ReadOnly = true;
        logBox.ScrollBars = ScrollBars.Vertical;
        logBox.BackColor = Color.FromArgb(10, 20, 38);
        logBox.ForeColor = Color.FromArgb(185, 200, 222);
        logBox.BorderStyle = BorderStyle.None;
        logBox.Font = new Font("Microsoft YaHei UI", 10);
        layout.Controls.Add(logBox, 0, 1);
        return card;
    }

    /// <summary>
    /// Builds the tray context menu and wires up the tray icon. The menu entries reuse the window's
    /// own paths (ShowFromTray, RefreshStateAsync, DisconnectAsync, RequestExitAsync). The
    /// close-to-tray item saves the preference on every toggle and logs which close behaviour now
    /// applies.
    /// </summary>
    private void ConfigureTray()
    {
        var trayMenu = new ContextMenuStrip();
        trayMenu.Items.Add("打开 LanvaNo", null, (_, _) => ShowFromTray());
        trayMenu.Items.Add("重新检查", null, async (_, _) => await RefreshStateAsync());
        trayMenu.Items.Add("断开连接", null, async (_, _) => await DisconnectAsync());
        trayMenu.Items.Add(new ToolStripSeparator());
        var closeToTrayItem = new ToolStripMenuItem("关闭窗口时隐藏到托盘")
        {
            CheckOnClick = true,
            Checked = preferences.CloseWindowToTray
        };
        closeToTrayItem.CheckedChanged += (_, _) =>
        {
            preferences.CloseWindowToTray = closeToTrayItem.Checked;
            SavePreferences();
            AppendLog(closeToTrayItem.Checked ? "关闭窗口时将隐藏到系统托盘。" : "关闭窗口时将安全退出程序。");
        };
        trayMenu.Items.Add(closeToTrayItem);
        trayMenu.Items.Add("退出", null, async (_, _) => await RequestExitAsync());

        // The tray shows the form's own icon and starts with a tooltip saying it is not connected.
        trayIcon.Icon = Icon;
        trayIcon.Text = "LanvaNo - 未连接";
        trayIcon.ContextMenuStrip = trayMenu;
        trayIcon.Visible = true;
        trayIcon.DoubleClick += (_, _) => ShowFromTray();
        // A balloon click opens the support dialog only when the visible balloon was a support
        // notification. The tray hint and the failover notice clear this flag before they show, so
        // clicking them does nothing here. The flag is cleared before the await, so a second click
        // cannot open the dialog twice.
        trayIcon.BalloonTipClicked += async (_, _) =>
        {
            if (!supportNotificationBalloonVisible)
            {
                return;
            }
            supportNotificationBalloonVisible = false;
            ShowFromTray();
            await ShowSupportDialogAsync("technical");
        };
    }

    /// <summary>
    /// Only closes started by the user are intercepted. Closes after exitRequested is set, and
    /// closes for any other CloseReason, pass through. A user close is always cancelled and then
    /// either hidden to the tray or routed into the guarded exit, which checks the VPN before
    /// quitting.
    /// </summary>
    private void OnFormClosing(object? sender, FormClosingEventArgs e)
    {
        if (exitRequested || e.CloseReason != CloseReason.UserClosing)
        {
            return;
        }

        e.Cancel = true;
        if (preferences.CloseWindowToTray)
        {
            HideToTray();
            return;
        }

        // The result is discarded because the close is already cancelled; RequestExitAsync calls
        // Application.Exit itself once it has finished.
        _ = RequestExitAsync();
    }

    /// <summary>
    /// Hides the window and shows the tray hint balloon only the first time per run, tracked by
    /// trayHintShown. The support flag is cleared so that clicking this hint does not open the
    /// support dialog.
    /// </summary>
    private void HideToTray()
    {
        Hide();
        if (trayHintShown)
        {
            return;
        }

        trayHintShown = true;
        supportNotificationBalloonVisible = false;
        trayIcon.ShowBalloonTip(2500, "LanvaNo", "程序仍在系统托盘运行。右键托盘图标可以断开或退出。", ToolTipIcon.Info);
    }

    private void ShowFromTray()
    {
        // Show alone would leave a minimized window minimized, so the state is set back to Normal
        // before Activate.
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
    }

    /// <summary>
    /// A hidden or minimized window is restored through ShowFromTray. A window that is already
    /// visible is only activated and brought to the front.
    /// </summary>
    internal void RestoreFromSecondaryLaunch()
    {
        if (WindowState == FormWindowState.Minimized || !Visible)
        {
            ShowFromTray();
            return;
        }

        Activate();
        BringToFront();
    }

    /// <summary>
    /// Guarded exit. exitInProgress blocks re-entry while the awaits run, and exitRequested turns
    /// later calls into no-ops once quitting has begun. The program quits only when the VPN is
    /// reported down or was disconnected successfully. Any failure logs, shows an error and leaves
    /// the app running, and the finally block clears exitInProgress so the user can retry.
    /// </summary>
    private async Task RequestExitAsync()
    {
        if (exitInProgress || exitRequested)
        {
            return;
        }
        exitInProgress = true;

        try
        {
            ConnectionStatus? status = await TryGetConnectionStatusAsync();
            // Either source triggers a disconnect. For example, a status with Connected false
            // while the local connected flag is true still leads to the confirmation prompt.
            bool mustDisconnect = (status?.Connected ?? false) || connected;
            // When the status check failed, a disconnect runs without asking the user. On success,
            // mustDisconnect is cleared so the confirmation below is skipped.
            if (status is null)
            {
                // Fail closed: a broken status command might still leave WireGuard running.
                var disconnect = await RunClientAsync(["disconnect"]);
                AppendLog(disconnect.Output);
                if (disconnect.ExitCode != 0)
                {
                    ShowMessage(
                        "无法确认 VPN 已安全断开，程序将继续运行。请检查连接状态后重试退出。\n\n" +
                        ReadableError(disconnect.Output),
                        error: true);
                    return;
                }
                FinalizeConnectionRecord("退出程序");
                SetConnectionState(false);
                mustDisconnect = false;
            }

            if (mustDisconnect)
            {
                var result = MessageBox.Show(
                    this,
                    "VPN 当前仍在连接。退出前必须安全断开，以避免残留网络服务。\n\n是否断开 VPN 并退出？",
                    "安全退出 LanvaNo",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning);
                if (result != DialogResult.Yes)
                {
                    return;
                }

                // These are the same steps DisconnectAsync and LogoutAsync take before
                // disconnecting: auto-reconnect off, no connection expected, and the pending
                // recovery check dropped.
                statusBadge.Text = "正在安全断开并退出……";
                autoReconnectBox.Checked = false;
                connectionExpected = false;
                ClearRecoveryCheck();
                if (status is not null)
                {
                    ApplyConnectionStatus(status);
                }
                var disconnect = await RunClientAsync(["disconnect"]);
                AppendLog(disconnect.Output);
                if (disconnect.ExitCode != 0)
                {
                    ShowMessage(
                        "安全断开失败，程序将继续运行。请先点击“断开连接”后再退出。\n\n" +
                        ReadableError(disconnect.Output),
                        error: true);
                    return;
                }
                FinalizeConnectionRecord("退出程序");
                SetConnectionState(false);
            }

            // exitRequested is set before Application.Exit so that OnFormClosing lets the
            // resulting close through instead of cancelling it again.
            exitRequested = true;
            trayIcon.Visible = false;
            Application.Exit();
        }
        catch (Exception exception)
        {
            // Any exception, whether from the status path, the prompt or the disconnect, keeps the
            // program running.
            AppendLog($"安全退出失败：{exception.Message}");
            ShowMessage($"安全退出未完成，程序将继续运行：{ReadableError(exception.Message)}", error: true);
        }
        finally
        {
            exitInProgress = false;
        }
    }

    /// <summary>
    /// Turns any exception from GetConnectionStatusAsync into a log line and null. RequestExitAsync
    /// treats null as unknown state and disconnects anyway.
    /// </summary>
    private async Task<ConnectionStatus?> TryGetConnectionStatusAsync()
    {
        try
        {
            return await GetConnectionStatusAsync();
        }
        catch (Exception exception)
        {
            AppendLog($"退出前连接状态检查失败：{exception.Message}");
            return null;
        }
    }

    /// <summary>
    /// Validates the form before going busy. The trimmed email must pass IsValidEmail and the
    /// password must be non-empty; a password of only spaces passes this check.
    /// </summary>
    private async Task LoginAsync()
    {
        string email = emailBox.Text.Trim();
        if (!IsValidEmail(email) || passwordBox.Text.Length == 0)
        {
            ShowMessage("请输入有效邮箱和密码。", error: true);
            return;
        }

        await RunBusyAsync("正在登录……", async () =>
        {
            // The password is read and the box is cleared before the command runs, so the box is
            // empty even if login fails. The password goes to RunClientAsync apart from the
            // argument list, with a trailing newline, and --password-stdin is in the arguments.
            string password = passwordBox.Text;
            passwordBox.Clear();
            var result = await RunClientAsync(["login", "--email", email, "--password-stdin"], password + Environment.NewLine);
            AppendLog(result.Output);
            if (result.ExitCode != 0)
            {
                // A nonzero exit aborts with the client output as the message. State is refreshed
                // only after a successful login.
                throw new InvalidOperationException(result.Output);
            }
            await RefreshStateCoreAsync();
            ShowMessage("登录成功，可以选择节点进行安全测试。");
        });
    }

    /// <summary>
    /// After confirmation, disconnects first and stops with an error if that fails, so logout is
    /// never attempted while that disconnect has failed. A logout failure also throws before any
    /// local state is cleared. Only on success are authentication, account, subscription text and
    /// connection state reset.
    /// </summary>
    private async Task LogoutAsync()
    {
        var result = MessageBox.Show("确定退出当前账户吗？本机设备密钥会保留，便于下次安全登录。",
            "退出 LanvaNo", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (result != DialogResult.Yes)
        {
            return;
        }
        await RunBusyAsync("正在退出登录……", async () =>
        {
            autoReconnectBox.Checked = false;
            connectionExpected = false;
            ClearRecoveryCheck();
            var disconnect = await RunClientAsync(["disconnect"]);
            AppendLog(disconnect.Output);
            if (disconnect.ExitCode != 0)
            {
                throw new InvalidOperationException("VPN 尚未安全断开，账户未退出。请先完成断开后再重试。\n" + disconnect.Output);
            }
            var logout = await RunClientAsync(["logout"]);
            AppendLog(logout.Output);
            if (logout.ExitCode != 0)
            {
                throw new InvalidOperationException(logout.Output);
            }
            SetAuthenticatedState(false);
            currentAccount = null;
            subscriptionSummary.Text = "订阅状态：登录后查看";
            subscriptionSummary.ForeColor = TextMuted;
            SetConnectionState(false);
            ShowMessage("已经安全退出登录。");
        });
    }

    /// <summary>
    /// Needs a selected RegionOption and the user's confirmation. Latency is measured first so that
    /// the fresh entry latency and quality values go into the connect-test arguments. Unlike
    /// ConnectWithFailoverAsync, it passes no --allow-default-route and tries no backup candidates.
    /// </summary>
    private async Task TestConnectionAsync()
    {
        if (regionBox.SelectedItem is not RegionOption region)
        {
            return;
        }
        var confirmation = MessageBox.Show(
            "该操作只测试 WireGuard 握手，不会修改默认路由或 DNS，并会自动断开。\n\n当前测试网关可能处于隔离状态，是否继续？",
            "LanvaNo 安全测试",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Information);
        if (confirmation != DialogResult.Yes)
        {
            return;
        }

        await RunBusyAsync("正在进行安全握手测试……", async () =>
        {
            await MeasureRegionLatencyAsync(region);
            // With a region Id "a", route "r" and 42 ms measured, the list becomes connect-test
            // --region a --route r --entry-latency-ms 42, followed by any quality arguments. A
            // blank route or an unmeasured latency leaves that pair out.
            var arguments = new List<string> { "connect-test", "--region", region.Id };
            if (!string.IsNullOrWhiteSpace(region.SelectedRouteId))
            {
                arguments.Add("--route");
                arguments.Add(region.SelectedRouteId!);
            }
            if (region.LatencyMs is int measuredLatency)
            {
                arguments.Add("--entry-latency-ms");
                arguments.Add(measuredLatency.ToString());
            }
            AddRouteQualityArguments(arguments, region);
            var result = await RunClientAsync(arguments.ToArray());
            AppendLog(result.Output);
            if (result.ExitCode != 0)
            {
                throw new InvalidOperationException(result.Output);
            }
            ShowMessage("握手成功，测试隧道已自动断开。");
            await RefreshStateCoreAsync();
        });
    }

    /// <summary>
    /// Chooses the action from the local connected flag, not from a fresh status query.
    /// </summary>
    private async Task HandlePrimaryConnectionActionAsync()
    {
        if (connected)
        {
            await DisconnectAsync();
        }
        else
        {
            await ConnectAsync();
        }
    }

    /// <summary>
    /// Rejects an unavailable selection before going busy. The region actually connected may be a
    /// backup, so lastConnectedRegion takes the returned region. Success turns auto-reconnect on,
    /// marks the connection as expected and resets the reconnect backoff.
    /// </summary>
    private async Task ConnectAsync()
    {
        if (regionBox.SelectedItem is not RegionOption region)
        {
            return;
        }
        if (!region.Available)
        {
            ShowMessage("所选节点当前不可用，请选择显示“可用”的节点。", error: true);
            return;
        }

        await RunBusyAsync("正在建立正式 VPN 连接……", async () =>
        {
            var connectedRegion = await ConnectWithFailoverAsync(region, automaticRecovery: false);
            lastConnectedRegion = connectedRegion.Id;
            SetConnectionState(true);
            autoReconnectBox.Checked = true;
            connectionExpected = true;
            ResetReconnectBackoff();
            await RefreshConnectionTelemetryAsync();
            AppendLog($"已经连接到 {connectedRegion.Name}。");
        });
    }

    /// <summary>
    /// Tries the candidates in order until one connect succeeds or failover stops. When
    /// routeAlreadyMeasured is true, only the first candidate skips measurement. After the loop
    /// gives up, rankings and the recommendation are refreshed so that cooled-down regions are
    /// reflected. It then throws with a recovery or connect prefix and the last output, or a
    /// no-backup message when that output is blank.
    /// </summary>
    private async Task<RegionOption> ConnectWithFailoverAsync(
        RegionOption primary,
        bool automaticRecovery,
        bool routeAlreadyMeasured = false)
    {
        var candidates = ConnectionCandidates(primary, automaticRecovery).ToArray();
        string lastError = "";

        for (int index = 0; index < candidates.Length; index++)
        {
            var candidate = candidates[index];
            if (index > 0)
            {
                AppendLog($"正在切换备用节点：{candidate.Name}（第 {index + 1} 个候选）。");
            }
            if (!routeAlreadyMeasured || index > 0)
            {
                await MeasureRegionLatencyAsync(candidate);
            }
            if (!string.IsNullOrWhiteSpace(candidate.SelectedEntryName))
            {
                AppendLog(
                    $"完整链路选路：{candidate.SelectedRouteDescription ?? candidate.SelectedEntryName} · " +
                    $"入口 {candidate.LatencyMs?.ToString() ?? "--"} ms · " +
                    $"预计全链路 {candidate.EstimatedFullPathLatencyMs?.ToString() ?? "--"} ms。");
            }
            // --allow-default-route is what separates this from connect-test. Route, latency and
            // quality arguments follow only when they have values.
            var arguments = new List<string>
            {
                "connect",
                "--region",
                candidate.Id,
                "--allow-default-route"
            };
            if (!string.IsNullOrWhiteSpace(candidate.SelectedRouteId))
            {
                arguments.Add("--route");
                arguments.Add(candidate.SelectedRouteId!);
            }
            if (candidate.LatencyMs is int measuredLatency)
            {
                arguments.Add("--entry-latency-ms");
                arguments.Add(measuredLatency.ToString());
            }
            AddRouteQualityArguments(arguments, candidate);
            var result = await RunClientAsync(arguments.ToArray());
            AppendLog(result.Output);
            if (result.ExitCode == 0)
            {
                // On success the candidate's failure record is cleared, it becomes the saved
                // preferred region, and the list is re-ranked. The selection is found again by Id
                // afterwards, falling back to the current selection when no item matches.
                candidate.ClearFailure();
                lastConnectedRegion = candidate.Id;
                preferences.PreferredRegionId = candidate.Id;
                SavePreferences();
                CaptureConnectedRoute(candidate);
                ApplyRegionRanking(regionBox.Items.Cast<RegionOption>().ToArray());
                regionBox.SelectedItem = regionBox.Items.Cast<RegionOption>()
                    .FirstOrDefault(option => option.Id == candidate.Id) ?? regionBox.SelectedItem;
                // A balloon appears only when a backup candidate connected. The support flag is
                // cleared so that clicking it does not open the support dialog.
                if (index > 0)
                {
                    AppendLog($"备用节点连接成功：{candidate.Name}。");
                    supportNotificationBalloonVisible = false;
                    trayIcon.ShowBalloonTip(2500, "LanvaNo", $"原节点不可用，已切换到 {candidate.Name}。", ToolTipIcon.Info);
                }
                return candidate;
            }

            lastError = result.Output;
            // Only region-type errors put the candidate into cooldown, and Invalidate redraws the
            // list so the cooldown shows. Any other error also ends the loop at the check below.
            bool regionUnavailable = IsRegionFailoverError(lastError);
            if (regionUnavailable)
            {
                candidate.MarkFailure(DateTimeOffset.UtcNow);
                AppendLog($"{candidate.Name} 已进入 {candidate.CooldownText}，期间智能切换会暂时避开该节点。");
                regionBox.Invalidate();
            }
            if (!smartFailoverBox.Checked || !regionUnavailable || index + 1 >= candidates.Length)
            {
                break;
            }
            AppendLog($"{candidate.Name} 连接失败，准备尝试安全备用节点。");
        }

        ApplyRegionRanking(regionBox.Items.Cast<RegionOption>().ToArray());
        UpdateNodeRecommendation(regionBox.Items.Cast<RegionOption>());
        throw new InvalidOperationException(
            (automaticRecovery ? "自动恢复失败：" : "连接失败：") +
            (string.IsNullOrWhiteSpace(lastError) ? "没有可用的备用节点。" : lastError));
    }

    /// <summary>
    /// Appends optional quality measurements. Jitter and full-path latency are added when measured,
    /// and packet loss only when above zero, in invariant culture with up to three decimals: 1.25
    /// gives "1.25", 0.3333 gives "0.333" and 2.0 gives "2". Zero loss is left out rather than sent
    /// as 0.
    /// </summary>
    private static void AddRouteQualityArguments(List<string> arguments, RegionOption region)
    {
        if (region.JitterMs is int jitter)
        {
            arguments.Add("--entry-jitter-ms");
            arguments.Add(jitter.ToString());
        }
        if (region.MeasuredPacketLossPercent > 0)
        {
            arguments.Add("--entry-packet-loss-percent");
            arguments.Add(region.MeasuredPacketLossPercent.ToString("0.###", CultureInfo.InvariantCulture));
        }
        if (region.EstimatedFullPathLatencyMs is int fullPath)
        {
            arguments.Add("--estimated-path-latency-ms");
            arguments.Add(fullPath.ToString());
        }
    }

    /// <summary>
    /// Lazily yields the primary region first, even if it is unavailable. With smart failover on,
    /// it then yields available, non-cooling gateways from allRegionOptions in ranked order that
    /// share the primary's name, compared ignoring case in the current culture. The caller
    /// materialises this with ToArray, so the checkbox is read once.
    /// </summary>
    private IEnumerable<RegionOption> ConnectionCandidates(RegionOption primary, bool automaticRecovery)
    {
        yield return primary;
        if (!smartFailoverBox.Checked)
        {
            yield break;
        }

        var available = RankRegions(allRegionOptions)
            .Where(option => option.Available && !option.CoolingDown)
            .ToArray();
        var sameCityGateways = available.Where(option =>
            option.Id != primary.Id &&
            option.Name.Equals(primary.Name, StringComparison.CurrentCultureIgnoreCase));
        foreach (var option in sameCityGateways)
        {
            yield return option;
        }

        // Automatic recovery may fail over to another city. Manual connects stay
        // tied to the user's selected city/gateway.
        if (!automaticRecovery)
        {
            yield break;
        }

        // Other cities come from regionBox's items, not allRegionOptions. Only the primary is
        // excluded by Id, and at most two are taken.
        var otherCities = RankRegions(regionBox.Items.Cast<RegionOption>())
            .Where(option => option.Available && !option.CoolingDown && option.Id != primary.Id)
            .Take(2);
        foreach (var option in otherCities)
        {
            yield return option;
        }
    }

    /// <summary>
    /// Classifies client output by substring. The two error codes and the English phrases match
    /// ignoring case, and the Chinese handshake-timeout text matches ordinally. Any output that
    /// mentions "handshake" counts as a failover error.
    /// </summary>
    private static bool IsRegionFailoverError(string message)
    {
        return message.Contains("gateway_unavailable", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("region_unavailable", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("握手超时", StringComparison.Ordinal) ||
               message.Contains("handshake", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("connection timed out", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Auto-reconnect and connectionExpected are cleared before going busy, so they stay cleared
    /// even if the disconnect fails. A nonzero exit throws and leaves the connection state
    /// unchanged. Success closes the connection record and marks the connection as disconnected.
    /// </summary>
    private async Task DisconnectAsync()
    {
        autoReconnectBox.Checked = false;
        connectionExpected = false;
        ClearRecoveryCheck();
        await RunBusyAsync("正在断开……", async () =>
        {
            try
            {
                // When the status query works, the display is updated before disconnecting.
                ApplyConnectionStatus(await GetConnectionStatusAsync());
            }
            catch
            {
                // The later disconnect command reports the actionable state. Never block it.
            }
            var result = await RunClientAsync(["disconnect"]);
            AppendLog(result.Output);
            if (result.ExitCode != 0)
            {
                throw new InvalidOperationException(result.Output);
            }
            FinalizeConnectionRecord("用户断开");
            SetConnectionState(false);
        });
    }

    /// <summary>
    /// LoginAsync and TestConnectionAsync call RefreshStateCoreAsync directly from inside their own
    /// RunBusyAsync blocks. This wrapper is the entry point used from outside such a block.
    /// </summary>
    private Task RefreshStateAsync() => RunBusyAsync("正在检查环境……", RefreshStateCoreAsync);

}
