// Stand-in for the real LanvaNo client core (LanvaNo.exe), which signs in, lists regions and runs the
// WireGuard tunnel. It exists for development and tests on machines without that core: it speaks the
// same command-line contract as the GUI uses, but its "tunnel" is only a record in a state file, and
// its accounts and regions come from accounts.json and regions.json beside the executable.
// Contract: one process per command, secrets on standard input, camelCase JSON on standard output and
// exit 0 on success; on failure a non-zero exit and one line "code: 中文说明" on standard error.
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;

namespace LanvaNo.ClientCore;

internal static class Program
{
    private static readonly TimeSpan ConfigLifetime = TimeSpan.FromMinutes(60);
    // WireGuard re-handshakes every two minutes while traffic flows.
    private static readonly TimeSpan HandshakeInterval = TimeSpan.FromSeconds(120);
    private const double ReceiveBytesPerSecond = 180 * 1024;
    private const double SendBytesPerSecond = 24 * 1024;

    // The relaxed encoder keeps Chinese text readable in the GUI's log instead of \uXXXX escapes.
    private static readonly JsonSerializerOptions OutputOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false,
        Encoder = JavaScriptEncoder.Create(UnicodeRanges.All)
    };

    // Data and state files may be edited by hand, so reading ignores letter case.
    private static readonly JsonSerializerOptions FileOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        Encoder = JavaScriptEncoder.Create(UnicodeRanges.All)
    };

    private static int Main(string[] args)
    {
        // Written as UTF-8 explicitly: the console's default code page would mangle Chinese text.
        var stdout = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
        var stderr = new StreamWriter(Console.OpenStandardError(), new UTF8Encoding(false)) { AutoFlush = true };
        try
        {
            var result = Run(args);
            stdout.WriteLine(JsonSerializer.Serialize(result, result.GetType(), OutputOptions));
            return 0;
        }
        catch (ClientError error)
        {
            stderr.WriteLine($"{error.Code}: {OneLine(error.Message)}");
            return error.ExitCode;
        }
        catch (Exception error)
        {
            stderr.WriteLine($"internal_error: 客户端内部错误：{OneLine(error.Message)}");
            return 1;
        }
    }

    private static object Run(string[] args)
    {
        if (args.Length == 0) throw Usage("缺少命令。");
        var rest = args.Skip(1).ToArray();
        string[] routeOptions = ["region", "route", "entry-latency-ms", "entry-jitter-ms", "entry-packet-loss-percent", "estimated-path-latency-ms", "allow-default-route"];
        return args[0] switch
        {
            "login" => Login(Options.Parse(rest, "email", "password-stdin")),
            "logout" => Logout(Options.Parse(rest)),
            "account" => Account(Options.Parse(rest)),
            "regions" => Regions(Options.Parse(rest)),
            "status" => Status(Options.Parse(rest)),
            "connect" => Connect(Options.Parse(rest, routeOptions), test: false),
            "connect-test" => Connect(Options.Parse(rest, routeOptions), test: true),
            "disconnect" => Disconnect(Options.Parse(rest)),
            "renew" => Renew(Options.Parse(rest, "allow-default-route")),
            "leak-check" => LeakCheck(Options.Parse(rest)),
            "protection-readiness" => ProtectionReadiness(Options.Parse(rest)),
            "diagnostics" => Diagnostics(Options.Parse(rest)),
            _ => throw Usage($"未知命令：{args[0]}。")
        };
    }

    private static object Login(Options options)
    {
        var email = options.Required("email").Trim();
        // The password is never taken from the command line, where other processes could read it.
        if (!options.Flag("password-stdin")) throw Usage("登录需要 --password-stdin，密码只能从标准输入提供。");
        var password = ReadFirstStdinLine();
        var account = LoadAccounts().FirstOrDefault(item => string.Equals(item.Email, email, StringComparison.OrdinalIgnoreCase));
        if (account is null || !string.Equals(Sha256Hex(password), account.PasswordSha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new ClientError("invalid_credentials", "邮箱或密码不正确。");
        }

        var state = LoadState();
        state.AccountId = account.Id;
        state.Email = account.Email;
        SaveState(state);
        return new { account.Email, account.PlanId };
    }

    private static object Logout(Options _)
    {
        // The tunnel is left alone: the GUI disconnects first, and a core must not drop a tunnel silently.
        var state = LoadState();
        state.AccountId = null;
        state.Email = null;
        SaveState(state);
        return new { SignedOut = true };
    }

    private static object Account(Options _)
    {
        var account = SignedInAccount(LoadState(), LoadAccounts());
        return new
        {
            account.Id, account.Email, account.PlanId, account.PlanName, account.BalanceMicros,
            account.EmailVerified, account.SubscriptionExpiresAt, account.BandwidthLimitMbps
        };
    }

    // Declared as List<RegionDto>, so the serializer leaves out the stand-in-only "failing" flag.
    private static object Regions(Options _) => new { Regions = LoadRegions().Cast<RegionDto>().ToList() };

    private static object Status(Options _)
    {
        var state = LoadState();
        var now = DateTimeOffset.UtcNow;
        var connectedAt = state.Connected ? state.ConnectedAt : null;
        // Counters stand for WireGuard's transfer statistics, which grow with time on the tunnel.
        var seconds = connectedAt is { } start ? Math.Max(0, (now - start).TotalSeconds) : 0;
        var handshake = state.Connected ? LatestHandshake(state, now) : null;
        return new
        {
            state.Connected,
            RegionId = state.Connected ? state.RegionId ?? "" : "",
            state.DeviceId,
            ConnectedAt = connectedAt,
            ExpiresAt = state.Connected ? state.ExpiresAt : null,
            ReceiveBytes = (ulong)(seconds * ReceiveBytesPerSecond),
            SendBytes = (ulong)(seconds * SendBytesPerSecond),
            HasLatestHandshake = handshake is not null,
            LatestHandshake = handshake,
            StatisticsError = state.Connected && connectedAt is null ? "连接时间未知，无法统计流量。" : null,
            Transport = state.Connected ? "udp" : "",
            ProtectionActive = state.Connected
        };
    }

    private static object Connect(Options options, bool test)
    {
        // A real connect replaces the default route; the GUI must say so explicitly.
        if (!test && !options.Flag("allow-default-route")) throw Usage("正式连接需要 --allow-default-route。");
        var regionId = options.Required("region");
        var latencyMs = options.Number("entry-latency-ms", 0, 60_000, integer: true);
        options.Number("entry-jitter-ms", 0, 60_000, integer: true);
        options.Number("entry-packet-loss-percent", 0, 100);
        options.Number("estimated-path-latency-ms", 0, 60_000, integer: true);

        var state = LoadState();
        SignedInAccount(state, LoadAccounts());
        var (region, routeId) = ResolveRoute(regionId, options.Value("route"));
        if (test)
        {
            // A handshake test brings a tunnel up without routes and takes it down again: no state changes.
            return new { Handshake = true, RegionId = region.Id, RouteId = routeId, LatencyMs = (int?)latencyMs };
        }

        var now = DateTimeOffset.UtcNow;
        state.Connected = true;
        state.RegionId = region.Id;
        state.RouteId = routeId;
        state.ConnectedAt = now;
        state.ExpiresAt = now + ConfigLifetime;
        SaveState(state);
        return new { Connected = true, RegionId = region.Id, RouteId = routeId, state.ExpiresAt };
    }

    private static object Disconnect(Options _)
    {
        // Succeeds when already down, so the GUI can always fail closed by disconnecting.
        var state = LoadState();
        state.Connected = false;
        state.RegionId = null;
        state.RouteId = null;
        state.ConnectedAt = null;
        state.ExpiresAt = null;
        SaveState(state);
        return new { Connected = false };
    }

    private static object Renew(Options options)
    {
        if (!options.Flag("allow-default-route")) throw Usage("续期需要 --allow-default-route。");
        var state = LoadState();
        if (!state.Connected) throw new ClientError("not_connected", "VPN 未连接，无法续期配置。");
        // A fresh configuration is issued to the account, so a signed-out core cannot renew.
        SignedInAccount(state, LoadAccounts());
        state.ExpiresAt = DateTimeOffset.UtcNow + ConfigLifetime;
        SaveState(state);
        return new { state.ExpiresAt };
    }

    private static object LeakCheck(Options _)
    {
        var state = LoadState();
        if (!state.Connected)
        {
            return new
            {
                Connected = false, ProtectionActive = false, IPv4Protected = false, IPv6Protected = false,
                DNSProtected = false, Passed = false, Summary = "VPN 未连接，无法进行泄漏自检。", Warnings = new List<string> { "VPN 未连接。" }
            };
        }

        // The stand-in tunnel claims IPv4 and DNS; IPv6 is only safe when this machine has no
        // global IPv6 address that could route around a tunnel which carries IPv4 alone.
        var exposed = GlobalIPv6Interfaces();
        var warnings = exposed.Select(name => $"网卡 {name} 有公网 IPv6 地址，IPv6 流量可能绕过 VPN 隧道。").ToList();
        var ipv6Protected = warnings.Count == 0;
        return new
        {
            Connected = true, ProtectionActive = true, IPv4Protected = true, IPv6Protected = ipv6Protected,
            DNSProtected = true, Passed = ipv6Protected,
            Summary = ipv6Protected ? "泄漏自检通过：IPv4、IPv6 和 DNS 均受 VPN 保护。" : "检测到 IPv6 可能泄漏，请关闭网卡的 IPv6 或改用支持 IPv6 的节点。",
            Warnings = warnings
        };
    }

    private static object ProtectionReadiness(Options _)
    {
        var windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
        var administrator = IsAdministrator();
        var bfeRunning = windows && BaseFilteringEngineRunning();
        var engineAccessible = bfeRunning && FilterEngineOpens();
        var warnings = new List<string>();
        if (!windows) warnings.Add("此系统没有 Windows 筛选平台（WFP），无法启用持续保护。");
        else if (!bfeRunning) warnings.Add("Base Filtering Engine 服务未运行。");
        else if (!engineAccessible) warnings.Add("无法打开 Windows 筛选平台引擎。");
        if (!administrator) warnings.Add("需要管理员权限才能安装持续保护过滤器。");
        return new
        {
            Supported = windows,
            BaseFilteringEngineRunning = bfeRunning,
            EngineAccessible = engineAccessible,
            Administrator = administrator,
            // Filters are never installed by this version; it only checks readiness.
            RecommendedMode = "preview",
            PersistentFiltersInstalled = false,
            CanStartPrototype = windows && engineAccessible && administrator,
            Warnings = warnings
        };
    }

    private static object Diagnostics(Options _)
    {
        var state = LoadState();
        // A broken data file is what a diagnostic should report, not a reason to fail it.
        var accounts = TryLoad(LoadAccounts);
        var regions = TryLoad(LoadRegions);
        var account = accounts?.FirstOrDefault(item => item.Id == state.AccountId);
        var authenticated = state.AccountId is not null && (accounts is null || account is not null);
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        return new
        {
            ClientVersion = typeof(Program).Assembly.GetName().Version?.ToString() ?? "",
            Platform = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "windows"
                : RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? "macos" : "linux",
            OperatingSystem = Environment.OSVersion.VersionString,
            Architecture = Environment.Is64BitOperatingSystem ? "x64" : "x86",
            Administrator = IsAdministrator(),
            ApiHealthy = accounts is not null && regions is not null,
            WireGuardFound = File.Exists("/usr/bin/wg") ||
                (programFiles.Length > 0 && File.Exists(Path.Combine(programFiles, "WireGuard", "wireguard.exe"))),
            WireGuardRunning = state.Connected,
            Authenticated = authenticated,
            EmailVerified = account?.EmailVerified ?? false,
            ConnectionRegion = state.Connected ? state.RegionId ?? "" : "",
            Regions = (regions ?? []).Select(item => new { item.Available }).ToList(),
            LatestHandshake = state.Connected ? LatestHandshake(state, DateTimeOffset.UtcNow) : null
        };
    }

    private static (RegionData Region, string RouteId) ResolveRoute(string regionId, string? requestedRoute)
    {
        var region = LoadRegions().FirstOrDefault(item => item.Id == regionId)
            ?? throw new ClientError("unknown_region", $"未知节点：{regionId}。");
        if (!region.Available) throw new ClientError("region_unavailable", $"{region.DisplayName} 节点当前不可用。");
        if (region.Failing) throw new ClientError("gateway_unavailable", $"{region.DisplayName} 网关暂时无法完成握手。");

        var candidates = region.EntryCandidates ?? [];
        if (requestedRoute is not null)
        {
            var chosen = candidates.FirstOrDefault(item => item.RouteId == requestedRoute && item.Available)
                ?? throw new ClientError("route_unavailable", $"线路 {requestedRoute} 不属于 {region.DisplayName} 或当前不可用。");
            return (region, chosen.RouteId);
        }
        if (candidates.Count == 0) return (region, "");
        // Without a choice from the GUI, the core takes the available entry with the fastest exit.
        var best = candidates.Where(item => item.Available).OrderBy(item => item.ExitLatencyMS ?? double.MaxValue).FirstOrDefault()
            ?? throw new ClientError("route_unavailable", $"{region.DisplayName} 没有可用的入口线路。");
        return (region, best.RouteId);
    }

    private static AccountData SignedInAccount(ClientState state, List<AccountData> accounts) =>
        accounts.FirstOrDefault(item => state.AccountId is not null && item.Id == state.AccountId)
        ?? throw new ClientError("not_authenticated", "请先登录账户。");

    private static DateTimeOffset? LatestHandshake(ClientState state, DateTimeOffset now)
    {
        if (state.ConnectedAt is not { } start) return null;
        var elapsed = Math.Max(0, (now - start).Ticks);
        return start + TimeSpan.FromTicks(HandshakeInterval.Ticks * (elapsed / HandshakeInterval.Ticks));
    }

    private static List<string> GlobalIPv6Interfaces()
    {
        // Only 2000::/3 is global unicast; link-local and unique-local (fc00::/7) addresses cannot reach the internet.
        return NetworkInterface.GetAllNetworkInterfaces()
            .Where(nic => nic.OperationalStatus == OperationalStatus.Up && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .Where(nic => nic.GetIPProperties().UnicastAddresses.Any(item =>
                item.Address.AddressFamily == AddressFamily.InterNetworkV6 &&
                !IPAddress.IsLoopback(item.Address) &&
                (item.Address.GetAddressBytes()[0] & 0xE0) == 0x20))
            .Select(nic => nic.Name)
            .ToList();
    }

    private static bool IsAdministrator()
    {
        if (Environment.OSVersion.Platform != PlatformID.Win32NT) return Environment.UserName == "root";
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    private static bool BaseFilteringEngineRunning()
    {
        try
        {
            using var service = new ServiceController("BFE");
            return service.Status == ServiceControllerStatus.Running;
        }
        catch (Exception error) when (error is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }

    private static bool FilterEngineOpens()
    {
        // Opening a WFP session is the cheapest proof that the engine answers this process.
        const uint RpcAuthnWinNT = 10;
        try
        {
            if (FwpmEngineOpen0(null, RpcAuthnWinNT, IntPtr.Zero, IntPtr.Zero, out var handle) != 0) return false;
            FwpmEngineClose0(handle);
            return true;
        }
        catch (Exception error) when (error is DllNotFoundException or EntryPointNotFoundException)
        {
            return false;
        }
    }

    [DllImport("fwpuclnt.dll", CharSet = CharSet.Unicode)]
    private static extern uint FwpmEngineOpen0(string? serverName, uint authnService, IntPtr authIdentity, IntPtr session, out IntPtr engineHandle);

    [DllImport("fwpuclnt.dll")]
    private static extern uint FwpmEngineClose0(IntPtr engineHandle);

    private static string StatePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanvaNo", "client-core-state.json");

    private static ClientState LoadState()
    {
        // Read fresh every run: people and tests edit this file to simulate a dropped tunnel or an expiring config.
        ClientState state;
        try
        {
            state = JsonSerializer.Deserialize<ClientState>(File.ReadAllText(StatePath), FileOptions) ?? new ClientState();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            state = new ClientState();
        }
        if (string.IsNullOrWhiteSpace(state.DeviceId))
        {
            // The device identity is made once and kept, as the real core keeps its device key.
            state.DeviceId = Guid.NewGuid().ToString();
            SaveState(state);
        }
        return state;
    }

    private static void SaveState(ClientState state)
    {
        // Temp file then replace, so a GUI polling "status" never reads a half-written file.
        var path = StatePath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = $"{path}.{Guid.NewGuid():N}.tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(state, FileOptions), new UTF8Encoding(false));
        if (File.Exists(path)) File.Replace(temp, path, null);
        else File.Move(temp, path);
    }

    private static List<AccountData> LoadAccounts() => LoadData<List<AccountData>>("accounts.json");

    private static List<RegionData> LoadRegions() => LoadData<List<RegionData>>("regions.json");

    private static T LoadData<T>(string name) where T : class
    {
        // The data files stand for the service behind the real core, so their failure reads as an API outage.
        try
        {
            return JsonSerializer.Deserialize<T>(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name)), FileOptions)
                ?? throw new JsonException("文件内容为空");
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            throw new ClientError("api_unavailable", $"无法读取服务数据 {name}：{error.Message}");
        }
    }

    private static T? TryLoad<T>(Func<T> load) where T : class
    {
        try { return load(); }
        catch (ClientError) { return null; }
    }

    private static string ReadFirstStdinLine()
    {
        // BOM detection stays on: .NET Framework's Process.StandardInput writes a UTF-8 BOM first.
        using var reader = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false), detectEncodingFromByteOrderMarks: true);
        return (reader.ReadLine() ?? "").TrimEnd('\r', '\n');
    }

    private static byte[] Sha256(string text)
    {
        using var sha = SHA256.Create();
        return sha.ComputeHash(Encoding.UTF8.GetBytes(text));
    }

    private static string Sha256Hex(string text) => string.Concat(Sha256(text).Select(b => b.ToString("x2")));

    private static string OneLine(string text) => string.Join(" ", text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries));

    private static ClientError Usage(string message) => new("invalid_arguments", message, 2);

    /// <summary>"--name value" options; names listed in <see cref="Flags"/> take no value.</summary>
    private sealed class Options
    {
        private static readonly HashSet<string> Flags = ["allow-default-route", "password-stdin"];
        private readonly Dictionary<string, string?> values = new(StringComparer.Ordinal);

        public static Options Parse(string[] args, params string[] allowed)
        {
            var options = new Options();
            for (var index = 0; index < args.Length; index++)
            {
                var arg = args[index];
                var name = arg.StartsWith("--", StringComparison.Ordinal) ? arg.Substring(2) : null;
                if (name is null || !allowed.Contains(name)) throw Usage($"无法识别的参数：{arg}。");
                if (Flags.Contains(name))
                {
                    options.values[name] = null;
                    continue;
                }
                if (index + 1 >= args.Length) throw Usage($"参数 {arg} 缺少取值。");
                options.values[name] = args[++index];
            }
            return options;
        }

        public bool Flag(string name) => values.ContainsKey(name);

        public string? Value(string name) => values.TryGetValue(name, out var value) ? value : null;

        public string Required(string name) =>
            Value(name) is { Length: > 0 } value ? value : throw Usage($"缺少参数 --{name}。");

        public double? Number(string name, double min, double max, bool integer = false)
        {
            if (Value(name) is not { } text) return null;
            // Invariant culture: the GUI formats "2.5" with a dot on every locale.
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
                || number < min || number > max || (integer && number != Math.Floor(number)))
            {
                throw Usage($"参数 --{name} 的取值无效：{text}。");
            }
            return number;
        }
    }
}

internal sealed class ClientError(string code, string message, int exitCode = 1) : Exception(message)
{
    public string Code { get; } = code;
    public int ExitCode { get; } = exitCode;
}

internal sealed class ClientState
{
    public string? AccountId { get; set; }
    public string? Email { get; set; }
    public string? DeviceId { get; set; }
    public bool Connected { get; set; }
    public string? RegionId { get; set; }
    public string? RouteId { get; set; }
    public DateTimeOffset? ConnectedAt { get; set; }
    public DateTimeOffset? ExpiresAt { get; set; }
}

internal sealed class AccountData
{
    public string Id { get; set; } = "";
    public string Email { get; set; } = "";
    public string PasswordSha256 { get; set; } = "";
    public string PlanId { get; set; } = "";
    public string PlanName { get; set; } = "";
    public long BalanceMicros { get; set; }
    public bool EmailVerified { get; set; }
    public DateTimeOffset? SubscriptionExpiresAt { get; set; }
    public int BandwidthLimitMbps { get; set; }
}

/// <summary>The fields of the GUI's RegionDto, as "regions" prints them.</summary>
internal class RegionDto
{
    public string Id { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string CountryCode { get; set; } = "";
    public string EntryCountryCode { get; set; } = "";
    public string ExitCountryCode { get; set; } = "";
    public string EntryName { get; set; } = "";
    public string ExitName { get; set; } = "";
    public string RouteType { get; set; } = "";
    public string ProbeHost { get; set; } = "";
    public int ProbePort { get; set; }
    public bool Available { get; set; }
    public int HealthyGateways { get; set; }
    public int AvailableSlots { get; set; }
    public double? ExitLatencyMS { get; set; }
    public double? ExitPacketLossPercent { get; set; }
    public List<EntryCandidateDto> EntryCandidates { get; set; } = [];
}

/// <summary>A region as regions.json holds it: "failing" makes connect answer gateway_unavailable.</summary>
internal sealed class RegionData : RegionDto
{
    public bool Failing { get; set; }
}

internal sealed class EntryCandidateDto
{
    public string RouteId { get; set; } = "";
    public string Name { get; set; } = "";
    public string CountryCode { get; set; } = "";
    public string RouteType { get; set; } = "";
    public string CoreName { get; set; } = "";
    public string ExitName { get; set; } = "";
    public string ProbeHost { get; set; } = "";
    public int ProbePort { get; set; }
    public bool Available { get; set; }
    public int AvailableSlots { get; set; }
    public int UtilizationPercent { get; set; }
    public double? ExitLatencyMS { get; set; }
    public double? ExitPacketLossPercent { get; set; }
}
