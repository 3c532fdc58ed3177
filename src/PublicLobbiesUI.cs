/*
 * Makes a hosted lobby findable in a public list and lets players browse and join such lobbies.
 * Harmony postfixes on the game's lobby attribute writer add a mod tag, a player cap and the
 * password to the same lobby modification, and mark the lobby as publicly advertised. Two more
 * postfixes catch in-game password changes and queue them in RoomPasswordSync, whose Tick
 * publishes after a short coalescing window, with a bounded number of retries, through a hidden
 * EOSLobby carrier. PublicLobbyPanel builds an overlay on the menu canvas, starts a LobbyScanner
 * batch and polls it from its own Tick, filters the snapshot by text and language group, and pages
 * the result through a fixed set of card slots. Joining arms the password auto-fill and then
 * points the network manager at the room's join code; both Tick methods must be called regularly
 * for any of this to progress.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppInterop.Runtime;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BigWalkPublicLobbies
{
    /// <summary>
    /// One lobby as listed in the panel. JoinCode is its identity everywhere: selection,
    /// highlighting and re-selection after a refresh all compare join codes, never object
    /// references. HasPasswordAttribute separates "the host published no password attribute" from
    /// "the published password is empty", and UpdateDetail shows a different text for each.
    /// </summary>
    public class RoomInfo
    {
        public string JoinCode;
        public string WorldName;
        public string HostName;
        public string Tag;
        /// <summary>
        /// Only meaningful when HasPasswordAttribute is true; JoinSelected hands null to the
        /// auto-fill otherwise, whatever this holds.
        /// </summary>
        public string Password;
        public bool HasPasswordAttribute; // 服务端是否确实带了 bwpl_password 属性
        /// <summary>
        /// Same value as JoinCode, so two entries with one code share a key.
        /// </summary>
        public string Key { get { return JoinCode; } }
        // 房间人数。-1 = 未知:列表/详情里不显示人数。
        public int CurrentPlayers = -1;
        /// <summary>
        /// A card shows "current/max" only when CurrentPlayers is at least 0 and MaxPlayers is
        /// above 0, so leaving either at -1 hides the count.
        /// </summary>
        public int MaxPlayers = -1;
    }

    // ========== 改密 → EOS 大厅属性同步 ==========
    // 房主在游戏内改了密码后，把新密码发布到自己大厅的 bwpl_password 属性上，
    // 使列表里看到的密码与实际一致。
    internal static class RoomPasswordSync
    {
        /// <summary>
        /// Every SchedulePublish moves the publish time to now + 0.5 s, so only the last value of a
        /// burst goes out. Example: calls at 10.0 s and 10.3 s publish once, at 10.8 s, with the
        /// second value.
        /// </summary>
        private const float CoalesceSec = 0.5f;
        /// <summary>
        /// After a failed Publish the same value is queued again this many seconds later.
        /// </summary>
        private const float RetryDelaySec = 2f;
        /// <summary>
        /// For this long after a high-priority (network-layer) schedule, the ActionConfirm postfix
        /// skips queueing its save-data snapshot.
        /// </summary>
        private const float NetworkSinkGraceSec = 2f;
        /// <summary>
        /// _attempts is incremented before the comparison, so one value gets the first try plus
        /// three retries, four Publish calls at most, before it is dropped.
        /// </summary>
        private const int MaxPublishAttempts = 3;

        /// <summary>
        /// Tick clears this before publishing and sets it again only on the retry path, so at most
        /// one value is ever waiting.
        /// </summary>
        private static string _pending;          // null = 无待发布
        private static string _pendingLobbyId;   // 排队时的房间码（房间已换则丢弃排队值）
        private static bool _pendingIsHighPriority; // 待发布值是否来自网络层（SetServerPassword）
        /// <summary>
        /// Stays 0 until the first high-priority schedule; NetworkSinkScheduledRecently treats 0 as
        /// "never".
        /// </summary>
        private static float _lastNetworkSinkAt;
        /// <summary>
        /// Measured on Time.realtimeSinceStartup, so the coalescing window and the retry delay
        /// ignore time scale and pauses.
        /// </summary>
        private static float _publishAt;
        private static int _attempts;
        /// <summary>
        /// Created lazily by EnsureCarrier and reused for every publish; neither a scene load nor
        /// CleanupOnUnload clears it.
        /// </summary>
        private static EOSLobby _carrier;        // 发布载体

        // 排队一次发布（调用时刻 + 0.5s = 合并窗口）。网络层来源优先于存档快照来源。
        public static void SchedulePublish(string password, bool highPriority = false)
        {
            // A high-priority call always replaces what is pending and stamps the time. A
            // low-priority call is dropped only while a high-priority value is still waiting;
            // otherwise it replaces the pending value as well.
            if (highPriority)
            {
                _lastNetworkSinkAt = Time.realtimeSinceStartup;
            }
            else if (_pending != null && _pendingIsHighPriority)
            {
                DebugLog.Debug("[Tag] 游戏内改密：已有网络层来源的待发布值，丢弃存档快照来源");
                return;
            }
            // Null becomes an empty string, which Publish turns into removing the attribute. It
            // also keeps _pending non-null, because null here means "nothing queued".
            _pending = password ?? "";
            _pendingIsHighPriority = highPriority;
            _publishAt = Time.realtimeSinceStartup + CoalesceSec;
            // The lobby id is captured at queue time so that Publish can drop the value if the
            // host is in a different lobby by the time it runs.
            _pendingLobbyId = CurrentLobbyId();
            // A new value starts with a fresh retry budget, even if an older value was halfway
            // through its retries.
            _attempts = 0;
            DebugLog.Debug("[Tag] 游戏内改密：已排队同步密码属性到 EOS（0.5s 合并窗口，值不记录）");
        }

        /// <summary>
        /// True for 2 s after a high-priority schedule. Example: scheduled at 100.0 s, checked at
        /// 101.5 s gives true; checked at 102.1 s gives false.
        /// </summary>
        public static bool NetworkSinkScheduledRecently()
        {
            return _lastNetworkSinkAt > 0f && Time.realtimeSinceStartup - _lastNetworkSinkAt < NetworkSinkGraceSec;
        }

        /// <summary>
        /// Returns null when the manager is missing or reading it throws; a null queued id switches
        /// off the room-changed check in Publish.
        /// </summary>
        private static string CurrentLobbyId()
        {
            try
            {
                var live = EOSPrivateLobbyManager.Instance;
                return live != null ? live.currentLobbyID : null;
            }
            catch (Exception e) { DebugLog.Debug("[Tag] 读取当前大厅码失败（按无大厅处理）: " + e.Message); return null; }
        }

        /// <summary>
        /// Must be called every frame. Nothing happens until a value is pending and its publish
        /// time has passed; then the value is taken, published once, and on failure requeued with a
        /// delay until the attempt budget runs out.
        /// </summary>
        public static void Tick()
        {
            if (_pending == null) return;
            if (Time.realtimeSinceStartup < _publishAt) return; // 合并窗口内继续等
            string password = _pending;
            // Cleared before publishing, so a disabled tag or a throwing Publish cannot leave the
            // value stuck in the queue; only the retry branch puts it back.
            _pending = null;
            // Turning the room tag off after a value was queued drops that value without
            // publishing it.
            if (!ModState.EnableRoomTag) { _attempts = 0; return; } // 排队后本世界关了标签 → 不发布
            string reason = null;
            bool ok = false;
            // An exception from Publish counts as an ordinary failure, and its message becomes the
            // reason that is logged.
            try { ok = Publish(password, out reason); }
            catch (Exception e) { reason = e.Message; }
            if (ok) { _attempts = 0; return; } // Publish 已写「请求已发出」日志
            // Trace: the first failure makes _attempts 1, which is at most 3, so the value is
            // retried; the fourth failure makes it 4, and the else branch gives up.
            if (++_attempts <= MaxPublishAttempts)
            {
                _pending = password;
                _publishAt = Time.realtimeSinceStartup + RetryDelaySec;
                DebugLog.Warn($"[Tag] 游戏内改密同步失败（第 {_attempts}/{MaxPublishAttempts} 次），{RetryDelaySec:F0}s 后重试: " + reason);
            }
            else
            {
                // The value is gone after this; the EOS attribute is changed again only when a
                // later SchedulePublish runs.
                _attempts = 0;
                DebugLog.Warn("[Tag] 游戏内改密同步连续失败，放弃本次（EOS 属性保持旧值，下次改密会重新排队）: " + reason);
            }
        }

        /// <summary>
        /// Resets all queue and priority state to the same values as a fresh start, but leaves
        /// _carrier in place.
        /// </summary>
        public static void CleanupOnUnload()
        {
            _pending = null;
            _pendingLobbyId = null;
            _pendingIsHighPriority = false;
            _lastNetworkSinkAt = 0f;
            _attempts = 0;
            _publishAt = 0f;
            DebugLog.Debug("[Tag] 卸载清理：待发布密码已作废，EOSLobby 载体保留给进程回收");
        }

        /// <summary>
        /// Returns true once a request has been issued, or once a value has been dropped on
        /// purpose; false means "try again later", and only then is reason set.
        /// </summary>
        private static bool Publish(string password, out string reason)
        {
            reason = null;
            var live = EOSPrivateLobbyManager.Instance;
            if (live == null)
            { reason = "EOSPrivateLobbyManager 不可用"; DebugLog.Warn("[Tag] 改密同步：EOSPrivateLobbyManager 不可用，稍后重试（EOS 属性保持旧值）"); return false; }
            string lobbyId = live.currentLobbyID;
            if (string.IsNullOrEmpty(lobbyId))
            { reason = "当前无 EOS Lobby"; DebugLog.Warn("[Tag] 改密同步：当前无 EOS Lobby（未建房/已离开），稍后重试"); return false; }
            // The comparison runs only when a lobby id was captured at queue time. A mismatch
            // returns true so that Tick does not retry the value into a different lobby.
            if (!string.IsNullOrEmpty(_pendingLobbyId) && _pendingLobbyId != lobbyId)
            {
                DebugLog.Warn("[Tag] 改密同步：当前房间已变（排队时 " + _pendingLobbyId + " → 现在 " + lobbyId + "），丢弃本次发布");
                _pendingLobbyId = null;
                return true; // 房间已换也算「本次处理完」,不再重试
            }
            var carrier = EnsureCarrier();
            if (carrier == null)
            { reason = "EOSLobby 载体不可用"; DebugLog.Warn("[Tag] 改密同步：EOSLobby 载体不可用，稍后重试（EOS 属性保持旧值）"); return false; }
            // The carrier is pointed at the live lobby on every publish, because the host's lobby
            // id can change between publishes.
            carrier.currentLobbyId = lobbyId;
            // 超过 64 字节时移除密码属性，而不是截断发布。
            if (string.IsNullOrEmpty(password))
            {
                // An empty password removes the attribute instead of publishing an empty value.
                carrier.RemoveAttribute(RoomTag.PasswordAttributeKey);
                DebugLog.Info("[Tag] 已请求移除密码属性（密码已清空；结果由 EOS 异步决定）");
                return true;
            }
            // The limit is counted in UTF-8 bytes, not characters: a 30-character password made of
            // 3-byte characters is 90 bytes.
            int byteLen = System.Text.Encoding.UTF8.GetByteCount(password);
            if (byteLen > RoomTag.MaxPasswordBytes)
            {
                carrier.RemoveAttribute(RoomTag.PasswordAttributeKey);
                DebugLog.Warn($"[Tag] 密码 {byteLen} 字节超过发布上限 {RoomTag.MaxPasswordBytes}，已请求移除密码属性（不截断发布）");
                return true;
            }
            // The EOS update is asynchronous; returning true here only means the request was made.
            carrier.UpdateLobbyAttribute(RoomTag.PasswordAttributeKey, password);
            DebugLog.Info($"[Tag] 已请求更新密码属性（{byteLen} 字节；结果由 EOS 异步决定，值不记录）");
            return true;
        }

        /// <summary>
        /// Builds, once, a GameObject that survives scene loads and carries an EOSLobby component.
        /// The object is deactivated before the component is added, so Unity runs none of that
        /// component's lifecycle callbacks; only the methods Publish calls explicitly act on it.
        /// </summary>
        private static EOSLobby EnsureCarrier()
        {
            if (_carrier != null) return _carrier;
            var go = new GameObject("BWPL_PasswordSync");
            try
            {
                UnityEngine.Object.DontDestroyOnLoad(go);
                go.SetActive(false);
                _carrier = go.AddComponent<EOSLobby>();
                return _carrier;
            }
            catch (Exception e)
            {
                DebugLog.Warn("[Tag] 创建 EOSLobby 载体失败: " + e.Message);
                // The half-built object is destroyed and null is returned, so Publish fails this
                // attempt and Tick retries it under the normal budget.
                try { UnityEngine.Object.Destroy(go); } catch (Exception de) { DebugLog.Debug("[Tag] 销毁临时同步载体失败（忽略）: " + de.Message); }
                return null; // 调用方本次重试,3 次后 Warn「放弃本次」
            }
        }
    }

    // 建房时挂 Harmony 后置补丁到 EOSPrivateLobbyManager.UpdateAttribute，
    // 用同一份 LobbyModification 补写模组标签、人数上限与密码属性；
    // 另挂改密同步的两个挂点。
    internal static class RoomTagPatch
    {
        // ---------- 依赖自检：按类型名查找（只缓存成功结果）----------
        static readonly Dictionary<string, Type> _typeCache = new Dictionary<string, Type>();
        /// <summary>
        /// Built once from all loaded assemblies, with both the short and the full name as keys. It
        /// is rebuilt only if a build threw, so types from assemblies loaded after the first build
        /// are not in it.
        /// </summary>
        static Dictionary<string, Type> _typeTable = null; // "Name" 与 "Ns.Name" 双键

        /// <summary>
        /// Native address of the last LobbyModification that received the tag. Together with the
        /// lobby id and the time, it lets repeated postfix calls within 0.5 s skip a second
        /// injection.
        /// </summary>
        private static IntPtr _lastInjectedModification;
        private static string _lastInjectedLobbyId;
        private static float _lastInjectedAt;
        private const float DedupeWindowSec = 0.5f;

        /// <summary>
        /// Returns the world's player cap only when it lies between 2 and 12; any other value, or a
        /// failed read, returns 0, which callers treat as "publish no cap". Example: 8 gives 8, 1
        /// gives 0.
        /// </summary>
        internal static int CurrentWorldPlayerCap()
        {
            try
            {
                int cap = (int)PlayerCountSwapper.playerCount;
                return cap >= 2 && cap <= 12 ? cap : 0;
            }
            catch (Exception e) { DebugLog.Debug("[Tag] 读取世界人数上限失败（不发布）: " + e.Message); return 0; }
        }

        /// <summary>
        /// Looks up the exact overload (LobbyModification, string, string) and patches it only when
        /// every type the postfix body uses can be resolved. Every error is logged and none is
        /// thrown, so a failed patch leaves the game running without tagging.
        /// </summary>
        public static void ApplyRoomTagWrite(Harmony harmony)
        {
            try
            {
                var target = AccessTools.DeclaredMethod(typeof(EOSPrivateLobbyManager), "UpdateAttribute",
                    new[] { typeof(Epic.OnlineServices.Lobby.LobbyModification), typeof(string), typeof(string) });
                if (target == null)
                    DebugLog.Error("[Tag] 找不到 EOSPrivateLobbyManager.UpdateAttribute，无法写入模组房标签（公开房间将永远搜不到房间）");
                else if (BodyDepsPresent("建房写标签 Postfix", "EOSPrivateLobbyManager", "LobbyModification", "SaveManager"))
                {
                    // The postfix is found by its name string, which must keep matching the public
                    // method UpdateAttributePostfix below.
                    harmony.Patch(target, postfix: new HarmonyMethod(typeof(RoomTagPatch).GetMethod("UpdateAttributePostfix")));
                    DebugLog.Info("[Tag] 已 patch EOSPrivateLobbyManager.UpdateAttribute（1.6.0 建房写标签的真实路径）");
                }
            }
            catch (Exception e)
            {
                DebugLog.Error("[Tag] 建房写标签 patch 失败: " + e);
            }
        }

        /// <summary>
        /// Two independent hooks, each with its own try block, so a missing ActionConfirm does not
        /// stop the SetServerPassword hook, and the other way round.
        /// </summary>
        public static void ApplyPasswordSync(Harmony harmony)
        {
            try
            {
                var confirm = AccessTools.DeclaredMethod(typeof(SessionPasswordMenu), "ActionConfirm");
                if (confirm == null)
                    DebugLog.Warn("[Tag] 找不到 SessionPasswordMenu.ActionConfirm，游戏内改密将不同步到 EOS（重启后生效的标签不受影响）");
                else if (BodyDepsPresent("改密同步 Postfix（ActionConfirm）", "SaveManager", "NetworkServer"))
                {
                    // Hook 1 queues the password read from save data after the menu confirms; it
                    // is the low-priority source.
                    harmony.Patch(confirm, postfix: new HarmonyMethod(typeof(RoomTagPatch).GetMethod("SessionPasswordPostfix")));
                    DebugLog.Info("[Tag] 已 patch SessionPasswordMenu.ActionConfirm（改密同步 · 挂点 1/2）");
                }
            }
            catch (Exception e)
            {
                DebugLog.Error("[Tag] 改密同步 patch（ActionConfirm）失败: " + e);
            }
            try
            {
                var setPw = AccessTools.DeclaredMethod(typeof(NetworkMinder), "SetServerPassword", new[] { typeof(string) });
                if (setPw == null)
                    DebugLog.Warn("[Tag] 找不到 NetworkMinder.SetServerPassword(string)，改密同步仅依赖 ActionConfirm（挂点 2/2 不可用）");
                else if (BodyDepsPresent("改密同步 Postfix（SetServerPassword）", "NetworkServer"))
                {
                    // Hook 2 queues the argument passed to SetServerPassword; it is the
                    // high-priority source that wins over hook 1.
                    harmony.Patch(setPw, postfix: new HarmonyMethod(typeof(RoomTagPatch).GetMethod("SetServerPasswordPostfix")));
                    DebugLog.Info("[Tag] 已 patch NetworkMinder.SetServerPassword（改密同步 · 挂点 2/2，密码写入唯一收口）");
                }
            }
            catch (Exception e)
            {
                DebugLog.Error("[Tag] 改密同步 patch（SetServerPassword）失败: " + e);
            }
        }

        /// <summary>
        /// __0 is Harmony's positional name for the first argument. Only the server host queues; a
        /// null argument is ignored, but an empty string is queued and later removes the attribute.
        /// </summary>
        public static void SetServerPasswordPostfix(string __0)
        {
            try
            {
                if (!ModState.EnableRoomTag)
                { DebugLog.Debug("[Tag] SetServerPassword 后未同步：模组房标签开关为关闭状态"); return; }
                if (!Mirror.NetworkServer.active)
                { DebugLog.Debug("[Tag] SetServerPassword 后未同步：本机不是服务器（加入方改密不发布）"); return; }
                if (__0 == null)
                { DebugLog.Debug("[Tag] SetServerPassword 后未同步：密码为空引用"); return; }
                RoomPasswordSync.SchedulePublish(__0, true);
            }
            catch (Exception e)
            {
                DebugLog.Warn("[Tag] SetServerPassword 同步排队失败: " + e);
            }
        }

        /// <summary>
        /// Resolves each type name in turn through FindTypeQuiet; the first missing one is logged
        /// and makes the result false, and the remaining names are not checked.
        /// </summary>
        internal static bool BodyDepsPresent(string label, params string[] typeNames)
        {
            for (int i = 0; i < typeNames.Length; i++)
                if (FindTypeQuiet(typeNames[i]) == null)
                {
                    DebugLog.Error($"[Tag] 跳过 {label}：其补丁体依赖的类型 {typeNames[i]} 在本版本不可用"
                        + "（挂上它会在游戏调用时抛异常，故宁可不挂）");
                    return false;
                }
            return true;
        }

        /// <summary>
        /// Resolves a type by short or full name. A cache hit returns at once; otherwise the table
        /// is built if needed and searched. Only hits are cached, so a miss is looked up in the
        /// table again next time.
        /// </summary>
        internal static Type FindTypeQuiet(string name)
        {
            if (_typeCache.TryGetValue(name, out var cachedT)) return cachedT; // 仅记成功结果,可恢复
            Type found = null;
            try
            {
                if (_typeTable == null)
                {
                    _typeTable = new Dictionary<string, Type>();
                    foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        if (asm == null) continue;
                        Type[] types = null;
                        // ReflectionTypeLoadException still carries the types that did load, with
                        // null in the slots that failed, so those are used; any other exception
                        // skips the assembly.
                        try { types = asm.GetTypes(); }
                        catch (System.Reflection.ReflectionTypeLoadException rtl) { types = rtl.Types; }
                        catch (Exception) { }
                        if (types == null) continue;
                        for (int ti = 0; ti < types.Length; ti++)
                        {
                            var t = types[ti];
                            if (t == null) continue;
                            // 先简名后 FullName;重名:先到先得、只填空位
                            if (!_typeTable.ContainsKey(t.Name)) _typeTable[t.Name] = t;
                            var fn = t.FullName;
                            if (fn != null && !_typeTable.ContainsKey(fn)) _typeTable[fn] = t;
                        }
                    }
                }
                // On a miss, found is left null and is not cached.
                _typeTable.TryGetValue(name, out found);
            }
            catch (Exception e)
            {
                // 构表半途异常：丢弃残缺表，下次重建
                _typeTable = null;
                DebugLog.Warn("[Tag] 类型表构建失败（丢弃残缺表，下次重查）: " + e.Message);
            }
            // 只缓存命中结果;构建过的表上查不到不动表,不循环重建。
            if (found != null)
                _typeCache[name] = found;
            return found;
        }

        // ---------- 启动期依赖自检 ----------
        // 游戏更新会删改我们 patch 的成员 → 我们依赖的名字消失时,在这里一次性报清楚,
        // 而不是让标签写入/列表解析在运行时静默失效。只验「消失」类破坏。
        public static void CheckGameDependencies()
        {
            // Collects every missing dependency into one list and logs it once. Each check catches
            // its own failure and adds an entry instead, so one broken type cannot hide the
            // others. Only presence by name is verified, never signatures or behaviour.
            try
            {
                var missing = new List<string>();
                // CheckTypeMembers names the types directly; if one of those types cannot be
                // loaded, the exception is caught here and becomes a single entry.
                try { CheckTypeMembers(missing); }
                catch (Exception e) { missing.Add("EOSLobby / EOSPrivateLobbyManager 类型级检查失败（很可能类型已被删除）: " + e.Message); }
                // 我们直接依赖的 il2cpp 成员（属性 / 字段 / 方法，各自按实际种类查询）
                CheckMemberByName(missing, "EOSLobby", "foundLobbies", "EOSLobby.foundLobbies（搜索完成信号）");
                CheckMemberByName(missing, "EOSLobby", "currentLobbyId", "EOSLobby.currentLobbyId（改密同步）");
                CheckMemberByName(missing, "EOSPrivateLobbyManager", "Instance", "EOSPrivateLobbyManager.Instance（本机房间并入）");
                CheckMemberByName(missing, "EOSPrivateLobbyManager", "CurrentLobbyInfo", "EOSPrivateLobbyManager.CurrentLobbyInfo（本机房间并入）");
                CheckMemberByName(missing, "EOSPrivateLobbyManager", "currentLobbyID", "EOSPrivateLobbyManager.currentLobbyID（改密同步 / 大厅身份）");
                CheckMemberByName(missing, "SaveManager", "currentData", "SaveManager.currentData（密码读取）");
                CheckMemberByName(missing, "LobbyDetailsExtensions", "TryGetStringAttribute", "LobbyDetailsExtensions.TryGetStringAttribute（房名/密码读取）");
                CheckMemberByName(missing, "NetworkMinder", "SetServerPassword", "NetworkMinder.SetServerPassword（改密同步挂点）");
                CheckMemberByName(missing, "NetworkManager", "singleton", "NetworkManager.singleton");
                CheckMemberByName(missing, "NetworkServer", "active", "NetworkServer.active（主机判定）");
                CheckMemberByName(missing, "PasswordMenu", "passwordField", "PasswordMenu.passwordField（密码自动填入）");
                CheckMemberByName(missing, "SessionPasswordMenu", "ActionConfirm", "SessionPasswordMenu.ActionConfirm（改密同步挂点）");
                CheckMemberByName(missing, "SaveData", "password", "SaveData.password（建房/改密时读取的密码字段）");
                CheckMemberByName(missing, "NetworkClient", "active", "NetworkClient.active（已在会话判定）");
                CheckMemberByName(missing, "PlayerCountSwapper", "playerCount", "PlayerCountSwapper.playerCount（房间人数上限）");
                if (missing.Count == 0)
                    DebugLog.Info("[依赖自检] 全部游戏侧依赖可用（EOSLobby 在 1.6.0 已是游戏弃用代码，模组是唯一使用者——本行日志是它的哨兵）");
                else
                    DebugLog.Error("[依赖自检] 以下游戏侧依赖在本版本中不可用，对应功能将失效："
                        + string.Join(" | ", missing.ToArray())
                        + " —— 这通常意味着游戏更新删改了我们依赖的成员，请检查是否需要适配");
            }
            catch (Exception e)
            {
                DebugLog.Warn("[依赖自检] 自检自身异常（不影响运行）: " + e.Message);
            }
        }

        /// <summary>
        /// Checks by exact parameter list the overloads that are patched or called, so a member
        /// that is still there with a different signature is reported as missing.
        /// </summary>
        static void CheckTypeMembers(List<string> missing)
        {
            try { if (AccessTools.DeclaredMethod(typeof(EOSLobby), "FindLobbies") == null) missing.Add("EOSLobby.FindLobbies"); }
            catch (Exception e) { missing.Add("EOSLobby.FindLobbies: " + e.Message); }
            try { if (AccessTools.DeclaredMethod(typeof(EOSLobby), "UpdateLobbyAttribute", new[] { typeof(string), typeof(string) }) == null) missing.Add("EOSLobby.UpdateLobbyAttribute(string,string)"); }
            catch (Exception e) { missing.Add("EOSLobby.UpdateLobbyAttribute: " + e.Message); }
            try { if (AccessTools.DeclaredMethod(typeof(EOSLobby), "RemoveAttribute", new[] { typeof(string) }) == null) missing.Add("EOSLobby.RemoveAttribute(string)"); }
            catch (Exception e) { missing.Add("EOSLobby.RemoveAttribute: " + e.Message); }
            try
            {
                if (AccessTools.DeclaredMethod(typeof(EOSPrivateLobbyManager), "UpdateAttribute",
                    new[] { typeof(Epic.OnlineServices.Lobby.LobbyModification), typeof(string), typeof(string) }) == null)
                    missing.Add("EOSPrivateLobbyManager.UpdateAttribute");
            }
            catch (Exception e) { missing.Add("EOSPrivateLobbyManager.UpdateAttribute: " + e.Message); }
        }

        // 按名查任意种类的成员（属性/字段/方法都要算「在」）。
        static void CheckMember(List<string> missing, Type t, string name, string label)
        {
            // Searches properties, then fields, then methods, public and non-public, instance and
            // static, and stops at the first name match. A method counts as present whatever its
            // overloads are.
            try
            {
                // A type that could not be resolved is reported as missing under the member's
                // label.
                if (t == null) { missing.Add(label + "（类型缺失）"); return; }
                foreach (var p in t.GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static))
                    if (p.Name == name) return;
                foreach (var f in t.GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static))
                    if (f.Name == name) return;
                foreach (var m in t.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static))
                    if (m.Name == name) return; // 按名不按重载:调用方存在即报在,重载误判可接受
                missing.Add(label);
            }
            catch (Exception e) { missing.Add(label + "（读取失败: " + e.Message + "）"); }
        }

        /// <summary>
        /// Resolves the type through FindTypeQuiet, so these checks share its table and cache with
        /// BodyDepsPresent.
        /// </summary>
        static void CheckMemberByName(List<string> missing, string typeName, string member, string label)
        {
            try
            {
                var t = FindTypeQuiet(typeName);
                if (t == null) { missing.Add(label + "（类型缺失: " + typeName + "）"); return; }
                CheckMember(missing, t, member, label);
            }
            catch (Exception e) { missing.Add(label + "（读取失败: " + e.Message + "）"); }
        }

        // 游戏每写一条大厅属性都会经过这里；用同一 LobbyModification 补写模组标签、人数上限与密码。
        public static void UpdateAttributePostfix(EOSPrivateLobbyManager __instance, Epic.OnlineServices.Lobby.LobbyModification update, string attributeKey)
        {
            // Runs after each attribute the game writes onto a lobby modification, and piggybacks
            // the mod's attributes on the same object. The room-tag switch and null arguments end
            // it early.
            if (!ModState.EnableRoomTag)
            { DebugLog.Debug("[Tag] 建房未写模组标签：模组房标签开关为关闭状态"); return; }
            if (update == null)
            { DebugLog.Warn("[Tag] 建房未写模组标签：LobbyModification 为空"); return; }
            if (__instance == null)
            { DebugLog.Warn("[Tag] 建房未写模组标签：__instance 为空"); return; }
            // 我们自己写的属性也会再进这里，跳过以免递归
            if (attributeKey == RoomTag.AttributeKey || attributeKey == RoomTag.PasswordAttributeKey || attributeKey == RoomTag.MaxPlayersAttributeKey) return;

            // Real time is used so the dedupe window is unaffected by time scale.
            float now = Time.realtimeSinceStartup;
            bool injected = false;
            try
            {
                // The native pointer identifies the underlying modification object; the managed
                // wrapper passed in could differ between calls for the same object.
                IntPtr modPtr = update.Pointer;
                string lobbyId = null;
                try { lobbyId = __instance.currentLobbyID; }
                catch (Exception e) { DebugLog.Debug("[Tag] 读取 currentLobbyID 失败（去重键退化为地址+时间窗）: " + e.Message); }
                // With either lobby id unknown, the check falls back to pointer plus time window.
                // Example: the game writes three attributes on one modification within 0.1 s; the
                // first call injects and the next two are skipped. A different pointer injects
                // again.
                bool sameLobby = string.IsNullOrEmpty(lobbyId) || string.IsNullOrEmpty(_lastInjectedLobbyId) || lobbyId == _lastInjectedLobbyId;
                if (modPtr == _lastInjectedModification && sameLobby && now - _lastInjectedAt < DedupeWindowSec)
                {
                    DebugLog.Debug($"[Tag] 跳过标签注入：同一 LobbyModification 在 {now - _lastInjectedAt:F2}s 内已注入过（房间码 "
                        + (string.IsNullOrEmpty(lobbyId) ? "<无>" : lobbyId) + "）");
                    return;
                }

                // Calling the game's UpdateAttribute re-enters this postfix with
                // RoomTag.AttributeKey, which the key check above returns on at once.
                __instance.UpdateAttribute(update, RoomTag.AttributeKey, RoomTag.AttributeValue);
                // The dedupe state is recorded only after the tag write has returned, so a throw
                // before this point leaves it unrecorded.
                _lastInjectedModification = modPtr;
                _lastInjectedLobbyId = lobbyId;
                _lastInjectedAt = now;
                injected = true;
                DebugLog.Info("[Tag] 已请求写入模组标签 bwpl_open=1（结果由 EOS 异步决定）");

                try
                {
                    // The permission change goes onto the same modification and asks for
                    // Publicadvertised, so the lobby can show up in searches. A failure is only
                    // logged; the tag write above stands.
                    var permOptions = new Epic.OnlineServices.Lobby.LobbyModificationSetPermissionLevelOptions
                    {
                        PermissionLevel = Epic.OnlineServices.Lobby.LobbyPermissionLevel.Publicadvertised
                    };
                    var result = update.SetPermissionLevel(ref permOptions);
                    if (result == Epic.OnlineServices.Result.Success)
                        DebugLog.Info($"[Tag] 已请求把房间权限改为 {Epic.OnlineServices.Lobby.LobbyPermissionLevel.Publicadvertised}（公开大厅可搜索）→ {result}");
                    else
                        DebugLog.Warn($"[Tag] 房间权限升级失败（房间不会出现在公开大厅）→ {result}");
                }
                catch (Exception e) { DebugLog.Warn("[Tag] 设置房间公开权限失败: " + e.Message); }

                int cap = 0;
                try { cap = CurrentWorldPlayerCap(); }
                catch (Exception e) { DebugLog.Warn("[Tag] 人数上限读取失败（不影响密码发布）: " + e.Message); }
                // A cap of 0 (unknown or out of range) writes no max-players attribute, and the
                // list then shows no count for this room.
                if (cap > 0)
                {
                    try
                    {
                        __instance.UpdateAttribute(update, RoomTag.MaxPlayersAttributeKey, cap.ToString());
                        DebugLog.Info($"[Tag] 建房写入世界人数上限 {cap}（bwpl_max）");
                    }
                    catch (Exception e) { DebugLog.Warn("[Tag] 写入世界人数上限失败（列表将不显示人数）: " + e.Message); }
                }

                string password = null;
                try
                {
                    // The password comes from the save data as it is when the lobby is created;
                    // later changes reach EOS through RoomPasswordSync.
                    var data = SaveManager.instance?.currentData;
                    if (data != null) password = data.password;
                }
                catch (Exception e) { DebugLog.Debug("[Tag] 读取已提交密码失败（本房间不发布密码）: " + e.Message); }

                if (string.IsNullOrEmpty(password))
                {
                    DebugLog.Debug("[Tag] 建房写入标签 bwpl_open=1（无密码属性）");
                }
                else
                {
                    int byteLen = System.Text.Encoding.UTF8.GetByteCount(password);
                    // An over-long password is neither truncated nor published, so the room lists
                    // as having no password attribute.
                    if (byteLen > RoomTag.MaxPasswordBytes)
                        DebugLog.Warn($"[Tag] 密码 {byteLen} 字节超过发布上限 {RoomTag.MaxPasswordBytes}，只写标签不发布密码（不截断）");
                    else
                    {
                        try
                        {
                            __instance.UpdateAttribute(update, RoomTag.PasswordAttributeKey, password);
                            DebugLog.Debug($"[Tag] 建房写入密码属性（密码 {byteLen} 字节，值不记录）");
                        }
                        catch (Exception e) { DebugLog.Warn("[Tag] 建房密码属性写入失败（标签已写入，列表将显示「密码不可用」）: " + e.Message); }
                    }
                }
            }
            catch (Exception e)
            {
                // If the tag was never written, the dedupe state is cleared so the next call for
                // this modification tries again; if it was, the state stays and later writes in
                // the window are not repeated.
                if (!injected)
                {
                    _lastInjectedModification = IntPtr.Zero;
                    _lastInjectedLobbyId = null;
                }
                DebugLog.Warn("[Tag] 建房写入标签/密码/加入码失败: " + e.Message);
            }
        }

        /// <summary>
        /// The low-priority path: reads the password from save data after the menu confirms. Only
        /// the server host queues it, a null value is ignored, and it is skipped entirely when
        /// SetServerPassword queued a value within the last 2 s.
        /// </summary>
        public static void SessionPasswordPostfix(SessionPasswordMenu __instance)
        {
            try
            {
                if (!ModState.EnableRoomTag)
                { DebugLog.Debug("[Tag] 改密未同步：模组房标签开关为关闭状态"); return; }
                if (!Mirror.NetworkServer.active)
                { DebugLog.Debug("[Tag] 改密未同步：本机不是服务器"); return; }
                string password = null;
                try
                {
                    var data = SaveManager.instance?.currentData;
                    if (data != null) password = data.password;
                }
                catch (Exception e) { DebugLog.Debug("[Tag] 游戏内改密读取已提交密码失败: " + e.Message); }
                if (password == null)
                { DebugLog.Debug("[Tag] 改密未同步：SaveData 中读到的密码为空引用"); return; }
                if (RoomPasswordSync.NetworkSinkScheduledRecently())
                { DebugLog.Debug("[Tag] 改密未重复排队：本轮已由网络层收口（SetServerPassword）排入发布"); return; }
                RoomPasswordSync.SchedulePublish(password, false);
            }
            catch (Exception e)
            {
                DebugLog.Warn("[Tag] 游戏内改密同步排队失败: " + e);
            }
        }
    }

    /// <summary>
    /// Wraps managed delegates as IL2CPP UnityAction types through DelegateSupport.ConvertDelegate,
    /// so plain lambdas and methods can be added as listeners on UI events.
    /// </summary>
    internal static class UiDelegates
    {
        public static UnityAction Ua(Action action)
        {
            return DelegateSupport.ConvertDelegate<UnityAction>(action);
        }

        public static UnityAction<string> Ua1(Action<string> action)
        {
            return DelegateSupport.ConvertDelegate<UnityAction<string>>(action);
        }

        public static UnityAction<float> Ua1f(Action<float> action)
        {
            return DelegateSupport.ConvertDelegate<UnityAction<float>>(action);
        }
    }

    // ========== 「公开房间」面板 ==========
    // 首次 Show 时搭建（对象被销毁后再次 Show 会重建），作为覆盖层挂在主菜单所在 Canvas 的最后一个子物体；
    // 显示期间隐藏原版 StartButtons。引擎侧没有布局组件/遮罩：所有位置都用 RectTransform 锚点与偏移自己摆。
    // 卡片列表是固定数量的槽位（Card0、Card1…），槽位 i 显示 _filtered[_offset + i]，房间多于槽位时用滚动条换页。
    public class PublicLobbyPanel
    {
        /// <summary>
        /// Cards are stacked at a stride of CardHeight + CardGap = 106 px, and the slot count is
        /// derived from that stride and the list height.
        /// </summary>
        private const float CardHeight = 96f;
        private const float CardGap = 10f;
        /// <summary>
        /// Cards end ScrollbarWidth + 8 px short of the list's right edge, so they never lie under
        /// the scrollbar.
        /// </summary>
        private const float ScrollbarWidth = 22f;
        private const int FallbackSlots = 6;   // 读不到列表区高度时的槽位数

        private static readonly Color BackdropColor = new Color(0.04f, 0.05f, 0.07f, 0.96f);
        private static readonly Color PaneColor = new Color(1f, 1f, 1f, 0.06f);
        private static readonly Color InkDim = new Color(0.72f, 0.74f, 0.78f, 1f);

        // 一个卡片槽位及其文本
        private sealed class CardSlot
        {
            public GameObject Go;
            public Image Bg;
            /// <summary>
            /// The card's original background colour, captured at build time, so a card that loses
            /// the highlight goes back to it.
            /// </summary>
            public Color BgColor;
            public TMP_Text World, Host, Code, Players, Join;
        }

        /// <summary>
        /// Null means the panel was never built or has been destroyed; EnsureBuilt rebuilds
        /// everything when it is null.
        /// </summary>
        private GameObject _root;
        private GameObject _hiddenStartButtons;   // 本面板隐藏的 StartButtons（Hide 时恢复）
        private bool _shown;
        /// <summary>
        /// While true, every card and the scrollbar are hidden, and Tick polls the scanner.
        /// </summary>
        private bool _searching;
        /// <summary>
        /// Number of dots after "searching", always 0 to 3.
        /// </summary>
        private int _dots;

        private TMP_Text _title, _searchText, _placeholder, _langLabel, _refreshLabel, _status, _loading;
        private TMP_Text _emptyTitle, _emptyReason, _emptyHint;
        private TMP_Text _dWorld, _dHost, _dCode, _dPassword, _joinLabel, _backLabel;
        private Scrollbar _scrollbar;
        private bool _scrollSync;                 // 代码设置滚动条数值时忽略回调
        private readonly List<CardSlot> _cards = new List<CardSlot>();

        /// <summary>
        /// Replaced as a whole by each search; _filtered holds a subset of it in the same order.
        /// </summary>
        private List<RoomInfo> _rooms = new List<RoomInfo>();
        private readonly List<RoomInfo> _filtered = new List<RoomInfo>();
        /// <summary>
        /// Index into _filtered of the room shown in card 0; Redraw clamps it to the range 0 ..
        /// max(0, filtered - cards).
        /// </summary>
        private int _offset;
        /// <summary>
        /// Kept across a refresh only if a room with the same join code comes back.
        /// </summary>
        private RoomInfo _selected;
        private string _filterText = "";
        private bool _langOnly;
        private Func<string> _statusFn;           // 状态行文本（切换语言时重新求值）

        public bool IsShown { get { return _shown; } }

        // ------------------------------------------------ 显示 / 隐藏

        public void Show()
        {
            // A failed build returns before any state changes. Otherwise the root is made the last
            // sibling so it draws above everything else under the canvas; then the menu buttons
            // are hidden, the selection is cleared and a search starts.
            try
            {
                if (!EnsureBuilt()) { DebugLog.Warn("[UI] 公开房间面板搭建失败，无法显示"); return; }
                _root.SetActive(true);
                _root.transform.SetAsLastSibling();
                _shown = true;
            }
            catch (Exception e) { DebugLog.Warn("[UI] 显示公开房间面板失败: " + e.Message); return; }

            HideStartButtons();
            _selected = null;
            UpdateDetail();
            StartSearch();
            DebugLog.Info("[UI] 已打开公开房间面板，开始搜索");
        }

        // 构造后、任何场景之前调用也必须安全（Plugin.Load 就是这样调用的）
        public void Hide()
        {
            // wasShown only decides whether anything is logged. Hide may run before anything was
            // built, which is why every step checks for null or catches.
            bool wasShown = _shown;
            _shown = false;
            _searching = false;
            // 只恢复本面板隐藏的那一组（未显示过时不动原版菜单）
            try { if (_hiddenStartButtons != null) _hiddenStartButtons.SetActive(true); }
            catch (Exception e) { DebugLog.Warn("[UI] 恢复 StartButtons 失败: " + e.Message); }
            // The reference is dropped, so a later Hide cannot re-show buttons that the game has
            // hidden itself since.
            _hiddenStartButtons = null;
            try { LobbyScanner.ResetBatch(false); }
            catch (Exception e) { DebugLog.Warn("[UI] 关闭面板时重置搜索失败: " + e.Message); }
            try { if (_root != null) _root.SetActive(false); }
            catch (Exception e) { DebugLog.Warn("[UI] 隐藏面板根物体失败: " + e.Message); }
            if (wasShown) DebugLog.Info("[UI] 已关闭公开房间面板");
        }

        // 显示期间隐藏原版主菜单按钮组（记下它，Hide 时恢复）
        private void HideStartButtons()
        {
            // The buttons are recorded only when this call actually hid them, so Hide never
            // activates a group that was already inactive.
            try
            {
                GameObject sb = ModState.StartButtons;
                if (sb != null && sb.activeSelf) { sb.SetActive(false); _hiddenStartButtons = sb; }
            }
            catch (Exception e) { DebugLog.Warn("[UI] 隐藏 StartButtons 失败: " + e.Message); }
        }

        /// <summary>
        /// Hide runs first so the menu buttons come back, then the objects are destroyed and the
        /// references dropped; the next Show builds everything again.
        /// </summary>
        public void Destroy()
        {
            try { Hide(); }
            catch (Exception e) { DebugLog.Warn("[UI] 销毁前隐藏面板失败: " + e.Message); }
            try { if (_root != null) UnityEngine.Object.Destroy(_root); }
            catch (Exception e) { DebugLog.Warn("[UI] 销毁面板对象失败: " + e.Message); }
            _root = null;
            _cards.Clear();
            _scrollbar = null;
            DebugLog.Debug("[UI] 公开房间面板已销毁");
        }

        // ------------------------------------------------ 每帧

        public void Tick()
        {
            // Does nothing while the panel is hidden.
            if (!_shown) return;
            if (_root == null)
            {
                // 场景重载等原因销毁了面板：按已隐藏处理，下次 Show 重建
                DebugLog.Info("[UI] 面板对象已被销毁（场景重载？），标记为隐藏");
                Hide();
                return;
            }
            // 面板打开后才找到（或被重新显示）的 StartButtons 也要隐藏
            if (ModState.StartButtons != null && ModState.StartButtons.activeSelf) HideStartButtons();

            // A throwing scanner counts as finished, so the panel cannot stay stuck in the
            // searching state.
            if (_searching)
            {
                bool done;
                try { done = LobbyScanner.TryFinishBatch(); }
                catch (Exception e) { DebugLog.Warn("[UI] 推进搜索批次失败（按搜索结束处理）: " + e.Message); done = true; }
                if (done) FinishSearch();
            }
            if (_searching)
            {
                // 「搜索中」后的 0..3 个点，每 0.5 秒变一次；只在变化时写文本
                int dots = (int)(Time.realtimeSinceStartup * 2f) % 4;
                // Example: 7.3 s of real time gives 14.6, truncated to 14, and 14 % 4 = 2 dots.
                // The status is rewritten only when that number changes.
                if (dots != _dots) { _dots = dots; WriteStatus(false); }
            }
        }

        // ------------------------------------------------ 搜索与筛选

        private void StartSearch()
        {
            // Empties the list and resets the offset, so Redraw hides all cards while the scanner
            // runs.
            _searching = true;
            _dots = 0;
            _rooms = new List<RoomInfo>();
            _filtered.Clear();
            _offset = 0;
            try { LobbyScanner.ResetBatch(); }
            catch (Exception e) { DebugLog.Warn("[UI] 发起搜索失败: " + e.Message); }
            SetText(_refreshLabel, ModText.T("searching"), false);
            // The lambda reads _dots each time WriteStatus runs, so the count Tick updates shows
            // up without setting a new status function.
            SetStatus(() => ModText.T("searching_base") + new string('.', _dots));
            Redraw(false);
        }

        private void FinishSearch()
        {
            _searching = false;
            // A null snapshot becomes an empty list, so the code below never checks for null.
            try { _rooms = LobbyScanner.GetRoomsSnapshot() ?? new List<RoomInfo>(); }
            catch (Exception e) { DebugLog.Warn("[UI] 读取房间快照失败: " + e.Message); _rooms = new List<RoomInfo>(); }

            // 按房间码保留选中（房间已不在则清空详情）
            if (_selected != null)
            {
                // The selected room is looked up again by join code in the new snapshot, and the
                // new object replaces the old one, so the details show the refreshed data; if the
                // code is gone, the selection is cleared.
                RoomInfo keep = null;
                foreach (RoomInfo r in _rooms) if (r.JoinCode == _selected.JoinCode) { keep = r; break; }
                _selected = keep;
                UpdateDetail();
            }
            SetText(_refreshLabel, ModText.T("refresh"), false);
            ApplyFilter();
            Redraw(false);
            // The method itself becomes the status function, so a language change recomputes the
            // counts in the new language.
            SetStatus(ResultStatus);
            DebugLog.Info($"[UI] 搜索完成：{_rooms.Count} 个房间，筛选后显示 {_filtered.Count} 个（结局={LobbyScanner.Outcome}）");
        }

        /// <summary>
        /// Keeps scanner order and always returns to the first page, because the old offset may not
        /// fit the new result.
        /// </summary>
        private void ApplyFilter()
        {
            _filtered.Clear();
            foreach (RoomInfo r in _rooms)
                if (MatchesText(r) && (!_langOnly || InLangGroup(r))) _filtered.Add(r);
            _offset = 0;
        }

        // 世界名或房主名包含搜索词（忽略大小写）
        private bool MatchesText(RoomInfo r)
        {
            // An empty search term matches every room, including rooms with no world or host name.
            if (string.IsNullOrEmpty(_filterText)) return true;
            return (r.WorldName != null && r.WorldName.IndexOf(_filterText, StringComparison.OrdinalIgnoreCase) >= 0)
                || (r.HostName != null && r.HostName.IndexOf(_filterText, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// A throw counts as "not in the group", so with the language filter on, such a room is
        /// hidden.
        /// </summary>
        private static bool InLangGroup(RoomInfo r)
        {
            try { return ModText.RoomInGroup(r.WorldName, r.HostName); }
            catch (Exception e) { DebugLog.Debug("[UI] 语言分组判定失败（按不属于处理）: " + e.Message); return false; }
        }

        /// <summary>
        /// Example: 10 rooms, 7 match the text, 3 after the language filter, language filter on:
        /// "showing_lang" with 3 of 10. Language off and 3 text matches: "showing" with 3 of 10.
        /// Zero rooms is "no_rooms" unless the search succeeded, which gives a count of 0.
        /// </summary>
        private string ResultStatus()
        {
            int total = _rooms.Count, shown = _filtered.Count;
            if (total == 0 && LobbyScanner.Outcome != LobbyScanner.SearchOutcome.Success) return ModText.T("no_rooms");
            if (shown == total) return ModText.T("rooms_count", total);
            int textShown = 0;
            foreach (RoomInfo r in _rooms) if (MatchesText(r)) textShown++;
            if (_langOnly && shown < textShown)
                return ModText.T("showing_lang", shown, total, ModText.T("lang_group_name"), _filterText);
            return ModText.T("showing", shown, total);
        }

        // ------------------------------------------------ 交互

        private void OnSearchChanged(string value)
        {
            // Null becomes empty and the term is trimmed. The status is left alone during a search
            // so the searching animation keeps running.
            _filterText = (value ?? "").Trim();
            ApplyFilter();
            Redraw(false);
            if (!_searching) SetStatus(ResultStatus);
        }

        private void OnLangToggle()
        {
            // Flipping the language filter refilters and goes back to the first page.
            _langOnly = !_langOnly;
            WriteLangLabel(false);
            ApplyFilter();
            Redraw(false);
            if (!_searching) SetStatus(ResultStatus);
            DebugLog.Debug("[UI] 仅本语言筛选 → " + _langOnly);
        }

        private void OnRefresh()
        {
            DebugLog.Info("[UI] 点击刷新：重新搜索");
            StartSearch();
        }

        /// <summary>
        /// Maps the scrollbar value onto a card offset. Example: 10 rooms and 6 cards give a
        /// maximum of 4, and a value of 0.6 gives round(2.4) = 2.
        /// </summary>
        private void OnScroll(float value)
        {
            // Skips the callback that UpdateScrollbar triggers by setting the value itself.
            if (_scrollSync) return;
            int offset = (int)Math.Round(value * Math.Max(0, _filtered.Count - _cards.Count));
            if (offset == _offset) return;
            _offset = offset;
            Redraw(false);
        }

        private void SelectSlot(int slot)
        {
            // The slot number is relative to the current page, so the same card resolves to a
            // different room after scrolling; slots with no room behind them do nothing.
            int idx = _offset + slot;
            if (idx < 0 || idx >= _filtered.Count) return;
            RoomInfo room = _filtered[idx];
            _selected = room;
            Redraw(false);
            UpdateDetail();
            // The lambda captures this room, so the status keeps naming it after a language
            // change.
            SetStatus(() => ModText.T("selected", WorldOf(room), room.JoinCode));
            DebugLog.Debug("[UI] 选中房间 " + room.JoinCode);
        }

        // 加入选中的房间：预置密码自动填入，再直接按房间码连接（日志绝不记录密码）
        private void JoinSelected()
        {
            // With nothing selected, only the status is set.
            RoomInfo room = _selected;
            if (room == null) { SetStatus(() => ModText.T("select_first")); return; }
            try
            {
                // An active network client means a session is already running, and a second
                // connect is not attempted.
                if (Mirror.NetworkClient.active)
                {
                    DebugLog.Info("[加入] 已在会话中，忽略加入请求（房间码 " + room.JoinCode + "）");
                    SetStatus(() => ModText.T("already_in_session"));
                    return;
                }
                // The auto-fill is armed before connecting, with the published password only when
                // the attribute exists and null otherwise.
                PasswordAutoFill.Arm(room.JoinCode, room.HasPasswordAttribute ? room.Password : null);
                Mirror.NetworkManager nm = Mirror.NetworkManager.singleton;
                if (nm == null) throw new InvalidOperationException("NetworkManager.singleton 为空");
                // The join code itself is used as the network address for the connection.
                nm.networkAddress = room.JoinCode;
                DebugLog.Info("[加入] 直接连接房间码 " + room.JoinCode + "（世界 " + (room.WorldName ?? "<无世界名>")
                              + "，公开密码属性=" + room.HasPasswordAttribute + "）");
                nm.StartClient();
                SetStatus(() => ModText.T("join_no_error_ui"));
            }
            catch (Exception e)
            {
                DebugLog.Warn("[加入] 加入房间失败: " + e.Message);
                // The message is copied out, so the status lambda keeps only the string and no
                // reference to the exception.
                string msg = e.Message;
                SetStatus(() => ModText.T("join_failed", msg));
            }
        }

        // ------------------------------------------------ 文本

        public void RefreshAllTexts(bool forceDesc)
        {
            // Rewrites every text with force, so fonts are re-applied even where the string did
            // not change; the details are rewritten only when forceDesc is set.
            if (_root == null) return;
            try
            {
                SetText(_title, ModText.T("title"), true);
                SetText(_placeholder, ModText.T("search_ph"), true);
                if (_searchText != null) UiStyle.ApplyFont(_searchText);
                WriteLangLabel(true);
                SetText(_refreshLabel, ModText.T(_searching ? "searching" : "refresh"), true);
                SetText(_loading, ModText.T("loading"), true);
                SetText(_joinLabel, ModText.T("join"), true);
                SetText(_backLabel, ModText.T("back"), true);
                foreach (CardSlot c in _cards) SetText(c.Join, ModText.T("join_short"), true);
                // 语言分组随语言变化：开着「仅本语言」时重新筛选
                if (_langOnly) ApplyFilter();
                Redraw(true);
                WriteStatus(true);
                if (forceDesc) UpdateDetail();
            }
            catch (Exception e) { DebugLog.Warn("[UI] 面板文本刷新失败: " + e.Message); }
        }

        private void WriteLangLabel(bool force)
        {
            SetText(_langLabel, ModText.T("lang_toggle_format", ModText.T("lang_group_name"),
                ModText.T(_langOnly ? "lang_on" : "lang_off")), force);
        }

        /// <summary>
        /// Stores the function rather than its result, so every later WriteStatus, including forced
        /// rewrites on a language change, evaluates it again.
        /// </summary>
        private void SetStatus(Func<string> fn)
        {
            _statusFn = fn;
            WriteStatus(false);
        }

        private void WriteStatus(bool force)
        {
            // Before any status was set there is nothing to write.
            if (_statusFn == null) return;
            try { SetText(_status, _statusFn(), force); }
            catch (Exception e) { DebugLog.Debug("[UI] 状态行写入失败: " + e.Message); }
        }

        // 仅在文本变化（或 force）时写入，并先套用字体——绝不每帧写
        private static void SetText(TMP_Text t, string s, bool force)
        {
            // A missing label is skipped and a null string becomes empty. Unchanged text is not
            // written, which keeps the per-frame status updates cheap.
            if (t == null) return;
            s = s ?? "";
            if (!force && t.text == s) return;
            UiStyle.ApplyFont(t);
            t.text = s;
        }

        private static string WorldOf(RoomInfo r) { return string.IsNullOrEmpty(r.WorldName) ? ModText.T("unknown_world") : r.WorldName; }

        private static string HostOf(RoomInfo r) { return string.IsNullOrEmpty(r.HostName) ? ModText.T("unknown_host") : r.HostName; }

        // 冒号跟随当前语言（host_label 以全角冒号结尾的语言用全角）
        private static string Sep() { return ModText.T("host_label").EndsWith("：") ? "：" : ": "; }

        /// <summary>
        /// Toggles only when the state differs, and ignores a null component.
        /// </summary>
        private static void SetActive(Component c, bool on)
        {
            if (c != null && c.gameObject.activeSelf != on) c.gameObject.SetActive(on);
        }

        // ------------------------------------------------ 重绘

        private void Redraw(bool force)
        {
            // Binds each card slot to _filtered[_offset + i], hides slots past the end, then
            // updates the scrollbar and the loading and empty texts.
            if (_root == null) return;
            int maxOffset = Math.Max(0, _filtered.Count - _cards.Count);
            // Example: 8 rooms and 6 cards give a maximum of 2, so an offset of 5 becomes 2; a
            // filter that leaves 3 rooms forces the offset to 0.
            _offset = Math.Max(0, Math.Min(_offset, maxOffset));

            for (int i = 0; i < _cards.Count; i++)
            {
                CardSlot c = _cards[i];
                int idx = _offset + i;
                // During a search every card is hidden, whatever _filtered holds.
                bool has = !_searching && idx < _filtered.Count;
                try
                {
                    if (c.Go.activeSelf != has) c.Go.SetActive(has);
                    if (!has) continue;
                    RoomInfo r = _filtered[idx];
                    SetText(c.World, WorldOf(r), force);
                    SetText(c.Host, ModText.T("host", HostOf(r)), force);
                    SetText(c.Code, ModText.T("code", r.JoinCode), force);
                    // 人数只在已知时显示
                    bool players = r.CurrentPlayers >= 0 && r.MaxPlayers > 0;
                    SetActive(c.Players, players);
                    if (players) SetText(c.Players, r.CurrentPlayers + "/" + r.MaxPlayers, force);
                    if (c.Bg != null)
                    {
                        // The highlight compares join codes, so it survives a refresh that
                        // replaced the room objects.
                        bool sel = _selected != null && _selected.JoinCode == r.JoinCode;
                        Color y = UiStyle.AccentYellow;
                        // Selected cards use the accent colour at 35 % alpha; all others get their
                        // original colour back.
                        c.Bg.color = sel ? new Color(y.r, y.g, y.b, 0.35f) : c.BgColor;
                    }
                }
                catch (Exception e) { DebugLog.Warn("[UI] 卡片 " + i + " 绘制失败: " + e.Message); }
            }

            try { UpdateScrollbar(maxOffset); }
            catch (Exception e) { DebugLog.Warn("[UI] 滚动条更新失败: " + e.Message); }
            try { SetActive(_loading, _searching); UpdateEmptyState(force); }
            catch (Exception e) { DebugLog.Warn("[UI] 空状态更新失败: " + e.Message); }
        }

        private void UpdateScrollbar(int maxOffset)
        {
            if (_scrollbar == null) return;
            // The scrollbar shows only when there are more rooms than cards and no search is
            // running.
            bool need = !_searching && _filtered.Count > _cards.Count;
            SetActive(_scrollbar, need);
            if (!need) return;
            // Example: 6 cards and 10 rooms give a handle size of 0.6; an offset of 2 out of a
            // maximum of 4 gives a value of 0.5.
            float size = _cards.Count / (float)_filtered.Count;
            float value = maxOffset > 0 ? _offset / (float)maxOffset : 0f;
            // Setting size and value fires onValueChanged, which OnScroll ignores while this flag
            // is set; finally clears it even if a setter throws.
            _scrollSync = true;
            try { _scrollbar.size = size; _scrollbar.value = value; }
            finally { _scrollSync = false; }
            // TopToBottom：value 0 = 顶端；滑块按 value/size 摆
            RectTransform h = _scrollbar.handleRect;
            // The handle is placed by hand. Example: value 0.5 and size 0.6 give top = 1 - 0.5 *
            // 0.4 = 0.8, so the handle spans anchors 0.2 to 0.8.
            float top = 1f - value * (1f - size);
            if (h != null) Place(h, 0f, top - size, 1f, top);
        }

        // 空状态：列表里没有可见卡片，或只列出了自己的房间（卡片与空状态同时显示）
        private void UpdateEmptyState(bool force)
        {
            // Picks the reason: rooms exist but none match gives "empty_filtered" with the filter
            // hint; a scan that got no signal or timed out gives "empty_failed"; otherwise
            // "empty_none". When the only room is the host's own merged room, "empty_self" shows
            // alongside that card.
            string reason = null, hint = "empty_hint_refresh";
            if (!_searching)
            {
                if (_filtered.Count == 0)
                {
                    LobbyScanner.SearchOutcome o = LobbyScanner.Outcome;
                    if (_rooms.Count > 0) { reason = "empty_filtered"; hint = "empty_hint_filter"; }
                    else if (o == LobbyScanner.SearchOutcome.NoSignal || o == LobbyScanner.SearchOutcome.TimedOut) reason = "empty_failed";
                    else reason = "empty_none";
                }
                else if (LobbyScanner.LocalRoomMerged && _rooms.Count == 1) reason = "empty_self";
            }
            bool show = reason != null;
            SetActive(_emptyTitle, show);
            SetActive(_emptyReason, show);
            SetActive(_emptyHint, show);
            if (!show) return;
            SetText(_emptyTitle, ModText.T("empty_title"), force);
            SetText(_emptyReason, ModText.T(reason), force);
            SetText(_emptyHint, ModText.T(hint), force);
        }

        private void UpdateDetail()
        {
            // With nothing selected, all four detail lines are blanked.
            if (_root == null) return;
            RoomInfo r = _selected;
            if (r == null)
            {
                SetText(_dWorld, "", false); SetText(_dHost, "", false);
                SetText(_dCode, "", false); SetText(_dPassword, "", false);
                return;
            }
            // No attribute gives "pw_unavailable", an empty published value gives "pw_none", and
            // anything else is shown as it is.
            string pw = !r.HasPasswordAttribute ? ModText.T("pw_unavailable")
                : string.IsNullOrEmpty(r.Password) ? ModText.T("pw_none") : r.Password;
            SetText(_dWorld, WorldOf(r), true);
            SetText(_dHost, ModText.T("host_label") + HostOf(r), true);
            SetText(_dCode, ModText.T("code_caption") + Sep() + r.JoinCode, true);
            SetText(_dPassword, ModText.T("pw_caption") + Sep() + pw, true);
        }

        // ------------------------------------------------ 搭建

        private bool EnsureBuilt()
        {
            // An existing root is reused as built. Otherwise stale card and scrollbar references
            // from a destroyed build are dropped before building again.
            if (_root != null) return true;
            _cards.Clear();
            _scrollbar = null;
            // 没有模板按钮（如 F5 打开）时先兜底捕获屏幕上的字体
            if (UiStyle.Font == null)
            {
                // A font is captured here only if none has been captured yet, so new labels do not
                // fall back to the default font.
                try { UiStyle.Capture(null); }
                catch (Exception e) { DebugLog.Debug("[UI] 兜底捕获字体失败: " + e.Message); }
            }

            Transform canvas = FindCanvas();
            if (canvas == null) return false;
            RectTransform rootRt;
            try
            {
                _root = new GameObject("PublicLobbyPanel", typeof(RectTransform));
                rootRt = _root.GetComponent<RectTransform>();
                rootRt.SetParent(canvas, false);
                // The root is stretched over the whole canvas; its backdrop Image covers the menu
                // behind it.
                Place(rootRt, 0f, 0f, 1f, 1f);
                _root.AddComponent<Image>().color = BackdropColor;
                rootRt.SetAsLastSibling();
            }
            catch (Exception e)
            {
                // A partly created root is destroyed and nulled, so the next Show starts from
                // scratch.
                DebugLog.Warn("[UI] 创建面板根物体失败: " + e.Message);
                try { if (_root != null) UnityEngine.Object.Destroy(_root); }
                catch (Exception de) { DebugLog.Debug("[UI] 销毁残缺面板失败: " + de.Message); }
                _root = null;
                return false;
            }

            // Each section is built in its own try, so a failed section leaves the panel partly
            // built but still shown; the code elsewhere tolerates null labels and an empty card
            // list.
            try { BuildHeader(rootRt); }
            catch (Exception e) { DebugLog.Warn("[UI] 搭建面板顶部失败: " + e.Message); }
            try { BuildList(rootRt); }
            catch (Exception e) { DebugLog.Warn("[UI] 搭建房间列表失败: " + e.Message); }
            try { BuildDetail(rootRt); }
            catch (Exception e) { DebugLog.Warn("[UI] 搭建详情栏/底部按钮失败: " + e.Message); }
            DebugLog.Info($"[UI] 已搭建公开房间面板（挂在 {canvas.name} 下，卡片槽位 {_cards.Count} 个）");
            return true;
        }

        // 主菜单所在 Canvas → 任一 Canvas → 新建 BWPL_Canvas
        private static Transform FindCanvas()
        {
            // Prefers the canvas above the title menu, then any canvas in the scene, and creates
            // one only when none exists.
            try
            {
                Canvas c = null;
                if (ModState.TitleMenu != null) c = ModState.TitleMenu.GetComponentInParent<Canvas>();
                if (c == null) c = UnityEngine.Object.FindObjectOfType<Canvas>();
                if (c != null) return c.transform;
                GameObject go = new GameObject("BWPL_Canvas", typeof(RectTransform));
                // Sorting order 100 draws this canvas above canvases with a lower order.
                go.AddComponent<Canvas>().sortingOrder = 100;
                DebugLog.Info("[UI] 场景中没有 Canvas，已新建 BWPL_Canvas");
                return go.transform;
            }
            catch (Exception e) { DebugLog.Warn("[UI] 查找/创建 Canvas 失败: " + e.Message); return null; }
        }

        private void BuildHeader(Transform root)
        {
            // All positions are anchor fractions of the root, with x from left to right and y from
            // bottom to top.
            _title = Label("Title", root, ModText.T("title"), 52f, TextAlignmentOptions.MidlineLeft, UiStyle.AccentYellow, false, 0.03f, 0.89f, 0.60f, 0.97f);

            // 搜索框：TMP_InputField + 文本「Text」/ 占位文本「Placeholder」
            GameObject sf = new GameObject("SearchField", typeof(RectTransform));
            RectTransform sfRt = sf.GetComponent<RectTransform>();
            sfRt.SetParent(root, false);
            Place(sfRt, 0.03f, 0.81f, 0.40f, 0.87f);
            Image sfBg = sf.AddComponent<Image>();
            sfBg.color = PaneColor;
            TMP_InputField field = sf.AddComponent<TMP_InputField>();
            // The background image is what the input field tints for its hover and press states.
            field.targetGraphic = sfBg;
            _searchText = Label("Text", sfRt, "", 28f, TextAlignmentOptions.MidlineLeft, UiStyle.InkPrimary, false, 0f, 0f, 1f, 1f);
            _placeholder = Label("Placeholder", sfRt, ModText.T("search_ph"), 28f, TextAlignmentOptions.MidlineLeft, InkDim, false, 0f, 0f, 1f, 1f);
            field.textComponent = _searchText;
            field.placeholder = _placeholder;
            field.text = _filterText;   // 重建时沿用筛选词（监听器尚未挂上）
            field.onValueChanged.AddListener(UiDelegates.Ua1(OnSearchChanged));

            // The label is filled in only when the button was actually created.
            if (MakeButton(root, "LangToggle", "", 28f, OnLangToggle, out _langLabel, 0.42f, 0.81f, 0.62f, 0.87f) != null)
                WriteLangLabel(true);
            MakeButton(root, "RefreshButton", ModText.T("refresh"), 28f, OnRefresh, out _refreshLabel, 0.64f, 0.81f, 0.78f, 0.87f);
            _status = Label("Status", root, "", 26f, TextAlignmentOptions.MidlineLeft, UiStyle.InkPrimary, false, 0.03f, 0.76f, 0.97f, 0.80f);
        }

        private void BuildList(Transform root)
        {
            GameObject area = new GameObject("RoomList", typeof(RectTransform));
            RectTransform areaRt = area.GetComponent<RectTransform>();
            areaRt.SetParent(root, false);
            Place(areaRt, 0.03f, 0.12f, 0.62f, 0.74f);

            // 槽位数 = 列表区高度能放下的整卡数
            float height = 0f;
            // The height can read 0 when layout has not yet been computed, and then the fallback
            // slot count is used.
            try { height = areaRt.rect.height; }
            catch (Exception e) { DebugLog.Debug("[UI] 读取列表区高度失败: " + e.Message); }
            // n cards need n*96 + (n-1)*10 px, so n = (h + 10) / 106. Example: 650 px gives 660 /
            // 106 = 6.2, so 6 slots; 96 px or less gives 6 from the fallback. The result is
            // clamped to 1..12.
            int slots = height > CardHeight ? (int)((height + CardGap) / (CardHeight + CardGap)) : FallbackSlots;
            slots = Math.Max(1, Math.Min(12, slots));
            for (int i = 0; i < slots; i++)
            {
                try { BuildCard(areaRt, i); }
                catch (Exception e) { DebugLog.Warn("[UI] 创建卡片 " + i + " 失败: " + e.Message); }
            }

            // 滚动条（房间多于槽位时启用），贴列表区右边
            GameObject sbGo = new GameObject("Scrollbar", typeof(RectTransform));
            RectTransform sbRt = sbGo.GetComponent<RectTransform>();
            sbRt.SetParent(areaRt, false);
            Place(sbRt, 1f, 0f, 1f, 1f);
            // The bar is anchored to the right edge over the full height; this offset widens it 22
            // px to the left of that edge.
            sbRt.offsetMin = new Vector2(-ScrollbarWidth, 0f);
            sbGo.AddComponent<Image>().color = PaneColor;
            GameObject handle = new GameObject("Handle", typeof(RectTransform));
            RectTransform hRt = handle.GetComponent<RectTransform>();
            hRt.SetParent(sbRt, false);
            // The handle starts out filling the bar; UpdateScrollbar re-anchors it whenever the
            // bar is shown.
            Place(hRt, 0f, 0f, 1f, 1f);
            Image hImg = handle.AddComponent<Image>();
            hImg.color = UiStyle.AccentYellow;
            _scrollbar = sbGo.AddComponent<Scrollbar>();
            // With TopToBottom, a value of 0 means the top of the list, matching offset 0 in
            // OnScroll.
            _scrollbar.direction = Scrollbar.Direction.TopToBottom;
            _scrollbar.handleRect = hRt;
            _scrollbar.targetGraphic = hImg;
            _scrollbar.onValueChanged.AddListener(UiDelegates.Ua1f(OnScroll));
            // The bar stays hidden until UpdateScrollbar finds more rooms than cards.
            sbGo.SetActive(false);

            _loading = Label("Loading", areaRt, ModText.T("loading"), 34f, TextAlignmentOptions.Center, InkDim, false, 0f, 0.40f, 1f, 0.60f);
            // 空状态叠在列表区中下部（只列出自己房间时，卡片在顶部，二者并存）
            _emptyTitle = Label("EmptyTitle", areaRt, ModText.T("empty_title"), 36f, TextAlignmentOptions.Center, UiStyle.InkPrimary, false, 0f, 0.50f, 1f, 0.62f);
            _emptyReason = Label("EmptyReason", areaRt, "", 28f, TextAlignmentOptions.Center, UiStyle.InkPrimary, true, 0f, 0.38f, 1f, 0.50f);
            _emptyHint = Label("EmptyHint", areaRt, "", 24f, TextAlignmentOptions.Center, InkDim, true, 0f, 0.22f, 1f, 0.38f);
            SetActive(_loading, false);
            SetActive(_emptyTitle, false);
            SetActive(_emptyReason, false);
            SetActive(_emptyHint, false);
        }

        private void BuildCard(RectTransform listRt, int i)
        {
            // The click handlers capture only this slot number; the room is looked up at click
            // time through the current offset.
            int slot = i;
            GameObject card = UiStyle.CreateOverlayButton(listRt, "Card" + i, () => SelectSlot(slot), true);
            if (card == null) { DebugLog.Warn("[UI] 卡片按钮创建失败（CreateOverlayButton 返回 null）: Card" + i); return; }
            RectTransform rt = card.GetComponent<RectTransform>();
            if (rt != null)
            {
                // 顶端对齐、固定高度，右侧给滚动条留位
                float top = -i * (CardHeight + CardGap);
                // The card's anchors collapse to the top edge of the list, and the offsets then
                // give it a fixed height. Example: slot 2 has its top at -212 px and its bottom at
                // -308 px, and ends 30 px short of the right edge.
                Place(rt, 0f, 1f, 1f, 1f);
                rt.offsetMin = new Vector2(0f, top - CardHeight);
                rt.offsetMax = new Vector2(-(ScrollbarWidth + 8f), top);
            }

            // Bg is whatever Image the overlay button carries, and may be null; Redraw checks
            // before recolouring.
            var c = new CardSlot { Go = card, Bg = card.GetComponent<Image>() };
            if (c.Bg != null) c.BgColor = c.Bg.color;
            Transform t = card.transform;
            c.World = Label("World", t, "", 30f, TextAlignmentOptions.MidlineLeft, UiStyle.InkPrimary, false, 0f, 0.5f, 0.64f, 1f);
            c.Players = Label("Players", t, "", 24f, TextAlignmentOptions.MidlineRight, UiStyle.AccentYellow, false, 0.64f, 0.5f, 0.80f, 1f);
            c.Host = Label("Host", t, "", 22f, TextAlignmentOptions.MidlineLeft, InkDim, false, 0f, 0f, 0.46f, 0.5f);
            c.Code = Label("Code", t, "", 22f, TextAlignmentOptions.MidlineLeft, InkDim, false, 0.46f, 0f, 0.80f, 0.5f);
            // The short join button selects its own slot first, so JoinSelected acts on this
            // card's room.
            MakeButton(t, "JoinShort", ModText.T("join_short"), 26f, () => { SelectSlot(slot); JoinSelected(); }, out c.Join,
                0.82f, 0.18f, 0.98f, 0.82f);
            // New cards stay hidden until Redraw gives them a room.
            card.SetActive(false);
            _cards.Add(c);
        }

        // 右侧详情栏 + 底部「加入房间」「返回」
        private void BuildDetail(Transform root)
        {
            // The detail pane sits to the right of the list, with the same vertical span (0.12 to
            // 0.74).
            GameObject pane = new GameObject("Detail", typeof(RectTransform));
            RectTransform paneRt = pane.GetComponent<RectTransform>();
            paneRt.SetParent(root, false);
            Place(paneRt, 0.65f, 0.12f, 0.97f, 0.74f);
            pane.AddComponent<Image>().color = PaneColor;

            _dWorld = Label("DetailWorld", paneRt, "", 36f, TextAlignmentOptions.TopLeft, UiStyle.InkPrimary, true, 0.05f, 0.72f, 0.95f, 0.95f);
            _dHost = Label("DetailHost", paneRt, "", 28f, TextAlignmentOptions.MidlineLeft, UiStyle.InkPrimary, false, 0.05f, 0.56f, 0.95f, 0.68f);
            _dCode = Label("DetailCode", paneRt, "", 28f, TextAlignmentOptions.MidlineLeft, UiStyle.InkPrimary, false, 0.05f, 0.42f, 0.95f, 0.54f);
            _dPassword = Label("DetailPassword", paneRt, "", 28f, TextAlignmentOptions.MidlineLeft, UiStyle.AccentYellow, true, 0.05f, 0.24f, 0.95f, 0.40f);

            MakeButton(root, "JoinButton", ModText.T("join"), 32f, JoinSelected, out _joinLabel, 0.65f, 0.03f, 0.80f, 0.10f);
            // Back is simply Hide, which restores the menu buttons and resets the scanner batch.
            MakeButton(root, "BackButton", ModText.T("back"), 32f, Hide, out _backLabel, 0.82f, 0.03f, 0.97f, 0.10f);
        }

        // ------------------------------------------------ 控件小工具

        private static GameObject MakeButton(Transform parent, string name, string text, float size, Action onClick,
            out TMP_Text label, float x0, float y0, float x1, float y1)
        {
            // label is null whenever the button or its text could not be created; SetText ignores
            // null labels, so callers need no extra checks.
            label = null;
            GameObject b = UiStyle.CreateOverlayButton(parent, name, onClick, true);
            if (b == null) { DebugLog.Warn("[UI] 按钮创建失败（CreateOverlayButton 返回 null）: " + name); return null; }
            RectTransform rt = b.GetComponent<RectTransform>();
            if (rt != null) Place(rt, x0, y0, x1, y1);
            label = UiStyle.OverlayLabel(b, text, size, UiStyle.InkPrimary);
            if (label == null) DebugLog.Warn("[UI] 按钮文字创建失败（OverlayLabel 返回 null）: " + name);
            return b;
        }

        private static TMP_Text Label(string name, Transform parent, string text, float size, TextAlignmentOptions align,
            Color color, bool wrap, float x0, float y0, float x1, float y1)
        {
            TMP_Text t = UiStyle.CreateLabel(name, parent, text, size, align, color, wrap, 8f);
            if (t == null) { DebugLog.Warn("[UI] 文本创建失败（CreateLabel 返回 null）: " + name); return null; }
            // Non-wrapping labels cut overflow off with an ellipsis instead of spilling past their
            // box.
            if (!wrap) t.overflowMode = TextOverflowModes.Ellipsis;
            Place(t.rectTransform, x0, y0, x1, y1);
            return t;
        }

        // 锚点框 (x0,y0)-(x1,y1)，偏移清零
        private static void Place(RectTransform rt, float x0, float y0, float x1, float y1)
        {
            // The anchors are fractions of the parent rect. With zero offsets the rect is exactly
            // the anchor box; callers that need pixel sizes set offsets after calling this.
            rt.anchorMin = new Vector2(x0, y0);
            rt.anchorMax = new Vector2(x1, y1);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }
    }
}
