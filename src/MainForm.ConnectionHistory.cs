/*
 * Re-checks the connected route against other entry candidates, turns traffic counters into chart
 * rates, and keeps an optional local log of past connection sessions.
 * TryOptimizeConnectedRouteAsync measures the candidates again and reconnects only after the same
 * better route has won two checks in a row. TrackConnectionStatus is fed each status poll and
 * keeps one open session in activeConnection. FinalizeConnectionRecord turns that session into a
 * ConnectionRecord at the front of connectionHistory, and SaveConnectionHistory writes the list as
 * JSON. ShowConnectionHistory opens a modal dialog that edits the same preferences and list, with
 * summary and CSV export helpers.
 */
using System.Text;
using System.Text.Json;

namespace LanvaNo.GUI;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Sets the in-progress flag and pushes the next attempt two minutes ahead before the first
    /// await. The finally block clears the flag on every exit, including the early returns and
    /// exceptions.
    /// </summary>
    private async Task TryOptimizeConnectedRouteAsync()
    {
        routeOptimizationInProgress = true;
        nextRouteOptimizationAt = DateTimeOffset.UtcNow.AddMinutes(2);
        try
        {
            // Looks in allRegionOptions first and falls back to the region combo box items.
            var region = allRegionOptions.FirstOrDefault(option => option.Id == lastConnectedRegion)
                ?? regionBox.Items.Cast<RegionOption>().FirstOrDefault(option => option.Id == lastConnectedRegion);
            // Needs at least two candidates so that there is an alternative, and a known connected
            // route to compare against.
            if (region == null || region.EntryCandidates.Count < 2 || string.IsNullOrWhiteSpace(connectedRouteId))
            {
                return;
            }

            // Each element pairs a Candidate with its Measurement. When no element matches,
            // FirstOrDefault returns the default pair, so the checks below test .Candidate for
            // null rather than the pair itself.
            var measurements = await MeasureEntryCandidatesAsync(region, force: true);
            var connectedMeasurement = measurements.FirstOrDefault(item => item.Candidate.RouteId == connectedRouteId);
            // The best candidate is the lowest score among candidates that returned a latency.
            // Ties go to the lower UtilizationPercent.
            var bestMeasurement = measurements
                .Where(item => item.Measurement.LatencyMs.HasValue)
                .OrderBy(item => CandidateRouteScore(item.Candidate, item.Measurement))
                .ThenBy(item => item.Candidate.UtilizationPercent)
                .FirstOrDefault();
            // Drops any pending confirmation when the connected route wasn't measured, nothing was
            // reachable, or the connected route is already the best.
            if (connectedMeasurement.Candidate == null || bestMeasurement.Candidate == null || connectedMeasurement.Measurement.LatencyMs == null ||
                bestMeasurement.Candidate.RouteId == connectedRouteId)
            {
                pendingOptimizedRouteId = "";
                pendingOptimizedRouteConfirmations = 0;
                return;
            }

            var currentRouteScore = CandidateRouteScore(connectedMeasurement.Candidate, connectedMeasurement.Measurement);
            var bestRouteScore = CandidateRouteScore(bestMeasurement.Candidate, bestMeasurement.Measurement);
            // The threshold is the larger of 35 ms and 18% of the current score. With a current
            // score of 300, the threshold is 54, so a best score of 250 (improvement 50) is not
            // enough. With a current score of 150, the threshold is 35.
            var improvementMs = currentRouteScore - bestRouteScore;
            var requiredImprovementMs = Math.Max(35, currentRouteScore * 0.18);
            // Packet loss can override the latency rule. A connected route at 25% loss beats this
            // test against a best route at 5% (a 20-point gap), but not against one at 12% (a
            // 13-point gap).
            var currentLossIsMuchWorse = connectedMeasurement.Measurement.PacketLossPercent >= 20 &&
                connectedMeasurement.Measurement.PacketLossPercent - bestMeasurement.Measurement.PacketLossPercent >= 15;
            // A check that does not qualify resets the confirmation streak, so the two
            // confirmations must come from consecutive runs.
            if (improvementMs < requiredImprovementMs && !currentLossIsMuchWorse)
            {
                pendingOptimizedRouteId = "";
                pendingOptimizedRouteConfirmations = 0;
                return;
            }

            // A repeat winner adds to the count, and a different winner restarts the count at 1.
            // With the two-minute spacing set above, the earliest switch comes on the second
            // qualifying run.
            if (pendingOptimizedRouteId == bestMeasurement.Candidate.RouteId)
            {
                pendingOptimizedRouteConfirmations++;
            }
            else
            {
                pendingOptimizedRouteId = bestMeasurement.Candidate.RouteId;
                pendingOptimizedRouteConfirmations = 1;
            }

            AppendLog($"动态选路复核 {pendingOptimizedRouteConfirmations}/2：{connectedRouteDescription} {connectedMeasurement.Measurement.LatencyMs} ms → {bestMeasurement.Candidate.RouteDescription} {bestMeasurement.Measurement.LatencyMs} ms。");
            // The first qualifying check only logs a notice and waits.
            if (pendingOptimizedRouteConfirmations < 2)
            {
                return;
            }

            // Records the winning probe on the region before reconnecting.
            ApplyRouteProbe(region, bestMeasurement.Candidate, bestMeasurement.Measurement);
            // The old description and latency are read before ConnectWithFailoverAsync, so the log
            // shows the route being left.
            var oldRoute = connectedRouteDescription;
            // Prefers the stored full-path estimate. A value of 0 or less falls back to estimating
            // from the fresh measurement.
            var oldTotalLatency = connectedEstimatedPathLatencyMs > 0
                ? connectedEstimatedPathLatencyMs
                : EstimateFullPathLatency(connectedMeasurement.Candidate, connectedMeasurement.Measurement);
            var newTotalLatency = EstimateFullPathLatency(bestMeasurement.Candidate, bestMeasurement.Measurement);
            AppendLog($"线路质量持续更优，自动切换：{oldRoute}（预计 {oldTotalLatency} ms）→ {bestMeasurement.Candidate.RouteDescription}（预计 {newTotalLatency} ms）。");
            await ConnectWithFailoverAsync(region, false, true);
            // After a switch, the next check waits five minutes instead of two.
            lastRouteOptimizationSwitchAt = DateTimeOffset.UtcNow;
            nextRouteOptimizationAt = lastRouteOptimizationSwitchAt.AddMinutes(5);
            await RefreshConnectionTelemetryAsync();
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed. The two-minute next attempt set at the start
            // stays in effect.
            AppendLog("动态线路优化暂未完成：" + ex.Message);
        }
        finally
        {
            routeOptimizationInProgress = false;
        }
    }


    /// <summary>
    /// Converts cumulative byte counters into Mbps using the time since the previous sample.
    /// </summary>
    private void UpdateTrafficChart(ConnectionStatus status)
    {
        var now = DateTimeOffset.UtcNow;
        // On the first sample, or when either counter goes backwards, the method re-bases and
        // plots zero. This guard also keeps the subtractions below from going negative.
        if (previousTrafficSampleAt == DateTimeOffset.MinValue || status.ReceiveBytes < previousTrafficReceiveBytes || status.SendBytes < previousTrafficSendBytes)
        {
            previousTrafficReceiveBytes = status.ReceiveBytes;
            previousTrafficSendBytes = status.SendBytes;
            previousTrafficSampleAt = now;
            trafficChart.AddSample(0, 0, true);
            return;
        }

        // The elapsed time is clamped to at least 0.25 s, so two samples 0.1 s apart are computed
        // as if 0.25 s apart.
        var elapsedSeconds = Math.Max(0.25, (now - previousTrafficSampleAt).TotalSeconds);
        // Bytes times 8, divided by seconds, divided by 1,000,000. For example, 2,500,000 bytes
        // over 2 s gives 10 Mbps.
        var downloadMbps = (status.ReceiveBytes - previousTrafficReceiveBytes) * 8.0 / elapsedSeconds / 1_000_000;
        var uploadMbps = (status.SendBytes - previousTrafficSendBytes) * 8.0 / elapsedSeconds / 1_000_000;
        previousTrafficReceiveBytes = status.ReceiveBytes;
        previousTrafficSendBytes = status.SendBytes;
        previousTrafficSampleAt = now;
        trafficChart.AddSample(downloadMbps, uploadMbps, true);
    }

    /// <summary>
    /// Called per status update. It opens, updates or closes the single in-progress session.
    /// </summary>
    private void TrackConnectionStatus(ConnectionStatus status)
    {
        if (!preferences.ConnectionHistoryEnabled)
        {
            activeConnection = null;
            return;
        }

        // A disconnect closes the open session with an interruption reason. With no open session,
        // it does nothing.
        if (!status.Connected)
        {
            if (activeConnection != null)
            {
                FinalizeConnectionRecord("连接中断");
            }
            return;
        }

        // A change of RegionId closes the old session with a node-switch reason and starts a new
        // one.
        if (activeConnection == null || activeConnection.RegionId != status.RegionId)
        {
            if (activeConnection != null)
            {
                FinalizeConnectionRecord("切换节点");
            }
            // Uses the display name from the combo box, or the raw id when no item matches.
            var regionName = regionBox.Items.Cast<RegionOption>()
                .FirstOrDefault(option => option.Id == status.RegionId)?.Name ?? status.RegionId;
            // ConnectedAt is used only when its year is after 2000, which rejects default or unset
            // timestamps. Otherwise the session starts now.
            var startedAt = status.ConnectedAt is { Year: > 2000 } connectedAt
                ? connectedAt.ToUniversalTime()
                : DateTimeOffset.UtcNow;
            // historyRecordingStartedAt is set when recording is switched on in the dialog. It
            // clamps the start so that time connected before enabling isn't counted. It is then
            // reset, so only the first session after enabling is clamped.
            if (historyRecordingStartedAt > startedAt)
            {
                startedAt = historyRecordingStartedAt;
            }
            activeConnection = new ActiveConnection(status.RegionId, regionName, startedAt);
            historyRecordingStartedAt = DateTimeOffset.MinValue;
        }

        // The counters are overwritten each poll, so the record keeps the last cumulative values
        // seen.
        activeConnection.ReceiveBytes = status.ReceiveBytes;
        activeConnection.SendBytes = status.SendBytes;
    }

    /// <summary>
    /// Returns without effect when there is no open session. When history has been disabled, it
    /// discards the session instead of storing it.
    /// </summary>
    private void FinalizeConnectionRecord(string ending)
    {
        if (activeConnection == null)
        {
            return;
        }
        if (!preferences.ConnectionHistoryEnabled)
        {
            activeConnection = null;
            return;
        }

        // Inserting at index 0 keeps the list newest first, so trimming from index 30 drops the
        // oldest entries.
        connectionHistory.Insert(0, new ConnectionRecord(
            activeConnection.RegionId,
            activeConnection.RegionName,
            activeConnection.StartedAt,
            DateTimeOffset.UtcNow,
            activeConnection.ReceiveBytes,
            activeConnection.SendBytes,
            ending));
        if (connectionHistory.Count > 30)
        {
            connectionHistory.RemoveRange(30, connectionHistory.Count - 30);
        }
        activeConnection = null;
        SaveConnectionHistory();
    }

    /// <summary>
    /// When history is disabled, any file on disk is deleted instead of being read.
    /// </summary>
    private void LoadConnectionHistory()
    {
        try
        {
            if (!preferences.ConnectionHistoryEnabled)
            {
                DeleteConnectionHistoryFile();
                return;
            }
            if (!File.Exists(connectionHistoryPath))
            {
                return;
            }
            // Property names are matched case-insensitively, and a JSON null becomes an empty
            // list.
            connectionHistory = JsonSerializer.Deserialize<List<ConnectionRecord>>(
                File.ReadAllText(connectionHistoryPath, Encoding.UTF8),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? [];
            // Pruning and saving right after loading rewrites the file with expired entries
            // already removed.
            PruneConnectionHistory();
            SaveConnectionHistory();
        }
        catch
        {
            // Any failure, such as malformed JSON or a read error, leaves an empty list in memory
            // without logging.
            connectionHistory = [];
        }
    }

    private void SaveConnectionHistory()
    {
        try
        {
            // An empty or disabled history deletes the file instead of writing an empty list.
            if (!preferences.ConnectionHistoryEnabled || connectionHistory.Count == 0)
            {
                DeleteConnectionHistoryFile();
                return;
            }
            // Pruning uses the current retention days, which can empty the list, so the count is
            // checked again.
            PruneConnectionHistory();
            if (connectionHistory.Count == 0)
            {
                DeleteConnectionHistoryFile();
                return;
            }
            // Temporary file, then moved over the real one, so an interrupted write leaves the
            // previous file in place.
            WriteJsonFile(connectionHistoryPath, connectionHistory);
        }
        catch (Exception ex)
        {
            AppendLog("保存连接记录失败：" + ex.Message);
        }
    }

    /// <summary>
    /// Keeps records that ended within the retention window, newest first, and at most 30. With 7
    /// days retention, a record that ended 8 days ago is dropped. This replaces the list instance
    /// rather than editing it in place.
    /// </summary>
    private void PruneConnectionHistory()
    {
        var cutoff = DateTimeOffset.UtcNow.AddDays(-preferences.ConnectionHistoryRetentionDays);
        connectionHistory = connectionHistory
            .Where(record => record.EndedAt >= cutoff)
            .OrderByDescending(record => record.EndedAt)
            .Take(30)
            .ToList();
    }

    /// <summary>
    /// Also clears the in-memory list, so every path that deletes the file leaves connectionHistory
    /// empty. Any leftover temporary file is removed as well.
    /// </summary>
    private void DeleteConnectionHistoryFile()
    {
        connectionHistory.Clear();
        var temporaryPath = connectionHistoryPath + ".tmp";
        if (File.Exists(temporaryPath))
        {
            File.Delete(temporaryPath);
        }
        if (File.Exists(connectionHistoryPath))
        {
            File.Delete(connectionHistoryPath);
        }
    }

    /// <summary>
    /// Builds a modal dialog with five rows: a notice, the options, the monthly summary, the record
    /// list and the buttons. Its handlers change preferences and connectionHistory directly, then
    /// refresh the summary, the records text and the button states.
    /// </summary>
    private void ShowConnectionHistory()
    {
        using var dialog = new Form
        {
            Text = "LanvaNo 连接记录",
            Icon = Icon,
            BackColor = Background,
            ForeColor = TextPrimary,
            Font = Font,
            StartPosition = FormStartPosition.CenterParent,
            MinimumSize = new Size(760, 480),
            Size = new Size(900, 600)
        };
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(18),
            ColumnCount = 1,
            RowCount = 5
        };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 72));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
        dialog.Controls.Add(layout);
        layout.Controls.Add(new Label
        {
            Text = "本地记录完全可选；不记录访问网站、DNS、真实 IP、密码或密钥。",
            ForeColor = TextMuted,
            Dock = DockStyle.Fill
        }, 0, 0);
        var optionLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 3
        };
        optionLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45));
        optionLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
        optionLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30));
        var enabledBox = new CheckBox
        {
            Text = "保存本地连接记录",
            Checked = preferences.ConnectionHistoryEnabled,
            ForeColor = TextPrimary,
            Dock = DockStyle.Fill,
            Padding = new Padding(4, 0, 0, 0)
        };
        var retentionLabel = new Label
        {
            Text = "保留期限：",
            ForeColor = TextMuted,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft
        };
        var retentionBox = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(26, 40, 67),
            ForeColor = TextPrimary
        };
        retentionBox.Items.AddRange(["7 天", "30 天", "90 天"]);
        // Formats the stored days into the item text. A value other than 7, 30 or 90 matches no
        // item and leaves nothing selected. This runs before the SelectedIndexChanged handler is
        // attached, so it does not trigger a save.
        retentionBox.SelectedItem = $"{preferences.ConnectionHistoryRetentionDays} 天";
        optionLayout.Controls.Add(enabledBox, 0, 0);
        optionLayout.Controls.Add(retentionLabel, 1, 0);
        optionLayout.Controls.Add(retentionBox, 2, 0);
        layout.Controls.Add(optionLayout, 0, 1);
        var summaryLabel = new Label
        {
            Text = ConnectionHistorySummary(),
            ForeColor = Primary,
            BackColor = Color.FromArgb(15, 55, 48),
            Dock = DockStyle.Fill,
            Padding = new Padding(14, 10, 10, 8),
            Font = new Font("Microsoft YaHei UI", 10.5F, FontStyle.Bold)
        };
        layout.Controls.Add(summaryLabel, 0, 2);
        var recordsBox = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(10, 20, 38),
            ForeColor = TextPrimary,
            BorderStyle = BorderStyle.None,
            Font = new Font("Microsoft YaHei UI", 10.5F),
            Text = ConnectionHistoryText()
        };
        layout.Controls.Add(recordsBox, 0, 3);
        var buttonLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 3
        };
        buttonLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33F));
        buttonLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33F));
        buttonLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.34F));
        var exportButton = new Button();
        ConfigureButton(exportButton, "导出 CSV", Color.FromArgb(31, 111, 235), TextPrimary);
        exportButton.Margin = new Padding(0, 8, 8, 0);
        // Export and clear are available only while records exist.
        exportButton.Enabled = connectionHistory.Count > 0;
        exportButton.Click += (_, _) => ExportConnectionHistoryCsv(dialog);
        var clearButton = new Button();
        ConfigureButton(clearButton, "清空本地记录", Color.FromArgb(130, 45, 55), TextPrimary);
        clearButton.Margin = new Padding(8, 8, 8, 0);
        clearButton.Enabled = connectionHistory.Count > 0;
        clearButton.Click += (_, _) =>
        {
            if (MessageBox.Show(dialog, "确定清空全部本地连接记录吗？此操作不可恢复。", "清空连接记录",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                return;
            }
            // With the list empty, SaveConnectionHistory deletes the file.
            connectionHistory.Clear();
            SaveConnectionHistory();
            recordsBox.Text = ConnectionHistoryText();
            summaryLabel.Text = ConnectionHistorySummary();
            exportButton.Enabled = false;
            clearButton.Enabled = false;
            AppendLog("本地连接记录已清空。");
        };
        var closeButton = new Button();
        ConfigureButton(closeButton, "关闭", Color.FromArgb(68, 83, 110), TextPrimary);
        closeButton.Margin = new Padding(8, 8, 0, 0);
        closeButton.Click += (_, _) => dialog.Close();
        buttonLayout.Controls.Add(exportButton, 0, 0);
        buttonLayout.Controls.Add(clearButton, 1, 0);
        buttonLayout.Controls.Add(closeButton, 2, 0);
        layout.Controls.Add(buttonLayout, 0, 4);
        retentionBox.Enabled = enabledBox.Checked;
        var restoringEnabledBox = false;
        enabledBox.CheckedChanged += (_, _) =>
        {
            // Declining resets the box to checked, which raises this handler again. That second
            // pass is skipped, so the running session's record and count are kept.
            if (restoringEnabledBox)
            {
                return;
            }
            if (!enabledBox.Checked && MessageBox.Show(dialog,
                "关闭连接记录会立即清空已有本地记录，并停止当前会话统计。是否继续？", "关闭连接记录",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                restoringEnabledBox = true;
                enabledBox.Checked = true;
                restoringEnabledBox = false;
                return;
            }
            // Either way, the open session is dropped. Enabling stamps the current time, so the
            // next session counts only from this moment (see TrackConnectionStatus).
            preferences.ConnectionHistoryEnabled = enabledBox.Checked;
            retentionBox.Enabled = enabledBox.Checked;
            activeConnection = null;
            historyRecordingStartedAt = enabledBox.Checked ? DateTimeOffset.UtcNow : DateTimeOffset.MinValue;
            if (!enabledBox.Checked)
            {
                // With recording now disabled, the save deletes the file.
                connectionHistory.Clear();
                SaveConnectionHistory();
            }
            SavePreferences();
            recordsBox.Text = ConnectionHistoryText();
            summaryLabel.Text = ConnectionHistorySummary();
            exportButton.Enabled = enabledBox.Checked && connectionHistory.Count > 0;
            clearButton.Enabled = enabledBox.Checked && connectionHistory.Count > 0;
            AppendLog(enabledBox.Checked ? "本地连接记录已开启，将从当前时刻开始统计。" : "本地连接记录已关闭并清空。");
        };
        retentionBox.SelectedIndexChanged += (_, _) =>
        {
            // Reads the leading number of the item text, for example "30 天" gives 30. An
            // unparsable item is ignored.
            if (retentionBox.SelectedItem is not string selected ||
                !int.TryParse(selected.Split(' ')[0], out var days))
            {
                return;
            }
            preferences.ConnectionHistoryRetentionDays = days;
            PruneConnectionHistory();
            SaveConnectionHistory();
            SavePreferences();
            recordsBox.Text = ConnectionHistoryText();
            summaryLabel.Text = ConnectionHistorySummary();
            exportButton.Enabled = connectionHistory.Count > 0;
            clearButton.Enabled = connectionHistory.Count > 0;
        };
        // Blocks until the dialog closes. The using declaration then disposes it.
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// Totals the current calendar month in local time. Returns a fixed notice when history is
    /// disabled.
    /// </summary>
    private string ConnectionHistorySummary()
    {
        if (!preferences.ConnectionHistoryEnabled)
        {
            return "本地连接记录已关闭，不会保存连接时间或流量统计。";
        }
        var now = DateTimeOffset.Now;
        var monthStart = new DateTimeOffset(now.Year, now.Month, 1, 0, 0, 0, now.Offset);
        // Records are assigned to a month by their local start time. A session that started before
        // midnight on the last day of the previous month is left out entirely.
        var recordsInMonth = connectionHistory
            .Where(record => record.StartedAt.ToLocalTime() >= monthStart)
            .ToArray();
        var totalTicks = 0L;
        foreach (var record in recordsInMonth)
        {
            // Negative spans count as zero, and the running total stops at long.MaxValue instead
            // of wrapping.
            var ticks = Math.Max(0, (record.EndedAt - record.StartedAt).Ticks);
            totalTicks = totalTicks > long.MaxValue - ticks ? long.MaxValue : totalTicks + ticks;
        }
        var totalConnected = TimeSpan.FromTicks(totalTicks);
        var receive = recordsInMonth.Aggregate(0UL, (total, record) => SaturatingAdd(total, record.ReceiveBytes));
        var send = recordsInMonth.Aggregate(0UL, (total, record) => SaturatingAdd(total, record.SendBytes));
        // Shows hours and minutes from one hour upward, for example 95 minutes as 1 hour 35
        // minutes. Below one hour it shows minutes only.
        var duration = totalConnected.TotalHours >= 1
            ? $"{(int)totalConnected.TotalHours} 小时 {totalConnected.Minutes} 分钟"
            : $"{(int)totalConnected.TotalMinutes} 分钟";
        return $"本月汇总：{recordsInMonth.Length} 次连接\u3000累计 {duration}\n下载 {FormatBytes(receive)}\u3000上传 {FormatBytes(send)}";
    }

    /// <summary>
    /// Writes every in-memory record, newest first, to a user-chosen CSV file.
    /// </summary>
    private void ExportConnectionHistoryCsv(IWin32Window owner)
    {
        if (connectionHistory.Count == 0)
        {
            ShowMessage("当前没有可导出的连接记录。", true);
            return;
        }
        using var dialog = new SaveFileDialog
        {
            Title = "导出 LanvaNo 连接记录",
            Filter = "CSV 表格 (*.csv)|*.csv",
            FileName = $"LanvaNo-Connection-History-{DateTime.Now:yyyyMMdd-HHmmss}.csv",
            AddExtension = true,
            DefaultExt = "csv",
            OverwritePrompt = true
        };
        if (dialog.ShowDialog(owner) != DialogResult.OK)
        {
            return;
        }
        var lines = new List<string>
        {
            "开始时间,结束时间,节点名称,节点ID,时长秒,下载字节,上传字节,结束原因"
        };
        // Text fields go through CsvCell. The numeric columns are written unquoted, with the
        // duration truncated to whole seconds and never below zero.
        lines.AddRange(connectionHistory.Select(record => string.Join(",",
            CsvCell(record.StartedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss")),
            CsvCell(record.EndedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss")),
            CsvCell(record.RegionName), CsvCell(record.RegionId),
            Math.Max(0, (long)(record.EndedAt - record.StartedAt).TotalSeconds).ToString(),
            record.ReceiveBytes.ToString(), record.SendBytes.ToString(), CsvCell(record.Ending))));
        try
        {
            // Uses CRLF line endings and UTF-8 with a byte-order mark, so spreadsheet programs
            // detect the encoding of the Chinese text.
            File.WriteAllText(dialog.FileName, string.Join("\r\n", lines) + "\r\n", new UTF8Encoding(true));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            AppendLog("连接记录 CSV 导出失败：" + error.Message);
            ShowMessage("连接记录导出失败：" + ReadableError(error.Message), true);
            return;
        }
        AppendLog("连接记录 CSV 已导出：" + dialog.FileName);
        ShowMessage("连接记录已导出。CSV 不包含访问网站、DNS、真实 IP、密码、令牌或密钥。", false);
    }

    /// <summary>
    /// Quotes every cell and doubles embedded quotes, so a"b becomes "a""b". A leading =, +, - or @
    /// gets an apostrophe so that spreadsheets don't read the cell as a formula, for example -5
    /// becomes "'-5".
    /// </summary>
    private static string CsvCell(string? value)
    {
        value ??= "";
        if (value.Length > 0 && "=+-@".Contains(value[0]))
        {
            value = "'" + value;
        }
        return "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    }

    /// <summary>
    /// Clamps at ulong.MaxValue instead of wrapping. For example, ulong.MaxValue - 1 plus 5 gives
    /// ulong.MaxValue.
    /// </summary>
    private static ulong SaturatingAdd(ulong left, ulong right)
    {
        return ulong.MaxValue - left >= right ? left + right : ulong.MaxValue;
    }
}
