/*
 * Pushes in-game password changes for the hosted room out to the EOS lobby attribute after a short
 * delay. Harmony postfixes call SchedulePublish, which stores the newest value, the lobby ID at
 * that moment and a deadline. Tick runs every frame and hands the value to Publish once the
 * deadline passes. Publish checks again that the lobby has not changed, then writes or removes the
 * password attribute through one hidden EOSLobby component that is reused. Only exceptions cause a
 * retry; an early return in Publish counts as done.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace BigWalkPublicLobbies.Legacy;

/// <summary>
/// 游戏内改密同步：
/// 房主在游戏内改密后只有 SaveData 更新，EOS 大厅上的密码属性仍停在旧值。
/// 这里把改密排队，合并窗口结束后经一个自建的 EOSLobby 载体（绑定当前大厅码）
/// 更新或移除 bwpl_password 属性。EOSLobby 在 1.6.0 已是游戏弃用代码，游戏侧无使用者，
/// 模组只借用它的属性写入帮助方法。
/// 发布是异步 SDK 调用，只能「最终发布」——结果由日志可查；抛异常时最多重试 3 次。
/// </summary>
internal static class RoomPasswordSync
{
    /// <summary>
    /// Each new SchedulePublish moves the deadline out again. Changes at t=10.0 and t=10.3
    /// therefore produce one publish at about t=10.8, carrying the second value.
    /// </summary>
    private const float CoalesceSec = 0.5f;
    private const int MaxPublishAttempts = 3;

    private static string _pending;          // 最新一次待发布的密码（含 "" = 清空）
    private static string _pendingLobbyId;   // 排队时绑定的大厅码——发布前校验防「旧房写进新房」
    /// <summary>
    /// This is a realtime deadline compared against realtimeSinceStartup, so Time.timeScale does
    /// not delay or speed it.
    /// </summary>
    private static float _publishAt;
    /// <summary>
    /// Counts failures for the pending value. It is reset on success, on giving up, on a new
    /// schedule, and when the toggle is found off.
    /// </summary>
    private static int _attempts;
    private static EOSLobby _carrier;        // 调用载体：挂隐藏 GO 保活

    /// <summary>仅由 Harmony 回调调用。
    /// 记下「排队时的大厅身份」供发布前校验；合并窗口内多次改密折叠为一次发布。</summary>
    public static void SchedulePublish(string password)
    {
        _pending = password ?? "";               // null → ""（清空，与建房「无密码」一致）
        _publishAt = UnityEngine.Time.realtimeSinceStartup + CoalesceSec;
        // Captured now so Publish can drop the value if the host is in another lobby when the
        // window closes. It is null when no manager or lobby is available.
        _pendingLobbyId = CurrentLobbyId();
        _attempts = 0;                           // 新改密重置整条重试计数
        DebugLog.Debug("[Tag] 游戏内改密：已排队同步密码属性到 EOS（0.5s 合并窗口，值不记录）");
    }

    /// <summary>
    /// Any exception while reading the manager counts as no lobby. That turns off the room-change
    /// check in Publish for this value.
    /// </summary>
    private static string CurrentLobbyId()
    {
        try
        {
            var m = EOSPrivateLobbyManager.Instance;
            return m != null ? m.currentLobbyID : null;
        }
        catch (Exception ex)
        {
            DebugLog.Debug("[Tag] 读取当前大厅码失败（按无大厅处理）: " + ex.Message);
            return null;
        }
    }

    /// <summary>每帧调用：未处于改密后的窗口期时只是空比较。</summary>
    public static void Tick()
    {
        // _pending also marks whether anything is queued: null means idle, while "" is a real
        // request to clear the password.
        if (_pending == null) return;
        if (UnityEngine.Time.realtimeSinceStartup < _publishAt) return;

        var pwd = _pending;
        // Cleared before publishing so a throwing Publish does not run again every frame. The
        // catch block re-queues the value on purpose.
        _pending = null;
        // 窗口期内若刚好被关开关 → 丢弃本次。
        if (!ModState.EnableRoomTag) { _attempts = 0; return; }
        try
        {
            Publish(pwd);
            _attempts = 0; // 成功才清（EOS 结果最终失败也只走可观测日志）
        }
        catch (Exception ex)
        {
            _attempts++;
            // Failures 1 to 3 re-queue the value 2 s later and failure 4 gives up. One change
            // therefore gets at most four Publish calls. The captured lobby ID is kept across
            // retries.
            if (_attempts <= MaxPublishAttempts)
            {
                // 最小化重试：2s 后重发；耗尽放弃。
                _pending = pwd;
                _publishAt = UnityEngine.Time.realtimeSinceStartup + 2f;
                DebugLog.Warn($"[Tag] 游戏内改密同步失败（第 {_attempts}/{MaxPublishAttempts} 次），2s 后重试: " + ex.Message);
            }
            else
            {
                _attempts = 0;
                DebugLog.Warn("[Tag] 游戏内改密同步连续失败，放弃本次（EOS 属性保持旧值，下次改密会重新排队）: " + ex.Message);
            }
        }
    }

    /// <summary>卸载清理：清掉静态状态（待发布/大厅身份/重试计数/时钟）。
    /// 载体本身不动，保留给进程回收。</summary>
    public static void CleanupOnUnload()
    {
        _pending = null;
        _pendingLobbyId = null;
        _attempts = 0;
        _publishAt = 0f;
        DebugLog.Debug("[Tag] 卸载清理：待发布密码已作废，EOSLobby 载体保留给进程回收");
    }

    /// <summary>
    /// Every skip path logs and returns normally, so Tick counts it as finished and does not retry.
    /// Only exceptions from the carrier calls reach the retry logic.
    /// </summary>
    private static void Publish(string password)
    {
        var m = EOSPrivateLobbyManager.Instance;
        if (m == null) { DebugLog.Warn("[Tag] 改密同步：EOSPrivateLobbyManager 不可用，跳过（EOS 属性保持旧值）"); return; }
        var lobbyId = m.currentLobbyID;
        if (string.IsNullOrEmpty(lobbyId))
        {
            DebugLog.Warn("[Tag] 改密同步：当前无 EOS Lobby（未建房/已离开），跳过");
            return;
        }
        // The check applies only when a lobby ID was captured at scheduling. If none was captured,
        // the current lobby is used as it is.
        if (!string.IsNullOrEmpty(_pendingLobbyId) && _pendingLobbyId != lobbyId)
        {
            // 排队后退房/换房：不把旧房密码写进新房属性
            DebugLog.Warn("[Tag] 改密同步：当前房间已变（排队时 " + _pendingLobbyId + " → 现在 " + lobbyId + "），丢弃本次发布");
            _pendingLobbyId = null;
            return;
        }
        var carrier = EnsureCarrier();
        if (carrier == null) { DebugLog.Warn("[Tag] 改密同步：EOSLobby 载体不可用，跳过（EOS 属性保持旧值）"); return; }
        // The one shared carrier is pointed at the lobby just checked before each attribute call.
        carrier.currentLobbyId = lobbyId;

        if (string.IsNullOrEmpty(password))
        {
            carrier.RemoveAttribute(RoomTag.PasswordAttributeKey);
            DebugLog.Info("[Tag] 已请求移除密码属性（密码已清空；结果由 EOS 异步决定）");
            return;
        }
        int byteLen = System.Text.Encoding.UTF8.GetByteCount(password);
        // Over the limit, the attribute is removed rather than cut short or left as it was, so the
        // lobby stops showing an older password. For example, 22 three-byte characters are 66
        // bytes.
        if (byteLen > RoomTag.MaxPasswordBytes) // 发布上限 64 UTF-8 字节
        {
            carrier.RemoveAttribute(RoomTag.PasswordAttributeKey);
            DebugLog.Warn($"[Tag] 密码 {byteLen} 字节超过发布上限 {RoomTag.MaxPasswordBytes}，已请求移除密码属性（不截断发布）");
            return;
        }
        carrier.UpdateLobbyAttribute(RoomTag.PasswordAttributeKey, password);
        DebugLog.Info($"[Tag] 已请求更新密码属性（{byteLen} 字节；结果由 EOS 异步决定，值不记录）");
    }

    private static EOSLobby EnsureCarrier()
    {
        // Built once and then reused. DontDestroyOnLoad keeps it across scene loads. Deactivating
        // the object before AddComponent keeps the component's Awake and Update from running.
        if (_carrier != null) return _carrier;
        // 自建隐藏 GO + 长驻 + 停用（只调帮助方法）。
        // 包 try/catch：失败 → 空值守卫跳过，绝不抛进补丁体。
        var go = new GameObject("BWPL_PasswordSync");
        try
        {
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.SetActive(false);
            _carrier = go.AddComponent<EOSLobby>();
            return _carrier;
        }
        catch (Exception ex)
        {
            DebugLog.Warn("[Tag] 创建 EOSLobby 载体失败: " + ex.Message);
            // On failure the half-built object is destroyed and _carrier stays null, so the next
            // publish tries to create it again.
            try { UnityEngine.Object.Destroy(go); }
            catch (Exception cleanupEx) { DebugLog.Debug("[Tag] 销毁临时同步载体失败（忽略）: " + cleanupEx.Message); }
            return null;
        }
    }
}
