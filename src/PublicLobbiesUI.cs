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
    public class RoomInfo
    {
        public string JoinCode;
        public string WorldName;
        public string HostName;
        public string Tag;
        public string Password;
        public bool HasPasswordAttribute; // 服务端是否确实带了 bwpl_password 属性
        public string Key { get { return JoinCode; } }
        // 房间人数。-1 = 未知:列表/详情里不显示人数。
        public int CurrentPlayers = -1;
        public int MaxPlayers = -1;
    }

    // ========== 改密 → EOS 大厅属性同步 ==========
    // 房主在游戏内改了密码后，把新密码发布到自己大厅的 bwpl_password 属性上，
    // 使列表里看到的密码与实际一致。
    internal static class RoomPasswordSync
    {
        private const float CoalesceSec = 0.5f;
        private const float RetryDelaySec = 2f;
        private const float NetworkSinkGraceSec = 2f;
        private const int MaxPublishAttempts = 3;

        private static string _pending;          // null = 无待发布
        private static string _pendingLobbyId;   // 排队时的房间码（房间已换则丢弃排队值）
        private static bool _pendingIsHighPriority; // 待发布值是否来自网络层（SetServerPassword）
        private static float _lastNetworkSinkAt;
        private static float _publishAt;
        private static int _attempts;
        private static EOSLobby _carrier;        // 发布载体

        // 排队一次发布（调用时刻 + 0.5s = 合并窗口）。网络层来源优先于存档快照来源。
        public static void SchedulePublish(string password, bool highPriority = false)
        {
            if (highPriority)
            {
                _lastNetworkSinkAt = Time.realtimeSinceStartup;
            }
            else if (_pending != null && _pendingIsHighPriority)
            {
                DebugLog.Debug("[Tag] 游戏内改密：已有网络层来源的待发布值，丢弃存档快照来源");
                return;
            }
            _pending = password ?? "";
            _pendingIsHighPriority = highPriority;
            _publishAt = Time.realtimeSinceStartup + CoalesceSec;
            _pendingLobbyId = CurrentLobbyId();
            _attempts = 0;
            DebugLog.Debug("[Tag] 游戏内改密：已排队同步密码属性到 EOS（0.5s 合并窗口，值不记录）");
        }

        public static bool NetworkSinkScheduledRecently()
        {
            return _lastNetworkSinkAt > 0f && Time.realtimeSinceStartup - _lastNetworkSinkAt < NetworkSinkGraceSec;
        }

        private static string CurrentLobbyId()
        {
            try
            {
                var live = EOSPrivateLobbyManager.Instance;
                return live != null ? live.currentLobbyID : null;
            }
            catch (Exception e) { DebugLog.Debug("[Tag] 读取当前大厅码失败（按无大厅处理）: " + e.Message); return null; }
        }

        public static void Tick()
        {
            if (_pending == null) return;
            if (Time.realtimeSinceStartup < _publishAt) return; // 合并窗口内继续等
            string password = _pending;
            _pending = null;
            if (!ModState.EnableRoomTag) { _attempts = 0; return; } // 排队后本世界关了标签 → 不发布
            string reason = null;
            bool ok = false;
            try { ok = Publish(password, out reason); }
            catch (Exception e) { reason = e.Message; }
            if (ok) { _attempts = 0; return; } // Publish 已写「请求已发出」日志
            if (++_attempts <= MaxPublishAttempts)
            {
                _pending = password;
                _publishAt = Time.realtimeSinceStartup + RetryDelaySec;
                DebugLog.Warn($"[Tag] 游戏内改密同步失败（第 {_attempts}/{MaxPublishAttempts} 次），{RetryDelaySec:F0}s 后重试: " + reason);
            }
            else
            {
                _attempts = 0;
                DebugLog.Warn("[Tag] 游戏内改密同步连续失败，放弃本次（EOS 属性保持旧值，下次改密会重新排队）: " + reason);
            }
        }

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

        private static bool Publish(string password, out string reason)
        {
            reason = null;
            var live = EOSPrivateLobbyManager.Instance;
            if (live == null)
            { reason = "EOSPrivateLobbyManager 不可用"; DebugLog.Warn("[Tag] 改密同步：EOSPrivateLobbyManager 不可用，稍后重试（EOS 属性保持旧值）"); return false; }
            string lobbyId = live.currentLobbyID;
            if (string.IsNullOrEmpty(lobbyId))
            { reason = "当前无 EOS Lobby"; DebugLog.Warn("[Tag] 改密同步：当前无 EOS Lobby（未建房/已离开），稍后重试"); return false; }
            if (!string.IsNullOrEmpty(_pendingLobbyId) && _pendingLobbyId != lobbyId)
            {
                DebugLog.Warn("[Tag] 改密同步：当前房间已变（排队时 " + _pendingLobbyId + " → 现在 " + lobbyId + "），丢弃本次发布");
                _pendingLobbyId = null;
                return true; // 房间已换也算「本次处理完」,不再重试
            }
            var carrier = EnsureCarrier();
            if (carrier == null)
            { reason = "EOSLobby 载体不可用"; DebugLog.Warn("[Tag] 改密同步：EOSLobby 载体不可用，稍后重试（EOS 属性保持旧值）"); return false; }
            carrier.currentLobbyId = lobbyId;
            // 超过 64 字节时移除密码属性，而不是截断发布。
            if (string.IsNullOrEmpty(password))
            {
                carrier.RemoveAttribute("bwpl_password");
                DebugLog.Info("[Tag] 已请求移除密码属性（密码已清空；结果由 EOS 异步决定）");
                return true;
            }
            int byteLen = System.Text.Encoding.UTF8.GetByteCount(password);
            if (byteLen > 64)
            {
                carrier.RemoveAttribute("bwpl_password");
                DebugLog.Warn($"[Tag] 密码 {byteLen} 字节超过发布上限 {64}，已请求移除密码属性（不截断发布）");
                return true;
            }
            carrier.UpdateLobbyAttribute("bwpl_password", password);
            DebugLog.Info($"[Tag] 已请求更新密码属性（{byteLen} 字节；结果由 EOS 异步决定，值不记录）");
            return true;
        }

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
        static Dictionary<string, Type> _typeTable = null; // "Name" 与 "Ns.Name" 双键

        private static IntPtr _lastInjectedModification;
        private static string _lastInjectedLobbyId;
        private static float _lastInjectedAt;
        private const float DedupeWindowSec = 0.5f;

        internal static int CurrentWorldPlayerCap()
        {
            try
            {
                int cap = (int)PlayerCountSwapper.playerCount;
                return cap >= 2 && cap <= 12 ? cap : 0;
            }
            catch (Exception e) { DebugLog.Debug("[Tag] 读取世界人数上限失败（不发布）: " + e.Message); return 0; }
        }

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
                    harmony.Patch(target, postfix: new HarmonyMethod(typeof(RoomTagPatch).GetMethod("UpdateAttributePostfix")));
                    DebugLog.Info("[Tag] 已 patch EOSPrivateLobbyManager.UpdateAttribute（1.6.0 建房写标签的真实路径）");
                }
            }
            catch (Exception e)
            {
                DebugLog.Error("[Tag] 建房写标签 patch 失败: " + e);
            }
        }

        public static void ApplyPasswordSync(Harmony harmony)
        {
            try
            {
                var confirm = AccessTools.DeclaredMethod(typeof(SessionPasswordMenu), "ActionConfirm");
                if (confirm == null)
                    DebugLog.Warn("[Tag] 找不到 SessionPasswordMenu.ActionConfirm，游戏内改密将不同步到 EOS（重启后生效的标签不受影响）");
                else if (BodyDepsPresent("改密同步 Postfix（ActionConfirm）", "SaveManager", "NetworkServer"))
                {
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
                    harmony.Patch(setPw, postfix: new HarmonyMethod(typeof(RoomTagPatch).GetMethod("SetServerPasswordPostfix")));
                    DebugLog.Info("[Tag] 已 patch NetworkMinder.SetServerPassword（改密同步 · 挂点 2/2，密码写入唯一收口）");
                }
            }
            catch (Exception e)
            {
                DebugLog.Error("[Tag] 改密同步 patch（SetServerPassword）失败: " + e);
            }
        }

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
            try
            {
                var missing = new List<string>();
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
            try
            {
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
            if (!ModState.EnableRoomTag)
            { DebugLog.Debug("[Tag] 建房未写模组标签：模组房标签开关为关闭状态"); return; }
            if (update == null)
            { DebugLog.Warn("[Tag] 建房未写模组标签：LobbyModification 为空"); return; }
            if (__instance == null)
            { DebugLog.Warn("[Tag] 建房未写模组标签：__instance 为空"); return; }
            // 我们自己写的属性也会再进这里，跳过以免递归
            if (attributeKey == "bwpl_open" || attributeKey == "bwpl_password" || attributeKey == "bwpl_max") return;

            float now = Time.realtimeSinceStartup;
            bool injected = false;
            try
            {
                IntPtr modPtr = update.Pointer;
                string lobbyId = null;
                try { lobbyId = __instance.currentLobbyID; }
                catch (Exception e) { DebugLog.Debug("[Tag] 读取 currentLobbyID 失败（去重键退化为地址+时间窗）: " + e.Message); }
                bool sameLobby = string.IsNullOrEmpty(lobbyId) || string.IsNullOrEmpty(_lastInjectedLobbyId) || lobbyId == _lastInjectedLobbyId;
                if (modPtr == _lastInjectedModification && sameLobby && now - _lastInjectedAt < DedupeWindowSec)
                {
                    DebugLog.Debug($"[Tag] 跳过标签注入：同一 LobbyModification 在 {now - _lastInjectedAt:F2}s 内已注入过（房间码 "
                        + (string.IsNullOrEmpty(lobbyId) ? "<无>" : lobbyId) + "）");
                    return;
                }

                __instance.UpdateAttribute(update, "bwpl_open", "1");
                _lastInjectedModification = modPtr;
                _lastInjectedLobbyId = lobbyId;
                _lastInjectedAt = now;
                injected = true;
                DebugLog.Info("[Tag] 已请求写入模组标签 bwpl_open=1（结果由 EOS 异步决定）");

                try
                {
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
                if (cap > 0)
                {
                    try
                    {
                        __instance.UpdateAttribute(update, "bwpl_max", cap.ToString());
                        DebugLog.Info($"[Tag] 建房写入世界人数上限 {cap}（bwpl_max）");
                    }
                    catch (Exception e) { DebugLog.Warn("[Tag] 写入世界人数上限失败（列表将不显示人数）: " + e.Message); }
                }

                string password = null;
                try
                {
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
                    if (byteLen > 64)
                        DebugLog.Warn($"[Tag] 密码 {byteLen} 字节超过发布上限 {64}，只写标签不发布密码（不截断）");
                    else
                    {
                        try
                        {
                            __instance.UpdateAttribute(update, "bwpl_password", password);
                            DebugLog.Debug($"[Tag] 建房写入密码属性（密码 {byteLen} 字节，值不记录）");
                        }
                        catch (Exception e) { DebugLog.Warn("[Tag] 建房密码属性写入失败（标签已写入，列表将显示「密码不可用」）: " + e.Message); }
                    }
                }
            }
            catch (Exception e)
            {
                if (!injected)
                {
                    _lastInjectedModification = IntPtr.Zero;
                    _lastInjectedLobbyId = null;
                }
                DebugLog.Warn("[Tag] 建房写入标签/密码/加入码失败: " + e.Message);
            }
        }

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
}
