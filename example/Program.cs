// The host's part, and no more: what BepInEx and the game do around the plugin. It points the
// config and lobby folders, builds the game stand-in's title scene, creates Plugin and calls
// Load() as BepInEx does, then runs one command a line from stdin (see README).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;
using BigWalkPublicLobbies;
using PlayEveryWare.EpicOnlineServices;
using UnityEngine;

internal static class Program
{
    private static Plugin _plugin;

    private static int Main(string[] args)
    {
        Console.OutputEncoding = Encoding.UTF8;
        // Flags are read in pairs, and a final flag with no value is ignored. The variables must
        // be set before Plugin is constructed, because BasePlugin reads BWPL_CONFIG_DIR in its
        // constructor and LobbyStore reads BWPL_EOS_DIR on each access.
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            if (args[i] == "--config") Environment.SetEnvironmentVariable("BWPL_CONFIG_DIR", args[i + 1]);
            else if (args[i] == "--lobbies") Environment.SetEnvironmentVariable("BWPL_EOS_DIR", args[i + 1]);
        }

        // The title scene exists before Load(), as in the game, so the plugin finds the menu
        // objects it looks for.
        TitleScene.Load();
        _plugin = new Plugin();
        _plugin.Load();
        StandInHost.Frame();

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            // Everything after '#' is dropped before splitting, so a '#' inside double quotes
            // still ends the line.
            int hash = line.IndexOf('#');
            if (hash >= 0) line = line.Substring(0, hash);
            var words = Split(line);
            if (words.Count == 0) continue;
            if (words[0] == "quit") break;
            // A failing command, such as a parse error from an empty argument, is printed with its
            // name, and the loop goes on. The frame after it still runs.
            try { Run(words); }
            catch (Exception e) { Console.WriteLine("! " + words[0] + ": " + e.Message); }
            StandInHost.Frame();
        }

        // Releasing the platform drops its queued completions and deletes the lobby files this
        // process's user owns, so other processes stop seeing them. The null checks cover a run
        // where no EOSManager was ever created.
        EOSManager.Instance?.GetEOSPlatformInterface()?.Release();
        return 0;
    }

    private static void Run(List<string> w)
    {
        // A missing argument reads as "", so int.Parse(Arg(1)) throws a FormatException, which
        // Main reports.
        string Arg(int i) => i < w.Count ? w[i] : "";
        string Rest(int i) => i < w.Count ? string.Join(" ", w.GetRange(i, w.Count - i)) : "";
        switch (w[0])
        {
            case "frames":
                // A zero or negative count runs no frames.
                for (int n = int.Parse(Arg(1)); n > 0; n--) StandInHost.Frame();
                break;
            case "wait":
                // Frames at a real 30 per second, so another process can act meanwhile.
                var until = DateTime.UtcNow.AddSeconds(double.Parse(Arg(1), CultureInfo.InvariantCulture));
                while (DateTime.UtcNow < until) { StandInHost.Frame(1f / 30f); Thread.Sleep(33); }
                break;
            case "click":
                if (!StandInHost.Click(Arg(1))) Console.WriteLine("! nothing to click named " + Arg(1));
                break;
            case "type":
                if (!StandInHost.Type(Arg(1), Rest(2))) Console.WriteLine("! no input field named " + Arg(1));
                break;
            case "key":
                StandInHost.PressKey((KeyCode)Enum.Parse(typeof(KeyCode), Arg(1), true));
                break;
            case "show":
            case "hide":
                var go = StandInHost.Find(Arg(1), true);
                if (go == null) Console.WriteLine("! no object named " + Arg(1));
                else go.SetActive(w[0] == "show");
                break;
            case "host":
                UnityEngine.Object.FindObjectOfType<HostMenuConfirm>(true)
                    .StartHost(Arg(1), Arg(2), Arg(3), w.Count > 4 ? int.Parse(Arg(4)) : PlayerCountSwapper.playerCount);
                break;
            case "password":
                var menu = UnityEngine.Object.FindObjectOfType<SessionPasswordMenu>(true);
                menu.passwordField.text = Rest(1);
                menu.ActionConfirm();
                break;
            case "lang":
                // N is the plugin's language index (0..14); the game counts from 1.
                LocalizationManager.instance.currentLanguage = (Language)(int.Parse(Arg(1)) + 1);
                break;
            case "set":
                // The indexer throws KeyNotFoundException for an unbound setting. The text is
                // parsed as the default value's type, and an unparsable value is logged and
                // ignored. A changed value saves the file and raises SettingChanged.
                _plugin.Config[Arg(1), Arg(2)].SetSerializedValue(Rest(3));
                break;
            case "menu":
                TitleScene.Load();
                break;
            case "unload":
                _plugin.Unload();
                // As a plugin reloader does: the components the plugin added go with it.
                var mod = UnityEngine.Object.FindObjectOfType<PublicLobbyMod>(true);
                if (mod != null) UnityEngine.Object.Destroy(mod.gameObject);
                break;
            case "load":
                // The new instance re-reads its .cfg file from disk in the BasePlugin constructor.
                _plugin = new Plugin();
                _plugin.Load();
                break;
            case "screen":
                Console.WriteLine("--- screen ---");
                foreach (var l in StandInHost.ScreenLines()) Console.WriteLine(l);
                Console.WriteLine("--------------");
                break;
            default:
                Console.WriteLine("! unknown command " + w[0]);
                break;
        }
    }

    /// <summary>Words split on spaces; "double quotes" keep spaces in one word.</summary>
    private static List<string> Split(string line)
    {
        // Example: «type name "a b"» gives [type, name, a b]. Runs of spaces make no empty words,
        // but «""» makes one empty word because a quote sets any.
        var words = new List<string>();
        var sb = new StringBuilder();
        bool quoted = false, any = false;
        foreach (char c in line)
        {
            if (c == '"') { quoted = !quoted; any = true; }
            else if (c == ' ' && !quoted) { if (any) words.Add(sb.ToString()); sb.Clear(); any = false; }
            else { sb.Append(c); any = true; }
        }
        if (any) words.Add(sb.ToString());
        return words;
    }
}
