/*
 * Builds the two main cards of the window and wires their controls to the form's async actions and
 * saved preferences. The account card stacks a sign-in form and a signed-in panel in one host,
 * then starts in the signed-out state. The connection card lays out a pill, the large connect
 * button, a status readout, quick node buttons, a traffic chart, two strategy rows and a
 * protection strip. It also styles the region list and the reconnect and failover check boxes.
 * Region and check-box changes write to preferences and save immediately.
 * UpdateConnectionStrategySummaries reads the region list and preferences to fill the two strategy
 * labels, and runs both at build time and after each region change.
 */
namespace LanvaNo.GUI;

internal sealed partial class MainForm : Form
{
        private Control BuildAccountCard()
        {
            var card = CreateCard(new Padding(22, 18, 22, 18));
            // Two rows: a fixed 45-pixel title row, and a second row that takes all remaining
            // height for whichever view is showing.
            var cardLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
            cardLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 45));
            cardLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            card.Controls.Add(cardLayout);

            var title = SectionTitle("账户");
            cardLayout.Controls.Add(title, 0, 0);

            loginView.Dock = DockStyle.Fill;
            // Seven rows from top: intro text, email label, email box, password label, password
            // box, button, and a hint row. The last is the only percent row, so it absorbs any
            // extra height.
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 7 };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 45));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 45));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            loginView.Controls.Add(layout);
            layout.Controls.Add(new Label { Text = "登录后管理设备和安全连接", ForeColor = TextMuted, Dock = DockStyle.Fill }, 0, 0);
            layout.Controls.Add(FieldLabel("邮箱"), 0, 1);
            ConfigureTextBox(emailBox, false, "you@example.com");
            layout.Controls.Add(emailBox, 0, 2);
            layout.Controls.Add(FieldLabel("密码"), 0, 3);
            ConfigureTextBox(passwordBox, true, "账户密码");
            layout.Controls.Add(passwordBox, 0, 4);
            ConfigureButton(loginButton, "登录账户", Primary, Color.FromArgb(4, 25, 20));
            SetButtonIcon(loginButton, NativeIcon.Login, 17, Color.FromArgb(4, 25, 20));
            // The handler returns to the message loop at the first await inside LoginAsync, so the
            // window stays responsive while signing in.
            loginButton.Click += async (_, _) => await LoginAsync();
            layout.Controls.Add(loginButton, 0, 5);
            var hint = new Label { Text = "密码仅通过本机标准输入发送给客户端核心，不会写入命令行或操作日志。", ForeColor = TextMuted, Dock = DockStyle.Fill, Padding = new Padding(0, 8, 0, 0) };
            layout.Controls.Add(hint, 0, 6);

            accountView.Dock = DockStyle.Fill;
            // All seven rows are absolute, adding up to 44+55+46+52+68+48+54 = 367 pixels of fixed
            // content.
            var account = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 7 };
            account.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            account.RowStyles.Add(new RowStyle(SizeType.Absolute, 55));
            account.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
            account.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
            account.RowStyles.Add(new RowStyle(SizeType.Absolute, 68));
            account.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            account.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
            accountView.Controls.Add(account);
            account.Controls.Add(new Label { Text = "欢迎回来", ForeColor = TextPrimary, Font = new Font("Microsoft YaHei UI", 15f, FontStyle.Bold), Dock = DockStyle.Fill }, 0, 0);
            signedInEmail.ForeColor = Primary; signedInEmail.Font = new Font("Microsoft YaHei UI", 11.5f, FontStyle.Bold); signedInEmail.Dock = DockStyle.Fill;
            // Long addresses are cut with an ellipsis instead of wrapping into the row below.
            signedInEmail.AutoEllipsis = true;
            account.Controls.Add(signedInEmail, 0, 1);
            // Both badges get fixed text here at build time.
            account.Controls.Add(AccountBadge("✓ 邮箱已验证", Color.FromArgb(15, 70, 57), Primary), 0, 2);
            account.Controls.Add(AccountBadge("免费计划 · 测试阶段无限流量", Color.FromArgb(30, 48, 77), TextPrimary), 0, 3);
            account.Controls.Add(new Label { Text = "设备密钥已使用 Windows DPAPI 加密保存。\n正式连接前会显示两次网络切换确认。", ForeColor = TextMuted, Dock = DockStyle.Fill, Padding = new Padding(0, 10, 0, 0) }, 0, 4);
            // Four equal 25% columns. The outer buttons have zero margin on their outer edge and 5
            // on inner edges, so the row sits flush and neighbours are 10 pixels apart.
            var utilities = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1 };
            utilities.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
            utilities.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
            utilities.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
            utilities.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
            ConfigureButton(updateButton, "检查更新", Color.FromArgb(31, 56, 92), TextPrimary);
            SetButtonIcon(updateButton, NativeIcon.Update, 16, TextPrimary);
            // A manual click passes true, unlike any call that passes another value.
            updateButton.Click += async (_, _) => await CheckForUpdatesAsync(true);
            updateButton.Margin = new Padding(0, 5, 5, 5);
            ConfigureButton(diagnosticsButton, "导出诊断", Color.FromArgb(31, 56, 92), TextPrimary);
            SetButtonIcon(diagnosticsButton, NativeIcon.Diagnostic, 16, TextPrimary);
            diagnosticsButton.Click += async (_, _) => await ExportDiagnosticsAsync();
            diagnosticsButton.Margin = new Padding(5, 5, 5, 5);
            ConfigureButton(protectionButton, "保护预检", Color.FromArgb(31, 56, 92), TextPrimary);
            SetButtonIcon(protectionButton, NativeIcon.Shield, 16, TextPrimary);
            // Each utility button uses the same dark blue background and light text, so only the
            // icon and label tell them apart.
            protectionButton.Click += async (_, _) => await RunProtectionReadinessAsync();
            protectionButton.Margin = new Padding(5, 5, 5, 5);
            ConfigureButton(historyButton, "连接记录", Color.FromArgb(31, 56, 92), TextPrimary);
            SetButtonIcon(historyButton, NativeIcon.History, 16, TextPrimary);
            historyButton.Click += (_, _) => ShowConnectionHistory();
            historyButton.Margin = new Padding(5, 5, 0, 5);
            utilities.Controls.Add(updateButton, 0, 0);
            utilities.Controls.Add(diagnosticsButton, 1, 0);
            utilities.Controls.Add(protectionButton, 2, 0);
            utilities.Controls.Add(historyButton, 3, 0);
            account.Controls.Add(utilities, 0, 5);
            ConfigureButton(logoutButton, "退出登录", Color.FromArgb(68, 83, 110), TextPrimary);
            SetButtonIcon(logoutButton, NativeIcon.Logout, 17, TextPrimary);
            logoutButton.Click += async (_, _) => await LogoutAsync();
            account.Controls.Add(logoutButton, 0, 6);
            // Both views are docked to fill the same panel, so they occupy the same area; what the
            // user sees depends on their visibility.
            var swapHost = new Panel { Dock = DockStyle.Fill };
            swapHost.Controls.Add(loginView);
            swapHost.Controls.Add(accountView);
            cardLayout.Controls.Add(swapHost, 0, 1);
            // Starts signed out with an empty email, so the sign-in form is the initial state
            // before any account data is known.
            SetAuthenticatedState(false, "");
            return card;
        }

        private Control BuildConnectionCard()
        {
            var card = CreateCard(new Padding(22, 14, 22, 16));
            card.BackColor = HeroSurface;
            card.Margin = new Padding(0);
            // The pen is disposed after each paint. The rectangle is one pixel smaller than the
            // card because a one-pixel pen covers width+1 pixels, so full width would lose the
            // right and bottom edges.
            card.Paint += (_, e) =>
            {
                using var border = new Pen(Color.FromArgb(40, 61, 91));
                e.Graphics.DrawRectangle(border, 0, 0, card.Width - 1, card.Height - 1);
            };

            // Columns split 60/40. Rows from top: 36 for the pill, 210 for the connect button and
            // status, 88 for quick nodes, the remainder for chart and strategy, and 38 for the
            // protection strip.
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 5,
                BackColor = Color.Transparent
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 60));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 210));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 88));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            card.Controls.Add(layout);

            recommendationPill.Text = "智能推荐 · 正在检测优质节点";
            recommendationPill.ForeColor = Primary;
            recommendationPill.BackColor = Color.FromArgb(12, 62, 57);
            // With Dock and Anchor both None and AutoSize on, the table centers the pill in its
            // spanned cell, sized to its text plus padding.
            recommendationPill.Dock = DockStyle.None;
            recommendationPill.Anchor = AnchorStyles.None;
            recommendationPill.AutoSize = true;
            recommendationPill.Padding = new Padding(15, 6, 15, 6);
            recommendationPill.TextAlign = ContentAlignment.MiddleCenter;
            // A click on the pill selects the recommended node, under the same rule as the
            // recommendation button.
            recommendationPill.Cursor = Cursors.Hand;
            recommendationPill.Click += (_, _) =>
            {
                // Checking the button's Enabled state keeps the pill inert whenever the
                // recommendation button is disabled.
                if (recommendNodeButton.Enabled) SelectRecommendedNode();
            };
            layout.Controls.Add(recommendationPill, 0, 0); layout.SetColumnSpan(recommendationPill, 2);

            var heroHost = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent, Margin = new Padding(0, 0, 10, 8) };
            // The radar is a 184-pixel square, centred horizontally, 3 pixels from the top. It is
            // as wide as the connect button. Example: a 400-wide host gives x = (400-184)/2 = 108.
            heroHost.Paint += (_, e) => DrawRadarBackground(e.Graphics, new Rectangle((heroHost.Width - 184) / 2, 3, 184, 184));
            ConfigureButton(heroConnectButton, "连接", Color.FromArgb(18, 68, 100), TextPrimary);
            // Docking is turned off so the button keeps its own 184×144 size and can be positioned
            // by hand instead of stretching to the cell.
            heroConnectButton.Dock = DockStyle.None; heroConnectButton.Size = new Size(184, 144); heroConnectButton.Font = new Font("Microsoft YaHei UI", 21f, FontStyle.Bold);
            heroConnectButton.TabStop = true;
            heroConnectButton.AccessibleName = "连接 VPN";
            heroConnectButton.FlatAppearance.BorderSize = 0;
            // The button's look comes from DrawHeroConnectButton, with the flat border removed so
            // only the custom drawing shows.
            heroConnectButton.Paint += DrawHeroConnectButton;
            heroConnectButton.Click += async (_, _) => await HandlePrimaryConnectionActionAsync();
            // Re-centres the button on every resize of its host. The direct call below places it
            // once at build time.
            heroHost.Resize += (_, _) => CenterHeroButton();
            heroHost.Controls.Add(heroConnectButton);
            CenterHeroButton();
            layout.Controls.Add(heroHost, 0, 1);

            // The 10-pixel left margin mirrors the hero host's 10-pixel right margin, giving a
            // 20-pixel gutter between the two columns.
            var status = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, BackColor = Color.FromArgb(11, 29, 47), Margin = new Padding(10, 0, 0, 8), Padding = new Padding(22, 12, 22, 12) };
            status.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            status.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
            status.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            status.Controls.Add(new Label { Text = "当前连接状态", Dock = DockStyle.Fill, ForeColor = TextMuted, Font = new Font("Microsoft YaHei UI", 9f), TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
            statusBadge.Text = "隐私保护尚未开启";
            statusBadge.ForeColor = TextPrimary;
            statusBadge.BackColor = Color.Transparent;
            statusBadge.Dock = DockStyle.Fill;
            statusBadge.Font = new Font("Microsoft YaHei UI", 16f, FontStyle.Bold);
            statusBadge.TextAlign = ContentAlignment.MiddleLeft;
            status.Controls.Add(statusBadge, 0, 1);
            // Placeholder readout with "--" for every value. Full-width spaces separate the fields
            // on each line.
            connectionDetails.Text = "连接时长：--　下载：--　上传：--\n连接质量：未连接　配置有效期：--";
            connectionDetails.ForeColor = TextMuted;
            connectionDetails.Dock = DockStyle.Fill;
            connectionDetails.TextAlign = ContentAlignment.MiddleLeft;
            connectionDetails.Font = new Font("Microsoft YaHei UI", 9f);
            status.Controls.Add(connectionDetails, 0, 2);
            layout.Controls.Add(status, 1, 1);

            // Four equal columns: three static protection labels, then a small refresh button in
            // the last column.
            var protectionRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1, BackColor = Color.Transparent, Margin = new Padding(0) };
            protectionRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
            protectionRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
            protectionRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
            protectionRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
            protectionRow.Controls.Add(ProtectionStatus("WireGuard 就绪"), 0, 0);
            protectionRow.Controls.Add(ProtectionStatus("DNS 防泄漏"), 1, 0);
            protectionRow.Controls.Add(ProtectionStatus("断线保护就绪"), 2, 0);
            // This local button and refreshButton below both start RefreshNodeStatusAsync.
            var speedButton = new Button();
            ConfigureButton(speedButton, "刷新测速", Color.Transparent, Color.FromArgb(117, 172, 224));
            speedButton.Font = new Font("Microsoft YaHei UI", 6.5f, FontStyle.Bold);
            speedButton.Margin = new Padding(0);
            speedButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(18, 68, 100);
            SetButtonIcon(speedButton, NativeIcon.Refresh, 12, Color.FromArgb(117, 172, 224));
            speedButton.Click += async (_, _) => await RefreshNodeStatusAsync();
            protectionRow.Controls.Add(speedButton, 3, 0);
            regionBox.Dock = DockStyle.Fill;
            regionBox.DropDownStyle = ComboBoxStyle.DropDownList;
            regionBox.FlatStyle = FlatStyle.Flat;
            // Owner draw with a fixed 36-pixel item height hands every list entry to
            // DrawRegionItem. The 650-pixel drop-down width lets the open list be wider than the
            // box itself.
            regionBox.DrawMode = DrawMode.OwnerDrawFixed;
            regionBox.ItemHeight = 36;
            regionBox.DropDownWidth = 650;
            regionBox.BackColor = Color.FromArgb(26, 40, 67);
            regionBox.ForeColor = TextPrimary;
            regionBox.Font = new Font(Font.FontFamily, 11f);
            regionBox.DrawItem += DrawRegionItem;
            // Items.AddRange takes object[], hence the Cast<object>() before ToArray.
            regionBox.Items.AddRange(FallbackRegions().Cast<object>().ToArray());
            // Picks the first option, in list order, whose rotation country is International or
            // NorthAmerica, else item 0. The handler is attached after this line, so the start-up
            // selection neither changes preferences nor saves.
            regionBox.SelectedItem = regionBox.Items.Cast<RegionOption>().FirstOrDefault(r => r.NodeRotationCountry is nameof(RotationCountry.International) or nameof(RotationCountry.NorthAmerica)) ?? regionBox.Items[0];
            regionBox.SelectedIndexChanged += (_, _) =>
            {
                preferences.Country = SelectedRegion().NodeRotationCountry;
                // The ids "all" and "AUTO" clear any pinned node. Other ids keep the stored
                // specific node.
                if (SelectedRegion().Id is "all" or "AUTO") preferences.SpecificNodeId = null;
                // Saves before refreshing the quick nodes, summaries and chart, so those views run
                // after the new preference is stored.
                SavePreferences();
                UpdateQuickNodeButtons();
                UpdateConnectionStrategySummaries();
                UpdateTrafficChart();
            };
            var quickButtonRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, BackColor = Color.Transparent, Margin = new Padding(0, 4, 0, 6) };
            // Each button gets its own 33.333% column. Margins assume indices 0 and 2 are the
            // ends. Example: index 0 gets 0 left and 5 right, index 1 gets 5 on both sides, index
            // 2 gets 5 left and 0 right.
            for (var index = 0; index < quickNodeButtons.Length; index++)
            {
                quickButtonRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333f));
                // A C# for loop shares one variable across iterations, so without this copy every
                // click handler would see the final index.
                var quickIndex = index;
                var quickNodeButton = quickNodeButtons[index];
                ConfigureButton(quickNodeButton, "节点测速中……", Color.FromArgb(18, 34, 58), TextPrimary);
                quickNodeButton.Font = new Font("Microsoft YaHei UI", 9f, FontStyle.Bold);
                quickNodeButton.TextAlign = ContentAlignment.MiddleLeft;
                quickNodeButton.FlatAppearance.BorderSize = 1;
                quickNodeButton.FlatAppearance.BorderColor = Color.FromArgb(43, 70, 105);
                quickNodeButton.Paint += DrawQuickNodeButton;
                quickNodeButton.Margin = new Padding(index == 0 ? 0 : 5, 0, index == 2 ? 0 : 5, 0);
                quickNodeButton.Click += (_, _) => SelectQuickNode(quickIndex);
                quickButtonRow.Controls.Add(quickNodeButton, index, 0);
            }
            layout.Controls.Add(quickButtonRow, 0, 2); layout.SetColumnSpan(quickButtonRow, 2);
            // The strategy panel fills the right column of the stretching row, and the chart fills
            // the left column.
            var strategyPanel = BuildConnectionStrategyPanel();
            strategyPanel.Margin = new Padding(10, 4, 0, 0);
            layout.Controls.Add(strategyPanel, 1, 3);
            trafficChart.Dock = DockStyle.Fill;
            trafficChart.Margin = new Padding(0, 4, 10, 0);
            layout.Controls.Add(trafficChart, 0, 3);
            layout.Controls.Add(protectionRow, 0, 4); layout.SetColumnSpan(protectionRow, 2);

            ConfigureButton(testButton, "安全握手测试", Color.FromArgb(31, 56, 92), TextPrimary);
            SetButtonIcon(testButton, NativeIcon.Shield, 16, TextPrimary);
            testButton.Click += async (_, _) => await TestConnectionAsync();
            ConfigureButton(disconnectButton, "断开连接", Color.FromArgb(68, 83, 110), TextPrimary);
            SetButtonIcon(disconnectButton, NativeIcon.Close, 16, TextPrimary);
            disconnectButton.Click += async (_, _) => await DisconnectAsync();
            ConfigureButton(refreshButton, "刷新节点测速", Color.FromArgb(68, 83, 110), TextPrimary);
            SetButtonIcon(refreshButton, NativeIcon.Refresh, 16, TextPrimary);
            refreshButton.Click += async (_, _) => await RefreshNodeStatusAsync();
            autoReconnectBox.Text = "自动恢复连接";
            autoReconnectBox.ForeColor = TextMuted;
            autoReconnectBox.Dock = DockStyle.Fill;
            autoReconnectBox.Padding = new Padding(8, 0, 0, 0);
            // Each toggle stores the new value, saves at once and logs a matching line.
            autoReconnectBox.CheckedChanged += (_, _) =>
            {
                preferences.AutoReconnectEnabled = autoReconnectBox.Checked;
                SavePreferences();
                AppendLog(autoReconnectBox.Checked ? "已开启断线自动重连。" : "已关闭断线自动重连。");
            };
            smartFailoverBox.Text = "节点故障时智能切换";
            smartFailoverBox.ForeColor = TextMuted;
            smartFailoverBox.Dock = DockStyle.Fill;
            smartFailoverBox.Padding = new Padding(8, 0, 0, 0);
            // Set before the handler is attached, so loading the saved value neither saves again
            // nor writes a log line.
            smartFailoverBox.Checked = preferences.SmartFailoverEnabled;
            smartFailoverBox.CheckedChanged += (_, _) =>
            {
                preferences.SmartFailoverEnabled = smartFailoverBox.Checked;
                SavePreferences();
                AppendLog(smartFailoverBox.Checked ? "已开启节点故障时智能切换。" : "已关闭节点故障时智能切换。");
            };
            // Brings quick node labels and strategy summaries in line with preferences after every
            // control exists.
            UpdateQuickNodeButtons();
            UpdateConnectionStrategySummaries();
            return card;
        }

        private Control BuildConnectionStrategyPanel()
        {
            var panel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                BackColor = Color.Transparent,
                Margin = new Padding(0, 3, 0, 0)
            };
            // Two equal rows, one for route strategy and one for connection mode.
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            // The dialog methods are passed as Action delegates and invoked by each row's button.
            panel.Controls.Add(BuildStrategyRow(NativeIcon.Route, "线路策略", routeStrategySummary, "线路设置", ShowRouteStrategyDialog), 0, 0);
            panel.Controls.Add(BuildStrategyRow(NativeIcon.Mode, "连接模式", connectionModeSummary, "模式设置", ShowConnectionModeDialog), 0, 1);
            return panel;
        }

        /// <summary>
        /// Builds one strategy row: a 28-wide icon column, the title, the summary of the current
        /// choice in the remaining middle, and a 64-wide button that runs the given action and is
        /// named by actionText for assistive tools.
        /// </summary>
        private Control BuildStrategyRow(NativeIcon icon, string title, Label summary, string actionText, Action action)
        {
            // Left padding 12 and right padding 8 inset the content inside the dark row
            // background.
            var row = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 4,
                RowCount = 1,
                BackColor = Color.FromArgb(14, 35, 53),
                Margin = new Padding(0, 3, 0, 3),
                Padding = new Padding(12, 0, 8, 0)
            };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 28));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 64));
            var iconImage = CreateNativeIcon(icon, 18, Color.FromArgb(82, 201, 238));
            // The created bitmap is recorded in generatedIcons as well as handed to the
            // PictureBox.
            generatedIcons.Add(iconImage);
            row.Controls.Add(new PictureBox { Image = iconImage, Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.CenterImage }, 0, 0);
            row.Controls.Add(new Label { Text = title, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = TextPrimary, Font = new Font(Font.FontFamily, 9f, FontStyle.Bold), AutoSize = true }, 1, 0);
            // The summary label is supplied by the caller and only styled and placed here.
            // UpdateConnectionStrategySummaries later sets its text through the same reference.
            summary.Dock = DockStyle.Fill;
            summary.TextAlign = ContentAlignment.MiddleLeft;
            summary.ForeColor = TextMuted;
            summary.Font = new Font(Font.FontFamily, 8.5f);
            summary.AutoEllipsis = true;
            row.Controls.Add(summary, 2, 0);
            var button = new Button();
            // Both rows show the same visible text "设置 ›". Only AccessibleName carries actionText,
            // so assistive tools can tell the buttons apart.
            ConfigureButton(button, "设置 ›", Color.FromArgb(28, 55, 79), TextPrimary);
            button.Font = new Font("Microsoft YaHei UI", 8.5f, FontStyle.Bold);
            button.Margin = new Padding(3, 7, 0, 7);
            button.AccessibleName = actionText;
            button.Click += (_, _) => action();
            row.Controls.Add(button, 3, 0);
            return row;
        }

        /// <summary>
        /// Shows the chosen route strategy, with the fixed node's name, and the connection mode.
        /// </summary>
        private void UpdateConnectionStrategySummaries()
        {
            // Finds the option whose Id equals the preferred region id. If none matches, the
            // result is null and the summary falls back to "未选择".
            var fixedRegion = regionBox.Items.Cast<RegionOption>()
                .FirstOrDefault(option => option.Id == preferences.PreferredRegionId);
            // An ordinal, case-sensitive match. Only the exact value "fixed" counts, so "Fixed"
            // would show the smart label.
            routeStrategySummary.Text = preferences.RouteStrategy == "fixed"
                ? "固定线路 · " + (fixedRegion?.Name ?? "未选择")
                : "智能线路";
            // A case-insensitive match, so "Global" or "GLOBAL" both show "全局保护". Any other mode,
            // for example "split", is shown as its raw stored string.
            connectionModeSummary.Text = string.Equals(preferences.ConnectionMode, "global", StringComparison.OrdinalIgnoreCase)
                ? "全局保护"
                : preferences.ConnectionMode;
        }
}
