/*
 * Runs the main window's support-ticket list, the glow painted behind a panel, and the handlers
 * for the region, auto-reconnect and smart-failover controls. A ticket refresh fetches tickets
 * from the service, refills the caller's list and list view, and restores the earlier selection by
 * ticket id. The toggle handlers update the shared reconnect fields or the saved preferences. A
 * region change runs a leak check when connected and a node-status refresh otherwise.
 */
namespace LanvaNo.GUI;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Refills the caller's list in place from the support service. A silent refresh keeps the
    /// status line as it is and swallows errors; otherwise errors propagate to the caller.
    /// </summary>
    private async Task RefreshSupportTicketsAsync(
        List<SupportTicketSnapshot> tickets,
        ListView ticketList,
        RichTextBox details,
        Label statusLabel,
        Button sendReply,
        string? selectTicketId = null,
        bool preserveSelection = false,
        bool silent = false)
    {
        // The selection is remembered by ticket id so it can be restored after the list is
        // rebuilt, falling back to the first item.
        var selectedTicketId = selectTicketId
            ?? (preserveSelection && ticketList.SelectedItems.Count > 0 && ticketList.SelectedItems[0].Tag is string selected
                ? selected
                : "");
        try
        {
            if (!silent) statusLabel.Text = "正在同步工单……";
            // The fetch is awaited before the list or view is touched, so a failed fetch leaves
            // both with their old contents.
            var latest = await GetSupportTicketsAsync();
            // The caller's list is cleared and refilled rather than replaced, so every holder of
            // that reference sees the new tickets.
            tickets.Clear();
            tickets.AddRange(latest);
            ticketList.BeginUpdate();
            ticketList.Items.Clear();
            foreach (var ticket in tickets)
            {
                // The first column shows the status text, with a dot prefix when the ticket has an
                // unread support reply. The Tag keeps the ticket id so the selection can be
                // matched after a rebuild.
                var item = new ListViewItem((HasUnreadSupportReply(ticket) ? "● " : "") + TicketStatusText(ticket.Status))
                {
                    Tag = ticket.Id,
                    ForeColor = TicketStatusColor(ticket)
                };
                item.SubItems.Add(TicketCategoryText(ticket.Category));
                item.SubItems.Add(ticket.Subject);
                // Update times are converted to local time and shown as month-day hour:minute.
                item.SubItems.Add(ticket.UpdatedAt.LocalDateTime.ToString("MM-dd HH:mm"));
                ticketList.Items.Add(item);
            }
            ticketList.EndUpdate();
            if (!silent)
            {
                statusLabel.Text = tickets.Count == 0
                    ? "暂无历史工单"
                    : $"已同步 {tickets.Count} 条 · {DateTime.Now:HH:mm:ss}";
            }
            // If the remembered id is no longer in the list, the first item is chosen instead. An
            // empty list selects nothing and puts placeholder text in the details box.
            var itemToSelect = ticketList.Items.Cast<ListViewItem>()
                .FirstOrDefault(item => item.Tag as string == selectedTicketId)
                ?? ticketList.Items.Cast<ListViewItem>().FirstOrDefault();
            if (itemToSelect is not null)
            {
                itemToSelect.Selected = true;
                itemToSelect.EnsureVisible();
            }
            else
            {
                details.Text = "还没有工单。你可以在左侧直接提交问题。";
            }
            // Replying is allowed only when exactly one ticket ends up selected.
            sendReply.Enabled = ticketList.SelectedItems.Count == 1;
        }
        catch (Exception) when (silent)
        {
            // A background refresh leaves the list as it was; the next tick tries again.
        }
    }

    /// <summary>
    /// The larger, fainter ellipse is drawn first and the smaller one over it. For a panel 1000 px
    /// wide, centerX is 290, and the outer glow fills a 1240×780 rectangle starting at (-330,
    /// -234).
    /// </summary>
    private static void AttachBackdropGlow(Panel panel)
    {
        panel.Paint += (_, args) =>
        {
            args.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            var centerX = (int)(panel.ClientSize.Width * 0.29f);
            var centerY = 156;
            DrawRadialGlow(args.Graphics, new Rectangle(centerX - 620, centerY - 390, 1240, 780), Color.FromArgb(14, 37, 126, 166));
            DrawRadialGlow(args.Graphics, new Rectangle(centerX - 410, centerY - 270, 820, 540), Color.FromArgb(22, 32, 112, 151));
        };
    }

    private bool IsPreferredRegion(RegionOption option)
    {
        // Only the option's id is compared with the stored preferred region.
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
            // The region chosen in the box becomes the reconnect target. The previous target is
            // kept when nothing is selected or the selection is not a RegionOption.
            lastConnectedRegion = (regionBox.SelectedItem as RegionOption)?.Id ?? lastConnectedRegion;
            // A reconnect is expected only if a connection is already up when the box is ticked.
            connectionExpected = connected;
            ResetReconnectBackoff();
            AppendLog("已启用自动恢复连接。");
            return;
        }
        // Unticking drops the expectation of a connection. Both branches reset the backoff, so the
        // next attempt starts from its first delay.
        connectionExpected = false;
        ResetReconnectBackoff();
        AppendLog("自动恢复连接已关闭。");
    }

    private void OnSmartFailoverChanged(object? sender, EventArgs eventArgs)
    {
        // The setting is saved right away instead of waiting for the window to close.
        preferences.SmartFailoverEnabled = smartFailoverBox.Checked;
        SavePreferences();
        AppendLog(smartFailoverBox.Checked ? "已启用智能备用节点。" : "智能备用节点已关闭。");
    }

    private async void OnRegionSelectionChanged(object? sender, EventArgs eventArgs)
    {
        // A live connection gets a leak check for the newly chosen region; otherwise only the node
        // status is refreshed.
        if (connected)
        {
            await RunLeakCheckAsync();
        }
        else
        {
            await RefreshNodeStatusAsync();
        }
    }

    private async void RefreshConnectedRegionAfterSelection()
    {
        // Takes the same connected/disconnected branch as the selection handler, without event
        // arguments.
        if (connected)
        {
            await RunLeakCheckAsync();
        }
        else
        {
            await RefreshNodeStatusAsync();
        }
    }
}
