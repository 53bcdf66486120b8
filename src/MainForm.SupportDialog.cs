/*
 * Builds the client's support windows: a modal ticket dialog, a help-center dialog and a public IP
 * check. The ticket dialog requires sign-in and optionally reads chat-group button settings from a
 * remote config. It then lets the user file a ticket, browse existing tickets with staff replies
 * and post follow-ups. An unsent ticket is kept as a local draft, saved after typing pauses, on
 * category or checkbox changes and on close, and its request id is sent as the Idempotency-Key so
 * a retried submit carries the same key. The ticket list is loaded before the window appears, on
 * demand, and every 30 seconds while it is visible, always into one shared cache. Diagnostics are
 * generated, redacted and hashed, and only their id, hash and summary go out with a ticket.
 */
using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LanvaNo.GUI;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Opens the modal ticket window and completes only after it closes. presetCategory is matched
    /// case-insensitively against the category values. A non-blank presetSubject switches off the
    /// stored draft for this session, as the comment further down explains.
    /// </summary>
    private async Task ShowSupportDialogAsync(string presetCategory = "technical", string presetSubject = "")
    {
        // Sign-in comes first. If the login dialog closes without authenticating, nothing is built
        // and no network call is made.
        if (!authenticated)
        {
            await ShowLoginDialogAsync();
            if (!authenticated)
            {
                return;
            }
        }

        // These defaults for the chat-group button are kept when the config fetch fails, has no
        // "support" object, or holds blank or non-https values.
        var telegramLabel = "Telegram 群组";
        var telegramUrl = "https://t.me/example_support_group";
        // Any failure lands in the empty catch and the dialog still opens with the defaults. This
        // covers network errors, a body that is not JSON, and GetString throwing on an element
        // that is not a string.
        try
        {
            using var document = JsonDocument.Parse(await httpClient.GetStringAsync("https://support-portal.example/api/support-config"));
            if (document.RootElement.TryGetProperty("support", out var support))
            {
                if (support.TryGetProperty("telegramLabel", out var labelElement) &&
                    !string.IsNullOrWhiteSpace(labelElement.GetString()))
                {
                    // Trimming comes after the blank check, so a value of only spaces is rejected
                    // rather than becoming an empty button caption.
                    telegramLabel = labelElement.GetString()!.Trim();
                }

                // Only absolute https URLs replace the default, since the value is passed to
                // OpenWeb.
                if (support.TryGetProperty("telegramUrl", out var urlElement) &&
                    Uri.TryCreate(urlElement.GetString(), UriKind.Absolute, out var uri) &&
                    uri.Scheme == Uri.UriSchemeHttps)
                {
                    telegramUrl = uri.ToString();
                }
            }
        }
        catch
        {
        }

        // The window splits into 42% and 58% columns, with the new-ticket form on the left and the
        // history on the right, under a fixed 58px header row.
        using var dialog = CreateUtilityDialog("在线客服", new Size(940, 680));
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(24),
            ColumnCount = 2,
            RowCount = 2,
            BackColor = Background
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42F));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58F));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 58F));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        dialog.Controls.Add(layout);
        layout.Controls.Add(new Label
        {
            Text = "Cyvofen 在线客服",
            Dock = DockStyle.Fill,
            ForeColor = TextPrimary,
            Font = new Font(Font.FontFamily, 17F, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleLeft
        }, 0, 0);

        // The right side of the header holds a stretching status label and a fixed 108px refresh
        // button. statusLabel is the single progress and error line that every later async step
        // writes to.
        var refreshBar = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            BackColor = Color.Transparent
        };
        refreshBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        refreshBar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 108F));
        var statusLabel = new Label
        {
            Text = "工单会直接发送到管理后台",
            Dock = DockStyle.Fill,
            ForeColor = TextMuted,
            TextAlign = ContentAlignment.MiddleRight
        };
        refreshBar.Controls.Add(statusLabel, 0, 0);
        var refreshTickets = new Button();
        ConfigureButton(refreshTickets, "刷新", Color.FromArgb(31, 56, 92), TextPrimary);
        refreshTickets.Margin = new Padding(10, 7, 0, 7);
        SetButtonIcon(refreshTickets, NativeIcon.Refresh, 15, TextPrimary);
        refreshBar.Controls.Add(refreshTickets, 1, 0);
        layout.Controls.Add(refreshBar, 1, 0);
        var createPanel = CreateCard(new Padding(18));
        createPanel.Margin = new Padding(0, 0, 10, 0);
        // The form has ten rows. Labels and single-line fields have fixed heights, and the message
        // box in row 5 takes all remaining height, followed by the counter, the checkbox and the
        // two action buttons.
        var form = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 10 };
        form.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
        form.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));
        form.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
        form.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));
        form.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
        form.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        form.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));
        form.RowStyles.Add(new RowStyle(SizeType.Absolute, 54F));
        form.RowStyles.Add(new RowStyle(SizeType.Absolute, 58F));
        form.RowStyles.Add(new RowStyle(SizeType.Absolute, 54F));
        createPanel.Controls.Add(form);
        form.Controls.Add(FieldLabel("问题类型"), 0, 0);
        var category = new ComboBox
        {
            Dock = DockStyle.Fill,
            DropDownStyle = ComboBoxStyle.DropDownList,
            BackColor = Color.FromArgb(26, 40, 67),
            ForeColor = TextPrimary,
            FlatStyle = FlatStyle.Flat
        };
        category.Items.AddRange(new object[]
        {
            new TicketCategory("technical", "技术问题"),
            new TicketCategory("account", "账户问题"),
            new TicketCategory("billing", "付款与账单"),
            new TicketCategory("plan_upgrade", "升级套餐"),
            new TicketCategory("feedback", "意见反馈")
        });
        // For example, a preset of "TECHNICAL" selects the technical item, and an unknown value
        // such as "other" falls back to the first item.
        category.SelectedItem = category.Items.Cast<TicketCategory>().FirstOrDefault(item =>
            string.Equals(item.Value, presetCategory, StringComparison.OrdinalIgnoreCase)) ?? category.Items[0];
        form.Controls.Add(category, 0, 1);
        form.Controls.Add(FieldLabel("工单标题"), 0, 2);
        var subject = new TextBox();
        ConfigureTextBox(subject, false, "简要说明问题");
        subject.MaxLength = 120;
        subject.Text = presetSubject;
        form.Controls.Add(subject, 0, 3);
        form.Controls.Add(FieldLabel("问题描述（不要填写密码或私钥）"), 0, 4);
        var message = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ScrollBars = ScrollBars.Vertical,
            BackColor = Color.FromArgb(26, 40, 67),
            ForeColor = TextPrimary,
            BorderStyle = BorderStyle.FixedSingle,
            MaxLength = 3000,
            Font = new Font("Microsoft YaHei UI", 10.5F),
            PlaceholderText = "请说明发生时间、现象和已经尝试过的操作。"
        };
        form.Controls.Add(message, 0, 5);
        var messageCounter = new Label
        {
            Text = "0 / 3000",
            Dock = DockStyle.Fill,
            ForeColor = TextMuted,
            TextAlign = ContentAlignment.MiddleRight
        };
        // The counter counts UTF-16 chars via Text.Length. It is attached before the draft is
        // restored, so a restored message also updates the count.
        message.TextChanged += (_, _) => messageCounter.Text = $"{message.Text.Length.ToString(CultureInfo.InvariantCulture)} / 3000";
        form.Controls.Add(messageCounter, 0, 6);
        // Diagnostics are on by default only for technical presets. A restored draft's own choice
        // overrides this default.
        var includeDiagnostics = new CheckBox
        {
            Text = "附带客户端安全诊断（不包含邮箱、IP、密码、令牌或私钥）",
            Checked = string.Equals(presetCategory, "technical", StringComparison.OrdinalIgnoreCase),
            Dock = DockStyle.Fill,
            ForeColor = TextMuted
        };
        form.Controls.Add(includeDiagnostics, 0, 7);
        var submit = new Button();
        ConfigureButton(submit, "提交工单", Primary, Color.FromArgb(4, 25, 20));
        SetButtonIcon(submit, NativeIcon.Send, 17, Color.FromArgb(4, 25, 20));

        // A preset subject means the caller opened the dialog for a specific issue, so the stored
        // draft is left on disk: not loaded over it, not overwritten or deleted, and its request id
        // not reused.
        var usesStoredDraft = string.IsNullOrWhiteSpace(presetSubject);
        var restoredDraft = usesStoredDraft ? LoadSupportDraft() : null;
        // Reusing the restored id means a draft that failed to submit earlier resends the same
        // Idempotency-Key. A fresh draft gets a GUID in "N" format, which is 32 hex digits with no
        // hyphens.
        var draftRequestId = restoredDraft?.RequestId ?? Guid.NewGuid().ToString("N");
        if (restoredDraft is not null)
        {
            // If the stored category is no longer in the list, the preset choice stays selected
            // instead of the selection being cleared.
            category.SelectedItem = category.Items.Cast<TicketCategory>().FirstOrDefault(item =>
                string.Equals(item.Value, restoredDraft.Category, StringComparison.OrdinalIgnoreCase)) ?? category.SelectedItem;
            subject.Text = restoredDraft.Subject;
            message.Text = restoredDraft.Message;
            includeDiagnostics.Checked = restoredDraft.IncludeDiagnostics;
            statusLabel.Text = "已恢复上次未发送的本地草稿";
        }
        // This debounce timer handles text edits. After 700 ms without a keystroke, it triggers
        // one save.
        using var draftSaveTimer = new System.Windows.Forms.Timer { Interval = 700 };
        // Snapshots all four inputs with the current UTC time, storing "technical" when nothing is
        // selected. It does nothing when a preset subject has switched off the stored draft.
        void SaveCurrentDraft()
        {
            if (!usesStoredDraft)
            {
                return;
            }

            SaveSupportDraft(new SupportDraft(
                draftRequestId,
                (category.SelectedItem as TicketCategory)?.Value ?? "technical",
                subject.Text,
                message.Text,
                includeDiagnostics.Checked,
                DateTimeOffset.UtcNow));
        }
        // Stopping the timer inside Tick makes each burst of typing produce one save, instead of
        // one save every 700 ms.
        draftSaveTimer.Tick += (_, _) =>
        {
            draftSaveTimer.Stop();
            SaveCurrentDraft();
        };
        // Calling Stop then Start restarts the countdown, so typing "abc" quickly saves once, 700
        // ms after "c". These handlers are attached after the restore, so filling the fields from
        // the draft does not rewrite it.
        subject.TextChanged += (_, _) => { draftSaveTimer.Stop(); draftSaveTimer.Start(); };
        message.TextChanged += (_, _) => { draftSaveTimer.Stop(); draftSaveTimer.Start(); };
        // Discrete choices save immediately instead of going through the debounce.
        category.SelectedIndexChanged += (_, _) => SaveCurrentDraft();
        includeDiagnostics.CheckedChanged += (_, _) => SaveCurrentDraft();
        form.Controls.Add(submit, 0, 8);
        var openTelegram = new Button();
        ConfigureButton(openTelegram, telegramLabel, Color.FromArgb(31, 90, 132), TextPrimary);
        SetButtonIcon(openTelegram, NativeIcon.Telegram, 17, TextPrimary);
        // The URL is captured when the dialog opens, so later config changes take effect only the
        // next time it opens.
        openTelegram.Click += (_, _) => OpenWeb(telegramUrl);
        form.Controls.Add(openTelegram, 0, 9);
        layout.Controls.Add(createPanel, 0, 1);

        var historyPanel = CreateCard(new Padding(16));
        historyPanel.Margin = new Padding(10, 0, 0, 0);
        var history = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4 };
        history.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
        history.RowStyles.Add(new RowStyle(SizeType.Percent, 42F));
        history.RowStyles.Add(new RowStyle(SizeType.Percent, 58F));
        history.RowStyles.Add(new RowStyle(SizeType.Absolute, 82F));
        historyPanel.Controls.Add(history);
        history.Controls.Add(new Label
        {
            Text = "我的工单与客服回复",
            Dock = DockStyle.Fill,
            ForeColor = TextPrimary,
            Font = new Font(Font.FontFamily, 12F, FontStyle.Bold)
        }, 0, 0);
        // Each row's Tag holds the ticket id as a string. The menu, selection and reply handlers
        // all use that id to look the ticket up in tickets.
        var ticketList = new ListView
        {
            Dock = DockStyle.Fill,
            View = View.Details,
            FullRowSelect = true,
            MultiSelect = false,
            HideSelection = false,
            BackColor = Color.FromArgb(10, 20, 38),
            ForeColor = TextPrimary,
            BorderStyle = BorderStyle.FixedSingle
        };
        ticketList.Columns.Add("状态", 72);
        ticketList.Columns.Add("类型", 78);
        ticketList.Columns.Add("标题", 210);
        ticketList.Columns.Add("更新时间", 128);
        // tickets is the shared cache that is passed to every RefreshSupportTicketsAsync call. The
        // handlers read replies and details from this cache, not from the list rows.
        var tickets = new List<SupportTicketSnapshot>();
        var ticketMenu = new ContextMenuStrip();
        ticketMenu.Items.Add("复制工单编号", null, (_, _) =>
        {
            // The click does nothing unless exactly one row is selected and its Tag is a string.
            if (ticketList.SelectedItems.Count == 1 && ticketList.SelectedItems[0].Tag is string id)
            {
                Clipboard.SetText(id);
            }
        });
        ticketMenu.Items.Add("复制客服回复", null, (_, _) =>
        {
            if (ticketList.SelectedItems.Count != 1 || ticketList.SelectedItems[0].Tag is not string id)
            {
                return;
            }

            // If the ticket is missing from the cache or its reply is blank, nothing is copied and
            // the clipboard is left unchanged.
            var adminReply = tickets.FirstOrDefault(ticket => ticket.Id == id)?.AdminReply?.Trim();
            if (!string.IsNullOrWhiteSpace(adminReply))
            {
                // The copied text has three lines: a ticket header with the id, a fixed reply
                // heading, and the trimmed reply.
                Clipboard.SetText("工单 " + id + "\n客服回复\n" + adminReply);
            }
        });
        ticketList.ContextMenuStrip = ticketMenu;
        history.Controls.Add(ticketList, 0, 1);
        var details = new RichTextBox
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            BackColor = Color.FromArgb(10, 20, 38),
            ForeColor = Color.FromArgb(205, 218, 236),
            BorderStyle = BorderStyle.FixedSingle,
            Font = new Font("Microsoft YaHei UI", 9.5F)
        };
        history.Controls.Add(details, 0, 2);
        var replyLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            Padding = new Padding(0, 8, 0, 0),
            BackColor = Color.Transparent
        };
        replyLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        replyLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 104F));
        var replyBox = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ScrollBars = ScrollBars.Vertical,
            MaxLength = 4000,
            BackColor = Color.FromArgb(26, 40, 67),
            ForeColor = TextPrimary,
            BorderStyle = BorderStyle.FixedSingle,
            PlaceholderText = "继续追问或补充信息……"
        };
        // The button starts disabled and is enabled once a single ticket is selected.
        var sendReply = new Button { Enabled = false };
        ConfigureButton(sendReply, "发送追问", Color.FromArgb(31, 111, 160), TextPrimary);
        sendReply.Margin = new Padding(8, 0, 0, 0);
        SetButtonIcon(sendReply, NativeIcon.Send, 15, TextPrimary);
        replyLayout.Controls.Add(replyBox, 0, 0);
        replyLayout.Controls.Add(sendReply, 1, 0);
        history.Controls.Add(replyLayout, 0, 3);
        layout.Controls.Add(historyPanel, 1, 1);

        ticketList.SelectedIndexChanged += (_, _) =>
        {
            // A reply needs one selected ticket, whenever the selection changes: under Mono the
            // list reports no selection until its window exists, so the first load cannot tell.
            sendReply.Enabled = ticketList.SelectedItems.Count == 1;
            if (ticketList.SelectedItems.Count != 1 ||
                ticketList.SelectedItems[0].Tag is not string id)
            {
                return;
            }

            // If the id is no longer in the cache, a null ticket is passed to
            // BuildTicketDetailText.
            var ticket = tickets.FirstOrDefault(item => item.Id == id);
            details.Text = BuildTicketDetailText(ticket);
        };
        // A manual refresh uses the same routine and the same shared controls as the initial and
        // timed loads.
        refreshTickets.Click += async (_, _) => await RefreshSupportTicketsAsync(tickets, ticketList, details, statusLabel, sendReply);
        // replyInFlight blocks a second send while one is still awaiting. closingSupport is set on
        // close, so sends that finish late stop writing to the dialog's controls.
        bool replyInFlight = false;
        bool closingSupport = false;
        sendReply.Click += async (_, _) =>
        {
            if (replyInFlight ||
                ticketList.SelectedItems.Count != 1 ||
                ticketList.SelectedItems[0].Tag is not string ticketId)
            {
                return;
            }

            // The length check runs after trimming. For example, " a " becomes one char, so it is
            // refused and the box gets focus back.
            var body = replyBox.Text.Trim();
            if (body.Length < 2)
            {
                statusLabel.Text = "追问内容至少需要 2 个字符";
                replyBox.Focus();
                return;
            }

            try
            {
                replyInFlight = true;
                sendReply.Enabled = false;
                statusLabel.Text = "正在发送追问……";
                // The box is cleared only after the post returns, so a failed post keeps the typed
                // text for a retry.
                await PostTicketReplyAsync(ticketId, body);
                replyBox.Clear();
                // The refresh is inside the same try, so if it fails after a successful post, the
                // send is still reported as failed.
                await RefreshSupportTicketsAsync(tickets, ticketList, details, statusLabel, sendReply, ticketId);
                // If the window closed during the awaits, the status text is left untouched.
                if (!closingSupport)
                {
                    statusLabel.Text = "追问已发送，客服回复后会自动显示";
                }
            }
            catch (Exception ex)
            {
                if (!closingSupport)
                {
                    statusLabel.Text = "追问发送失败";
                    // The button follows the selection again, as the list's handler sets it, so a retry is possible.
                    sendReply.Enabled = ticketList.SelectedItems.Count == 1;
                    MessageBox.Show("追问暂时无法发送：" + ReadableError(ex.Message), "Cyvofen", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            finally
            {
                // Resetting the flag in finally lets another send start after both success and
                // failure.
                replyInFlight = false;
            }
        };
        submit.Click += async (_, _) =>
        {
            // Both inputs are trimmed before the length checks. For example, a subject of "abc "
            // is 3 chars after trimming and is refused, and so is any message under 10 chars.
            var body = message.Text.Trim();
            var title = subject.Text.Trim();
            if (title.Length < 4)
            {
                MessageBox.Show("请用 4 个字以上说明问题标题。", "Cyvofen", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                subject.Focus();
                return;
            }

            if (body.Length < 10)
            {
                MessageBox.Show("请尽量详细描述问题，至少 10 个字。", "Cyvofen", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                message.Focus();
                return;
            }

            // This fallback category is used if nothing is selected.
            var selected = category.SelectedItem as TicketCategory ?? new TicketCategory("technical", "技术问题");
            try
            {
                // Submit stays disabled for the whole attempt, which blocks double submission.
                // Only the catch re-enables it, because a successful submit closes the window.
                submit.Enabled = false;
                statusLabel.Text = "正在提交工单……";
                SupportDiagnosticUpload? diagnostic = null;
                if (includeDiagnostics.Checked)
                {
                    // A null result sends the ticket without a diagnostic. An exception here
                    // aborts the submit through the catch below.
                    diagnostic = await BuildSupportDiagnosticUploadAsync();
                }

                using var request = new HttpRequestMessage(HttpMethod.Post, "https://support-portal.example/api/support");
                // The draft's request id goes in this header, so a retry after a failure or
                // timeout reuses the same key.
                request.Headers.TryAddWithoutValidation("Idempotency-Key", draftRequestId);
                // The body holds the category value, the trimmed subject and message, and the
                // diagnostic's id, hash and summary, but not the report file itself. With no
                // diagnostic, the "diagnostic" property is serialized as null.
                request.Content = new StringContent(JsonSerializer.Serialize(new
                {
                    category = selected.Value,
                    subject = title,
                    message = body,
                    diagnostic = diagnostic is null ? null : new
                    {
                        id = diagnostic.Id,
                        sha256 = diagnostic.Sha256,
                        summary = diagnostic.Summary
                    }
                }), Encoding.UTF8, "application/json");
                using var response = await httpClient.SendAsync(request);
                if (!response.IsSuccessStatusCode)
                {
                    // A non-success status becomes an exception carrying the service's error text,
                    // which the same catch handles as it does network failures.
                    throw new InvalidOperationException(await ReadApiErrorAsync(response, "工单提交失败"));
                }

                // The draft is deleted only after a success status; on any failure it stays, so
                // the same idempotency key is sent on retry. A debounced save still pending would
                // write it back, with the used key, while the confirmation below is open.
                draftSaveTimer.Stop();
                if (usesStoredDraft)
                {
                    DeleteSupportDraft();
                }
                MessageBox.Show("工单已提交。我们会在账户消息和客服管理后台跟进。", "Cyvofen", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Setting OK before Close tells the FormClosed handler not to save the draft
                // again.
                dialog.DialogResult = DialogResult.OK;
                dialog.Close();
            }
            catch (Exception ex)
            {
                statusLabel.Text = "提交失败";
                // Raw exception text passes through ReadableError before the user sees it.
                MessageBox.Show(ReadableError(ex.Message), "Cyvofen", MessageBoxButtons.OK, MessageBoxIcon.Error);
                submit.Enabled = true;
            }
        };
        // The first load is awaited before ShowDialog, so the window appears only after the load
        // finishes or fails. A failure shows in the status line and the details box instead of
        // stopping the dialog.
        try
        {
            await RefreshSupportTicketsAsync(tickets, ticketList, details, statusLabel, sendReply);
        }
        catch (Exception ex)
        {
            statusLabel.Text = "工单同步失败";
            details.Text = "暂时无法读取工单：" + ReadableError(ex.Message);
        }

        // This timer polls every 30 s in the background. It starts only once the window has been
        // shown.
        using var supportRefreshTimer = new System.Windows.Forms.Timer { Interval = 30000 };
        supportRefreshTimer.Tick += async (_, _) =>
        {
            // The tick is skipped when the main form or the dialog is disposed or hidden, which
            // covers ticks that fire during teardown.
            if (!IsDisposed && !dialog.IsDisposed && dialog.Visible)
            {
                // The named flags mark this as a background refresh, unlike the manual refresh and
                // the refresh after a reply.
                await RefreshSupportTicketsAsync(tickets, ticketList, details, statusLabel, sendReply, preserveSelection: true, silent: true);
            }
        };
        // KeyPreview lets the dialog see key presses before the focused control does.
        dialog.KeyPreview = true;
        dialog.KeyDown += (_, keyArgs) =>
        {
            // Ctrl+Enter submits from any field. Plain Enter submits only while the submit button
            // has focus, and Shift+Enter never submits.
            if ((keyArgs.Control && keyArgs.KeyCode == Keys.Enter) ||
                (keyArgs.KeyCode == Keys.Enter && !keyArgs.Control && !keyArgs.Shift && submit.Focused))
            {
                submit.PerformClick();
                keyArgs.Handled = true;
                keyArgs.SuppressKeyPress = true;
            }
        };
        // Starting the timer on Shown means no poll runs before the window exists.
        dialog.Shown += (_, _) => supportRefreshTimer.Start();
        dialog.FormClosed += (_, _) =>
        {
            // Stopping draftSaveTimer cancels any pending debounced save. The direct
            // SaveCurrentDraft below replaces that save, so edits from the last 700 ms are still
            // kept.
            closingSupport = true;
            supportRefreshTimer.Stop();
            draftSaveTimer.Stop();
            // A successful submit closes with OK after deleting the draft; saving again would
            // bring back its request id, which the service has already used.
            if (dialog.DialogResult != DialogResult.OK)
            {
                SaveCurrentDraft();
            }
        };
        // The dialog is modal, so the using-declared timers and the dialog itself are disposed
        // only after this call returns.
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// Walks the whole control tree. Button-like controls and link labels without an accessible
    /// name get one taken from their caption. Labels, panels and picture boxes are removed from the
    /// tab order.
    /// </summary>
    private static void ApplyAccessibilityMetadata(Control parent)
    {
        foreach (Control control in parent.Controls)
        {
            if (string.IsNullOrWhiteSpace(control.AccessibleName))
            {
                // Ampersands are stripped, so a mnemonic caption such as "&Save" becomes the name
                // "Save".
                var label = control.Text.Replace("&", "", StringComparison.Ordinal).Trim();
                // Controls with a blank caption, and controls of any other type, keep their empty
                // name.
                if (label.Length > 0 && control is ButtonBase or LinkLabel)
                {
                    control.AccessibleName = label;
                }
            }

            // Panel also matches derived containers such as TableLayoutPanel, so layout containers
            // lose TabStop too. Their children are still visited.
            if (control is Label or Panel or PictureBox)
            {
                control.TabStop = false;
            }
            // The recursion reaches nested children at any depth, not only the direct children.
            ApplyAccessibilityMetadata(control);
        }
    }

    /// <summary>
    /// Builds the metadata attached to a ticket. The id is the report's file name, the hash is a
    /// lowercase 64-char SHA-256 hex string of the redacted bytes, and the summary is built from
    /// the same redacted bytes. Returns null when redaction yields null.
    /// </summary>
    private async Task<SupportDiagnosticUpload?> BuildSupportDiagnosticUploadAsync()
    {
        // The report is created on a thread-pool thread so the UI stays responsive. Task.Run
        // unwraps the async delegate and yields the report path.
        var reportPath = await Task.Run(CreateDiagnosticReportAsync);
        // The id is the bare file name, so a path ending in name.ext gives "name".
        var id = Path.GetFileNameWithoutExtension(reportPath);
        try
        {
            var bytes = await File.ReadAllBytesAsync(reportPath);
            var redacted = RedactedSupportDiagnosticBytes(bytes);
            if (redacted is null)
            {
                return null;
            }
            // The hash and the summary both use the redacted bytes, so the hash describes exactly
            // the content that was summarized, not the raw report.
            var hash = Convert.ToHexString(SHA256.HashData(redacted)).ToLowerInvariant();
            return new SupportDiagnosticUpload(id, hash, LocalizedDiagnosticSummary(redacted));
        }
        finally
        {
            // The temporary report is deleted on every exit from the try, including the null
            // return and read errors. A failed delete is ignored so it cannot replace the result.
            try { File.Delete(reportPath); } catch { }
        }
    }

    /// <summary>
    /// Opens a modal help window. A topic list on the left drives a read-only text pane on the
    /// right, and a bottom bar offers diagnostic export, support and close.
    /// </summary>
    private void ShowHelpCenterDialog()
    {
        using var dialog = CreateUtilityDialog("帮助中心", new Size(760, 520));
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24), ColumnCount = 2, RowCount = 2 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 220F));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 62F));
        dialog.Controls.Add(layout);
        var topics = new ListBox
        {
            Dock = DockStyle.Fill,
            BackColor = Card,
            ForeColor = TextPrimary,
            BorderStyle = BorderStyle.FixedSingle,
            Font = new Font("Microsoft YaHei UI", 11F)
        };
        // Each key serves as both the list entry and the lookup key, so a topic's title and its
        // text must be edited together here.
        var helpTopics = new Dictionary<string, string>
        {
            ["快速连接"] = "登录账户后选择“智能推荐”线路，点击中央连接按钮。连接成功后，下载和上传计数会持续变化。",
            ["连接速度较慢"] = "先点击“刷新测速”，优先选择延迟较低的线路。部分网络会限制 UDP，客户端会自动切换到 TCP/TLS 备用通道。",
            ["只有上传没有下载"] = "新版会执行真实联网检查；如果 UDP 无法接收，会自动尝试备用通道。仍无数据时请导出诊断并提交技术工单。",
            ["更换线路"] = "断开当前连接后选择其他节点。开启“节点故障时智能切换”可在当前线路异常时自动更换。",
            ["账户与订阅"] = "点击窗口顶部的订阅状态或钱包图标，可在客户端内查看套餐、到期时间、余额和带宽权益。",
            ["安全与隐私"] = "“保护预检”检查本机安全能力；连接后可执行泄漏自检。密码和设备私钥不会写入普通日志。",
            ["诊断与客服"] = "使用“导出诊断”生成本机诊断文件，然后在原生在线客服中提交工单，说明问题发生时间。"
        };
        topics.Items.AddRange(helpTopics.Keys.Cast<object>().ToArray());
        var content = new RichTextBox
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            BackColor = Color.FromArgb(10, 20, 38),
            ForeColor = Color.FromArgb(215, 226, 242),
            BorderStyle = BorderStyle.FixedSingle,
            Font = new Font("Microsoft YaHei UI", 11F)
        };
        topics.SelectedIndexChanged += (_, _) =>
        {
            if (topics.SelectedItem is string key)
            {
                // The pane shows the title, a blank line, and then the topic text.
                content.Text = key + "\n\n" + helpTopics[key];
            }
        };
        // The index is set after the handler is attached, so the first topic is displayed when the
        // window opens.
        topics.SelectedIndex = 0;
        layout.Controls.Add(topics, 0, 0);
        layout.Controls.Add(content, 1, 0);
        var bar = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1 };
        bar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333F));
        bar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333F));
        bar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333F));
        var export = new Button();
        ConfigureButton(export, "导出诊断", Color.FromArgb(31, 56, 92), TextPrimary);
        SetButtonIcon(export, NativeIcon.Diagnostic, 17, TextPrimary);
        export.Click += async (_, _) => await ExportDiagnosticsAsync();
        var support = new Button();
        ConfigureButton(support, "在线客服", Color.FromArgb(31, 111, 160), TextPrimary);
        SetButtonIcon(support, NativeIcon.Support, 17, TextPrimary);
        // Opens the ticket dialog as a second modal window on top of this one. It uses the default
        // category and no preset subject, so the stored draft is used.
        support.Click += async (_, _) => await ShowSupportDialogAsync();
        // With DialogResult set to OK, this button closes the modal dialog without needing a
        // handler. Because it is also the AcceptButton, Enter does the same.
        var close = new Button { DialogResult = DialogResult.OK };
        ConfigureButton(close, "关闭", Color.FromArgb(68, 83, 110), TextPrimary);
        SetButtonIcon(close, NativeIcon.Close, 15, TextPrimary);
        bar.Controls.Add(export, 0, 0);
        bar.Controls.Add(support, 1, 0);
        bar.Controls.Add(close, 2, 0);
        layout.Controls.Add(bar, 0, 1);
        // The bar spans both columns, below the list and the text pane.
        layout.SetColumnSpan(bar, 2);
        dialog.AcceptButton = close;
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// Shows the public address that an external echo service reports. The note added to it depends
    /// on whether the VPN is connected.
    /// </summary>
    private async Task ShowPublicIPAsync()
    {
        await RunBusyAsync("正在检测出口 IP……", async () =>
        {
            // GetProperty throws when "ip" is missing, and RunBusyAsync decides how that failure
            // is shown. A JSON null for "ip" gives the fallback label instead.
            using var document = JsonDocument.Parse(await httpClient.GetStringAsync("https://api64.ipify.org?format=json"));
            var ip = document.RootElement.GetProperty("ip").GetString() ?? "未知";
            ShowMessage("当前公网出口 IP：" + ip + "\n\n" + (connected ? "VPN 已连接，此地址应当是所选节点出口。" : "VPN 未连接，此地址是当前本地网络出口。"), false);
        });
    }
}
