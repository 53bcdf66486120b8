using System;
using System.Drawing;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace LanvaNo.GUI;

internal sealed partial class MainForm : Form
{
    private async void OnTicketReplyClick(object? sender, EventArgs eventArgs)
    {
        // Does nothing when no ticket is selected or the reply is blank; no message is shown.
        if (ticketList.SelectedItems.Count == 0 ||
            ticketList.SelectedItems[0].Tag is not SupportTicketSnapshot ticket ||
            string.IsNullOrWhiteSpace(replyBox.Text))
        {
            return;
        }
        var message = replyBox.Text.Trim();
        sendReply.Enabled = false;
        replyBox.Enabled = false;
        statusLabel.Text = "正在发送追问……";
        try
        {
            // The message is passed on standard input rather than as an argument, so its length
            // and content are not limited by the command line.
            var result = await RunClientAsync(["ticket-reply", "--ticket", ticket.Id, "--message-stdin"], message);
            if (result.ExitCode != 0)
            {
                throw new InvalidOperationException(result.Output);
            }
            replyBox.Clear();
            statusLabel.Text = "追问已发送";
            await RefreshTicketsAsync();
        }
        catch (Exception error)
        {
            statusLabel.Text = "追问发送失败";
            ShowMessage($"追问发送失败：{ReadableError(error.Message)}", true);
        }
        finally
        {
            replyBox.Enabled = true;
            // The send button is re-enabled only if a ticket is still selected, since the list may
            // have been rebuilt by the refresh.
            sendReply.Enabled = ticketList.SelectedItems.Count > 0;
        }
    }

    private async void OnSubmitTicketClick(object? sender, EventArgs eventArgs)
    {
        // Subject needs at least 2 and description at least 5 characters after trimming.
        if (category.SelectedItem is not TicketCategory selectedCategory ||
            subject.Text.Trim().Length < 2 ||
            message.Text.Trim().Length < 5)
        {
            ShowMessage("请填写完整的问题类型、标题和问题描述。", true);
            return;
        }
        submit.Enabled = false;
        statusLabel.Text = "正在提交工单……";
        // The draft is saved before the request so the text survives a failed or interrupted
        // submit.
        SaveSupportDraft();
        try
        {
            var body = message.Text.Trim();
            var result = await RunClientAsync(
                ["ticket-create", "--category", selectedCategory.Value, "--subject", subject.Text.Trim(), "--request-id", draftRequestId, "--message-stdin"],
                body);
            if (result.ExitCode != 0)
            {
                throw new InvalidOperationException(result.Output);
            }
            // On success the client prints the created ticket as JSON; property names are matched
            // case-insensitively.
            var created = JsonSerializer.Deserialize<SupportTicketSnapshot>(result.Output, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (created is null)
            {
                throw new InvalidOperationException("工单创建响应无效。");
            }
            // Diagnostic upload failure does not fail the ticket: the ticket already exists, so
            // only a suffix is added to the success status.
            var attachmentMessage = "";
            if (includeDiagnostics.Checked)
            {
                try
                {
                    statusLabel.Text = "工单已提交，正在加密上传安全诊断……";
                    var diagnostic = await BuildSupportDiagnosticUploadAsync();
                    var diagnosticResult = await RunClientAsync(
                        ["ticket-diagnostic", "--ticket", created.Id, "--diagnostic-stdin"],
                        JsonSerializer.Serialize(diagnostic));
                    if (diagnosticResult.ExitCode != 0)
                    {
                        attachmentMessage = "；安全诊断暂未上传，可稍后在工单中补充";
                    }
                }
                catch
                {
                    attachmentMessage = "；安全诊断暂未上传，可稍后在工单中补充";
                }
            }
            subject.Clear();
            message.Clear();
            DeleteSupportDraft();
            // A fresh id is made only after a successful create, so a retry after a failure reuses
            // the same request id for the same draft.
            draftRequestId = Guid.NewGuid().ToString("N");
            statusLabel.Text = "提交成功" + attachmentMessage;
            await RefreshTicketsAsync();
        }
        catch (Exception error)
        {
            statusLabel.Text = "提交失败";
            ShowMessage($"工单提交失败：{ReadableError(error.Message)}", true);
        }
        finally
        {
            submit.Enabled = true;
        }
    }

    /// <summary>
    /// Re-entrant calls return at once while a refresh is running; the flag is cleared in finally
    /// even when the client call throws. Errors propagate to the caller.
    /// </summary>
    private async Task RefreshTicketsAsync(bool automatic = false)
    {
        if (reloadingTickets) return;
        reloadingTickets = true;
        refreshTickets.Enabled = false;
        // The current selection is remembered by ticket id so it can be restored after the list is
        // rebuilt, falling back to the first item.
        var selectedTicketId = ticketList.SelectedItems.Count > 0 && ticketList.SelectedItems[0].Tag is SupportTicketSnapshot selected
            ? selected.Id
            : "";
        try
        {
            if (!automatic) statusLabel.Text = "正在同步工单……";
            var result = await RunClientAsync(["tickets"]);
            if (result.ExitCode != 0)
            {
                throw new InvalidOperationException(result.Output);
            }
            var parsed = JsonSerializer.Deserialize<TicketListResponse>(result.Output, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });
            // A null or empty response yields an empty list rather than an error.
            tickets = parsed?.Tickets ?? [];
            ticketList.BeginUpdate();
            ticketList.Items.Clear();
            foreach (var ticket in tickets)
            {
                var item = new ListViewItem((HasUnreadSupportReply(ticket) ? "● " : "") + TicketStatusText(ticket.Status))
                {
                    Tag = ticket,
                    ForeColor = TicketStatusColor(ticket)
                };
                item.SubItems.Add(TicketCategoryText(ticket.Category));
                item.SubItems.Add(ticket.Subject);
                item.SubItems.Add(ticket.UpdatedAt.LocalDateTime.ToString("MM-dd HH:mm"));
                ticketList.Items.Add(item);
            }
            ticketList.EndUpdate();
            statusLabel.Text = tickets.Count == 0
                ? "暂无历史工单"
                : $"已同步 {tickets.Count} 条 · {DateTime.Now:HH:mm:ss}";
            // Selecting an item here raises the list's selection events, which update the details
            // pane; only the empty case sets the text directly.
            var firstItem = ticketList.Items.Cast<ListViewItem>()
                .FirstOrDefault(item => (item.Tag as SupportTicketSnapshot)?.Id == selectedTicketId)
                ?? ticketList.Items.Cast<ListViewItem>().FirstOrDefault();
            if (firstItem is not null)
            {
                firstItem.Selected = true;
                firstItem.EnsureVisible();
            }
            else
            {
                details.Text = "还没有工单。你可以在左侧直接提交问题。";
            }
        }
        finally
        {
            reloadingTickets = false;
            refreshTickets.Enabled = true;
        }
    }

    private static void AttachBackdropGlow(Panel panel)
    {
        panel.Paint += (_, args) =>
        {
            args.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // The glow centre sits at 29% of the panel width, for example x = 290 on a 1000-pixel
            // panel, at a fixed height of 156.
            var centerX = (int)(panel.ClientSize.Width * 0.29f);
            var centerY = 156;
            // The larger, fainter glow is drawn first so the smaller, stronger one layers over it.
            DrawRadialGlow(args.Graphics, new Rectangle(centerX - 620, centerY - 390, 1240, 780), Color.FromArgb(14, 37, 126, 166));
            DrawRadialGlow(args.Graphics, new Rectangle(centerX - 410, centerY - 270, 820, 540), Color.FromArgb(22, 32, 112, 151));
        };
    }

    private Panel BuildHeroConnectArea()
    {
        var heroHost = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.Transparent,
            Padding = new Padding(0)
        };

        heroHost.Paint += (_, args) =>
        {
            args.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            var centerX = heroHost.ClientSize.Width / 2;
            var centerY = heroHost.ClientSize.Height / 2;
            // Three nested glows with alpha rising from 28 to 48 make the centre brightest behind
            // the round button.
            DrawRadialGlow(args.Graphics, new Rectangle(centerX - 330, centerY - 160, 660, 320), Color.FromArgb(28, 37, 126, 166));
            DrawRadialGlow(args.Graphics, new Rectangle(centerX - 230, centerY - 118, 460, 236), Color.FromArgb(38, 32, 112, 151));
            DrawRadialGlow(args.Graphics, new Rectangle(centerX - 142, centerY - 84, 284, 168), Color.FromArgb(48, 27, 96, 134));
        };

        heroConnectButton = new RoundedButton(connectButton.Text)
        {
            Size = new Size(256, 256),
            Font = new Font("Segoe UI Semibold", 28, FontStyle.Bold),
            BackColor = baseBlue,
            HoverBackColor = baseBlueHover,
            ForeColor = textColor,
            TabIndex = 0
        };
        heroConnectButton.Click += async (_, _) => await HandlePrimaryConnectionActionAsync();

        // The hero button replaces the password box and action row, so those are hidden.
        passwordBox.Visible = false;
        actionRow.Visible = false;

        heroHost.Controls.Add(heroConnectButton);
        heroHost.SizeChanged += (_, _) =>
        {
            // Centres the 256-pixel button, clamped to 0 so it never moves to a negative position
            // in a small host.
            heroConnectButton.Location = new Point(
                Math.Max(0, (heroHost.ClientSize.Width - heroConnectButton.Width) / 2),
                Math.Max(0, (heroHost.ClientSize.Height - heroConnectButton.Height) / 2));
            using var circle = new System.Drawing.Drawing2D.GraphicsPath();
            // The ellipse is one pixel smaller than the button so the clipped region fits inside
            // its bounds.
            circle.AddEllipse(new Rectangle(0, 0, heroConnectButton.Width - 1, heroConnectButton.Height - 1));
            // The old region is disposed before it is replaced so repeated resizes do not leak GDI
            // handles.
            heroConnectButton.Region?.Dispose();
            heroConnectButton.Region = new Region(circle);
        };

        return heroHost;
    }

    private bool IsPreferredRegion(RegionOption option)
    {
        return option.Id == preferences.PreferredRegionId;
    }

    private void OnRegionBoxSelectionChanged(object? sender, EventArgs eventArgs)
    {
        OnRegionSelectionChanged();
    }

    private void OnAutoReconnectChanged(object? sender, EventArgs eventArgs)
    {
        if (autoReconnectBox.Checked)
        {
            // Keeps the previous region when nothing is selected in the region box.
            lastConnectedRegion = (regionBox.SelectedItem as RegionOption)?.Id ?? lastConnectedRegion;
            // Reconnection is expected only if a connection is up when the option is turned on.
            connectionExpected = connected;
            ResetReconnectBackoff();
            AppendLog("已启用自动恢复连接。");
            return;
        }
        connectionExpected = false;
        ResetReconnectBackoff();
        AppendLog("自动恢复连接已关闭。");
    }

    private void OnSmartFailoverChanged(object? sender, EventArgs eventArgs)
    {
        preferences.SmartFailoverEnabled = smartFailoverBox.Checked;
        SavePreferences();
        AppendLog(smartFailoverBox.Checked ? "已启用智能备用节点。" : "智能备用节点已关闭。");
    }

    private async void OnRegionSelectionChanged(object? sender, EventArgs eventArgs)
    {
        // While connected, a region change re-runs the leak check; otherwise the node list is
        // refreshed.
        if (connected)
        {
            await RunLeakCheckAsync();
        }
        else
        {
            await RefreshNodesAsync();
        }
    }

    private async void RefreshConnectedRegionAfterSelection()
    {
        if (connected)
        {
            await RunLeakCheckAsync();
        }
        else
        {
            await RefreshNodesAsync();
        }
    }
}
