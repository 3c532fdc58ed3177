/*
 * Holds a one-shot password prepared before joining a listed room. A Harmony postfix on
 * PasswordMenu.OnEnable writes it into the game's password field but never submits it. Arm stores
 * the password, the target JoinCode and a deadline 30 seconds of real time ahead. Tick runs each
 * frame and drops the password once that deadline has passed, and the postfix checks the same
 * deadline. The postfix also drops it when auto-fill is off or the NetworkManager address differs
 * from the JoinCode; otherwise it clears the state before filling, so one armed password is filled
 * at most once.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Mirror;
using TMPro;
using UnityEngine;

namespace BigWalkPublicLobbies.Legacy;

// v1.6：从列表加入带公开密码的房间时，自动预填原版密码页。只"填入"输入框，不点提交 ——
// 点击确认依旧走原版流程认证，不改动原版逻辑。
// patch PasswordMenu.OnEnable：密码页打开时若有有效预置，就把密码写进 passwordField。
// 预置是一次性的：用过、超时（ArmedSeconds）或目标不匹配即清空，绝不永远生效。
internal static class PasswordAutoFill
{
    private const float ArmedSeconds = 30f; // 预置兜底超时（秒），超时即清空，杜绝永驻陈旧

    private static string? _password; // 预置密码；一次性
    private static string? _joinCode; // 目标房间 JoinCode（用于目标校验与日志）
    /// <summary>
    /// Deadline measured on Time.realtimeSinceStartup, and 0 while nothing is armed. Real time is
    /// used, so timeScale changes or pauses don't stretch the window.
    /// </summary>
    private static float _expireAt;

    public static void Apply(Harmony harmony)
    {
        try
        {
            var onEnable = AccessTools.DeclaredMethod(typeof(PasswordMenu), nameof(PasswordMenu.OnEnable));
            if (onEnable == null) { DebugLog.Warn("[加入] 找不到 PasswordMenu.OnEnable，自动填入密码不可用（仍可手动输入）"); return; }
            // The postfix is found by name with GetMethod, which only finds public methods by
            // default. Renaming PasswordMenuEnabledPostfix or making it non-public breaks this
            // lookup.
            harmony.Patch(onEnable,
                postfix: new HarmonyMethod(typeof(PasswordAutoFill).GetMethod(nameof(PasswordMenuEnabledPostfix))));
            DebugLog.Info("[加入] 已 patch PasswordMenu.OnEnable（公开密码自动填入）");
        }
        catch (Exception e) { DebugLog.Error("[加入] 自动填入密码 patch 失败: " + e); }
    }

    // 加入前预置密码；自动填入关闭或密码为空时只清空预置。
    public static void Arm(string? joinCode, string? password)
    {
        if (!ModState.AutoFillPassword || string.IsNullOrEmpty(password))
        {
            Clear(); // 自动填入能力丢失即清空预置，杜绝残留
            return;
        }
        _password = password;
        _joinCode = joinCode;
        // Example: arming at realtimeSinceStartup 100 gives a deadline of 130. A password page
        // that opens at 131 stays blank.
        _expireAt = Time.realtimeSinceStartup + ArmedSeconds;
        DebugLog.Debug($"[加入] 已预置房间 {joinCode} 的公开密码，若弹出密码页将自动填入（值不记录）");
    }

    // 每帧清理（PublicLobbyMod.Update 调用）：预置过期即清空，绝不让陈旧预置长驻内存。
    public static void Tick()
    {
        if (_password != null && Time.realtimeSinceStartup > _expireAt)
        {
            DebugLog.Debug($"[加入] 预置密码到期自动作废（目标 {_joinCode}，未用到）；不再驻留内存");
            Clear();
        }
    }

    // 显式清空预置；`_password = null` 一并抹掉明文密码引用。
    public static void Clear()
    {
        _password = null;
        _joinCode = null;
        _expireAt = 0f;
    }

    // PasswordMenu.OnEnable 的 postfix：校验预置仍有效且目标一致后，把密码填进 passwordField。
    public static void PasswordMenuEnabledPostfix(PasswordMenu __instance)
    {
        try
        {
            if (_password == null) return;
            if (!ModState.AutoFillPassword) { Clear(); return; } // 自动填入能力已关闭即清空，杜绝残留
            // 时效守卫：过期的预置绝不作用
            if (Time.realtimeSinceStartup > _expireAt)
            {
                DebugLog.Debug($"[加入] 预置密码已超时作废（目标 {_joinCode}），密码页保持空白");
                Clear();
                return;
            }
            // 目标守卫：密码页打开时当前连接目标必须等于预置 JoinCode；不一致则作废（如已连别的房间）
            if (!TargetMatches())
            {
                DebugLog.Debug($"[加入] 当前连接目标与预置房间 {_joinCode} 不一致，作废预置（密码页保持空白）");
                Clear();
                return;
            }
            // Values are copied to locals and the state is cleared before the UI is touched. If
            // filling then throws, the same password still can't be applied on a later OnEnable.
            var password = _password;
            var code = _joinCode;
            Clear();

            var txt = __instance != null ? __instance.passwordField : null;
            if (txt == null)
            {
                DebugLog.Warn("[加入] 密码页输入框不可用，未能自动填入（请手动输入）");
                return;
            }
            txt.SetText(password, true);
            try
            {
                // Moves the caret and string position to the end, so typing appends. For a
                // 6-character password the caret lands after the sixth character. A failure here
                // is caught on its own and leaves the filled text in place.
                txt.caretPosition = password.Length;
                txt.stringPosition = password.Length;
            }
            catch (Exception exCaret) { DebugLog.Debug("[加入] 设置光标位置失败（不影响已填入的密码）: " + exCaret.Message); }
            DebugLog.Info($"[加入] 密码页已自动填入房间 {code} 的公开密码（值不记录），请点确认加入");
        }
        catch (Exception e)
        {
            DebugLog.Warn($"[加入] 自动填入密码失败（请手动输入）: {e.Message}");
        }
    }

    // 目标守卫：NetworkManager.networkAddress 即当前连接目标，与预置 JoinCode 比对。
    // 无法判断时按预置继续（原版认证本身会做最终校验）。
    private static bool TargetMatches()
    {
        try
        {
            var nm = NetworkManager.singleton;
            if (nm == null) return true; // 查不到连接管理器按预置继续（原版认证本身会做最终校验）
            var addr = nm.networkAddress;
            // An empty address or empty JoinCode can't be compared, so a match is assumed and the
            // decision is left to the game's own authentication.
            if (string.IsNullOrEmpty(addr) || string.IsNullOrEmpty(_joinCode)) return true;
            // Surrounding whitespace and letter case are ignored, so " ab12 " matches "AB12".
            return string.Equals(addr.Trim(), _joinCode.Trim(), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception e)
        {
            DebugLog.Debug("[加入] 读取当前连接目标失败（按预置继续）: " + e.Message);
            return true;
        }
    }
}
