using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace LanvaNo.GUI;

internal sealed partial class MainForm : Form
{
    private static string PlanName(string planId)
    {
        var trimmed = (planId ?? string.Empty).Trim();
        return trimmed.ToLowerInvariant() switch
        {
            "" => "未订阅",
            "free" => "免费计划",
            // A plan the service adds later is shown by its id rather than as nothing.
            _ => trimmed
        };
    }

    private static string SubscriptionRemainingText(DateTimeOffset expiresAt)
    {
        var remaining = expiresAt - DateTimeOffset.UtcNow;
        if (remaining <= TimeSpan.Zero)
        {
            return "已到期";
        }

        // Whole units only, rounded down, so the text never promises time that is not left; the
        // last hour still reads as one hour rather than zero.
        return remaining.TotalDays >= 1
            ? $"剩余 {(int)Math.Floor(remaining.TotalDays)} 天"
            : $"剩余 {Math.Max(1, (int)Math.Floor(remaining.TotalHours))} 小时";
    }

    private async Task CheckForUpdatesAsync(bool interactive)
    {
        ReleaseManifest? manifest = null;
        if (interactive)
        {
            var checkedRelease = false;
            await RunBusyAsync("正在检查更新……", async () =>
            {
                manifest = await ReadNewerReleaseAsync();
                checkedRelease = true;
            });
            // RunBusyAsync has already shown why the check failed.
            if (!checkedRelease)
            {
                return;
            }

            if (manifest is null)
            {
                ShowMessage($"已是最新版本（{Application.ProductVersion}）。");
                return;
            }
        }
        else
        {
            try
            {
                manifest = await ReadNewerReleaseAsync();
            }
            catch (Exception error)
            {
                // The start-up check must not greet the user with a dialog about the website.
                AppendLog("检查更新失败：" + ReadableError(error.Message));
                return;
            }

            if (manifest is null)
            {
                AppendLog($"已是最新版本（{Application.ProductVersion}）。");
                return;
            }
        }

        var release = manifest;
        var answer = MessageBox.Show(
            this,
            $"发现新版本 {release.Version}（当前版本 {Application.ProductVersion}）。\n\n更新说明：{release.PageUrl}\n\n是否立即下载并安装？安装前会断开 VPN 并退出程序。",
            "LanvaNo 更新",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Information);
        if (answer != DialogResult.Yes)
        {
            AppendLog($"已暂缓更新到 {release.Version}。");
            return;
        }

        // From here on the user asked for it, so failures are shown whichever way the check began.
        var installerStarted = false;
        await RunBusyAsync("正在下载更新……", async () => installerStarted = await InstallUpdateAsync(release));
        if (installerStarted)
        {
            // The installer replaces this program's files, so the window leaves the way a user
            // exit does, taking the tunnel down first; the busy state is over by then.
            await RequestExitAsync();
        }

        async Task<ReleaseManifest?> ReadNewerReleaseAsync()
        {
            using var response = await httpClient.GetAsync("https://www.product-site.example/releases/latest.json");
            if (!response.IsSuccessStatusCode)
            {
                throw new InvalidOperationException($"更新服务暂时不可用（HTTP {(int)response.StatusCode}）。");
            }

            var latest = JsonSerializer.Deserialize<ReleaseManifest>(await response.Content.ReadAsStringAsync(), new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            }) ?? throw new InvalidOperationException("更新信息为空。");
            var latestVersion = ParseVersion(latest.Version)
                ?? throw new InvalidOperationException($"更新信息中的版本号无效：{latest.Version}");
            var currentVersion = ParseVersion(Application.ProductVersion)
                ?? throw new InvalidOperationException($"无法识别当前版本号：{Application.ProductVersion}");
            return latestVersion > currentVersion ? latest : null;
        }
    }

    /// <summary>
    /// Downloads, checks and starts the installer; true once it runs.
    /// </summary>
    private async Task<bool> InstallUpdateAsync(ReleaseManifest release)
    {
        // The version goes on the verifier's command line in parsed form, and the installer gets a
        // name of this program's making, so neither needs escaping there.
        var version = (ParseVersion(release.Version) ?? throw new InvalidOperationException("更新信息中的版本号无效。")).ToString();
        var folder = Path.Combine(Path.GetTempPath(), "LanvaNo-Update-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var installerPath = Path.Combine(folder, $"LanvaNo-Setup-{version}.exe");
        AppendLog($"正在下载 LanvaNo {release.Version}……");
        using (var response = await downloadHttpClient.GetAsync(release.InstallerUrl, HttpCompletionOption.ResponseHeadersRead))
        {
            if (!response.IsSuccessStatusCode)
            {
                throw new InvalidOperationException($"安装包下载失败（HTTP {(int)response.StatusCode}）。");
            }

            using var source = await response.Content.ReadAsStreamAsync();
            using var target = File.Create(installerPath);
            await source.CopyToAsync(target);
        }

        if (new FileInfo(installerPath).Length != release.Size)
        {
            ShowMessage("安装包大小不符，已拒绝安装。请稍后重试，或从官网下载。", error: true);
            return false;
        }

        // Hashing a large file is kept off the UI thread.
        var actualHash = await Task.Run(() =>
        {
            using var stream = File.OpenRead(installerPath);
            return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
        });
        if (!string.Equals(actualHash, release.Sha256?.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            ShowMessage("安装包校验失败，已拒绝安装。请稍后重试，或从官网下载。", error: true);
            return false;
        }

        // The signature is checked in a separate process, so a certificate parser that
        // crashes on a hostile file cannot take the window down with it.
        var errorFile = Path.Combine(folder, "signature-error.txt");
        static string Quote(string value) => "\"" + value + "\"";
        var verifyArguments = string.Join(" ", new[]
        {
            "--verify-update-signature", Quote(installerPath), Quote(version), Quote(errorFile)
        });
        var startInfo = Type.GetType("Mono.Runtime") is null
            ? new ProcessStartInfo(Application.ExecutablePath, verifyArguments)
            : new ProcessStartInfo("mono", Quote(Application.ExecutablePath) + " " + verifyArguments);
        startInfo.UseShellExecute = false;
        startInfo.CreateNoWindow = true;
        startInfo.WindowStyle = ProcessWindowStyle.Hidden;
        AppendLog("正在验证安装包签名……");
        int exitCode;
        using (var verifier = Process.Start(startInfo) ?? throw new InvalidOperationException("无法启动签名验证。"))
        {
            await verifier.WaitForExitAsync();
            exitCode = verifier.ExitCode;
        }

        if (exitCode != 0)
        {
            var reason = exitCode == 42 && File.Exists(errorFile)
                ? File.ReadAllText(errorFile, Encoding.UTF8).Trim()
                : "";
            ShowMessage("安装包签名验证未通过，已拒绝安装："
                + (reason.Length > 0 ? reason : $"验证程序异常退出（代码 {exitCode}）。"), error: true);
            return false;
        }

        AppendLog($"安装包已通过校验，正在启动 LanvaNo {release.Version} 安装程序。");
        // Under Mono a managed installer is handed to the runtime by Process.Start itself.
        using (Process.Start(new ProcessStartInfo(installerPath)
        {
            UseShellExecute = false,
            WorkingDirectory = folder
        }))
        {
        }

        return true;
    }

    /// <summary>
    /// Called from the headless --verify-update-signature mode. Only the embedded policy decides
    /// which signer may ship which versions; the operating system's trust is required as well,
    /// unless a policy entry allows its own self-signed root.
    /// </summary>
    internal static void VerifyInstallerAuthenticode(string installerPath, string version)
    {
        X509Certificate2 signer;
        try
        {
            using var signed = X509Certificate.CreateFromSignedFile(installerPath);
            signer = new X509Certificate2(signed);
        }
        catch (Exception)
        {
            // Each runtime throws its own type for an unsigned or malformed file.
            throw new InvalidOperationException("安装包没有有效的数字签名。");
        }

        using (signer)
        {
            var policy = (TrustedUpdateSignerPolicy.Signers ?? [])
                .FirstOrDefault(entry => entry is not null
                    && string.Equals(entry.Thumbprint?.Trim(), signer.Thumbprint, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException($"签名者不在受信任列表中（{signer.Subject}）。");
            if (!string.IsNullOrWhiteSpace(policy.Subject) && !string.Equals(policy.Subject, signer.Subject, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("签名证书的主题与签名策略不符。");
            }

            var installerVersion = ParseVersion(version)
                ?? throw new InvalidOperationException($"安装包版本号无效：{version}");
            if (!string.IsNullOrWhiteSpace(policy.MinVersion))
            {
                var minimum = ParseVersion(policy.MinVersion) ?? throw new InvalidOperationException("签名策略的最低版本无效。");
                if (installerVersion < minimum)
                {
                    throw new InvalidOperationException($"版本 {version} 超出签名策略范围。");
                }
            }

            if (!string.IsNullOrWhiteSpace(policy.MaxVersion))
            {
                var maximum = ParseVersion(policy.MaxVersion) ?? throw new InvalidOperationException("签名策略的最高版本无效。");
                if (installerVersion > maximum)
                {
                    throw new InvalidOperationException($"版本 {version} 超出签名策略范围。");
                }
            }

            using var chain = new X509Chain();
            // An offline or captive network cannot reach revocation servers; the thumbprint pin
            // above is what actually names the signer.
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            if (chain.Build(signer))
            {
                return;
            }

            var problems = chain.ChainStatus
                .Select(status => status.Status)
                .Where(status => status != X509ChainStatusFlags.NoError)
                .Distinct()
                .ToList();
            var root = chain.ChainElements.Count > 0 ? chain.ChainElements[chain.ChainElements.Count - 1].Certificate : null;
            var selfSignedRoot = root is not null && root.SubjectName.RawData.SequenceEqual(root.IssuerName.RawData);
            // An untrusted root is the only failure a policy may waive, and only for a root that
            // signed itself: a chain that is broken, expired or incomplete is never accepted.
            if (policy.AllowUntrustedSelfSignedRoot
                && selfSignedRoot
                && problems.Count > 0
                && problems.All(status => status == X509ChainStatusFlags.UntrustedRoot))
            {
                return;
            }

            if (problems.Contains(X509ChainStatusFlags.NotTimeValid))
            {
                throw new InvalidOperationException("签名证书已过期或尚未生效。");
            }

            throw new InvalidOperationException(problems.Count == 1 && problems[0] == X509ChainStatusFlags.UntrustedRoot
                ? "证书链无法验证：签名证书的根证书不受信任。"
                : "证书链无法验证（" + string.Join(", ", problems) + "）。");
        }
    }

    /// <summary>
    /// Missing or unreadable policy means an empty signer list, which refuses every installer
    /// instead of failing the type initializer and with it the whole window.
    /// </summary>
    private static SignerPolicyDocument ReadTrustedUpdateSignerPolicy()
    {
        var empty = new SignerPolicyDocument(0, []);
        try
        {
            using var stream = typeof(MainForm).Assembly.GetManifestResourceStream("LanvaNo.GUI.Assets.update-signers.json");
            if (stream is null)
            {
                return empty;
            }

            var document = JsonSerializer.Deserialize<SignerPolicyDocument>(stream, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });
            return document?.Signers is null ? empty : document;
        }
        catch (Exception)
        {
            return empty;
        }
    }

    /// <summary>
    /// System.Version ranks 1.0.0 below 1.0.0.0, so both sides are filled out to four parts
    /// before they are compared. A leading "v" and any "-tag" or "+build" suffix are ignored.
    /// </summary>
    private static Version? ParseVersion(string? text)
    {
        var core = (text ?? string.Empty).Trim().TrimStart('v', 'V');
        var suffix = core.IndexOfAny(new[] { '-', '+', ' ' });
        if (suffix >= 0)
        {
            core = core.Substring(0, suffix);
        }

        return Version.TryParse(core, out var parsed)
            ? new Version(parsed.Major, parsed.Minor, Math.Max(parsed.Build, 0), Math.Max(parsed.Revision, 0))
            : null;
    }
}
