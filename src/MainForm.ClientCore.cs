/*
 * Runs the client core executable as a child process for every account and connection job, and
 * turns its exit code and output into window state. RunClientAsync is the only launch path. It
 * quotes the arguments, writes optional UTF-8 input, drains both pipes and enforces a timeout. It
 * returns stdout on success, or stderr with stdout as fallback on failure.
 * GetConnectionStatusAsync and RefreshAccountSummaryAsync parse that JSON, and ReadableError turns
 * failure text into one sentence for the user. The busy, connected and monitorInProgress flags are
 * shared: RunBusyAsync and MonitorConnectionAsync set or check them so work does not overlap, and
 * each monitor pass runs at most one of reconnect, renewal or route optimization.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.Json;

namespace LanvaNo.GUI;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Known client-core error codes and the sentence the user sees for each.
    /// </summary>
    private static readonly (string Code, string Sentence)[] KnownClientErrors =
    [
        ("client_missing", "未找到客户端核心 LanvaNo.exe，请重新安装 LanvaNo。"),
        ("not_authenticated", "登录状态已失效，请重新登录。"),
        ("gateway_unavailable", "节点网关暂时无法连接，请稍后重试或选择其他节点。"),
        ("region_unavailable", "所选节点当前不可用，请选择其他节点。")
    ];

    /// <summary>
    /// Set while one pass of the 3-second monitor runs, so a slow pass is never overlapped by the
    /// next tick.
    /// </summary>
    private bool monitorInProgress;

    private async Task<ClientResult> RunClientAsync(string[] arguments, string? standardInput = null, TimeSpan? timeout = null)
    {
        // Callers that pass no timeout get 30 seconds; WaitForExit later receives the limit
        // truncated to whole milliseconds.
        var limit = timeout ?? TimeSpan.FromSeconds(30);
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo(clientPath)
            {
                // net48 has no ArgumentList, so each argument is quoted by hand.
                Arguments = string.Join(" ", arguments.Select(QuoteArgument)),
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
                WorkingDirectory = AppContext.BaseDirectory
            }
        };
        try
        {
            // The explicit existence check gives a missing executable the same client_missing
            // result as a failed start, which ReadableError maps to its reinstall sentence.
            if (!File.Exists(clientPath)) throw new FileNotFoundException(clientPath);
            process.Start();
        }
        catch (Exception error) when (error is Win32Exception or FileNotFoundException)
        {
            // Exit code -1 marks failures produced here rather than by the core; the
            // client_missing prefix is what KnownClientErrors matches.
            return new ClientResult(-1, "client_missing: 未找到客户端核心 " + clientPath);
        }

        // Both streams are drained while the process runs, so a full pipe can never stall it.
        var output = process.StandardOutput.ReadToEndAsync();
        var errorOutput = process.StandardError.ReadToEndAsync();
        if (standardInput is not null)
        {
            // Written as UTF-8 bytes: the pipe would otherwise use the console code page on Windows.
            var input = new UTF8Encoding(false).GetBytes(standardInput);
            await process.StandardInput.BaseStream.WriteAsync(input, 0, input.Length);
        }
        // Standard input is closed even when nothing was written, so a core that reads its input
        // sees the end at once instead of waiting until the timeout.
        process.StandardInput.Close();
        // WaitForExit blocks, so it runs on a pool thread to keep the UI thread free; false means
        // the limit passed before the process ended.
        if (!await Task.Run(() => process.WaitForExit((int)limit.TotalMilliseconds)))
        {
            // Kill throws InvalidOperationException if the process exits between the wait and the
            // kill; that race is ignored.
            try { process.Kill(); } catch (InvalidOperationException) { }
            // The prefix before the colon is all lowercase letters, so ReadableError strips it and
            // the user sees only the sentence.
            return new ClientResult(-1, $"timeout: 客户端核心在 {limit.TotalSeconds:0} 秒内没有响应。");
        }

        // Both reads finish once the process has exited and closed its pipes; trimming drops the
        // trailing newline before the JSON is parsed.
        var standardOutput = (await output).Trim();
        var standardError = (await errorOutput).Trim();
        // On failure stderr is preferred, but a core that writes its error to stdout still
        // produces a message because stdout is the fallback when stderr is empty.
        return process.ExitCode == 0
            ? new ClientResult(0, standardOutput)
            : new ClientResult(process.ExitCode, standardError.Length > 0 ? standardError : standardOutput);
    }

    /// <summary>
    /// Quotes one argument the way CommandLineToArgvW splits it again: backslashes only double
    /// before a quote.
    /// </summary>
    private static string QuoteArgument(string argument)
    {
        // Non-empty arguments without space, tab or quote pass unchanged; an empty argument falls
        // through and becomes a quoted pair, so it is not lost from the command line.
        if (argument.Length > 0 && argument.IndexOfAny([' ', '\t', '"']) < 0) return argument;
        var builder = new StringBuilder("\"");
        var backslashes = 0;
        foreach (var character in argument)
        {
            // Backslashes are only counted here, because how many to write depends on the
            // character that follows them.
            if (character == '\\')
            {
                backslashes++;
                continue;
            }
            // Before a quote, n backslashes become 2n+1 so the quote stays literal; before
            // anything else they are written unchanged. For example, a\"b becomes a\\\"b inside
            // the quotes: one backslash turns into three, followed by the escaped quote.
            builder.Append('\\', character == '"' ? backslashes * 2 + 1 : backslashes).Append(character);
            backslashes = 0;
        }
        // Trailing backslashes are doubled so they do not escape the closing quote; for example,
        // my dir\ becomes "my dir\\".
        return builder.Append('\\', backslashes * 2).Append('"').ToString();
    }

    /// <summary>
    /// Runs a user action with the UI marked busy, catches any exception from it and shows that
    /// exception as a dialog, so callers never see it.
    /// </summary>
    private async Task RunBusyAsync(string status, Func<Task> action)
    {
        // A nested call keeps the outer operation's busy state when it finishes.
        var wasBusy = busy;
        // The status text shows only until SetConnectionState in the finally block rewrites the
        // badge.
        busy = true;
        statusBadge.Text = status;
        UpdateActionAvailability();
        try
        {
            await action();
        }
        catch (Exception error)
        {
            // The log gets the raw message, while the dialog gets the ReadableError sentence.
            AppendLog(status + " 失败：" + error.Message);
            ShowMessage(ReadableError(error.Message), error: true);
        }
        finally
        {
            // wasBusy is restored before SetConnectionState, whose UpdateActionAvailability call
            // then re-enables the buttons only when the outermost operation ends.
            busy = wasBusy;
            SetConnectionState(connected);
        }
    }

    private void AppendLog(string message)
    {
        if (string.IsNullOrWhiteSpace(message)) return;
        logBox.AppendText($"[{DateTime.Now:HH:mm:ss}] {message.Trim()}{Environment.NewLine}");
        // Only the newest lines are kept so a long session does not grow the box without bound.
        if (logBox.Lines.Length > 300)
        {
            // Once there are more than 300 lines, only the newest 200 are kept, which leaves
            // headroom so the box is not rewritten on every append.
            logBox.Lines = logBox.Lines.Skip(logBox.Lines.Length - 200).ToArray();
        }
    }

    private void ShowMessage(string message, bool error = false)
    {
        MessageBox.Show(this, message, "LanvaNo", MessageBoxButtons.OK, error ? MessageBoxIcon.Error : MessageBoxIcon.Information);
    }

    private static string ReadableError(string message)
    {
        // Null is treated like empty text.
        var text = (message ?? "").Trim();
        foreach (var (code, sentence) in KnownClientErrors)
        {
            // Known codes are matched anywhere in the text and ignore case, and they take priority
            // over everything else; for example, "error: not_authenticated" still gives the
            // re-login sentence.
            if (text.Contains(code, StringComparison.OrdinalIgnoreCase)) return sentence;
        }
        if (text.Length == 0) return "操作没有完成，请稍后重试。";
        // The client core prefixes its reason with a machine code such as "invalid_credentials:";
        // the user only needs the reason.
        var line = text.Split('\n')[0].Trim();
        var colon = line.IndexOf(':');
        // The prefix is stripped only when every character before the first colon is a lowercase
        // ASCII letter or an underscore. "invalid_credentials: wrong password" gives "wrong
        // password", while "Error: x" or "C:\..." keep the whole line.
        if (colon > 0 && line.Take(colon).All(character => character is '_' or >= 'a' and <= 'z'))
        {
            line = line[(colon + 1)..].Trim();
        }
        // Longer lines are cut to 160 characters followed by an ellipsis.
        return line.Length > 160 ? line[..160] + "…" : line;
    }

    private static bool IsValidEmail(string email)
    {
        try
        {
            // The parsed address must equal the input exactly, which rejects forms that
            // MailAddress accepts but reduces, such as a display name with angle brackets.
            return new MailAddress(email).Address == email;
        }
        catch (Exception error) when (error is FormatException or ArgumentException)
        {
            return false;
        }
    }

    private async Task<ConnectionStatus> GetConnectionStatusAsync()
    {
        var result = await RunClientAsync(["status"]);
        // A non-zero exit becomes an exception that carries the core's text, so a catch block and
        // ReadableError can still see the error code.
        if (result.ExitCode != 0) throw new InvalidOperationException(result.Output);
        // Property names match regardless of case; a literal JSON null becomes an exception here,
        // and malformed JSON throws from the deserializer.
        return JsonSerializer.Deserialize<ConnectionStatus>(result.Output, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new InvalidOperationException("客户端核心没有返回连接状态。");
    }

    private void ApplyConnectionStatus(ConnectionStatus status)
    {
        SetConnectionState(status.Connected);
        if (status.Connected)
        {
            // The full region list is searched first, then the items in the combo box; if neither
            // has the region, the quality text falls back to its placeholder.
            var region = allRegionOptions.FirstOrDefault(option => option.Id == status.RegionId)
                ?? regionBox.Items.Cast<RegionOption>().FirstOrDefault(option => option.Id == status.RegionId);
            // Timestamps from the year 2000 or earlier, default values included, count as missing:
            // the duration shows 00:00:00 and the expiry shows "--".
            var duration = status.ConnectedAt is { Year: > 2000 } connectedAt
                ? DateTimeOffset.UtcNow - connectedAt
                : TimeSpan.Zero;
            var expiry = status.ExpiresAt is { Year: > 2000 } expiresAt
                ? expiresAt.LocalDateTime.ToString("HH:mm")
                : "--";
            // Hours come from TotalHours, so a session of 26 hours shows 26:05:09 instead of
            // wrapping at 24.
            connectionDetails.Text =
                $"连接时长：{(int)duration.TotalHours:00}:{duration.Minutes:00}:{duration.Seconds:00}　下载：{FormatBytes(status.ReceiveBytes)}　上传：{FormatBytes(status.SendBytes)}\n" +
                $"连接质量：{region?.QualityText ?? "测速不可用"}　配置有效期：至 {expiry}";
        }
        else
        {
            connectionDetails.Text = "连接时长：--　下载：--　上传：--\n连接质量：未连接　配置有效期：--";
        }
        // TrackConnectionStatus runs in both states, but the chart gets a live sample only while
        // connected; SetConnectionState adds the drop to zero.
        TrackConnectionStatus(status);
        if (status.Connected)
        {
            UpdateTrafficChart(status);
        }
    }

    private void SetConnectionState(bool isConnected)
    {
        // The drop is computed before connected is overwritten, so it is true only on a change
        // from connected to disconnected, and repeated disconnected statuses add no further zero
        // samples.
        var dropped = connected && !isConnected;
        connected = isConnected;
        statusBadge.Text = isConnected ? "隐私保护已开启" : "隐私保护尚未开启";
        statusBadge.ForeColor = isConnected ? Primary : TextPrimary;
        heroConnectButton.Text = isConnected ? "断开" : "连接";
        heroConnectButton.AccessibleName = isConnected ? "断开 VPN" : "连接 VPN";
        heroConnectButton.Invalidate();
        // If the region is not in the list, the tray shows its raw id.
        var regionName = allRegionOptions.FirstOrDefault(option => option.Id == lastConnectedRegion)?.Name ?? lastConnectedRegion;
        trayIcon.Text = isConnected ? "LanvaNo - 已连接 " + regionName : "LanvaNo - 未连接";
        if (dropped)
        {
            // The chart shows the drop at once instead of holding the last connected rate.
            previousTrafficSampleAt = DateTimeOffset.MinValue;
            trafficChart.AddSample(0, 0, false);
        }
        // Quick-node buttons and action availability depend on connected, so every call recomputes
        // them.
        UpdateQuickNodeButtons();
        UpdateActionAvailability();
    }

    /// <summary>
    /// Signing out clears the displayed email, because email defaults to empty.
    /// </summary>
    private void SetAuthenticatedState(bool authenticated, string email = "")
    {
        this.authenticated = authenticated;
        signedInEmail.Text = authenticated ? email : "";
        loginView.Visible = !authenticated;
        accountView.Visible = authenticated;
        UpdateActionAvailability();
    }

    private async Task RefreshStateCoreAsync()
    {
        // Checking once up front gives one clear dialog, instead of every later core call failing
        // with client_missing.
        if (!File.Exists(clientPath))
        {
            // Help, support and the tray stay usable; only the core's jobs are unavailable.
            AppendLog("未找到客户端核心：" + clientPath);
            ShowMessage("未找到客户端核心 LanvaNo.exe，暂时无法登录或连接。请重新安装 LanvaNo。", error: true);
            return;
        }

        // The account runs first because it sets authenticated, which the availability updates
        // inside ApplyConnectionStatus read.
        await RefreshAccountSummaryAsync();
        try
        {
            // A status failure is only logged, so the network data refresh below still runs.
            ApplyConnectionStatus(await GetConnectionStatusAsync());
        }
        catch (Exception error)
        {
            AppendLog("连接状态检查失败：" + error.Message);
        }
        await RefreshNetworkDataAsync(logFailures: true, force: true);
    }

    private async Task RefreshAccountSummaryAsync()
    {
        var result = await RunClientAsync(["account"]);
        // Only the core's own not-signed-in answer signs out; a timeout, a core error or a missing
        // core keeps the session on screen, without account details.
        if (result.ExitCode != 0 && !result.Output.Contains("not_authenticated", StringComparison.OrdinalIgnoreCase))
        {
            currentAccount = null;
            return;
        }

        // A not_authenticated failure reaches this point with a non-zero code and becomes null,
        // which signs out below; a JSON null from a successful call does the same.
        currentAccount = result.ExitCode == 0
            ? JsonSerializer.Deserialize<AccountSnapshot>(result.Output, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            : null;
        if (currentAccount is null)
        {
            SetAuthenticatedState(false);
            subscriptionSummary.Text = "订阅状态：登录后查看";
            subscriptionSummary.ForeColor = TextMuted;
            return;
        }

        SetAuthenticatedState(true, currentAccount.Email);
        // A blank plan name falls back to PlanName of the plan id.
        var plan = string.IsNullOrWhiteSpace(currentAccount.PlanName)
            ? PlanName(currentAccount.PlanId)
            : currentAccount.PlanName.Trim();
        // An expiry from the year 2000 or earlier is shown as not subscribed.
        subscriptionSummary.Text = currentAccount.SubscriptionExpiresAt is { } expiresAt && expiresAt.Year > 2000
            ? $"订阅状态：{plan} · {SubscriptionRemainingText(expiresAt)}"
            : $"订阅状态：{plan} · 尚未订阅";
        subscriptionSummary.ForeColor = TextPrimary;
    }

    private async Task RefreshConnectionTelemetryAsync()
    {
        ApplyConnectionStatus(await GetConnectionStatusAsync());
    }

    private async Task MonitorConnectionAsync()
    {
        // A pass is skipped while a user operation holds busy or an earlier pass is still running.
        if (busy || monitorInProgress) return;
        monitorInProgress = true;
        try
        {
            var status = await GetConnectionStatusAsync();
            ApplyConnectionStatus(status);
            var now = DateTimeOffset.UtcNow;
            // dropped means a connection is expected but the core reports none.
            var dropped = connectionExpected && !status.Connected;
            // A reconnect needs auto-reconnect on and no reconnect already running. After a drop
            // it waits for the backoff time; while still connected it runs only when a queued
            // recovery check is due.
            if (autoReconnectBox.Checked && connectionExpected && !reconnectInProgress &&
                (dropped ? now >= nextReconnectAttempt : RecoveryCheckIsDue(status, now)))
            {
                await ReconnectAsync(dropped ? "VPN 隧道已中断" : recoveryReason);
            }
            else if (!renewalInProgress && ShouldRenew(status))
            {
                await RenewConnectionAsync();
            }
            else if (status.Connected && !routeOptimizationInProgress && now >= nextRouteOptimizationAt &&
                     string.Equals(preferences.RouteStrategy, "smart", StringComparison.OrdinalIgnoreCase))
            {
                await TryOptimizeConnectedRouteAsync();
            }

            // This check runs independently of the branch above, for a signed-in user whose
            // account details are loaded.
            if (authenticated && currentAccount is not null && !supportNotificationCheckInProgress &&
                DateTimeOffset.UtcNow >= nextSupportNotificationCheckAt)
            {
                await CheckSupportNotificationsAsync();
            }
        }
        catch (Exception error)
        {
            // Any failure in the pass, a failed status call included, becomes only a diagnostic
            // event.
            WriteDiagnosticEvent("monitor " + error.Message);
        }
        finally
        {
            monitorInProgress = false;
        }
    }

    private async Task ReconnectAsync(string reason)
    {
        // The target is the last connected region, looked up in the full list and then in the
        // combo box, with the current selection as the last fallback.
        var region = allRegionOptions.FirstOrDefault(option => option.Id == lastConnectedRegion)
            ?? regionBox.Items.Cast<RegionOption>().FirstOrDefault(option => option.Id == lastConnectedRegion)
            ?? SelectedRegion();
        // The flag is set before the first await, so monitor passes during the attempt skip the
        // reconnect branch.
        reconnectInProgress = true;
        try
        {
            AppendLog($"{reason}，正在自动恢复连接……");
            var connectedRegion = await ConnectWithFailoverAsync(region, automaticRecovery: true);
            // With failover the region that connected may differ from the one requested, so the
            // returned id is stored.
            lastConnectedRegion = connectedRegion.Id;
            ResetReconnectBackoff();
            ClearRecoveryCheck();
            routeReselectionPending = false;
            await RefreshConnectionTelemetryAsync();
            AppendLog($"已自动恢复连接：{connectedRegion.Name}。");
        }
        catch (Exception error)
        {
            // Each failure raises the count, and ReconnectDelay turns it into the wait before the
            // monitor tries again; only ResetReconnectBackoff after a success clears it.
            reconnectFailureCount++;
            var delay = ReconnectDelay(reconnectFailureCount);
            nextReconnectAttempt = DateTimeOffset.UtcNow + delay;
            AppendLog($"自动恢复未成功：{ReadableError(error.Message)} 将在 {FormatRetryDelay(delay)} 后重试。");
        }
        finally
        {
            reconnectInProgress = false;
        }
    }

    private void OnNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs eventArgs)
    {
        networkAvailable = eventArgs.IsAvailable;
        // The availability is stored before the check is queued, and the check receives the same
        // value.
        QueueRecoveryCheck(eventArgs.IsAvailable ? "系统网络已恢复" : "系统网络已断开", eventArgs.IsAvailable);
    }

    private void OnNetworkAddressChanged(object? sender, EventArgs eventArgs)
    {
        // Tunnel and loopback address changes leave the signature alone, so they are not taken
        // for a network switch.
        var signature = PhysicalNetworkSignature();
        // An unchanged signature queues nothing.
        if (signature == physicalNetworkSignature) return;
        physicalNetworkSignature = signature;
        // A real network switch also marks the route for reselection.
        routeReselectionPending = true;
        // This event carries no availability, so it is read again here.
        networkAvailable = NetworkInterface.GetIsNetworkAvailable();
        QueueRecoveryCheck("本机网络已切换", networkAvailable);
    }

    private static string PhysicalNetworkSignature()
    {
        try
        {
            // The signature lists adapter id and gateway addresses for each adapter that is up,
            // leaving out loopback, tunnel and WireGuard-described adapters. Ids are sorted
            // ordinally, so enumeration order cannot change the string.
            return string.Join(";", NetworkInterface.GetAllNetworkInterfaces()
                .Where(adapter => adapter.OperationalStatus == OperationalStatus.Up &&
                    adapter.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel) &&
                    !adapter.Description.Contains("WireGuard", StringComparison.OrdinalIgnoreCase))
                .OrderBy(adapter => adapter.Id, StringComparer.Ordinal)
                .Select(adapter => adapter.Id + "=" + string.Join(",",
                    adapter.GetIPProperties().GatewayAddresses.Select(gateway => gateway.Address.ToString()))));
        }
        catch (NetworkInformationException)
        {
            // On failure the signature is empty, which differs from any earlier non-empty
            // signature and therefore counts as a switch.
            return "";
        }
    }

    /// <summary>
    /// A region change while disconnected starts the chart from a fresh baseline.
    /// </summary>
    private void UpdateTrafficChart()
    {
        // While connected, the chart keeps its samples; live samples arrive through the
        // status-taking overload.
        if (connected) return;
        previousTrafficSampleAt = DateTimeOffset.MinValue;
        trafficChart.AddSample(0, 0, false);
    }

    private void LoadPreferences()
    {
        try
        {
            // If the file is missing, the current preferences stay as they are.
            if (File.Exists(preferencesPath))
            {
                // A JSON null also yields defaults.
                preferences = JsonSerializer.Deserialize<NodePreferences>(
                    File.ReadAllText(preferencesPath, Encoding.UTF8),
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new NodePreferences();
            }
        }
        catch
        {
            // A broken file gives the defaults; the next save replaces it.
            preferences = new NodePreferences();
        }
        // Set whether loading succeeded or not.
        preferencesReady = true;
    }

    private void SavePreferences()
    {
        try
        {
            WriteJsonFile(preferencesPath, preferences);
        }
        catch (Exception ex)
        {
            AppendLog("保存偏好设置失败：" + ex.Message);
        }
    }

    /// <summary>
    /// Writes the JSON to a temporary file and moves it over the real one, so an interrupted write
    /// leaves the previous file in place.
    /// </summary>
    private static void WriteJsonFile<T>(string path, T value)
    {
        // GetDirectoryName returns null for a root path, which is rejected here.
        Directory.CreateDirectory(Path.GetDirectoryName(path)
            ?? throw new InvalidOperationException("数据目录无效。"));
        // The temporary file sits next to the target, so the move stays on one volume.
        var temporaryPath = path + ".tmp";
        File.WriteAllText(temporaryPath, JsonSerializer.Serialize(value,
            new JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(false));
        // Overwrite is true, so an existing file is replaced.
        File.Move(temporaryPath, path, true);
    }

    private string ConnectionHistoryText()
    {
        if (!preferences.ConnectionHistoryEnabled) return "本地连接记录已关闭。";
        if (connectionHistory.Count == 0) return "暂无连接记录。";
        return string.Join(Environment.NewLine, connectionHistory.Select(record =>
        {
            // An end time before the start time is clamped to a zero duration.
            var duration = TimeSpan.FromTicks(Math.Max(0, (record.EndedAt - record.StartedAt).Ticks));
            // The start shows its full date, the end only its time of day.
            return $"{record.StartedAt.ToLocalTime():yyyy-MM-dd HH:mm} – {record.EndedAt.ToLocalTime():HH:mm}　{record.RegionName}　" +
                   $"时长 {(int)duration.TotalHours:00}:{duration.Minutes:00}:{duration.Seconds:00}　" +
                   $"下载 {FormatBytes(record.ReceiveBytes)}　上传 {FormatBytes(record.SendBytes)}　{record.Ending}";
        }));
    }

    /// <summary>
    /// Binary units, checked largest first; for example, 1,572,864 bytes is 1.5 × 2^20 and shows
    /// "1.5 MB", and anything under 1024 shows whole bytes.
    /// </summary>
    private static string FormatBytes(ulong bytes) => bytes switch
    {
        >= 1UL << 30 => $"{bytes / (double)(1UL << 30):0.00} GB",
        >= 1UL << 20 => $"{bytes / (double)(1UL << 20):0.0} MB",
        >= 1UL << 10 => $"{bytes / 1024.0:0.0} KB",
        _ => $"{bytes} B"
    };
}
