/*
 * Works out which main-window controls are enabled from a few flags: whether a connection
 * operation is busy, whether the user is logged in, whether a tunnel is connected, and whether a
 * region, recommendation or selection exists. Resolve turns these into an immutable snapshot.
 * CanSelectQuickNode adds a per-node health and cooldown check on top of the same gates.
 * RunSelfTest feeds fixed combinations through both and throws on the first wrong result.
 */
namespace LanvaNo.GUI;

/// <summary>主界面控件可用性快照。每个字段都是可直接应用到控件的UI层判定。</summary>
internal readonly record struct UiActionAvailability(bool SafeNavigation, bool AccountActions, bool Connection, bool Login,
    bool Logout, bool Diagnostics, bool History, bool RegionSelection, bool Test, bool Disconnect, bool AutoReconnect,
    bool SmartFailover, bool Recommendation, bool Favorite, bool QuickNodes);

/// <summary>根据连接操作状态、登录状态和连接状态计算主界面控件的可用性。</summary>
internal static class UiActionPolicy
{
    /// <summary>单个节点只有在没有冲突操作、已登录、未连接且探测健康时才允许点击。</summary>
    internal static bool CanSelectQuickNode(bool operationBusy, bool authenticated, bool connected,
        bool available, bool coolingDown)
        => !operationBusy && authenticated && !connected && available && !coolingDown;

    /// <summary>
    /// Busy disables every field except SafeNavigation and History. Because &amp;&amp; binds
    /// tighter than ||, Connection reads connected || (authenticated &amp;&amp; regionAvailable). A
    /// live tunnel therefore keeps Connection enabled even after login lapses. Example: busy=false,
    /// authenticated=false, connected=true gives Connection=true, Disconnect=true and
    /// RegionSelection=false.
    /// </summary>
    internal static UiActionAvailability Resolve(bool operationBusy, bool authenticated, bool connected,
        bool regionAvailable, bool hasRecommendation, bool hasSelectedRegion)
        => new(
            SafeNavigation: true,
            AccountActions: !operationBusy,
            Connection: !operationBusy && (connected || authenticated && regionAvailable),
            Login: !operationBusy && !authenticated,
            Logout: !operationBusy && authenticated,
            Diagnostics: !operationBusy,
            History: true,
            RegionSelection: !operationBusy && authenticated && !connected,
            Test: !operationBusy && authenticated && !connected && regionAvailable,
            Disconnect: !operationBusy && connected,
            AutoReconnect: !operationBusy && connected,
            SmartFailover: !operationBusy,
            Recommendation: !operationBusy && authenticated && !connected && hasRecommendation,
            Favorite: !operationBusy && authenticated && !connected && hasSelectedRegion,
            QuickNodes: !operationBusy && authenticated && !connected);

    /// <summary>自检覆盖已知冲突组合，任一判定不符即抛出异常。</summary>
    internal static void RunSelfTest()
    {
        // Arguments are positional: operationBusy, authenticated, connected, regionAvailable,
        // hasRecommendation, hasSelectedRegion. Here only busy differs from the ready case below.
        var busy = Resolve(true, true, false, true, true, true);
        Require(busy.SafeNavigation, "帮助、客服和邀请入口必须在连接操作期间保持可用");
        Require(busy.History, "只读连接记录必须在连接操作期间保持可用");
        Require(!busy.Connection && !busy.RegionSelection && !busy.Test, "连接操作期间必须锁定会冲突的连接控件");
        Require(!busy.AccountActions && !busy.Diagnostics, "连接操作期间必须锁定会启动其他后台任务的账户和诊断操作");

        var anonymous = Resolve(false, false, false, true, true, true);
        Require(anonymous.Login && !anonymous.Logout, "未登录时只允许登录");
        Require(!anonymous.Connection && !anonymous.RegionSelection && !anonymous.QuickNodes, "未登录时不得启用连接或节点选择");

        // Connected with no login and no region, so the Connection true result comes only from the
        // connected branch.
        var staleGuiConnected = Resolve(false, false, true, false, false, false);
        Require(staleGuiConnected.Connection && staleGuiConnected.Disconnect, "登录失效但隧道仍在运行时必须保留紧急断开入口");
        Require(!staleGuiConnected.RegionSelection && !staleGuiConnected.Test, "登录失效时不得发起新的线路操作");

        var ready = Resolve(false, true, false, true, true, true);
        Require(ready.Connection && ready.Test && ready.RegionSelection && ready.QuickNodes, "已登录且节点可用时必须启用连接相关操作");
        Require(!ready.Disconnect && !ready.AutoReconnect, "未连接时不得显示可执行的断开操作");

        // Same flags as ready but connected=true, which flips the node-selection fields off and
        // the disconnect fields on.
        var connected = Resolve(false, true, true, true, true, true);
        Require(connected.Connection && connected.Disconnect && connected.AutoReconnect, "已连接时必须允许断开和管理自动恢复");
        Require(!connected.RegionSelection && !connected.Test && !connected.QuickNodes, "已连接时不得直接切换节点或运行握手测试");

        // Order is operationBusy, authenticated, connected, available, coolingDown. Each call
        // changes only available or coolingDown.
        Require(!CanSelectQuickNode(false, true, false, false, false), "不可用节点不得保持可点击");
        Require(!CanSelectQuickNode(false, true, false, true, true), "冷却中的故障节点不得保持可点击");
        Require(CanSelectQuickNode(false, true, false, true, false), "正常可用节点必须可以选择");
    }

    /// <summary>
    /// Throws InvalidOperationException with a fixed prefix plus the message, so the first failed
    /// check stops the test.
    /// </summary>
    private static void Require(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException("UI 状态自检失败：" + message);
    }
}
