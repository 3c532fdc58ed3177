/*
 * Holds one pending room password and the join target it was armed for, and types it into the
 * game's PasswordMenu input field when that menu is enabled. Arm sets the three shared static
 * fields with a 30-second real-time lifetime, Tick runs every frame and discards them once
 * expired, and Clear resets them. Apply installs PasswordMenuEnabledPostfix on
 * PasswordMenu.OnEnable through Harmony. That postfix checks the switch, the expiry and the
 * connection target, then consumes the stored state before writing it. Arm must run before the
 * menu opens, or the postfix finds nothing to fill.
 */
using System;
using HarmonyLib;
using Mirror;
using TMPro;
using UnityEngine;

namespace BigWalkPublicLobbies
{
    /// <summary>
    /// 从本模组「公开房间」列表加入带公开密码（bwpl_password）的房间时，
    /// 自动把房间密码填进原版 <c>PasswordMenu</c> 的输入框（<b>只填入，绝不提交</b>）：
    ///
    ///   - 由 <see cref="Arm"/> 预置；未预置时 OnEnable 后置钩子是空操作；
    ///   - 密码预置 30s；当前连接目标必须等于预置的房间码（忽略大小写）才填；
    ///   - TMP_InputField 只用 SetText 填入，并把光标放到末尾；
    ///   - <b>绝不模拟提交</b>：由玩家点原版确认按钮加入（可先核对/修改填入内容）；
    ///   - 任何异常都被吞掉 → 退化到原先「手动输入一次」。
    /// </summary>
    internal static class PasswordAutoFill
    {
        /// <summary>
        /// Measured against Time.realtimeSinceStartup, so pausing or slowing the game through
        /// timeScale does not stretch the window.
        /// </summary>
        private const float ArmedSeconds = 30f;

        private static string _password;   // 待填密码；null = 未预置
        private static string _joinCode;   // 预置时的连接目标，用于确认目标一致
        /// <summary>
        /// Expiry timestamp on the realtimeSinceStartup clock; 0 while nothing is armed. Example:
        /// armed at 100.0 s, the password is still usable at exactly 130.0 and is discarded after
        /// that.
        /// </summary>
        private static float _expireAt;

        /// <summary>记录即将进入的房间码与其 bwpl_password。非模组房
        /// （空密码）或开关关闭时仅清除上一轮预置。</summary>
        public static void Arm(string joinCode, string password)
        {
            // Turning the switch off or passing an empty password still wipes any earlier arm, so
            // an older room's password cannot land on the next password page.
            if (!ModState.AutoFillPassword || string.IsNullOrEmpty(password))
            {
                Clear();
                return;
            }
            _password = password;
            _joinCode = joinCode;
            _expireAt = Time.realtimeSinceStartup + ArmedSeconds;
            DebugLog.Debug("[加入] 已预置房间 " + joinCode
                         + " 的公开密码，若弹出密码页将自动填入（值不记录）");
        }

        /// <summary>每帧由 PublicLobbyMod.Update 调用：到期作废预置，防止
        /// 过期密码在之后弹出的密码页上被填入（驻留内存也在此清掉）。</summary>
        public static void Tick()
        {
            // The comparison is strict, so at exactly _expireAt the arm is still valid; Tick does
            // nothing while _password is null.
            if (_password != null && Time.realtimeSinceStartup > _expireAt)
            {
                DebugLog.Debug("[加入] 预置密码到期自动作废（目标 " + _joinCode + "，未用到）；不再驻留内存");
                Clear();
            }
        }

        public static void Clear()
        {
            _password = null;
            _joinCode = null;
            _expireAt = 0f;
        }

        public static void PasswordMenuEnabledPostfix(PasswordMenu __instance)
        {
            try
            {
                // Returns before any other check, so with nothing armed the hook costs one null
                // test and logs nothing.
                if (_password == null) return;
                if (!ModState.AutoFillPassword)
                {
                    Clear();
                    return;
                }
                // Checked again here because the menu can be enabled in a frame before Tick has
                // run.
                if (Time.realtimeSinceStartup > _expireAt)
                {
                    DebugLog.Debug("[加入] 预置密码已超时作废（目标 " + _joinCode
                                 + "），密码页保持空白");
                    Clear();
                    return;
                }
                // Only a definite mismatch reaches this branch; see TargetMatches for the cases
                // treated as matching.
                if (!TargetMatches())
                {
                    DebugLog.Debug("[加入] 当前连接目标与预置房间 " + _joinCode
                                 + " 不一致，作废预置（密码页保持空白）");
                    Clear();
                    return;
                }
                string pwd = _password;
                string code = _joinCode;
                // The state is cleared before touching the field, so a second OnEnable or an
                // exception below never refills it; the locals keep the only copies for this call.
                Clear(); // 一次性，且是用后即弃

                var field = __instance != null ? __instance.passwordField : null;
                if (field == null)
                {
                    DebugLog.Warn("[加入] 密码页输入框不可用，未能自动填入（请手动输入）");
                    return;
                }
                // 只 SetText 填入，不提交；由玩家点原版确认按钮加入
                field.SetText(pwd, true);
                // 光标放到末尾（不选中）；手动输入时仍由玩家作准
                try
                {
                    // Caret and string position are both moved to the end; this inner try lets a
                    // failure here leave the filled text in place and log only at debug level.
                    field.caretPosition = pwd.Length;
                    field.stringPosition = pwd.Length;
                }
                catch (Exception e)
                {
                    DebugLog.Debug("[加入] 设置光标位置失败（不影响已填入的密码）: " + e.Message);
                }
                // 密码值不记录到日志；只标注房间
                DebugLog.Info("[加入] 密码页已自动填入房间 " + code
                              + " 的公开密码（值不记录），请点确认加入");
            }
            catch (Exception e) // fail-safe：失败 = 没填，仍可手动输入
            {
                DebugLog.Warn("[加入] 自动填入密码失败（请手动输入）: " + e.Message);
            }
        }

        /// <summary>
        /// Returns true whenever no comparison is possible (no NetworkManager, empty address, empty
        /// armed code, or an exception), and otherwise compares trimmed values ignoring case, so "
        /// abcd " matches "ABCD".
        /// </summary>
        private static bool TargetMatches()
        {
            try
            {
                NetworkManager nm = NetworkManager.singleton;
                if (nm == null) return true; // 没有连接对象可比：按预置继续
                string current = nm.networkAddress;
                if (string.IsNullOrEmpty(current) || string.IsNullOrEmpty(_joinCode))
                    return true;
                return string.Equals(current.Trim(), _joinCode.Trim(),
                                     StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception e)
            {
                DebugLog.Debug("[加入] 读取当前连接目标失败（按预置继续）: " + e.Message);
                return true;
            }
        }

        public static void Apply(HarmonyLib.Harmony harmony)
        {
            try
            {
                // DeclaredMethod only finds an OnEnable declared on PasswordMenu itself, not one
                // inherited from a base class.
                var target = AccessTools.DeclaredMethod(typeof(PasswordMenu), "OnEnable");
                if (target == null)
                {
                    DebugLog.Warn("[加入] 找不到 PasswordMenu.OnEnable，自动填入密码不可用（仍可手动输入）");
                    return;
                }
                // PasswordMenu/NetworkManager 是挂载前提——缺失则整体跳过；
                // TMP_InputField 缺失不阻塞：后置钩子全程容错降级到手动输入。
                if (!RoomTagPatch.BodyDepsPresent("密码自动填入 Postfix",
                        "PasswordMenu", "NetworkManager"))
                    return;
                if (RoomTagPatch.FindTypeQuiet("TMP_InputField") == null)
                    DebugLog.Debug("[加入] 未解析到 TMP_InputField（加载期未加载 TMPro？）：自动填入仍会挂载，密码页异常时先查这里");
                // The postfix is looked up by name with Type.GetMethod, which only returns public
                // methods, so PasswordMenuEnabledPostfix must stay public; Harmony passes the
                // enabled menu in as __instance.
                harmony.Patch(target,
                              postfix: new HarmonyMethod(
                                  typeof(PasswordAutoFill).GetMethod(nameof(PasswordMenuEnabledPostfix))));
                DebugLog.Info("[加入] 已 patch PasswordMenu.OnEnable（公开密码自动填入）");
            }
            catch (Exception e)
            {
                DebugLog.Error("[加入] 自动填入密码 patch 失败: " + e);
            }
        }
    }
}
