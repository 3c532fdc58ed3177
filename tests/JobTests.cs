// One test per job, through the plugin as Plugin.Load joins it, on the game stand-in's title scene.
using HarmonyLib;
using PlayEveryWare.EpicOnlineServices;
using UnityEngine;
using Xunit;

namespace BigWalkPublicLobbies.Tests
{
    /// <summary>
    /// Each test builds its own Harness in a using declaration, so the harness is disposed when the
    /// test method returns and no state carries into the next test.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Assert.Single with a predicate fails both when a method has no postfix from this plugin
        /// and when it has two. A doubled patch from loading twice is therefore caught as well as a
        /// missing one.
        /// </summary>
        [Fact]
        public void Load_AppliesEveryPatchAndPassesTheSelfCheck()
        {
            using var h = new Harness();
            foreach (var m in new[]
            {
                AccessTools.Method(typeof(EOSPrivateLobbyManager), "UpdateAttribute"),
                AccessTools.Method(typeof(SessionPasswordMenu), "ActionConfirm"),
                AccessTools.Method(typeof(NetworkMinder), "SetServerPassword"),
                AccessTools.Method(typeof(PasswordMenu), "OnEnable")
            })
                Assert.Single(Harmony.GetPatchInfo(m).Postfixes, p => p.owner == Plugin.GUID);
            Assert.Contains("[依赖自检] 全部游戏侧依赖可用", h.Log);
            // The log checks match by substring, so any line containing "[Error" or "[Warning"
            // fails the test, whatever follows the marker.
            Assert.DoesNotContain("[Error", h.Log);
            Assert.DoesNotContain("[Warning", h.Log);
        }

        /// <summary>
        /// The panel and the title screen's StartButtons are expected to swap visibility: opening
        /// hides StartButtons and BackButton restores them.
        /// </summary>
        [Fact]
        public void TitleButton_IsInjectedAndOpensThePanel()
        {
            using var h = new Harness();
            Assert.Equal("Public Lobbies", Harness.Text("PublicLobbiesButton"));
            Harness.OpenPanel();
            Assert.True(ModState.Panel.IsShown);
            Assert.False(Harness.Active("StartButtons"));
            Assert.Equal("Public Lobbies", Harness.Text("PublicLobbyPanel", "Title"));
            Assert.Contains("[Tag] 自检通过", h.Log); // the search filter on bwpl_open was accepted
            // Nothing is hosted in this test, so the count is 0 and the empty-state reason is the
            // plain "no other rooms" text, not the filter one.
            Assert.Equal("0 public rooms (click a card, then Join Room)", Harness.Text("Status"));
            Assert.Equal("No other public rooms right now", Harness.Text("EmptyReason"));
            Harness.Click("BackButton");
            Assert.False(ModState.Panel.IsShown);
            Assert.False(Harness.Active("PublicLobbyPanel"));
            Assert.True(Harness.Active("StartButtons"));
        }

        [Fact]
        public void RoomOfAnotherUser_IsFoundAndListedWithItsFields()
        {
            using var h = new Harness();
            string code = h.HostAsOtherUser("Meadow", "Alice", "secret", 8);
            Harness.OpenPanel();
            Assert.Equal(new[] { "Meadow" }, Harness.Cards());
            Assert.Equal("Host: Alice", Harness.Text("Card0", "Host"));
            Assert.Equal("Code " + code, Harness.Text("Card0", "Code"));
            Assert.Equal("1/8", Harness.Text("Card0", "Players"));
            Assert.Equal("1 public rooms (click a card, then Join Room)", Harness.Text("Status"));
            // Clicking a card selects it and fills the detail pane. The password is shown in plain
            // text, as "Password: secret".
            Harness.Click("Card0");
            Assert.Equal("Meadow", Harness.Text("DetailWorld"));
            Assert.Equal("Host: Alice", Harness.Text("DetailHost"));
            Assert.Equal("Room code: " + code, Harness.Text("DetailCode"));
            Assert.Equal("Password: secret", Harness.Text("DetailPassword"));
        }

        [Fact]
        public void TextAndLanguageFilters_HideRooms()
        {
            using var h = new Harness();
            h.HostAsOtherUser("Meadow", "Alice", "", 4);
            h.HostAsOtherUser("Москва", "Иван", "", 4);
            Harness.OpenPanel();
            Assert.Equal(new[] { "Meadow", "Москва" }, Harness.Cards());

            // Type returns whether the field took the text. The mixed-case query "иВАН" must still
            // match the host "Иван", and the status switches to the "Showing shown/total" form,
            // here 1/2.
            Assert.True(StandInHost.Type("SearchField", "иВАН")); // the host name, in any case
            Assert.Equal(new[] { "Москва" }, Harness.Cards());
            Assert.Equal("Showing 1/2 rooms", Harness.Text("Status"));
            StandInHost.Type("SearchField", "zzz");
            Assert.Empty(Harness.Cards());
            Assert.Equal("No rooms match the filter", Harness.Text("EmptyReason"));
            // The search is cleared so that only the language filter decides what is listed from
            // here on.
            StandInHost.Type("SearchField", "");

            Harness.Click("LangToggle"); // the game is in English: Latin names only
            Assert.Equal("Latin: ON", Harness.Text("LangToggle"));
            Assert.Equal(new[] { "Meadow" }, Harness.Cards());
            // The suffix is compared exactly, including the space before the closing parenthesis.
            Assert.Equal("Showing 1/2 rooms (Latin only )", Harness.Text("Status"));
        }

        /// <summary>
        /// Join needs a selected card. A successful join sets Mirror's networkAddress to the room
        /// code and activates the client. A second join while NetworkClient.active is true is
        /// refused.
        /// </summary>
        [Fact]
        public void Join_ArmsThePasswordAndThePasswordPageIsFilled()
        {
            using var h = new Harness();
            string code = h.HostAsOtherUser("Meadow", "Alice", "secret", 8);
            Harness.OpenPanel();
            Harness.Click("JoinButton");
            Assert.Equal("Select a room first.", Harness.Text("Status"));
            Harness.Click("Card0");
            Harness.Click("JoinButton");
            Assert.Equal(code, Mirror.NetworkManager.singleton.networkAddress);
            Assert.True(Mirror.NetworkClient.active);
            var page = Object.FindObjectOfType<PasswordMenu>();
            Assert.Equal("secret", page.passwordField.text);
            Assert.Equal("Connecting directly — no error screen.", Harness.Text("Status"));

            Harness.Click("JoinButton");
            Assert.Equal("Already in a session — leave it first.", Harness.Text("Status"));
            // Only one "direct connect" log line after two joins proves the refused join started
            // no connection.
            Assert.Equal(1, h.Count("[加入] 直接连接房间码")); // nothing started

            Mirror.NetworkClient.active = false; // the session was left
            page.gameObject.SetActive(false);
            // With AutoFillPassword off, the test expects an empty field, so the earlier "secret"
            // must not be carried into the next join.
            h.Plugin.Config["Join", "AutoFillPassword"].SetSerializedValue("false");
            Harness.Click("JoinButton");
            Assert.Equal("", page.passwordField.text);
        }

        [Fact]
        public void Hosting_TagsTheRoomAndPublishesItsPassword()
        {
            using var h = new Harness();
            // Harness.Host returns the room code, and Lobby looks up that lobby's attributes.
            // Hosting with max 8 and password "secret" should produce the four attributes checked
            // below.
            var lobby = h.Lobby(Harness.Host("Meadow", "Alice", "secret", 8));
            Assert.Equal("1", lobby["bwpl_open"]);
            Assert.Equal("Publicadvertised", lobby["permission"]);
            Assert.Equal("8", lobby["bwpl_max"]);
            Assert.Equal("secret", lobby["bwpl_password"]);
        }

        [Fact]
        public void PasswordChangedInGame_IsSyncedToTheLobby()
        {
            using var h = new Harness();
            string code = Harness.Host("Meadow", "Alice", "secret", 8);
            var menu = Object.FindObjectOfType<SessionPasswordMenu>(true);
            menu.passwordField.text = "changed";
            // ActionConfirm is followed by a one-second wait before the lobby is read, so the
            // attribute update can complete.
            menu.ActionConfirm();
            Harness.Wait(1f);
            Assert.Equal("changed", h.Lobby(code)["bwpl_password"]);
            Assert.Equal(1, h.Count("[Tag] 已请求更新密码属性")); // two hooks, one publish
            menu.passwordField.text = "";
            menu.ActionConfirm();
            Harness.Wait(1f);
            // An emptied password removes bwpl_password from the lobby entirely rather than
            // publishing an empty value.
            Assert.False(h.Lobby(code).ContainsKey("bwpl_password"));
        }

        /// <summary>
        /// The host screen's toggle starts ON. Flipping it must both persist "EnableRoomTag =
        /// false" in the config text and stop the next hosted room from getting bwpl_open.
        /// </summary>
        [Fact]
        public void HostSwitch_FlipsAndIsSavedToTheConfig()
        {
            using var h = new Harness();
            Harness.Click("HostButton");
            Assert.Equal("Room tag: ON", Harness.Text("RoomTagToggle"));
            Harness.Click("RoomTagToggle");
            Assert.Equal("Room tag: OFF", Harness.Text("RoomTagToggle"));
            Assert.Contains("EnableRoomTag = false", h.ConfigText);
            Assert.False(h.Lobby(Harness.Host("Meadow", "Alice", "secret", 8)).ContainsKey("bwpl_open"));
        }

        [Fact]
        public void HostSwitch_FollowsAConfigEditWhileRunning()
        {
            using var h = new Harness();
            Harness.Click("HostButton");
            h.Plugin.Config["Mod", "EnableRoomTag"].SetSerializedValue("false"); // as a config manager does
            // One frame is enough for the toggle label to follow a config value changed outside
            // the UI.
            Harness.Frames(1);
            Assert.Equal("Room tag: OFF", Harness.Text("RoomTagToggle"));
            Assert.False(h.Lobby(Harness.Host("Meadow", "Alice", "secret", 8)).ContainsKey("bwpl_open"));
        }

        [Fact]
        public void Refresh_SearchesAgainAndTheEmptyStateSaysWhy()
        {
            using var h = new Harness();
            Harness.OpenPanel();
            Assert.Equal("No other public rooms right now", Harness.Text("EmptyReason"));

            EOSManager.Instance.enabled = false; // no tick: the search never answers
            Harness.Click("RefreshButton");
            // With the manager disabled, the refresh gets no reply. After 16 seconds of waiting,
            // the empty state reports a failed search instead of "no rooms".
            Harness.Wait(16f);
            Assert.Equal("Search failed — EOS may be rate-limiting", Harness.Text("EmptyReason"));
            EOSManager.Instance.enabled = true;

            Harness.Host("Meadow", "Alice", "", 8);
            // TaggedRounds set to 0 makes a refresh send nothing, so even the room hosted just
            // above is not listed. Set to 1, the same refresh finds it.
            var rounds = h.Plugin.Config["Search", "TaggedRounds"];
            rounds.SetSerializedValue("0");
            // Each search sent logs the tag self-check line once, so an unchanged count after the
            // refresh means no search went out.
            int searches = h.Count("[Tag] 自检通过");
            Harness.Click("RefreshButton");
            Assert.Empty(Harness.Cards());
            Assert.Equal(searches, h.Count("[Tag] 自检通过")); // no search was sent
            rounds.SetSerializedValue("1");
            Harness.Click("RefreshButton");
            Assert.Equal(new[] { "Meadow" }, Harness.Cards());
        }

        [Fact]
        public void LanguageChange_RewritesTheTexts()
        {
            using var h = new Harness();
            Harness.OpenPanel();
            LocalizationManager.instance.currentLanguage = Language.ChineseSimplified;
            // The texts are checked after 1.2 seconds, not at once, so the language switch has
            // time to reach the button, panel, status and host-screen labels.
            Harness.Wait(1.2f);
            Assert.Equal("公开房间", Harness.Text("PublicLobbiesButton"));
            Assert.Equal("公开房间", Harness.Text("PublicLobbyPanel", "Title"));
            Assert.Equal("返回", Harness.Text("BackButton"));
            Assert.Equal("共 0 个公开房间（单击卡片选中，点「加入房间」进房）", Harness.Text("Status"));
            Assert.Contains("Canvas/PublicLobbyPanel/Title: 公开房间", StandInHost.ScreenLines()); // a font draws it
            Harness.Click("BackButton");
            Harness.Click("HostButton");
            Assert.Equal("模组房标签: 开", Harness.Text("RoomTagToggle"));
        }

        [Fact]
        public void Esc_ClosesThePanel_F5_TogglesItInDevModeOnly()
        {
            // Escape closes the panel and brings StartButtons back. F5 does nothing until
            // Dev/DevMode is true; after that, each press toggles the panel.
            using var h = new Harness();
            Harness.OpenPanel();
            Harness.Press(KeyCode.Escape);
            Assert.False(ModState.Panel.IsShown);
            Assert.True(Harness.Active("StartButtons"));
            Harness.Press(KeyCode.F5);
            Assert.False(ModState.Panel.IsShown);
            h.Plugin.Config["Dev", "DevMode"].SetSerializedValue("true");
            Harness.Press(KeyCode.F5);
            Assert.True(ModState.Panel.IsShown);
            Harness.Press(KeyCode.F5);
            Assert.False(ModState.Panel.IsShown);
        }

        [Fact]
        public void UnloadAndLoad_TakeThePluginOutAndPutItBack()
        {
            using var h = new Harness();
            Harness.OpenPanel();
            h.Plugin.Unload();
            // As a plugin reloader does: the component the plugin added goes with it.
            Object.Destroy(Object.FindObjectOfType<PublicLobbyMod>(true).gameObject);
            Harness.Frames(2);
            Assert.False(Harmony.HasAnyPatches(Plugin.GUID));
            Assert.False(Harness.Active("PublicLobbyPanel"));
            Assert.True(Harness.Active("StartButtons"));
            // After unloading, hosting no longer adds bwpl_open, and no Harmony patch remains
            // under Plugin.GUID.
            Assert.False(h.Lobby(Harness.Host("Meadow", "Alice", "secret", 8)).ContainsKey("bwpl_open"));

            h.Load();
            Assert.True(Harmony.HasAnyPatches(Plugin.GUID));
            Assert.Equal("1", h.Lobby(Harness.Host("Meadow", "Alice", "secret", 8))["bwpl_open"]);
            Harness.OpenPanel();
            Assert.True(ModState.Panel.IsShown);
            Assert.Equal("1 public rooms (click a card, then Join Room)", Harness.Text("Status")); // its own room
        }
    }
}
