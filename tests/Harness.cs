// The host's part for the tests: per test fresh config and lobby folders, the game stand-in's
// title scene, the plugin loaded as BepInEx loads it, stdout captured for the log lines.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using TMPro;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BigWalkPublicLobbies.Tests
{
    public sealed class Harness : IDisposable
    {
        private readonly string _dir = Directory.CreateTempSubdirectory("bwpl-tests-").FullName;
        private readonly TextWriter _stdout = Console.Out;
        private readonly StringWriter _log = new StringWriter();
        public Plugin Plugin;

        public Harness()
        {
            Environment.SetEnvironmentVariable("BWPL_CONFIG_DIR", Path.Combine(_dir, "config"));
            Environment.SetEnvironmentVariable("BWPL_EOS_DIR", Path.Combine(_dir, "lobbies"));
            Console.SetOut(_log);
            NewProcess();
            Load();
        }

        public string Log => _log.ToString();

        public int Count(string text) => (Log.Length - Log.Replace(text, "").Length) / text.Length;

        public string ConfigText => File.ReadAllText(Path.Combine(_dir, "config", Plugin.GUID + ".cfg"));

        /// <summary>What a new game process starts from: no objects, no session, the game's defaults,
        /// and the title scene with new managers (so a new local user of the lobby service).</summary>
        private static void NewProcess()
        {
            StandInHost.DestroyAll();
            Mirror.NetworkServer.active = false;
            Mirror.NetworkClient.active = false;
            PlayerCountSwapper.playerCount = 4;
            NetworkMinder.serverPassword = "";
            ModText.LangIndex = 0;
            TitleScene.Load();
        }

        public void Load()
        {
            Plugin = new Plugin();
            Plugin.Load();
            Frames(5);
        }

        public static void Frames(int n)
        {
            for (; n > 0; n--) StandInHost.Frame();
        }

        public static void Wait(float seconds) => StandInHost.Wait(seconds);

        public static void Click(string name)
        {
            Assert.True(StandInHost.Click(name), "nothing to click named " + name);
            Frames(2);
        }

        public static void Press(KeyCode key)
        {
            StandInHost.PressKey(key);
            Frames(1);
        }

        public static void OpenPanel()
        {
            Click("PublicLobbiesButton");
            Frames(5);
        }

        public static bool Active(string name) => StandInHost.Find(name, false) != null;

        /// <summary>The text of an active object (or of its named child).</summary>
        public static string Text(string name, string child = null)
        {
            GameObject go = StandInHost.Find(name, false);
            Assert.True(go != null, name + " is not on show");
            Transform t = child == null ? go.transform : go.transform.Find(child);
            return t.gameObject.GetComponentInChildren<TMP_Text>().text;
        }

        /// <summary>The world names on the room cards on show.</summary>
        public static List<string> Cards()
        {
            var list = new List<string>();
            for (int i = 0; Active("Card" + i); i++) list.Add(Text("Card" + i, "World"));
            return list;
        }

        /// <summary>Hosts a world through the game's host page; returns the join code once the lobby is written.</summary>
        public static string Host(string world, string owner, string password, int players)
        {
            UnityEngine.Object.FindObjectOfType<HostMenuConfirm>(true).StartHost(world, owner, password, players);
            Frames(3);
            return EOSPrivateLobbyManager.Instance.currentLobbyID;
        }

        /// <summary>Hosts as another local user of the lobby service: host with the plugin loaded,
        /// then start over as a new process (new managers, new platform, new user) with the plugin
        /// loaded again. The first platform is never released, so its lobby stays.</summary>
        public string HostAsOtherUser(string world, string owner, string password, int players)
        {
            string code = Host(world, owner, password, players);
            Plugin.Unload();
            NewProcess();
            Load();
            return code;
        }

        /// <summary>A lobby as the service keeps it: its attributes and "permission".</summary>
        public Dictionary<string, string> Lobby(string code)
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(_dir, "lobbies", code + ".json")));
            var d = doc.RootElement.GetProperty("Attributes").EnumerateObject().ToDictionary(a => a.Name, a => a.Value.GetString());
            d["permission"] = doc.RootElement.GetProperty("PermissionLevel").GetString();
            return d;
        }

        public void Dispose()
        {
            try
            {
                Plugin?.Unload();
                StandInHost.DestroyAll();
            }
            finally
            {
                Console.SetOut(_stdout);
                try { Directory.Delete(_dir, true); }
                catch (IOException) { }
            }
        }
    }
}
