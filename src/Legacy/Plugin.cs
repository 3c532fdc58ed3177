/*
 * BepInEx IL2CPP entry point. Load binds each config entry to a ModState field and re-applies it
 * on SettingChanged. It then adds the per-frame PublicLobbyMod component and creates one Harmony
 * instance keyed by GUID. With that instance it applies the room-tag, password-sync and auto-fill
 * patches plus a dependency check, each in its own try so one failure leaves the rest running.
 * Finally it creates the hidden panel. Unload undoes this: it unpatches first, then clears the
 * armed password and releases the other modules' resources.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using UnityEngine;

namespace BigWalkPublicLobbies.Legacy;

[BepInPlugin(GUID, Name, Version)]
public class Plugin : BasePlugin
{
    public const string GUID = "com.bigwalk.publiclobbies";
    public const string Name = "BigWalk Public Lobbies";
    public const string Version = "1.6.0";

    /// <summary>
    /// Taken from the plugin's own logger at the start of Load. The null! initializer means nothing
    /// may read it before Load runs.
    /// </summary>
    internal static BepInEx.Logging.ManualLogSource Log = null!;

    private Harmony? _harmony;

    public override void Load()
    {
        Log = base.Log;
        // UpdateCore returns early while this flag is true, so it is reset here to let per-frame
        // work run after this Load.
        UiStyle.Unloaded = false;

        var verbose = Config.Bind("Debug", "Verbose", false,
            "打印详细诊断日志（EOS 搜索、UI 结构探测、布局等）");
        DebugLog.Verbose = verbose.Value;
        verbose.SettingChanged += (_, _) => DebugLog.Verbose = verbose.Value;

        var taggedRounds = Config.Bind("Search", "TaggedRounds", 1,
            "一次刷新执行的定向搜索（模组房 bwpl_open）轮数：单轮上限 200，模组房总数远小于 200，1 轮即全量，"
            + "多轮仅容错；0 = 关闭搜索（不发任何请求，立即显示空列表）；最大 10（过大会单帧连发触发 EOS 限流）");
        // Clamped both at load and on every change. For example, -3 becomes 0 (search off) and 25
        // becomes 10.
        ModState.TaggedRounds = NormalizeTaggedRounds(taggedRounds.Value);
        taggedRounds.SettingChanged += (_, _) =>
            ModState.TaggedRounds = NormalizeTaggedRounds(taggedRounds.Value);

        // The entry itself is kept in ModState, not just its value, because the host-page toggle
        // in PublicLobbyMod writes back to it.
        ModState.EnableRoomTagEntry = Config.Bind("Mod", "EnableRoomTag", true,
            "建房时给房间打模组房标签并公开当前房间密码（EOS Lobby 公开属性 bwpl_open=\"1\" / bwpl_password）。"
            + "默认开启。注意：密码是公开元数据，任何能搜到该房间的客户端都可读（仅省去手动输入，加入仍需原版密码验证），"
            + "不要使用你在别处复用的密码。关闭方式：建房页（「建立主机」选择页/确认页）左侧的「模组房标签」开关"
            + "（本局即时生效），或把本项改为 false。关闭后不再打标签、改密也不再同步；已发布到当前房间的属性不追溯移除"
            + "（重开房间即消失）。");
        ModState.EnableRoomTag = ModState.EnableRoomTagEntry.Value;
        // Each change logs the privacy state again, so the log shows whether the room password
        // will be published.
        ModState.EnableRoomTagEntry.SettingChanged += (_, _) =>
        {
            ModState.EnableRoomTag = ModState.EnableRoomTagEntry.Value;
            LogPrivacyState();
        };

        var devMode = Config.Bind("Dev", "DevMode", false,
            "开发者选项：开启后在任意场景按 F5 打开/关闭「公开房间」，用于测试自己的房间是否被识别为模组房");
        ModState.DevMode = devMode.Value;
        devMode.SettingChanged += (_, _) => ModState.DevMode = devMode.Value;

        var autoFill = Config.Bind("Join", "AutoFillPassword", true,
            "从「公开房间」列表加入带公开密码（bwpl_password）的房间时，自动把该密码填进原版密码页：只填入不提交，"
            + "仍由你点原版确认按钮加入（可先核对/修改）。密码本就显示在列表里，此项仅省去手动输入；"
            + "认证流程与原版完全一致。关闭后密码页保持空白，需手动输入");
        ModState.AutoFillPassword = autoFill.Value;
        autoFill.SettingChanged += (_, _) => ModState.AutoFillPassword = autoFill.Value;

        AddComponent<PublicLobbyMod>();
        // If creating Harmony fails, every patch is skipped, but the component and the panel are
        // still set up.
        try { _harmony = new Harmony(GUID); }
        catch (System.Exception e) { DebugLog.Error("Harmony 实例创建失败: " + e); }
        if (_harmony != null)
        {
            try { RoomTagPatch.ApplyRoomTagWrite(_harmony); }
            catch (System.Exception e) { DebugLog.Error("建房写标签 patch 初始化失败: " + e); }
            try { RoomTagPatch.ApplyPasswordSync(_harmony); }
            catch (System.Exception e) { DebugLog.Error("改密同步 patch 初始化失败: " + e); }
            // 自动填入密码（公开 bwpl_password 加入）。失败不影响其余功能。
            try { PasswordAutoFill.Apply(_harmony); }
            catch (System.Exception e) { DebugLog.Error("密码自动填入 patch 初始化失败: " + e); }
            // 启动期依赖自检
            try { RoomTagPatch.CheckGameDependencies(); }
            catch (System.Exception e) { DebugLog.Error("启动期依赖自检失败: " + e); }
        }

        // Created after the patches and hidden at once. UpdateCore later ticks it and shows it on
        // request.
        ModState.Panel = new PublicLobbyPanel();
        ModState.Panel.Hide();

        DebugLog.Info($"{Name} v{Version} 已加载（Verbose 日志={DebugLog.Verbose}）。");
        LogPrivacyState();
    }

    // 卸载钩子：摘钩、作废预置密码、清理各模块。
    public override bool Unload()
    {
        try
        {
            // All steps share one try, so an exception in any step skips the remaining ones and
            // Unload returns false.
            _harmony?.UnpatchSelf();
            // 先作废预置密码，避免 patch 已摘除但预置仍驻留。
            PasswordAutoFill.Clear();
            DebugLog.Info("[模组] 开始卸载清理（作废密码 / 回收句柄 / 摘除字体注册；不销毁任何资产）…");
            RoomPasswordSync.CleanupOnUnload();
            ModState.Panel?.Destroy();
            LobbyScanner.ReleaseCarrierOnUnload();
            UiStyle.CleanupOnUnload();
            DebugLog.Info("[模组] 卸载清理完成（无异常）");
            return true;
        }
        catch (System.Exception ex)
        {
            DebugLog.Warn("Unload 清理失败: " + ex.Message);
            return false;
        }
    }

    private static void LogPrivacyState()
    {
        if (ModState.EnableRoomTag)
        {
            DebugLog.Info("[模组] 模组房标签=开启（默认）：建房时会公开本房间的密码（EOS 公开属性，任何搜索者可读）——不想公开请在建房页关闭「模组房标签」开关，或把 config 里 [Mod] EnableRoomTag 改为 false。");
        }
        else
        {
            DebugLog.Info("[模组] 模组房标签=关闭：你的房间不会出现在别人的「公开房间」列表里。想让模组玩家看到你的房间：建房页打开「模组房标签」开关，或把 config 里 [Mod] EnableRoomTag 改为 true。");
        }
    }

    // TaggedRounds 范围夹紧：0 = 关闭搜索；正数上限 10（过大会单帧连发触发 EOS 限流）。
    private static int NormalizeTaggedRounds(int value)
    {
        // Example: 3 stays 3, and 0 is kept as the "search off" setting.
        if (value < 0) return 0;
        if (value > 10) return 10;
        return value;
    }
}
