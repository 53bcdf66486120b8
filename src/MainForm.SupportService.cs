using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LanvaNo.GUI;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Shared by every thread that writes or reads the event log, so two appends never interleave.
    /// </summary>
    private static readonly object DiagnosticEventLogLock = new();
    private static readonly string DiagnosticEventLogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "LanvaNo", "logs", "diagnostic-events.log");

    private static string TicketStatusText(string status)
    {
        var trimmed = (status ?? string.Empty).Trim();
        return trimmed.ToLowerInvariant() switch
        {
            "open" => "待处理",
            "answered" => "已回复",
            // A status the service adds later is still shown rather than hidden.
            _ => trimmed
        };
    }

    private static string TicketCategoryText(string category)
    {
        // The same labels the support dialog offers, so the list reads like the form it came from.
        return (category ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "technical" => "技术问题",
            "account" => "账户问题",
            "billing" => "付款与账单",
            "plan_upgrade" => "升级套餐",
            "feedback" => "意见反馈",
            _ => category ?? string.Empty
        };
    }

    private static Color TicketStatusColor(SupportTicketSnapshot ticket)
    {
        // An unread reply outranks the status colour, since it is what the user has to act on.
        if (HasUnreadSupportReply(ticket))
        {
            return Color.FromArgb(67, 211, 238);
        }

        return (ticket.Status ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "answered" => Primary,
            "open" => Warning,
            _ => TextPrimary
        };
    }

    private static bool HasUnreadSupportReply(SupportTicketSnapshot ticket)
    {
        // No read time means the user has never opened the ticket since staff wrote in it.
        var readAt = ticket.UserReadAt ?? DateTimeOffset.MinValue;
        return (ticket.Messages ?? []).Any(message => IsSupportStaffMessage(message) && message.CreatedAt > readAt);
    }

    /// <summary>
    /// The service marks the user's own messages as "user" and staff replies as "admin".
    /// </summary>
    private static bool IsSupportStaffMessage(SupportMessageSnapshot? message)
    {
        return message is not null && message.Sender == "admin";
    }

    /// <summary>
    /// The user's tickets from the support service; a null answer is an empty list.
    /// </summary>
    private async Task<List<SupportTicketSnapshot>> GetSupportTicketsAsync()
    {
        using var response = await httpClient.GetAsync("https://support-portal.example/api/support");
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(await ReadApiErrorAsync(response, "工单同步失败"));
        }

        return JsonSerializer.Deserialize<TicketListResponse>(await response.Content.ReadAsStringAsync(), new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        })?.Tickets ?? [];
    }

    private async Task PostTicketReplyAsync(string ticketId, string body)
    {
        using var content = new StringContent(
            JsonSerializer.Serialize(new { message = body }),
            Encoding.UTF8,
            "application/json");
        using var response = await httpClient.PostAsync(
            "https://support-portal.example/api/support/" + Uri.EscapeDataString(ticketId) + "/messages",
            content);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(await ReadApiErrorAsync(response, "追问发送失败"));
        }
    }

    private static async Task<string> ReadApiErrorAsync(HttpResponseMessage response, string fallback)
    {
        var statusText = $"{fallback}（HTTP {(int)response.StatusCode}）";
        try
        {
            var body = await response.Content.ReadAsStringAsync();
            if (string.IsNullOrWhiteSpace(body))
            {
                return statusText;
            }

            // The service answers {"error": "..."}.
            using var document = JsonDocument.Parse(body);
            var error = ElementStringValue(document.RootElement, "error");
            return error.Length > 0 ? error : statusText;
        }
        catch (Exception)
        {
            // An HTML error page from a proxy is no message for the user; the status code is.
            return statusText;
        }
    }

    private static string BuildTicketDetailText(SupportTicketSnapshot? ticket)
    {
        if (ticket is null)
        {
            return "请选择一个工单查看详情。";
        }

        var text = new StringBuilder();
        text.AppendLine("标题：" + ticket.Subject);
        text.AppendLine($"状态：{TicketStatusText(ticket.Status)}　类型：{TicketCategoryText(ticket.Category)}");
        text.AppendLine("工单编号：" + ticket.Id);
        text.AppendLine($"创建时间：{ticket.CreatedAt.LocalDateTime:yyyy-MM-dd HH:mm}　更新时间：{ticket.UpdatedAt.LocalDateTime:yyyy-MM-dd HH:mm}");
        text.AppendLine();
        text.AppendLine("—— 对话记录 ——");

        var messages = (ticket.Messages ?? []).Where(message => message is not null).OrderBy(message => message.CreatedAt).ToList();
        // The service normally stores the opening description as the first message; an older
        // ticket without it would otherwise lose the question the thread answers.
        if (!string.IsNullOrWhiteSpace(ticket.Message)
            && !messages.Any(message => !IsSupportStaffMessage(message)
                                        && string.Equals(message.Content?.Trim(), ticket.Message.Trim(), StringComparison.Ordinal)))
        {
            text.AppendLine($"[{ticket.CreatedAt.LocalDateTime:MM-dd HH:mm}] 我：");
            text.AppendLine(ticket.Message.Trim());
            text.AppendLine();
        }

        foreach (var message in messages)
        {
            text.AppendLine($"[{message.CreatedAt.LocalDateTime:MM-dd HH:mm}] {(IsSupportStaffMessage(message) ? "客服" : "我")}：");
            text.AppendLine((message.Content ?? string.Empty).Trim());
            text.AppendLine();
        }

        var adminReply = ticket.AdminReply?.Trim();
        if (string.IsNullOrEmpty(adminReply))
        {
            text.AppendLine("客服尚未回复，回复后会显示在这里。");
        }
        else if (!messages.Any(message => IsSupportStaffMessage(message)
                                          && string.Equals(message.Content?.Trim(), adminReply, StringComparison.Ordinal)))
        {
            // Shown apart only when the thread does not already carry it, so it is not read twice.
            text.AppendLine("—— 客服回复 ——");
            text.AppendLine(adminReply);
        }

        return text.ToString().TrimEnd();
    }

    private SupportDraft? LoadSupportDraft()
    {
        try
        {
            if (!File.Exists(supportDraftPath))
            {
                return null;
            }

            return JsonSerializer.Deserialize<SupportDraft>(
                File.ReadAllText(supportDraftPath, Encoding.UTF8),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (Exception)
        {
            // A damaged draft is only lost typing; the dialog still opens empty.
            return null;
        }
    }

    private void SaveSupportDraft(SupportDraft draft)
    {
        try
        {
            WriteJsonFile(supportDraftPath, draft);
        }
        catch (Exception)
        {
            // Saving runs on every pause in typing; a failure must not interrupt the user.
        }
    }

    private void DeleteSupportDraft()
    {
        try
        {
            File.Delete(supportDraftPath);
        }
        catch (Exception)
        {
            // A draft left behind is reloaded next time, which is harmless.
        }
    }

    /// <summary>
    /// Runs on a worker thread, so it reads only plain fields and never a control.
    /// </summary>
    private async Task<string> CreateDiagnosticReportAsync()
    {
        var reportId = $"lanvano-diagnostic-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid().ToString("N").Substring(0, 8)}";
        SupportDiagnosticSnapshot? snapshot = null;
        string? clientError = null;
        try
        {
            snapshot = await CollectSupportDiagnosticsAsync();
        }
        catch (Exception error)
        {
            // A missing or failing client core is itself the most useful thing to report.
            clientError = string.IsNullOrWhiteSpace(error.Message) ? error.GetType().Name : error.Message.Trim();
        }

        // The list is replaced, never changed in place, so this reference stays consistent.
        var regions = allRegionOptions;
        var report = new
        {
            reportId,
            generatedAt = DateTimeOffset.Now,
            application = new
            {
                version = Application.ProductVersion,
                runtime = Type.GetType("Mono.Runtime") is null ? ".NET Framework " + Environment.Version : "Mono " + Environment.Version,
                operatingSystem = System.Runtime.InteropServices.RuntimeInformation.OSDescription.Trim(),
                architecture = System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString()
            },
            window = new
            {
                authenticated,
                connected,
                lastConnectedRegion,
                regionCount = regions.Count,
                availableRegionCount = regions.Count(region => region.Available)
            },
            diagnostics = snapshot,
            diagnosticsError = clientError,
            recentEvents = ReadDiagnosticEventTail(200)
        };

        var path = Path.Combine(Path.GetTempPath(), reportId + ".json");
        File.WriteAllBytes(path, JsonSerializer.SerializeToUtf8Bytes(report, new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        }));
        return path;
    }

    private static List<string> ReadDiagnosticEventTail(int count)
    {
        try
        {
            lock (DiagnosticEventLogLock)
            {
                return File.Exists(DiagnosticEventLogPath)
                    ? File.ReadAllLines(DiagnosticEventLogPath, Encoding.UTF8)
                        .Where(line => line.Length > 0)
                        .Reverse().Take(count).Reverse()
                        .ToList()
                    : [];
            }
        }
        catch (Exception)
        {
            return [];
        }
    }

    /// <summary>
    /// Rewrites the report so it can leave the machine: e-mail and IP addresses inside any text are
    /// masked, and the values of properties named like credentials or identities are replaced.
    /// Null means the report is not JSON, and then nothing of it should be sent.
    /// </summary>
    private static byte[]? RedactedSupportDiagnosticBytes(byte[] report)
    {
        try
        {
            using var document = JsonDocument.Parse(report);
            using var buffer = new MemoryStream();
            using (var writer = new Utf8JsonWriter(buffer, new JsonWriterOptions
            {
                Indented = true,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            }))
            {
                WriteRedacted(writer, document.RootElement);
            }

            return buffer.ToArray();
        }
        catch (Exception)
        {
            return null;
        }

        static void WriteRedacted(Utf8JsonWriter writer, JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                    writer.WriteStartObject();
                    foreach (var property in element.EnumerateObject())
                    {
                        writer.WritePropertyName(RedactText(property.Name));
                        // A flag such as emailVerified says nothing about the address itself, so
                        // only values that could carry the secret are replaced.
                        if (IsSensitiveName(property.Name)
                            && property.Value.ValueKind is not (JsonValueKind.True or JsonValueKind.False or JsonValueKind.Null))
                        {
                            writer.WriteStringValue("[已隐藏]");
                        }
                        else if (property.Value.ValueKind == JsonValueKind.String
                                 && property.Name.EndsWith("version", StringComparison.OrdinalIgnoreCase))
                        {
                            // A four-part version such as 1.0.0.0 reads like an IPv4 address, but
                            // under a version name it is the version support needs to see.
                            writer.WriteStringValue(RedactText(property.Value.GetString() ?? string.Empty, keepDottedNumbers: true));
                        }
                        else
                        {
                            WriteRedacted(writer, property.Value);
                        }
                    }

                    writer.WriteEndObject();
                    break;
                case JsonValueKind.Array:
                    writer.WriteStartArray();
                    foreach (var item in element.EnumerateArray())
                    {
                        WriteRedacted(writer, item);
                    }

                    writer.WriteEndArray();
                    break;
                case JsonValueKind.String:
                    writer.WriteStringValue(RedactText(element.GetString() ?? string.Empty));
                    break;
                default:
                    element.WriteTo(writer);
                    break;
            }
        }

        static bool IsSensitiveName(string name)
        {
            var normalized = new string(name.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
            // Any *key / *keys name (publicKey, privateKey, presharedKey, apiKey) is key material.
            return normalized.EndsWith("key", StringComparison.Ordinal)
                || normalized.EndsWith("keys", StringComparison.Ordinal)
                || new[]
                {
                    "token", "password", "passwd", "secret", "authorization", "cookie", "credential",
                    "mail", "deviceid", "endpoint", "address", "privatekey", "publickey"
                }.Any(word => normalized.Contains(word, StringComparison.Ordinal));
        }

        static string RedactText(string value, bool keepDottedNumbers = false)
        {
            if (value.Length == 0)
            {
                return value;
            }

            // Key material and tokens first, so the address patterns below never split one.
            value = Regex.Replace(value,
                @"-----BEGIN [A-Z ]*(?:PRIVATE KEY|CERTIFICATE)-----[\s\S]*?-----END [A-Z ]*(?:PRIVATE KEY|CERTIFICATE)-----",
                "[已隐藏密钥]");
            value = Regex.Replace(value,
                @"(?i)\b(password|passwd|pwd|token|secret|api[_-]?key|private[_-]?key|public[_-]?key|preshared[_-]?key|authorization)\b(\s*[:=]\s*)(?:bearer\s+)?[^\s,;""']+",
                "$1$2[已隐藏]");
            value = Regex.Replace(value, @"(?i)\bbearer\s+[A-Za-z0-9._~+/=-]+", "Bearer [已隐藏令牌]");
            value = Regex.Replace(value, @"\beyJ[A-Za-z0-9_-]{5,}\.[A-Za-z0-9_-]{5,}\.[A-Za-z0-9_-]*", "[已隐藏令牌]");
            // A WireGuard key is 32 bytes of base64: 43 characters and one '='.
            value = Regex.Replace(value, @"(?<![A-Za-z0-9+/])[A-Za-z0-9+/]{42,43}=(?![A-Za-z0-9+/=])", "[已隐藏密钥]");
            value = Regex.Replace(value, @"[A-Za-z0-9.!#$%&'*+/=?^_`{|}~-]+@[A-Za-z0-9](?:[A-Za-z0-9-]*[A-Za-z0-9])?(?:\.[A-Za-z0-9](?:[A-Za-z0-9-]*[A-Za-z0-9])?)+", "[已隐藏邮箱]");
            // IPv6 candidates are checked by the parser, so clock times such as 12:34:56 stay.
            value = Regex.Replace(value,
                @"(?<![0-9A-Fa-f:.])(?:[0-9A-Fa-f]{0,4}:){2,7}(?:(?:\d{1,3}\.){3}\d{1,3}|[0-9A-Fa-f]{0,4})(?:%[0-9A-Za-z]+)?(?![0-9A-Fa-f:])",
                match => IPAddress.TryParse(match.Value, out var address) && address.AddressFamily == AddressFamily.InterNetworkV6
                    ? "[已隐藏IP]"
                    : match.Value);
            return keepDottedNumbers
                ? value
                : Regex.Replace(value,
                    @"(?<![0-9.])(?:(?:25[0-5]|2[0-4]\d|1\d\d|[1-9]?\d)\.){3}(?:25[0-5]|2[0-4]\d|1\d\d|[1-9]?\d)(?![0-9]|\.\d)",
                    "[已隐藏IP]");
        }
    }

    private static string LocalizedDiagnosticSummary(byte[] redactedReport)
    {
        try
        {
            using var document = JsonDocument.Parse(redactedReport);
            var root = document.RootElement;
            root.TryGetProperty("application", out var application);
            root.TryGetProperty("window", out var window);
            root.TryGetProperty("diagnostics", out var diagnostics);
            var hasDiagnostics = diagnostics.ValueKind == JsonValueKind.Object;

            // The window's version is the program the user runs; the client core's is added only
            // when it differs. For the rest the core's view wins and the window's fills the gaps.
            var version = ReadString(application, "version");
            var coreVersion = hasDiagnostics ? ReadString(diagnostics, "clientVersion") : "";
            if (version.Length == 0)
            {
                version = coreVersion;
            }
            else if (coreVersion.Length > 0 && ParseVersion(coreVersion) != ParseVersion(version))
            {
                version += $"（核心 {coreVersion}）";
            }
            var system = hasDiagnostics
                ? string.Join(" ", new[] { ReadString(diagnostics, "osVersion"), ReadString(diagnostics, "architecture") }.Where(part => part.Length > 0))
                : "";
            if (system.Length == 0)
            {
                system = string.Join(" ", new[] { ReadString(application, "operatingSystem"), ReadString(application, "architecture") }.Where(part => part.Length > 0));
            }

            var signedIn = ReadBoolean(window, "authenticated") || (hasDiagnostics && ReadBoolean(diagnostics, "authenticated"));
            var isConnected = ReadBoolean(window, "connected");
            var regionText = hasDiagnostics ? ReadString(diagnostics, "availableRegions") : "";
            if (regionText.Length == 0) regionText = ReadString(window, "availableRegionCount");

            var parts = new List<string>
            {
                "LanvaNo " + (version.Length > 0 ? version : "版本未知"),
                system.Length > 0 ? system : "系统未知",
                signedIn ? "已登录" : "未登录",
                isConnected ? "已连接" : "未连接",
                "可用节点 " + (regionText.Length > 0 ? regionText : "未知") + " 个"
            };
            if (!hasDiagnostics)
            {
                parts.Add("客户端核心诊断失败");
            }

            return string.Join(" · ", parts);
        }
        catch (Exception)
        {
            return "诊断摘要不可用";
        }
    }

    /// <summary>
    /// Like ElementStringValue, but a missing object, a differently cased name or a number or
    /// boolean value still reads as text instead of failing.
    /// </summary>
    private static string ReadString(JsonElement element, string name)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            return string.Empty;
        }

        if (!element.TryGetProperty(name, out var value))
        {
            value = default;
            foreach (var property in element.EnumerateObject())
            {
                if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    value = property.Value;
                    break;
                }
            }
        }

        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString()?.Trim() ?? string.Empty,
            JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => value.GetRawText(),
            _ => string.Empty
        };
    }

    private static bool ReadBoolean(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && ElementBooleanValue(element, name);

    private async Task ExportDiagnosticsAsync()
    {
        await RunBusyAsync("正在生成诊断信息……", async () =>
        {
            var reportPath = await Task.Run(CreateDiagnosticReportAsync);
            byte[]? redacted;
            try
            {
                redacted = RedactedSupportDiagnosticBytes(await File.ReadAllBytesAsync(reportPath));
            }
            finally
            {
                // The unredacted report never stays on disk, whatever happens next.
                try { File.Delete(reportPath); } catch { }
            }

            if (redacted is null)
            {
                throw new InvalidOperationException("诊断信息无法读取，未能导出。");
            }

            using var dialog = new SaveFileDialog
            {
                Title = "导出诊断信息",
                Filter = "JSON 文件 (*.json)|*.json|所有文件 (*.*)|*.*",
                DefaultExt = "json",
                AddExtension = true,
                OverwritePrompt = true,
                FileName = $"LanvaNo-Diagnostics-{DateTime.Now:yyyyMMdd-HHmmss}.json"
            };
            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            await File.WriteAllBytesAsync(dialog.FileName, redacted);
            ShowMessage("诊断信息已导出：\n" + dialog.FileName + "\n\n文件中的邮箱、IP 地址、令牌、密码和密钥均已隐藏，可在提交工单时附上。");
        });
    }

    /// <summary>
    /// Callable from any thread; the lock keeps appends from interleaving.
    /// </summary>
    private void WriteDiagnosticEvent(string message)
    {
        try
        {
            // One event per line, so the export's tail never cuts a stack trace in half.
            var singleLine = string.Join(" | ", (message ?? string.Empty)
                .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(part => part.Trim())
                .Where(part => part.Length > 0));
            var line = $"[{DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz", CultureInfo.InvariantCulture)}] {singleLine}{Environment.NewLine}";
            lock (DiagnosticEventLogLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(DiagnosticEventLogPath)!);
                File.AppendAllText(DiagnosticEventLogPath, line, new UTF8Encoding(false));
            }
        }
        catch (Exception)
        {
            // The event log is a diagnostic aid; failing to write it must never affect the caller.
        }
    }

    private async Task CheckSupportNotificationsAsync()
    {
        if (supportNotificationCheckInProgress || currentAccount is null)
        {
            return;
        }

        supportNotificationCheckInProgress = true;
        nextSupportNotificationCheckAt = DateTimeOffset.UtcNow.AddMinutes(3);
        var accountId = currentAccount.Id ?? string.Empty;
        try
        {
            var tickets = await GetSupportTicketsAsync();
            // The user may have signed out or switched accounts while the request was out; the
            // answer then belongs to nobody on screen.
            if (!authenticated || currentAccount is null || currentAccount.Id != accountId)
            {
                return;
            }

            var staffMessages = tickets
                .Where(ticket => ticket is not null)
                .SelectMany(ticket => (ticket.Messages ?? [])
                    .Where(message => IsSupportStaffMessage(message) && !string.IsNullOrWhiteSpace(message.Id))
                    .Select(message => (message.Id, message.CreatedAt, Subject: ticket.Subject ?? string.Empty)))
                .OrderBy(message => message.CreatedAt)
                .ToList();
            var seen = preferences.SeenSupportMessageIds ?? [];
            var firstCheck = !preferences.SupportNotificationsInitialized
                || !string.Equals(preferences.SupportNotificationAccountId, accountId, StringComparison.Ordinal);
            // The first look at an account only learns what is already there, so an existing
            // conversation does not announce itself as new on every sign-in.
            var newMessages = staffMessages
                .Where(message => !firstCheck && !seen.Contains(message.Id, StringComparer.Ordinal))
                .ToList();
            if (!firstCheck && newMessages.Count == 0)
            {
                return;
            }

            preferences.SeenSupportMessageIds = (firstCheck ? [] : seen)
                .Concat(staffMessages.Select(message => message.Id))
                .Distinct(StringComparer.Ordinal)
                .ToList();
            preferences.SupportNotificationAccountId = accountId;
            preferences.SupportNotificationsInitialized = true;
            SavePreferences();
            if (firstCheck)
            {
                return;
            }

            var newest = newMessages[newMessages.Count - 1];
            var notification = new SupportNotification(newest.Id, newest.Subject);
            supportNotificationBalloonVisible = true;
            trayIcon.ShowBalloonTip(
                5000,
                "客服已回复",
                string.IsNullOrWhiteSpace(notification.Subject) ? "你的工单有新的客服回复" : notification.Subject,
                ToolTipIcon.Info);
            AppendLog("客服已回复工单：" + notification.Subject);
        }
        catch (Exception error)
        {
            // A background poll must stay invisible; the next one comes in three minutes.
            WriteDiagnosticEvent("support-notifications error=" + error.Message);
        }
        finally
        {
            supportNotificationCheckInProgress = false;
        }
    }
}
