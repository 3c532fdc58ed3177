/*
 * Installs the Harmony postfixes that mark the host's EOS lobby for this mod and keep its password
 * attribute current. It also checks at startup that the game members these rely on still exist.
 * When the game writes a lobby attribute during room creation, UpdateAttributePostfix adds the mod
 * tag, plus the saved password if there is one, to the same LobbyModification. Two password-change
 * hooks feed RoomPasswordSync.SchedulePublish. Before each patch, BodyDepsPresent confirms that
 * the types used in the postfix body resolve, using a reflection type table built once over all
 * loaded assemblies and shared with the dependency check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BigWalkPublicLobbies.Legacy;

internal static class RoomTagPatch
{
    /// <summary>
    /// Native address of the last LobbyModification handle the tag was added to, and the time it
    /// happened. Together they stop repeated game attribute writes on one creation handle from
    /// adding the tag again.
    /// </summary>
    private static nint _lastInjectedModification;
    private static float _lastInjectedAt;

    /// <summary>
    /// Finds the method by its exact three-parameter signature. If the method or a body type is
    /// missing, it logs and leaves the method unpatched instead of throwing to the caller.
    /// </summary>
    public static void ApplyRoomTagWrite(Harmony harmony)
    {
        try
        {
            // 建房路径经 EOSPrivateLobbyManager.UpdateAttribute(LobbyModification, string, string) 写房间属性；
            // 在游戏属性之后额外写入模组标签/密码。
            var update = AccessTools.DeclaredMethod(typeof(EOSPrivateLobbyManager), "UpdateAttribute",
                new Type[] { typeof(Epic.OnlineServices.Lobby.LobbyModification), typeof(string), typeof(string) });
            if (update == null)
                DebugLog.Error("[Tag] 找不到 EOSPrivateLobbyManager.UpdateAttribute，无法写入模组房标签（公开房间将永远搜不到房间）");
            else if (BodyDepsPresent("建房写标签 Postfix", "EOSPrivateLobbyManager", "LobbyModification", "SaveManager"))
            {
                harmony.Patch(update, postfix: new HarmonyMethod(typeof(RoomTagPatch), nameof(UpdateAttributePostfix)));
                DebugLog.Info("[Tag] 已 patch EOSPrivateLobbyManager.UpdateAttribute（1.6.0 建房写标签的真实路径）");
            }
        }
        catch (Exception ex) { DebugLog.Error("[Tag] 建房写标签 patch 失败: " + ex); }
    }

    /// <summary>改密同步的两个挂点：
    ///   1. SessionPasswordMenu.ActionConfirm Postfix——房主面板改密入口，Postfix 从
    ///      SaveManager.currentData 读新密码。
    ///   2. NetworkMinder.SetServerPassword(string) Postfix——参数本身就是新密码。
    /// 两处都走同一个跳过闸：EnableRoomTag 开 + 本机是服务器（加入方改密不发布）。
    /// 这里排队，由 RoomPasswordSync.Tick() 最终发布。</summary>
    public static void ApplyPasswordSync(Harmony harmony)
    {
        try
        {
            // Each hook is patched on its own inside its own try, so losing one still leaves the
            // other working.
            var confirm = AccessTools.DeclaredMethod(typeof(SessionPasswordMenu), nameof(SessionPasswordMenu.ActionConfirm));
            if (confirm == null)
                DebugLog.Warn("[Tag] 找不到 SessionPasswordMenu.ActionConfirm，游戏内改密将不同步到 EOS（重启后生效的标签不受影响）");
            else if (BodyDepsPresent("改密同步 Postfix（ActionConfirm）", "SaveManager", "NetworkServer"))
            {
                harmony.Patch(confirm, postfix: new HarmonyMethod(typeof(RoomTagPatch), nameof(SessionPasswordPostfix)));
                DebugLog.Info("[Tag] 已 patch SessionPasswordMenu.ActionConfirm（改密同步 · 挂点 1/2）");
            }
        }
        catch (Exception ex) { DebugLog.Error("[Tag] 改密同步 patch（ActionConfirm）失败: " + ex); }

        try
        {
            var setPwd = AccessTools.DeclaredMethod(typeof(NetworkMinder), nameof(NetworkMinder.SetServerPassword), new[] { typeof(string) });
            if (setPwd == null)
                DebugLog.Warn("[Tag] 找不到 NetworkMinder.SetServerPassword(string)，改密同步仅依赖 ActionConfirm（挂点 2/2 不可用）");
            else if (BodyDepsPresent("改密同步 Postfix（SetServerPassword）", "NetworkServer"))
            {
                harmony.Patch(setPwd, postfix: new HarmonyMethod(typeof(RoomTagPatch), nameof(SetServerPasswordPostfix)));
                DebugLog.Info("[Tag] 已 patch NetworkMinder.SetServerPassword（改密同步 · 挂点 2/2，密码写入唯一收口）");
            }
        }
        catch (Exception ex) { DebugLog.Error("[Tag] 改密同步 patch（SetServerPassword）失败: " + ex); }
    }

    /// <summary>挂点 2/2：SetServerPassword 的参数即新密码。</summary>
    public static void SetServerPasswordPostfix(string __0)
    {
        // __0 is Harmony's binding of the first argument by position, which is the new password.
        // Null is skipped, but an empty string is queued and later removes the password attribute.
        try
        {
            if (!ModState.EnableRoomTag) { DebugLog.Debug("[Tag] SetServerPassword 后未同步：模组房标签开关为关闭状态"); return; }
            if (!Mirror.NetworkServer.active) { DebugLog.Debug("[Tag] SetServerPassword 后未同步：本机不是服务器（加入方改密不发布）"); return; }
            if (__0 == null) { DebugLog.Debug("[Tag] SetServerPassword 后未同步：密码为空引用"); return; }
            RoomPasswordSync.SchedulePublish(__0);
        }
        catch (Exception ex) { DebugLog.Warn("[Tag] SetServerPassword 同步排队失败: " + ex.ToString()); }
    }

    // ---- 启动依赖自检 ----------------------------------
    // 游戏更新把我们依赖的成员删改后，把缺席的依赖汇总成一条 ERROR 日志。

    /// <summary>挂完补丁后自检游戏侧依赖是否仍在；自检本身出错只记 Warn，不影响运行。</summary>
    public static void CheckGameDependencies()
    {
        try
        {
            // Every failure goes into this list, so a game update produces one combined error line
            // instead of one per member.
            var missing = new List<string>();
            // CheckTypeMembers names the types directly. If they cannot load, the call itself
            // throws here and is recorded as a single entry.
            try { CheckTypeMembers(missing); }
            catch (Exception ex) { missing.Add("EOSLobby / EOSPrivateLobbyManager 类型级检查失败（很可能类型已被删除）: " + ex.Message); }

            // The remaining checks look types up by name, so a missing type shows up as a labelled
            // entry instead of an exception.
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

            // An empty list logs the sentinel Info line. Otherwise all missing entries are joined
            // with " | " into one Error.
            if (missing.Count == 0)
                DebugLog.Info("[依赖自检] 全部游戏侧依赖可用（EOSLobby 在 1.6.0 已是游戏弃用代码，模组是唯一使用者——本行日志是它的哨兵）");
            else
                DebugLog.Error("[依赖自检] 以下游戏侧依赖在本版本中不可用，对应功能将失效：" + string.Join(" | ", missing.ToArray())
                    + " —— 这通常意味着游戏更新删改了我们依赖的成员，请检查是否需要适配");
        }
        catch (Exception ex) { DebugLog.Warn("[依赖自检] 自检自身异常（不影响运行）: " + ex.Message); }
    }

    /// <summary>类型级依赖检查（EOSLobby / EOSPrivateLobbyManager 的核心方法）。
    /// 类型本身不存在时反射会抛错，由调用方记为缺席。</summary>
    private static void CheckTypeMembers(List<string> missing)
    {
        try
        {
            // Each lookup has its own try, so one failing reflection call does not hide the
            // results of the others.
            if (AccessTools.DeclaredMethod(typeof(EOSLobby), "FindLobbies") == null)
                missing.Add("EOSLobby.FindLobbies");
        }
        catch (Exception ex) { missing.Add("EOSLobby.FindLobbies: " + ex.Message); }

        try
        {
            if (AccessTools.DeclaredMethod(typeof(EOSLobby), "UpdateLobbyAttribute", new[] { typeof(string), typeof(string) }) == null)
                missing.Add("EOSLobby.UpdateLobbyAttribute(string,string)");
        }
        catch (Exception ex) { missing.Add("EOSLobby.UpdateLobbyAttribute: " + ex.Message); }

        try
        {
            if (AccessTools.DeclaredMethod(typeof(EOSLobby), "RemoveAttribute", new[] { typeof(string) }) == null)
                missing.Add("EOSLobby.RemoveAttribute(string)");
        }
        catch (Exception ex) { missing.Add("EOSLobby.RemoveAttribute: " + ex.Message); }

        try
        {
            if (AccessTools.DeclaredMethod(typeof(EOSPrivateLobbyManager), "UpdateAttribute", new[] { typeof(Epic.OnlineServices.Lobby.LobbyModification), typeof(string), typeof(string) }) == null)
                missing.Add("EOSPrivateLobbyManager.UpdateAttribute");
        }
        catch (Exception ex) { missing.Add("EOSPrivateLobbyManager.UpdateAttribute: " + ex.Message); }
    }

    /// <summary>
    /// Any property, field or method with this name counts as present, whether public or not,
    /// instance or static. Parameter lists are not compared, so any overload passes.
    /// </summary>
    private static void CheckMember(List<string> missing, Type t, string name, string label)
    {
        if (t == null) { missing.Add(label + "（类型缺失）"); return; }
        try
        {
            const BindingFlags any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
            foreach (var p in t.GetProperties(any)) if (p.Name == name) return;
            foreach (var f in t.GetFields(any)) if (f.Name == name) return;
            foreach (var m in t.GetMethods(any)) if (m.Name == name) return;
            missing.Add(label);
        }
        catch (Exception ex) { missing.Add(label + "（读取失败: " + ex.Message + "）"); }
    }

    /// <summary>补丁体依赖守卫：补丁体（Prefix/Postfix）里引用的游戏类型若在本版本
    /// 整个程序集里查不到，挂上去它会在游戏调用时抛异常。缺失时记录级别为 Error、返回 false（跳过挂点）。</summary>
    private static bool BodyDepsPresent(string label, params string[] typeNames)
    {
        // Stops at the first name that does not resolve, so only that one is reported for the
        // hook.
        foreach (var tn in typeNames)
        {
            if (FindTypeQuiet(tn) == null)
            {
                DebugLog.Error($"[Tag] 跳过 {label}：其补丁体依赖的类型 {tn} 在本版本不可用" +
                    "（挂上它会在游戏调用时抛异常，故宁可不挂）");
                return false;
            }
        }
        return true;
    }

    private static Dictionary<string, Type> _typeTable;

    /// <summary>查类型但静默：首次调用遍历所有程序集建一张短名/全名类型表，查到的结果再缓存。
    /// 构建中抛出时丢弃残表，下次查询重建。</summary>
    private static Type FindTypeQuiet(string name)
    {
        // Only hits are cached. A miss is looked up in the table again on the next call, which
        // stays cheap once the table exists.
        if (_typeCache.TryGetValue(name, out var c)) return c;
        Type found = null;
        try
        {
            // 首查建表：短名（类名）查表 → 第一个同名；全名查表 → 精确。
            if (_typeTable == null)
            {
                // Built only once per process, unless a build throws and the table is discarded.
                _typeTable = new Dictionary<string, Type>();
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (asm == null) continue;
                    Type[] ts = null;
                    // ReflectionTypeLoadException still carries the types that did load, with null
                    // in place of the rest. Those types are kept and the nulls are skipped below.
                    try { ts = asm.GetTypes(); }
                    catch (ReflectionTypeLoadException e) { ts = e.Types; }
                    catch (Exception) { continue; }
                    if (ts == null) continue;
                    foreach (var t in ts)
                    {
                        if (t == null) continue;
                        // The first type seen with a given short name wins, so a name shared
                        // across assemblies resolves by the order assemblies are listed. Full
                        // names give an exact match.
                        if (!_typeTable.ContainsKey(t.Name)) _typeTable[t.Name] = t;
                        var fn = t.FullName;
                        if (fn != null && !_typeTable.ContainsKey(fn)) _typeTable[fn] = t;
                    }
                }
            }
            _typeTable.TryGetValue(name, out found);
        }
        catch (Exception ex)
        {
            _typeTable = null; // 残表丢弃，下次重建
            DebugLog.Warn("[Tag] 类型表构建失败（丢弃残缺表，下次重查）: " + ex.Message);
        }
        if (found != null) _typeCache[name] = found;
        return found;
    }

    private static readonly Dictionary<string, Type> _typeCache = new Dictionary<string, Type>();

    /// <summary>按类型名检查成员是否存在；类型查不到或读取出错都记为缺席。</summary>
    private static void CheckMemberByName(List<string> missing, string typeName, string member, string label)
    {
        try
        {
            var t = FindTypeQuiet(typeName);
            if (t == null) { missing.Add(label + "（类型缺失: " + typeName + "）"); return; }
            CheckMember(missing, t, member, label);
        }
        catch (Exception ex) { missing.Add(label + "（读取失败: " + ex.Message + "）"); }
    }

    /// <summary>
    /// Harmony binds __instance, update and attributeKey to the patched call's instance and its
    /// parameters of the same names. This postfix runs after every game attribute write, not once
    /// per room creation.
    /// </summary>
    public static void UpdateAttributePostfix(EOSPrivateLobbyManager __instance, Epic.OnlineServices.Lobby.LobbyModification update, string attributeKey)
    {
        // 房间标签开关关闭 → 不写模组标签。
        if (!ModState.EnableRoomTag) { DebugLog.Debug("[Tag] 建房未写模组标签：模组房标签开关为关闭状态"); return; }
        if (update == null) { DebugLog.Warn("[Tag] 建房未写模组标签：LobbyModification 为空"); return; }
        if (__instance == null) { DebugLog.Warn("[Tag] 建房未写模组标签：__instance 为空"); return; }
        // 模组自己写入的属性也会穿过此处——跳过，避免重入。
        if (attributeKey == RoomTag.AttributeKey || attributeKey == RoomTag.PasswordAttributeKey) return;
        // 标签幂等注入防护：同一 LobbyModification 句柄（按地址）在 5s 窗口内已注入过 → 跳过，
        // 避免对同一次建房重复写模组属性。
        float nowT = UnityEngine.Time.realtimeSinceStartup;
        try
        {
            var ptr = update.Pointer;
            // Example: the game writes three attributes to one handle within a second. The first
            // postfix adds the tag, and the next two see the same pointer under 5 s and return. A
            // later creation that reuses the address after 5 s gets the tag again.
            if (ptr == _lastInjectedModification && nowT - _lastInjectedAt < 5f)
            {
                DebugLog.Debug($"[Tag] 跳过标签注入：同一 LobbyModification 实例在 {nowT - _lastInjectedAt:F2}s 内已注入过（地址复用保护）");
                return;
            }
            // Recorded before adding the tag, so a failure below still does not cause a second
            // attempt on this handle within the window.
            _lastInjectedModification = ptr;
            _lastInjectedAt = nowT;
            // This call goes through the patched method, so the postfix runs again with the mod's
            // key and returns at the key check above.
            __instance.UpdateAttribute(update, RoomTag.AttributeKey, RoomTag.AttributeValue);
            DebugLog.Info("[Tag] 已请求写入模组标签 bwpl_open=1（结果由 EOS 异步决定）");

            // 读取已提交密码（只读 SaveManager.currentData）。
            string pwd = null;
            // A read failure or a missing SaveData leaves pwd null, and only the tag is written
            // for this room.
            try { var sd = SaveManager.instance != null ? SaveManager.instance.currentData : null; if (sd != null) pwd = sd.password; }
            catch (Exception ex) { DebugLog.Debug("[Tag] 读取已提交密码失败（本房间不发布密码）: " + ex.Message); }
            if (string.IsNullOrEmpty(pwd))
            {
                DebugLog.Debug("[Tag] 建房写入标签 bwpl_open=1（无密码属性）");
            }
            else
            {
                // 只写进游戏已经产生的建房句柄，不另建 LobbyModification。
                int byteLen = System.Text.Encoding.UTF8.GetByteCount(pwd);
                if (byteLen > RoomTag.MaxPasswordBytes) // 发布上限 64 UTF-8 字节
                {
                    // 超限时只少发布密码属性；不截断。
                    DebugLog.Warn($"[Tag] 密码 {byteLen} 字节超过发布上限 {RoomTag.MaxPasswordBytes}，只写标签不发布密码（不截断）");
                }
                else
                {
                    // Has its own try, so a rejected password write does not undo or hide the tag
                    // that was already requested.
                    try { __instance.UpdateAttribute(update, RoomTag.PasswordAttributeKey, pwd); DebugLog.Debug($"[Tag] 建房写入密码属性（密码 {byteLen} 字节，值不记录）"); }
                    catch (Exception pex) { DebugLog.Warn("[Tag] 建房密码属性写入失败（标签已写入，列表将显示「密码不可用」）: " + pex.Message); }
                }
            }
        }
        catch (Exception ex) { DebugLog.Warn("[Tag] 建房写入标签/密码/加入码失败: " + ex.Message); }
    }

    /// <summary>挂点 1/2：ActionConfirm 跑完后 SaveManager.currentData 已是新密码，
    /// 读它 → RoomPasswordSync 同一发布路径。</summary>
    public static void SessionPasswordPostfix(SessionPasswordMenu __instance)
    {
        // Runs after ActionConfirm, so SaveData already holds the confirmed value. A null read is
        // skipped, while an empty string is queued as a clear. If this hook and SetServerPassword
        // both fire within the 0.5 s window, SchedulePublish folds them into one publish.
        try
        {
            if (!ModState.EnableRoomTag) { DebugLog.Debug("[Tag] 改密未同步：模组房标签开关为关闭状态"); return; }
            if (!Mirror.NetworkServer.active) { DebugLog.Debug("[Tag] 改密未同步：本机不是服务器"); return; }
            string pwd = null;
            try { var sd = SaveManager.instance != null ? SaveManager.instance.currentData : null; if (sd != null) pwd = sd.password; }
            catch (Exception ex) { DebugLog.Debug("[Tag] 游戏内改密读取已提交密码失败: " + ex.Message); }
            if (pwd == null) { DebugLog.Debug("[Tag] 改密未同步：SaveData 中读到的密码为空引用"); return; }
            RoomPasswordSync.SchedulePublish(pwd);
        }
        catch (Exception ex) { DebugLog.Warn("[Tag] 游戏内改密同步排队失败: " + ex.ToString()); }
    }

}

/// <summary>
/// Wraps managed delegates as IL2CPP UnityAction objects through Il2CppInterop's DelegateSupport,
/// so C# lambdas can be handed to Unity events in the IL2CPP runtime. The three helpers cover no
/// argument, a string argument and a float argument.
/// </summary>
internal static class UiDelegates
{
    public static UnityEngine.Events.UnityAction Ua(System.Action action) => Il2CppInterop.Runtime.DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction>(action);
    public static UnityEngine.Events.UnityAction<string> Ua1(System.Action<string> action) => Il2CppInterop.Runtime.DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction<string>>(action);
    public static UnityEngine.Events.UnityAction<float> Ua1f(System.Action<float> action) => Il2CppInterop.Runtime.DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction<float>>(action);
}
