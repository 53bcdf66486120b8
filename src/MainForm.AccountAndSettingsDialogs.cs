/*
 * Builds and shows the modal dialogs for the account page, the subscription and balance page,
 * system settings, the about box and login. The account and subscription pages first make sure
 * there is a signed-in session by running the login dialog, then need currentAccount filled by
 * RefreshAccountSummaryAsync; if it is still null they show an error and stop. Each dialog is a
 * TableLayoutPanel docked in a fixed-size form, shown modally and disposed when ShowDialog
 * returns. Settings write back to preferences and the per-user Run registry key only when the
 * dialog ends with OK.
 */
using Microsoft.Win32;

namespace LanvaNo.GUI;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Opens the account page, prompting for login first when there is no session. The account
    /// summary is fetched only when none is cached, so this page can show data from an earlier
    /// refresh.
    /// </summary>
    private async Task ShowAccountCenterAsync()
    {
        if (!authenticated)
        {
            await ShowLoginDialogAsync();
            // ShowLoginDialogAsync returns on cancel or a failed login without throwing, so
            // authenticated must be checked again here.
            if (!authenticated)
            {
                return;
            }
        }

        if (currentAccount is null)
        {
            await RefreshAccountSummaryAsync();
        }
        // Checked a second time because the refresh can leave currentAccount null, for example
        // when the service call fails.
        if (currentAccount is null)
        {
            ShowMessage("账户资料暂时无法同步，请稍后重试。", true);
            return;
        }

        using var dialog = CreateUtilityDialog("个人中心", new Size(590, 470));
        // Eight rows: a 60 px title, five 48 px account rows (rows 1 to 5), a 64 px button row
        // (row 6) and a footer that fills the rest (row 7).
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(30),
            ColumnCount = 2,
            RowCount = 8
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));
        for (int index = 0; index < 5; index++)
        {
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        }
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        dialog.Controls.Add(layout);

        layout.Controls.Add(new Label
        {
            Text = "Cyvofen 个人中心",
            Dock = DockStyle.Fill,
            ForeColor = TextPrimary,
            Font = new Font(Font.FontFamily, 17F, FontStyle.Bold)
        }, 0, 0);
        // The control at (0,0) is the title label added just above, so the null-forgiving lookup
        // cannot miss it; spanning both columns stops it being squeezed into the 150 px label
        // column.
        layout.SetColumnSpan(layout.GetControlFromPosition(0, 0)!, 2);
        AddAccountRow(layout, 1, "账户邮箱", currentAccount.Email);
        AddAccountRow(layout, 2, "邮箱状态", currentAccount.EmailVerified ? "已验证" : "尚未验证");
        // A blank server-side plan name falls back to the name mapped from PlanId.
        AddAccountRow(layout, 3, "当前套餐", string.IsNullOrWhiteSpace(currentAccount.PlanName)
            ? PlanName(currentAccount.PlanId)
            : currentAccount.PlanName);
        // Any expiry in year 2000 or earlier counts as no subscription, so a default
        // DateTimeOffset (year 1) shows the not-subscribed text instead of a date.
        AddAccountRow(layout, 4, "套餐有效期", currentAccount.SubscriptionExpiresAt is { } planExpires && planExpires.Year > 2000
            ? $"{planExpires.LocalDateTime:yyyy-MM-dd HH:mm}（{SubscriptionRemainingText(planExpires)}）"
            : "尚未订阅");
        // Zero or a negative limit shows the plan-rules text instead of "0 Mbps".
        AddAccountRow(layout, 5, "带宽权益", currentAccount.BandwidthLimitMbps > 0
            ? $"{currentAccount.BandwidthLimitMbps} Mbps"
            : "按套餐规则");

        var actions = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 3,
            RowCount = 1
        };
        for (int index = 0; index < 3; index++)
        {
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333F));
        }
        var subscription = new Button();
        ConfigureButton(subscription, "订阅与余额", Color.FromArgb(31, 111, 160), TextPrimary);
        SetButtonIcon(subscription, NativeIcon.Wallet, 17, TextPrimary);
        // Opens the subscription page on top of this still-open account dialog; that page
        // refreshes the account again by itself.
        subscription.Click += async (_, _) => await ShowSubscriptionCenterAsync();
        var support = new Button();
        ConfigureButton(support, "在线客服", Color.FromArgb(31, 90, 132), TextPrimary);
        SetButtonIcon(support, NativeIcon.Support, 17, TextPrimary);
        support.Click += async (_, _) => await ShowSupportDialogAsync("account", "账户问题");
        var logout = new Button();
        ConfigureButton(logout, "退出登录", Color.FromArgb(88, 62, 78), TextPrimary);
        SetButtonIcon(logout, NativeIcon.Logout, 17, TextPrimary);
        // The account dialog is closed before logout runs, so the page is not left open over a
        // signed-out session.
        logout.Click += async (_, _) =>
        {
            dialog.Close();
            await LogoutAsync();
        };
        actions.Controls.Add(subscription, 0, 0);
        actions.Controls.Add(support, 1, 0);
        actions.Controls.Add(logout, 2, 0);
        layout.Controls.Add(actions, 0, 6);
        layout.SetColumnSpan(actions, 2);

        layout.Controls.Add(new Label
        {
            Text = "设备凭据由 Windows DPAPI 加密保存。本页面直接读取账户服务，不需要打开浏览器。",
            Dock = DockStyle.Fill,
            ForeColor = TextMuted,
            TextAlign = ContentAlignment.MiddleCenter
        }, 0, 7);
        layout.SetColumnSpan(layout.GetControlFromPosition(0, 7)!, 2);
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// Opens the subscription and balance page. Unlike the account page it always refreshes the
    /// summary first, so the figures come from the latest call.
    /// </summary>
    private async Task ShowSubscriptionCenterAsync()
    {
        if (!authenticated)
        {
            await ShowLoginDialogAsync();
            if (!authenticated)
            {
                return;
            }
        }

        await RefreshAccountSummaryAsync();
        if (currentAccount is null)
        {
            ShowMessage("订阅信息暂时无法同步，请稍后重试。", true);
            return;
        }

        var planName = string.IsNullOrWhiteSpace(currentAccount.PlanName)
            ? PlanName(currentAccount.PlanId)
            : currentAccount.PlanName.Trim();
        // BalanceMicros holds millionths of the unit: 12345678 becomes 12.345678, which the "0.00"
        // format below shows as "12.35 USDT".
        var balance = currentAccount.BalanceMicros / 1000000.0;
        // Same year 2000 cut-off as the account page; the date and the remaining-time text are
        // split by a newline so they sit on two lines inside the card.
        var expiry = currentAccount.SubscriptionExpiresAt is { } expiresAt && expiresAt.Year > 2000
            ? $"{expiresAt.LocalDateTime:yyyy-MM-dd HH:mm}\n{SubscriptionRemainingText(expiresAt)}"
            : "尚未订阅";

        using var dialog = CreateUtilityDialog("订阅与余额", new Size(560, 430));
        // Seven rows: title (0), two rows of metric cards, two per row (1 and 2), a note (3),
        // upgrade (4), billing support (5) and a footer that fills the rest (6).
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(30),
            ColumnCount = 2,
            RowCount = 7
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 86));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 86));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 62));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        dialog.Controls.Add(layout);
        layout.Controls.Add(new Label
        {
            Text = "订阅与账户余额",
            Dock = DockStyle.Fill,
            ForeColor = TextPrimary,
            Font = new Font(Font.FontFamily, 17F, FontStyle.Bold)
        }, 0, 0);
        layout.SetColumnSpan(layout.GetControlFromPosition(0, 0)!, 2);
        layout.Controls.Add(SubscriptionMetric("当前套餐", planName, NativeIcon.Shield), 0, 1);
        layout.Controls.Add(SubscriptionMetric("账户余额", $"{balance:0.00} USDT", NativeIcon.Wallet), 1, 1);
        layout.Controls.Add(SubscriptionMetric("套餐有效期", expiry, NativeIcon.Calendar), 0, 2);
        layout.Controls.Add(SubscriptionMetric("带宽权益", currentAccount.BandwidthLimitMbps > 0
            ? $"{currentAccount.BandwidthLimitMbps} Mbps"
            : "按套餐规则", NativeIcon.Speed), 1, 2);
        layout.Controls.Add(new Label
        {
            Text = "套餐购买、续费或充值核对可直接提交工单，由客服在管理后台处理。",
            Dock = DockStyle.Fill,
            ForeColor = TextMuted,
            TextAlign = ContentAlignment.MiddleCenter
        }, 0, 3);
        layout.SetColumnSpan(layout.GetControlFromPosition(0, 3)!, 2);

        var upgrade = new Button();
        ConfigureButton(upgrade, "申请购买或升级套餐", Primary, Color.FromArgb(4, 25, 20));
        SetButtonIcon(upgrade, NativeIcon.Upgrade, 18, Color.FromArgb(4, 25, 20));
        // Both buttons open the support dialog with a different category key and subject, so the
        // request is routed by that key.
        upgrade.Click += async (_, _) => await ShowSupportDialogAsync("plan_upgrade", "申请购买或升级套餐");
        layout.Controls.Add(upgrade, 0, 4);
        layout.SetColumnSpan(upgrade, 2);

        var billing = new Button();
        ConfigureButton(billing, "充值与账单客服", Color.FromArgb(31, 90, 132), TextPrimary);
        SetButtonIcon(billing, NativeIcon.Support, 17, TextPrimary);
        billing.Click += async (_, _) => await ShowSupportDialogAsync("billing", "充值或账单问题");
        layout.Controls.Add(billing, 0, 5);
        layout.SetColumnSpan(billing, 2);
        layout.Controls.Add(new Label
        {
            Text = "账户余额和套餐信息已从 Cyvofen 服务实时同步。",
            Dock = DockStyle.Fill,
            ForeColor = TextMuted,
            TextAlign = ContentAlignment.MiddleCenter
        }, 0, 6);
        layout.SetColumnSpan(layout.GetControlFromPosition(0, 6)!, 2);
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// Fills one row of a two-column layout with a muted caption in column 0 and the value in
    /// column 1. AutoEllipsis trims a long value, such as a long e-mail address, instead of
    /// wrapping it out of the 48 px row.
    /// </summary>
    private static void AddAccountRow(TableLayoutPanel layout, int row, string label, string value)
    {
        layout.Controls.Add(new Label
        {
            Text = label,
            Dock = DockStyle.Fill,
            ForeColor = TextMuted,
            TextAlign = ContentAlignment.MiddleLeft
        }, 0, row);
        layout.Controls.Add(new Label
        {
            Text = value,
            Dock = DockStyle.Fill,
            ForeColor = TextPrimary,
            TextAlign = ContentAlignment.MiddleLeft,
            AutoEllipsis = true
        }, 1, row);
    }

    /// <summary>
    /// Builds one padded card with an icon that spans both rows on the left, a muted caption on top
    /// and the value in bold below. The 5 px margin keeps cards in neighbouring cells apart.
    /// </summary>
    private Control SubscriptionMetric(string label, string value, NativeIcon icon)
    {
        var card = CreateCard(new Padding(14));
        card.Margin = new Padding(5);
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 2
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 34));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 27));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        var iconView = new PictureBox
        {
            Image = CreateNativeIcon(icon, 22, Color.FromArgb(67, 211, 238)),
            Dock = DockStyle.Fill,
            SizeMode = PictureBoxSizeMode.CenterImage
        };
        // The generated bitmap is also kept in generatedIcons, next to the other images made by
        // CreateNativeIcon.
        generatedIcons.Add(iconView.Image!);
        layout.Controls.Add(iconView, 0, 0);
        layout.SetRowSpan(iconView, 2);
        layout.Controls.Add(new Label
        {
            Text = label,
            Dock = DockStyle.Fill,
            ForeColor = TextMuted
        }, 1, 0);
        layout.Controls.Add(new Label
        {
            Text = value,
            Dock = DockStyle.Fill,
            ForeColor = TextPrimary,
            Font = new Font(Font.FontFamily, 11F, FontStyle.Bold)
        }, 1, 1);
        card.Controls.Add(layout);
        return card;
    }

    private static bool IsAutoStartEnabled()
    {
        using var key = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run");
        // Only a string value under LanvaNo counts as enabled. A missing key or a value of another
        // type reads as disabled.
        return key?.GetValue("LanvaNo") is string;
    }

    /// <summary>
    /// Turns start-at-login on or off through the current user's Run key, which CreateSubKey opens
    /// or creates when it is missing.
    /// </summary>
    private static void SetAutoStart(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run");
        if (enabled)
        {
            // The executable path is wrapped in quotes so a path with spaces is read as one
            // command.
            key.SetValue("LanvaNo", $"\"{Application.ExecutablePath}\"");
            return;
        }
        // Passing false makes deleting a value that is already absent a no-op instead of throwing.
        key.DeleteValue("LanvaNo", false);
    }

    /// <summary>
    /// Shows the settings form. The failover and tray boxes start from preferences, while the
    /// auto-start box reads the registry each time, because that setting lives only in the Run key.
    /// </summary>
    private void ShowSystemSettingsDialog()
    {
        using var dialog = CreateUtilityDialog("系统设置", new Size(500, 390));
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(30),
            ColumnCount = 1,
            RowCount = 6
        };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 56));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        dialog.Controls.Add(layout);
        layout.Controls.Add(new Label
        {
            Text = "LanvaNo 系统设置",
            Dock = DockStyle.Fill,
            ForeColor = TextPrimary,
            Font = new Font(Font.FontFamily, 15F, FontStyle.Bold)
        }, 0, 0);
        var failover = new CheckBox
        {
            Text = "节点故障时自动选择备用线路",
            Checked = preferences.SmartFailoverEnabled,
            Dock = DockStyle.Fill,
            ForeColor = TextPrimary
        };
        var tray = new CheckBox
        {
            Text = "关闭窗口时继续在系统托盘运行",
            Checked = preferences.CloseWindowToTray,
            Dock = DockStyle.Fill,
            ForeColor = TextPrimary
        };
        var autoStart = new CheckBox
        {
            Text = "登录 Windows 后自动启动 LanvaNo",
            Checked = IsAutoStartEnabled(),
            Dock = DockStyle.Fill,
            ForeColor = TextPrimary
        };
        layout.Controls.Add(failover, 0, 1);
        layout.Controls.Add(tray, 0, 2);
        layout.Controls.Add(autoStart, 0, 3);
        var privacy = new Button();
        ConfigureButton(privacy, "连接记录与隐私设置", Color.FromArgb(31, 56, 92), TextPrimary);
        // Opens connection history on top of this dialog without closing it or saving anything.
        privacy.Click += (_, _) => ShowConnectionHistory();
        layout.Controls.Add(privacy, 0, 4);
        SetButtonIcon(privacy, NativeIcon.History, 17, TextPrimary);
        // Setting DialogResult on the button closes the form with OK when it is clicked; Enter
        // does the same through AcceptButton.
        var save = new Button { DialogResult = DialogResult.OK };
        ConfigureButton(save, "保存设置", Primary, Color.FromArgb(4, 25, 20));
        layout.Controls.Add(save, 0, 5);
        dialog.AcceptButton = save;
        SetButtonIcon(save, NativeIcon.Save, 17, Color.FromArgb(4, 25, 20));
        // Closing or cancelling drops every change made in the dialog.
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        preferences.SmartFailoverEnabled = failover.Checked;
        preferences.CloseWindowToTray = tray.Checked;
        // The main form's failover checkbox is updated too, so it matches the stored preference.
        smartFailoverBox.Checked = failover.Checked;
        SavePreferences();
        // Preferences are saved before the registry is written, so a failure writing the Run key
        // does not lose the saved preferences.
        SetAutoStart(autoStart.Checked);
    }

    /// <summary>
    /// Creates a fixed-size, non-resizable dialog centred on its owner and kept off the taskbar.
    /// The caller owns the returned form and must dispose it, as each caller here does with using.
    /// </summary>
    private static Form CreateUtilityDialog(string title, Size size)
    {
        return new Form
        {
            Text = title,
            BackColor = Background,
            ForeColor = TextPrimary,
            Font = new Font("Microsoft YaHei UI", 10.5F),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            ClientSize = size,
            MaximizeBox = false,
            MinimizeBox = false,
            ShowInTaskbar = false
        };
    }

    private void ShowAboutDialog()
    {
        // The version text comes from Application.ProductVersion at run time.
        MessageBox.Show(
            this,
            "LanvaNo\n\n版本：" + Application.ProductVersion + "\n官网：https://www.product-site.example\n\n基于 WireGuard 的安全网络连接。",
            "关于 LanvaNo",
            MessageBoxButtons.OK,
            MessageBoxIcon.Information
        );
    }

    /// <summary>
    /// Collects credentials in a modal form and hands them to LoginAsync. On cancel it returns
    /// without touching the session, so callers must re-check authenticated.
    /// </summary>
    private async Task ShowLoginDialogAsync()
    {
        // Built directly instead of through CreateUtilityDialog so it uses the main form's font
        // rather than a fixed one.
        using var dialog = new Form
        {
            Text = "登录 LanvaNo",
            BackColor = Background,
            ForeColor = TextPrimary,
            Font = Font,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            ClientSize = new Size(440, 330),
            MaximizeBox = false,
            MinimizeBox = false,
            ShowInTaskbar = false
        };

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(30, 24, 30, 24),
            ColumnCount = 1,
            RowCount = 7,
            BackColor = Background
        };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        dialog.Controls.Add(layout);

        layout.Controls.Add(new Label
        {
            Text = "登录后即可连接安全节点",
            Dock = DockStyle.Fill,
            ForeColor = TextPrimary,
            Font = new Font("Microsoft YaHei UI", 15F, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleLeft
        }, 0, 0);
        var dialogEmail = new TextBox();
        var dialogPassword = new TextBox();
        layout.Controls.Add(FieldLabel("邮箱"), 0, 1);
        ConfigureTextBox(dialogEmail, false, "you@example.com");
        // Pre-filled from the main form's e-mail box, so a repeat login only needs the password.
        dialogEmail.Text = emailBox.Text;
        layout.Controls.Add(dialogEmail, 0, 2);
        layout.Controls.Add(FieldLabel("密码"), 0, 3);
        ConfigureTextBox(dialogPassword, true, "账户密码");
        layout.Controls.Add(dialogPassword, 0, 4);
        var login = new Button { DialogResult = DialogResult.OK };
        ConfigureButton(login, "登录", Primary, Color.FromArgb(4, 25, 20));
        layout.Controls.Add(login, 0, 5);
        layout.Controls.Add(new Label
        {
            Text = "登录信息仅提交给 Cyvofen 控制面，不会写入运行记录。",
            Dock = DockStyle.Fill,
            ForeColor = TextMuted,
            TextAlign = ContentAlignment.TopLeft
        }, 0, 6);
        dialog.AcceptButton = login;
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        // The main form's email and password boxes are filled before LoginAsync runs; the e-mail
        // is trimmed, the password is passed exactly as typed.
        emailBox.Text = dialogEmail.Text.Trim();
        passwordBox.Text = dialogPassword.Text;
        // The dialog's own password box is emptied once its text has been copied across.
        dialogPassword.Clear();
        await LoginAsync();
    }
}
