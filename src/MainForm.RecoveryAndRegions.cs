/*
 * Decides when the tunnel should be checked or reconnected after a network change or a wake from
 * sleep, renews the VPN configuration shortly before it expires, runs the leak and protection
 * self-checks, and keeps the region selector, quick-node buttons and recommendation in step with
 * the client's region list. Recovery timing is shared through recoveryCheckAfter,
 * recoveryTriggeredAt, nextReconnectAttempt and reconnectFailureCount, with MinValue meaning
 * "nothing pending". Region data flows from RefreshNetworkDataAsync into UpdateRegions, then into
 * RefreshRegionLatenciesAsync, which measures every region and then re-ranks the selector and the
 * recommendation. allRegionOptions holds the full list, while regionBox shows only the ranked
 * entries with duplicate names removed.
 */
using System.Drawing.Drawing2D;
using System.Text.Json;

namespace LanvaNo.GUI;

internal sealed partial class MainForm : Form
{
    private void QueueRecoveryCheck(string reason, bool networkMayBeAvailable)
    {
        // BeginInvoke fails once the window handle is gone, so a disposing form is skipped here
        // and the remaining shutdown race is caught below. The lambda runs on the UI thread, so
        // the checkbox and recovery fields are touched only there.
        if (IsDisposed || Disposing) return;
        try
        {
            BeginInvoke(new Action(() =>
            {
                if (!autoReconnectBox.Checked || !connectionExpected) return;
                recoveryReason = reason;
                recoveryTriggeredAt = DateTimeOffset.UtcNow;
                // During an unplanned route change, Windows may still expose
                // address information for an interface that is about to become
                // unusable. Do not consume a reconnect attempt until the route
                // change has settled; otherwise the connection can stay down
                // until another manual refresh or background tick.
                recoveryCheckAfter = networkMayBeAvailable
                    ? recoveryTriggeredAt + TimeSpan.FromSeconds(35)
                    : DateTimeOffset.MaxValue;

                // Clearing nextReconnectAttempt lets the first attempt run as soon as the
                // 35-second settle window ends, even if an earlier backoff was still running. With
                // MaxValue, RecoveryCheckIsDue stays false until a later call or a resume sets a
                // real time.
                if (networkMayBeAvailable)
                {
                    nextReconnectAttempt = DateTimeOffset.MinValue;
                    AppendLog(reason + "，将在网络稳定后检查 VPN。");
                }
                else
                {
                    AppendLog(reason + "，等待系统网络恢复。");
                }
            }));
        }
        catch (InvalidOperationException)
        {
            // The form is shutting down and no longer owns a message loop.
        }
    }

    private bool RecoveryCheckIsDue(ConnectionStatus status, DateTimeOffset now)
    {
        // MinValue is the "no check pending" marker set by ClearRecoveryCheck. Any time before
        // recoveryCheckAfter is still inside the settle window.
        if (recoveryCheckAfter == DateTimeOffset.MinValue || now < recoveryCheckAfter) return false;
        // A handshake newer than the trigger time shows that WireGuard recovered without help, so
        // the pending check and the backoff are dropped. A null LatestHandshake makes the lifted
        // comparison false. A pending route reselection forces the reconnect path even when the
        // handshake is fresh.
        if (!routeReselectionPending &&
            status.HasLatestHandshake &&
            status.LatestHandshake?.ToUniversalTime() >= recoveryTriggeredAt)
        {
            AppendLog("网络变化后 WireGuard 已恢复安全握手，无需重连。");
            ResetReconnectBackoff();
            ClearRecoveryCheck();
            return false;
        }

        // When a check is due, the backoff still decides the timing: after a failure,
        // nextReconnectAttempt holds the check back until the delay has passed.
        return now >= nextReconnectAttempt;
    }

    private void HandleSystemResume()
    {
        // This mirrors the network-available branch of QueueRecoveryCheck but with a fixed reason.
        // If both resume broadcasts arrive, the second one only restarts the 35-second window.
        if (!autoReconnectBox.Checked || !connectionExpected) return;
        recoveryReason = "电脑已从休眠状态恢复";
        recoveryTriggeredAt = DateTimeOffset.UtcNow;
        recoveryCheckAfter = recoveryTriggeredAt + TimeSpan.FromSeconds(35);
        nextReconnectAttempt = DateTimeOffset.MinValue;
        AppendLog("电脑已唤醒，将在网络稳定后检查 VPN。");
    }

    protected override void WndProc(ref Message message)
    {
        // WM_POWERBROADCAST with PBT_APMRESUMESUSPEND or PBT_APMRESUMEAUTOMATIC.
        if (message.Msg == 0x0218 &&
            (message.WParam.ToInt32() == 0x0007 ||
             message.WParam.ToInt32() == 0x0012))
        {
            // Deferring through BeginInvoke lets the broadcast return at once. base.WndProc is
            // still called for every message, resume included.
            BeginInvoke(new Action(HandleSystemResume));
        }

        base.WndProc(ref message);
    }

    // The schedule is deliberately bounded. Fast early attempts recover
    // transient route changes, while a longer quiet period avoids endlessly
    // disrupting a user who intentionally disconnected from the network.
    private static TimeSpan ReconnectDelay(int failureCount) => failureCount switch
    {
        <= 1 => TimeSpan.FromSeconds(5),
        2 => TimeSpan.FromSeconds(15),
        3 => TimeSpan.FromSeconds(30),
        4 => TimeSpan.FromSeconds(60),
        _ => TimeSpan.FromSeconds(120)
    };

    /// <summary>
    /// The values are truncated, not rounded: 90 seconds gives "1 分钟" and 45 seconds gives "45 秒".
    /// With ReconnectDelay this yields 5, 15 and 30 秒, then 1 and 2 分钟.
    /// </summary>
    private static string FormatRetryDelay(TimeSpan delay) =>
        delay.TotalMinutes >= 1
            ? $"{(int)delay.TotalMinutes} 分钟"
            : $"{(int)delay.TotalSeconds} 秒";

    /// <summary>
    /// With MinValue, the `now &gt;= nextReconnectAttempt` test in RecoveryCheckIsDue passes at
    /// once, and the next failure starts again from the 5-second step.
    /// </summary>
    private void ResetReconnectBackoff()
    {
        reconnectFailureCount = 0;
        nextReconnectAttempt = DateTimeOffset.MinValue;
    }

    private void ClearRecoveryCheck()
    {
        recoveryCheckAfter = DateTimeOffset.MinValue;
        recoveryTriggeredAt = DateTimeOffset.MinValue;
        recoveryReason = "";
    }

    private bool ShouldRenew(ConnectionStatus status)
    {
        // Renewal is skipped when the tunnel is down or has no expiry. A year of 2000 or earlier
        // is treated as an unset timestamp, not a real expiry.
        if (!status.Connected || !status.ExpiresAt.HasValue || status.ExpiresAt.Value.Year <= 2000)
        {
            return false;
        }

        // Renewal starts once the expiry is five minutes away or already past, where the
        // difference is negative. It is also limited to one attempt every two minutes. Example:
        // with expiry at 10:04 and the time now 10:00, the gap is 4 minutes, so it renews if the
        // last attempt was at or before 09:58.
        return status.ExpiresAt.Value.ToUniversalTime() - DateTimeOffset.UtcNow <= TimeSpan.FromMinutes(5) &&
               DateTimeOffset.UtcNow - lastRenewalAttempt >= TimeSpan.FromMinutes(2);
    }

    private async Task RenewConnectionAsync()
    {
        renewalInProgress = true;
        // The time is stamped before the client runs, so a failed attempt is also spaced two
        // minutes apart by ShouldRenew, which matches the retry message in the catch.
        lastRenewalAttempt = DateTimeOffset.UtcNow;
        try
        {
            AppendLog("VPN 配置即将到期，正在自动续期……");
            var result = await RunClientAsync(new[] { "renew", "--allow-default-route" });
            AppendLog(result.Output);
            // Turning a nonzero exit code into an exception sends the client's output into the
            // catch, where it is logged as the failure message.
            if (result.ExitCode != 0) throw new InvalidOperationException(result.Output);
            await RefreshConnectionTelemetryAsync();
            supportNotificationBalloonVisible = false;
            trayIcon.ShowBalloonTip(1800, "LanvaNo", "VPN 配置已自动续期。", ToolTipIcon.Info);
        }
        catch (Exception error)
        {
            // Keep the tunnel intact and retry late enough to avoid hammering
            // the controller if the server or network is temporarily unavailable.
            AppendLog("自动续期失败，将在两分钟后重试：" + error.Message);
        }
        finally
        {
            // The flag is cleared on both paths, so a failed renewal does not block later
            // attempts.
            renewalInProgress = false;
        }
    }

    private async Task RunLeakCheckAsync()
    {
        await RunBusyAsync("正在检查 DNS、IPv4 和 IPv6 路由……", async () =>
        {
            var result = await RunClientAsync(new[] { "leak-check" });
            AppendLog(result.Output);
            if (result.ExitCode != 0) throw new InvalidOperationException(result.Output);

            // The client's JSON is matched case-insensitively. A literal "null" result throws, so
            // the dialog never reads a missing report.
            var check = JsonSerializer.Deserialize<LeakCheckReport>(
                result.Output,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ??
                throw new InvalidOperationException("泄漏自检没有返回有效结果。");
            // A report from a disconnected client cannot confirm any protection, so it gets an
            // error prompt instead of the per-check breakdown.
            if (!check.Connected)
            {
                ShowMessage("VPN 尚未连接。请在正式连接后运行泄漏自检。", error: true);
                return;
            }

            var detail =
                $"连接级断网保护：{PassText(check.ProtectionActive)}\n" +
                $"IPv4 默认路由：{PassText(check.IPv4Protected)}\n" +
                $"IPv6 默认路由：{PassText(check.IPv6Protected)}\n" +
                $"隧道 DNS：{PassText(check.DNSProtected)}";
            // A pass shows a fixed header. A failure shows the report's own Summary and the error
            // styling. The four detail lines appear in both cases.
            ShowMessage(check.Passed ? "泄漏自检通过。\n\n" + detail : check.Summary + "\n\n" + detail,
                error: !check.Passed);
        });
    }

    private static string PassText(bool passed) => passed ? "通过" : "需要检查";

    private async Task RunProtectionReadinessAsync()
    {
        await RunBusyAsync("正在检查 Windows 持续保护环境……", async () =>
        {
            var result = await RunClientAsync(new[] { "protection-readiness" });
            AppendLog(result.Output);
            if (result.ExitCode != 0) throw new InvalidOperationException(result.Output);

            var readiness = JsonSerializer.Deserialize<ProtectionReadiness>(
                result.Output,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ??
                throw new InvalidOperationException("持续保护预检没有返回有效结果。");
            // Persistent filters are reported as installed or not installed, not as pass or fail.
            // Whether the check counts as passed depends only on CanStartPrototype.
            var detail =
                $"WFP 引擎：{PassText(readiness.EngineAccessible)}\n" +
                $"Base Filtering Engine：{PassText(readiness.BaseFilteringEngineRunning)}\n" +
                $"管理员权限：{PassText(readiness.Administrator)}\n" +
                $"持久化过滤器：{(readiness.PersistentFiltersInstalled ? "已安装" : "未安装（安全预览）")}";
            ShowMessage(readiness.CanStartPrototype
                    ? "持续保护原型环境预检通过。\n\n" + detail + "\n\n当前版本只提供安全预检，不会安装过滤规则。"
                    : "持续保护原型环境尚未准备完成。\n\n" + detail,
                error: !readiness.CanStartPrototype);
        });
    }

    private async Task RefreshNetworkDataAsync(bool logFailures, bool force = false)
    {
        // Background refreshes yield to a running operation. A caller can pass force to refresh
        // anyway.
        if (busy && !force) return;

        try
        {
            var result = await RunClientAsync(new[] { "regions" });
            if (result.ExitCode != 0) throw new InvalidOperationException(result.Output);
            var response = JsonSerializer.Deserialize<RegionResponse>(result.Output, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });

            // A null or empty region list leaves the current selector as it is, so a bad response
            // never empties it. Latency sweeps run at most once every 45 seconds.
            if (response?.Regions != null && response.Regions.Count > 0)
            {
                UpdateRegions(response.Regions);
                if (DateTimeOffset.UtcNow - lastLatencyRefresh >= TimeSpan.FromSeconds(45))
                    await RefreshRegionLatenciesAsync();
            }
        }
        catch (Exception error)
        {
            // Failures are logged only on request, so periodic background refreshes fail silently.
            if (logFailures) AppendLog("节点状态刷新失败：" + error.Message);
        }
    }

    private void UpdateRegions(IReadOnlyList<RegionDto> regions)
    {
        // The selection to keep is chosen in this order: the current item, then the saved
        // preference, then "sg-central".
        var selectedId = (regionBox.SelectedItem as RegionOption)?.Id ?? preferences.PreferredRegionId ?? "sg-central";
        // Ids must be unique in the previous list, because ToDictionary throws on a duplicate key.
        var previousOptions = (allRegionOptions.Count > 0
            ? allRegionOptions
            : regionBox.Items.Cast<RegionOption>().ToList()).ToDictionary(option => option.Id, StringComparer.Ordinal);
        var options = regions.Select(region =>
                new RegionOption(region.Id, ClientRegionName(region), region.CountryCode, region.RouteType,
                    region.EntryName, region.ProbeHost, region.ProbePort,
                    region.Available, region.HealthyGateways, region.AvailableSlots,
                    region.ExitLatencyMS, region.ExitPacketLossPercent, region.EntryCandidates ?? new List<EntryCandidateDto>()))
            .ToArray();
        // The server list holds fresh RegionOption objects. Latency, loss, cooldown and
        // chosen-route state are copied from the previous object with the same Id, so a refresh
        // does not wipe out measurements.
        foreach (var option in options)
        {
            if (!previousOptions.TryGetValue(option.Id, out var previous)) continue;
            option.LatencyMs = previous.LatencyMs;
            option.LatencyMeasured = previous.LatencyMeasured;
            option.SuccessfulSamples = previous.SuccessfulSamples;
            option.MeasuredPacketLossPercent = previous.MeasuredPacketLossPercent;
            option.JitterMs = previous.JitterMs;
            option.ConsecutiveFailures = previous.ConsecutiveFailures;
            option.AvoidUntil = previous.AvoidUntil;
            option.SelectedRouteId = previous.SelectedRouteId;
            option.SelectedEntryName = previous.SelectedEntryName;
            option.SelectedRouteType = previous.SelectedRouteType;
            option.SelectedRouteDescription = previous.SelectedRouteDescription;
            option.EstimatedFullPathLatencyMs = previous.EstimatedFullPathLatencyMs;
            option.ObservedEndToEndLatencyMs = previous.ObservedEndToEndLatencyMs;
        }
        allRegionOptions = options.ToList();
        // The caller passes only non-empty lists, and deduplication by name keeps at least one
        // entry, so options[0] below always exists.
        options = VisibleRegions(options).ToArray();

        regionBox.BeginUpdate();
        try
        {
            regionBox.Items.Clear();
            regionBox.Items.AddRange(options.Cast<object>().ToArray());
            regionBox.SelectedItem = options.FirstOrDefault(option => option.Id == selectedId) ?? options[0];
        }
        finally
        {
            regionBox.EndUpdate();
        }
        // The quick-node buttons hold RegionOption references, so they are rebuilt against the new
        // objects.
        UpdateQuickNodeButtons();
    }

    private static string ClientRegionName(RegionDto region)
    {
        // A dual-hop route connects the user to one entry and egresses
        // from another country. Showing the raw entry name in the selector is
        // misleading, e.g. “香港” while the actual exit is “美国西部”.
        if (!string.Equals(region.RouteType, "relay", StringComparison.OrdinalIgnoreCase) ||
            string.IsNullOrWhiteSpace(region.ExitName))
        {
            return region.DisplayName;
        }

        // The longer prefixes come first, so "中国大陆上海" becomes "上海" rather than "大陆上海". Only the
        // first matching prefix is removed.
        var exitName = region.ExitName.Trim();
        foreach (var prefix in new[] { "中国内地", "中国大陆", "中国" })
        {
            if (exitName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                exitName = exitName[prefix.Length..].Trim();
                break;
            }
        }

        // An exit name that was only a prefix, such as "中国", becomes empty and falls back to
        // DisplayName.
        return string.IsNullOrWhiteSpace(exitName) ? region.DisplayName : exitName;
    }

    /// <summary>
    /// The positional arguments follow the order used in UpdateRegions: id, name, country code,
    /// route type, entry name, probe host, probe port, available, healthy gateways, available
    /// slots, exit latency, exit loss, entry candidates.
    /// </summary>
    private static RegionOption[] FallbackRegions() => new[]
    {
        new RegionOption("hk-hongkong", "香港", "HK", "relay", "香港中转", "203.0.113.10", 51820, true, 1, 500, 62, 0, null),
        new RegionOption("cn-default", "深圳", "CN", "direct", "", "203.0.113.20", 51820, true, 1, 500, 88, 0, null),
        new RegionOption("sg-central", "新加坡", "SG", "direct", "", "ec2.ap-southeast-1.amazonaws.com", 443, true, 1, 50, 142, 0, null),
        new RegionOption("us-east", "美国东部", "US", "direct", "", "ec2.us-east-1.amazonaws.com", 443, false, 0, 0, null, null, null),
        new RegionOption("de-central", "德国中部", "DE", "direct", "", "ec2.eu-central-1.amazonaws.com", 443, false, 0, 0, null, null, null),
        new RegionOption("jp-east", "日本东部", "JP", "direct", "", "ec2.ap-northeast-1.amazonaws.com", 443, false, 0, 0, null, null, null)
    };

    private async Task RefreshRegionLatenciesAsync()
    {
        // Never let a background latency sweep compete with user-initiated
        // connection work. The next periodic refresh will pick up results.
        if (latencyRefreshInProgress || connected) return;
        latencyRefreshInProgress = true;
        // The buttons are re-enabled only if this sweep disabled them, so a busy operation that
        // disabled them first keeps them disabled.
        var restoreButtons = !busy;
        if (restoreButtons) SetButtonsEnabled(false);
        try
        {
            var options = (allRegionOptions.Count > 0
                ? allRegionOptions
                : regionBox.Items.Cast<RegionOption>().ToList()).ToArray();
            // Every region is measured at the same time, including those hidden by name
            // deduplication. The safe wrapper never throws, so WhenAll always waits for all of
            // them.
            await Task.WhenAll(options.Select(MeasureRegionLatencySafelyAsync));
            lastLatencyRefresh = DateTimeOffset.UtcNow;
            ApplyRegionRanking(options);
            UpdateNodeRecommendation(options);
        }
        finally
        {
            latencyRefreshInProgress = false;
            if (restoreButtons) SetButtonsEnabled(true);
        }
    }

    private async Task MeasureRegionLatencySafelyAsync(RegionOption option)
    {
        try
        {
            // WaitAsync caps the wait at five seconds and throws TimeoutException when it expires,
            // but it does not cancel the measurement, which may still write to the option later.
            await MeasureRegionLatencyAsync(option).WaitAsync(TimeSpan.FromSeconds(5));
        }
        catch (Exception error)
        {
            MarkLatencyUnavailable(option);
            AppendLog(option.Name + " 测速失败：" + error.Message);
            WriteDiagnosticEvent($"latency region={option.Id} name={option.Name} error={error}");
        }
        finally
        {
            // Refreshing after each region lets the buttons and the recommendation update one
            // region at a time instead of waiting for the whole sweep.
            UpdateQuickNodeButtons();
            UpdateNodeRecommendation(allRegionOptions);
        }
    }

    private static void MarkLatencyUnavailable(RegionOption option)
    {
        // LatencyMeasured is true with a null LatencyMs, so QuickNodeMetric shows "测速不可用" instead
        // of "测速中…". ConsecutiveFailures and AvoidUntil are not changed.
        option.LatencyMeasured = true;
        option.LatencyMs = null;
        option.JitterMs = null;
        option.SuccessfulSamples = 0;
        option.MeasuredPacketLossPercent = 100;
        option.EstimatedFullPathLatencyMs = null;
        option.SelectedRouteId = null;
        option.SelectedEntryName = null;
        option.SelectedRouteType = null;
        option.SelectedRouteDescription = null;
    }

    private void ApplyRegionRanking(IReadOnlyList<RegionOption> options)
    {
        var selected = regionBox.SelectedItem as RegionOption;
        var selectedId = selected?.Id;
        var ranked = VisibleRegions(options).ToArray();

        regionBox.BeginUpdate();
        try
        {
            regionBox.Items.Clear();
            regionBox.Items.AddRange(ranked.Cast<object>().ToArray());
            // The selection is kept in this order: same Id, then same Name, because deduplication
            // may keep a different Id under that name, then the first available region, then the
            // first entry.
            regionBox.SelectedItem = ranked.FirstOrDefault(option => option.Id == selectedId) ??
                ranked.FirstOrDefault(option => selected != null &&
                    option.Name.Equals(selected.Name, StringComparison.CurrentCultureIgnoreCase)) ??
                ranked.FirstOrDefault(option => option.Available) ?? ranked.FirstOrDefault();
        }
        finally
        {
            regionBox.EndUpdate();
        }

        regionBox.Invalidate();
        UpdateQuickNodeButtons();
        UpdateActionAvailability();
    }

    /// <summary>
    /// Booleans sort false before true. Descending on Available puts available regions first, and
    /// ascending on CoolingDown puts regions that are not cooling down first. After those come more
    /// successful samples, then a lower SmartRouteScore, then the favorite, then more slots, then
    /// the name.
    /// </summary>
    private IEnumerable<RegionOption> RankRegions(IEnumerable<RegionOption> options) =>
        options
            .OrderByDescending(option => option.Available)
            .ThenBy(option => option.CoolingDown)
            .ThenByDescending(option => option.SuccessfulSamples)
            .ThenBy(option => option.SmartRouteScore)
            .ThenByDescending(option => option.Id == preferences.FavoriteRegionId)
            .ThenByDescending(option => option.AvailableSlots)
            .ThenBy(option => option.Name, StringComparer.CurrentCulture);

    /// <summary>
    /// GroupBy keeps each group in source order, so each name keeps its best-ranked region and the
    /// groups stay in ranked order.
    /// </summary>
    private IEnumerable<RegionOption> VisibleRegions(IEnumerable<RegionOption> options) =>
        RankRegions(options)
            .GroupBy(option => option.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(group => group.First());

    private void UpdateNodeRecommendation(IEnumerable<RegionOption> options)
    {
        // A region can be recommended only if it is available, not cooling down and has a measured
        // latency.
        var recommended = RankRegions(options).FirstOrDefault(option =>
            option.Available && !option.CoolingDown && option.LatencyMs.HasValue);
        if (recommended == null)
        {
            recommendationPill.Text = "智能推荐 · 暂无可测速节点";
            recommendNodeButton.Enabled = false;
            recommendNodeButton.Tag = null;
            return;
        }

        // The button stores only the Id, and SelectRecommendedNode looks it up again. The button
        // stays disabled while connected or busy.
        recommendNodeButton.Enabled = !connected && !busy;
        recommendNodeButton.Tag = recommended.Id;
        // The estimated full-path latency is shown when present, otherwise the measured latency.
        recommendationPill.Text = $"智能推荐 · {recommended.Name} 预计全链路 {recommended.EstimatedFullPathLatencyMs ?? recommended.LatencyMs} ms · {recommended.QualityText}";
    }

    private void SelectRecommendedNode()
    {
        var recommendedID = recommendNodeButton.Tag as string;
        if (string.IsNullOrWhiteSpace(recommendedID)) return;
        // The item is looked up in the visible items, so a region hidden by deduplication or now
        // cooling down is silently not selected.
        var option = regionBox.Items.Cast<RegionOption>()
            .FirstOrDefault(item => item.Id == recommendedID && item.Available && !item.CoolingDown);
        if (option == null) return;
        regionBox.SelectedItem = option;
        AppendLog($"已选择推荐节点：{option.Name}，延迟 {option.LatencyMs} ms，{option.QualityText}。");
    }

    private void OnRegionSelectionChanged()
    {
        // preferencesReady stops selections made while the selector is being filled from
        // overwriting the saved region.
        if (regionBox.SelectedItem is RegionOption selected && preferencesReady)
        {
            preferences.PreferredRegionId = selected.Id;
            SavePreferences();
        }
        UpdateFavoriteButton();
        UpdateQuickNodeButtons();
        UpdateConnectionStrategySummaries();
        UpdateActionAvailability();
    }

    private void SelectQuickNode(int index)
    {
        if (index < 0 || index >= quickNodeButtons.Length) return;
        if (quickNodeButtons[index].Tag is not RegionOption target) return;
        // The Tag may point to an object that a later UpdateRegions replaced, so the match is made
        // by Id against the current items.
        var option = regionBox.Items.Cast<RegionOption>().FirstOrDefault(item => item.Id == target.Id);
        if (option != null) regionBox.SelectedItem = option;
    }

    private void UpdateQuickNodeButtons()
    {
        if (quickNodeButtons.Length == 0) return;

        var selectedId = (regionBox.SelectedItem as RegionOption)?.Id;
        var rankedRegions = RankRegions(regionBox.Items.Cast<RegionOption>()).ToList();
        var quickNodeChoices = new List<RegionOption>();
        var preferredCountries = new[] { "HK", "CN", "SG" };
        // Each button first takes the best-ranked HK, CN and SG region in that order, when one
        // exists, and the rest are filled from the remaining ranking. Example: with four buttons
        // and no CN region, the buttons show HK, SG and the two best other regions.
        foreach (var preferredCode in preferredCountries)
        {
            var nextPreferred = rankedRegions.FirstOrDefault(option =>
                NormalizeCountryCode(option.Id, option.CountryCode, option.Name)
                    .Equals(preferredCode, StringComparison.OrdinalIgnoreCase));
            if (nextPreferred != null)
            {
                quickNodeChoices.Add(nextPreferred);
                rankedRegions.Remove(nextPreferred);
            }
        }
        // With fewer buttons than preferred picks, the count is negative and Take returns nothing.
        // The loop below then ignores the extra choices.
        quickNodeChoices.AddRange(rankedRegions.Take(quickNodeButtons.Length - quickNodeChoices.Count));
        for (var index = 0; index < quickNodeButtons.Length; index++)
        {
            var button = quickNodeButtons[index];
            // Buttons with no region are cleared and disabled, so a stale Tag cannot select
            // anything.
            if (index >= quickNodeChoices.Count)
            {
                button.Text = "";
                button.Tag = null;
                button.Enabled = false;
                button.Invalidate();
                continue;
            }

            var option = quickNodeChoices[index];
            button.Text = "";
            button.Tag = option;
            button.AccessibleName = option.Name + "，" + QuickNodeMetric(option);
            button.Enabled = UiActionPolicy.CanSelectQuickNode(
                busy,
                authenticated,
                connected,
                option.Available,
                option.CoolingDown);
            button.BackColor = option.Id == selectedId ? Color.FromArgb(24, 61, 91) : Color.FromArgb(18, 34, 58);
            button.FlatAppearance.BorderColor = option.Id == selectedId ? Primary : Color.FromArgb(43, 70, 105);
            button.Invalidate();
        }
    }

    private static string QuickNodeMetric(RegionOption option)
    {
        // The order of checks decides the text: unavailable first, then cooldown, then a pending
        // measurement, then a failed one, and only then the latency.
        if (!option.Available) return "当前不可用";
        if (option.CoolingDown) return option.CooldownText;
        if (!option.LatencyMeasured) return "测速中…";
        if (!option.LatencyMs.HasValue) return "测速不可用";
        return $"全链路约 {option.EstimatedFullPathLatencyMs ?? option.LatencyMs.Value} ms · {option.QualityText}";
    }

    /// <summary>
    /// Builds a small centered status label. The caller adds it to a layout.
    /// </summary>
    private static Label ProtectionStatus(string text) => new()
    {
        Text = "●  " + text,
        ForeColor = Color.FromArgb(116, 226, 201),
        BackColor = Color.Transparent,
        Dock = DockStyle.Fill,
        TextAlign = ContentAlignment.MiddleCenter,
        Font = new Font("Microsoft YaHei UI", 6.5f),
        Margin = Padding.Empty
    };

    private static void DrawRadialGlow(Graphics graphics, Rectangle bounds, Color centerColor)
    {
        using var path = new GraphicsPath();
        path.AddEllipse(bounds);
        // The gradient fades from centerColor at the ellipse center to the same RGB at zero alpha
        // on its edge, giving a soft glow.
        using var brush = new PathGradientBrush(path)
        {
            CenterColor = centerColor,
            SurroundColors = new[] { Color.FromArgb(0, centerColor.R, centerColor.G, centerColor.B) },
            CenterPoint = new PointF(bounds.Left + bounds.Width / 2f, bounds.Top + bounds.Height / 2f)
        };
        graphics.FillPath(brush, path);
    }
}
