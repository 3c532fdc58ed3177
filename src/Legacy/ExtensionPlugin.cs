/*
 * Sets up logging, reads configuration into ModState and registers the injected IL2CPP types. It
 * then checks the Multiplayer dependency group, and only after that registers services and applies
 * every Harmony patch in the assembly. If the dependency check returns null, loading stops before
 * any patch is applied.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using BepInEx.Unity.IL2CPP.Utils;
using HarmonyLib;
using Mirror;
using System;
using System.Collections.Generic;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BigWalkPublicLobbies.Legacy
{
    [BepInPlugin("BigWalkPublicLobbies", "BigWalkPublicLobbies", "1.6.0")]
    [BepInDependency("gty.helo_sus.me.preet.sus_ext", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BasePlugin
    {
        internal static ManualLogSource Log;

        public override void Load()
        {
            // Assigned first so that the DebugLog calls below have a log to write to.
            Log = base.Log;
            // Verbose is on only when the marker file exists.
            DebugLog.Verbose = DetectDevMode();
            DebugLog.Info("=================================");
            DebugLog.Info($" {MyPluginInfo.PLUGIN_NAME}. Version {MyPluginInfo.PLUGIN_VERSION}" + (DebugLog.Verbose ? " [开发]" : "") + ".");
            DebugLog.Info("=================================");

            ModState.EnableRoomTagEntry = base.Config.Bind(
                section: "General",
                key: "Enable Room Tag",
                defaultValue: true,
                description: "Enable/disable room tagging feature");
            // The value is copied once here; AddLocalRoom reads ModState.EnableRoomTag, not the
            // entry.
            ModState.EnableRoomTag = ModState.EnableRoomTagEntry.Value;

            try
            {
                ModState.AutoFillPassword = ModConfig.LoadAutoFillPassword(this.Config);
            }
            catch (Exception ex)
            {
                // On failure, ModState.AutoFillPassword keeps its default of true.
                DebugLog.Warn("Failed to load auto-fill setting: " + ex.Message);
            }
            ModState.DevMode = DebugLog.Verbose;

            try
            {
                // Injected types must be registered with the IL2CPP runtime before instances are
                // created; a failure is only logged.
                Il2CppInterop.Runtime.Injection.ClassInjector.RegisterTypeInIl2Cpp<Il2CppTimerSystem.Timer>();
                Il2CppInterop.Runtime.Injection.ClassInjector.RegisterTypeInIl2Cpp<TimerSystemInitializer>();
            }
            catch (Exception ex)
            {
                DebugLog.Warn("Failed to register Timer type: " + ex.Message);
            }

            // Null means the required group is missing; on success the returned set is handed to
            // UiStyle.
            HashSet<string> deps = DepCheck.Group(Log, DepCheck.Block.Multiplayer);
            if (deps == null)
            {
                DebugLog.Error("Dependencies not satisfied, skipping full patching");
                return;
            }
            UiStyle.AdoptCommittedChars(deps);
            DebugLog.Info("[依赖检查] Multiplayer 组就绪（本机房间并入与联机校验需要）");

            ExtensionServices.Register();

            new Harmony("BigWalkPublicLobbies").PatchAll();

            DebugLog.Info("Full patching complete");
        }

        /// <summary>
        /// Any I/O error counts as dev mode off.
        /// </summary>
        private static bool DetectDevMode()
        {
            try
            {
                string path = System.IO.Path.Combine(
                    BepInEx.Paths.PluginPath, "BigWalkPublicLobbies", "ponuna.txt");
                if (!File.Exists(path)) return false;
                DebugLog.Info("Dev mode via: ponuna.txt");
                return true;
            }
            catch (Exception ex)
            {
                DebugLog.Warn($"Failed to check dev mode: {ex.Message}");
                return false;
            }
        }
    }
}
