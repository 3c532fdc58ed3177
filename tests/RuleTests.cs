// The rules behind the jobs, each with the cases that take its different branches.
using Epic.OnlineServices.Lobby;
using PlayEveryWare.EpicOnlineServices;
using Xunit;

namespace BigWalkPublicLobbies.Tests
{
    public class RuleTests
    {
        [Theory]
        [InlineData(5, "漫步世界", "Alice", true)]     // Chinese world name
        [InlineData(5, "桜の村", "张伟", false)]       // a Japanese world name decides before a Chinese host
        [InlineData(5, "你们さくら", "", true)]        // two simplified-only characters outweigh the kana
        [InlineData(5, "서울", "张伟", false)]         // Hangul is never Chinese
        [InlineData(5, "Meadow", "张伟", true)]       // no signal in the world name: the host decides
        [InlineData(5, "Meadow", "Bob", false)]
        [InlineData(6, "さくら", "", true)]            // kana
        [InlineData(6, "这是さくら", "", false)]       // kana beside a simplified-only character
        [InlineData(6, "世界", "", false)]             // plain Han is no Japanese signal
        [InlineData(6, "这是さくら", "桜井", true)]    // either name may carry the signal
        [InlineData(8, "서울", "", true)]
        [InlineData(8, "Seoul", "Kim", false)]
        [InlineData(7, "", "Иван", true)]
        [InlineData(7, "Moscow", "Ivan", false)]
        [InlineData(0, "Ñ", "", true)]                // Latin-1 and Latin Extended count
        [InlineData(0, "Москва", "漫步", false)]
        public void RoomInGroup_FollowsTheLanguageGroup(int lang, string world, string host, bool expected)
        {
            ModText.LangIndex = lang;
            try { Assert.Equal(expected, ModText.RoomInGroup(world, host)); }
            finally { ModText.LangIndex = 0; }
        }

        [Fact]
        public void T_FallsBackOnAMissingKeyAndOnAFormatMismatch()
        {
            using var h = new Harness();
            Assert.Equal("no_such_key", ModText.T("no_such_key"));
            Assert.Contains("未找到文案 key: no_such_key", h.Log);
            Assert.Equal("Showing {0}/{1} rooms", ModText.T("showing", 3)); // two placeholders, one argument
        }

        [Fact]
        public void LobbyScanner_EndsWithSuccessOrNoSignalOrAtOnceWithoutRounds()
        {
            using var h = new Harness();
            LobbyScanner.ResetBatch();
            Assert.False(LobbyScanner.TryFinishBatch());
            Harness.Frames(1); // the platform's tick completes the search
            Assert.True(LobbyScanner.TryFinishBatch());
            Assert.Equal(LobbyScanner.SearchOutcome.Success, LobbyScanner.Outcome);

            EOSManager.Instance.enabled = false; // no tick: no completion ever arrives
            LobbyScanner.ResetBatch();
            Harness.Wait(14.5f);
            Assert.False(LobbyScanner.TryFinishBatch());
            Harness.Wait(1f);
            Assert.True(LobbyScanner.TryFinishBatch());
            Assert.Equal(LobbyScanner.SearchOutcome.NoSignal, LobbyScanner.Outcome);
            EOSManager.Instance.enabled = true;

            var rounds = h.Plugin.Config["Search", "TaggedRounds"];
            rounds.SetSerializedValue("25");
            Assert.Equal(10, ModState.TaggedRounds);
            rounds.SetSerializedValue("-3");
            Assert.Equal(0, ModState.TaggedRounds);
            int searches = h.Count("[Tag] 自检通过");
            LobbyScanner.ResetBatch();
            Assert.True(LobbyScanner.TryFinishBatch());
            Assert.Equal(LobbyScanner.SearchOutcome.NotStarted, LobbyScanner.Outcome);
            Assert.Equal(searches, h.Count("[Tag] 自检通过")); // no search was sent
        }

        [Fact]
        public void LobbyScanner_MergesTheLocalRoomAndItsSearchResultByJoinCode()
        {
            using var h = new Harness();
            string code = h.HostAsOtherUser("", "Alice", "secret", 8);
            // As if this player were in that room: the game's lobby manager holds it.
            EOSPrivateLobbyManager.Instance.CurrentLobbyInfo =
                new PrivateLobbyInfo { joinCode = code, worldName = "Meadow", WorldOwnerUserName = "" };
            LobbyScanner.ResetBatch();
            Harness.Frames(1);
            Assert.True(LobbyScanner.TryFinishBatch());
            Assert.True(LobbyScanner.LocalRoomMerged);
            var room = Assert.Single(LobbyScanner.GetRoomsSnapshot());
            Assert.Equal("Meadow", room.WorldName); // an empty name does not overwrite
            Assert.Equal("Alice", room.HostName);   // a non-empty one does
            Assert.Equal("secret", room.Password);  // the later copy's password
            Assert.Equal(8, room.MaxPlayers);        // counts filled while unknown
            Assert.Equal(1, room.CurrentPlayers);
        }

        [Fact]
        public void PasswordAutoFill_FillsOnceForTheArmedTargetBeforeItExpires()
        {
            using var h = new Harness();
            var page = UnityEngine.Object.FindObjectOfType<PasswordMenu>(true);
            string Open()
            {
                page.gameObject.SetActive(false);
                page.gameObject.SetActive(true);
                return page.passwordField.text;
            }
            var network = Mirror.NetworkManager.singleton;
            network.networkAddress = "ABC123";

            PasswordAutoFill.Arm(" abc123 ", "pw"); // compared trimmed, ignoring case
            Assert.Equal("pw", Open());
            Assert.Equal("", Open());                // used once

            PasswordAutoFill.Arm("XYZ789", "pw");    // another target: dropped, not kept for later
            Assert.Equal("", Open());
            network.networkAddress = "XYZ789";
            Assert.Equal("", Open());

            PasswordAutoFill.Arm("XYZ789", "pw");
            Harness.Wait(29f);
            Assert.Equal("pw", Open());
            PasswordAutoFill.Arm("XYZ789", "pw");
            Harness.Wait(31f);
            Assert.Equal("", Open());
        }

        [Fact]
        public void RoomPasswordSync_CoalescesAndPrefersTheNetworkSource()
        {
            using var h = new Harness();
            string code = Harness.Host("Meadow", "Alice", "secret", 8);
            RoomPasswordSync.SchedulePublish("first");
            Harness.Wait(0.2f);
            RoomPasswordSync.SchedulePublish("second"); // within the window: replaces it and starts it again
            Harness.Wait(0.3f);
            Assert.Equal("secret", h.Lobby(code)["bwpl_password"]);
            Harness.Wait(0.5f);
            Assert.Equal("second", h.Lobby(code)["bwpl_password"]);
            Assert.Equal(1, h.Count("[Tag] 已请求更新密码属性"));

            RoomPasswordSync.SchedulePublish("network", true);
            RoomPasswordSync.SchedulePublish("save");   // a save snapshot does not replace it
            Harness.Wait(1f);
            Assert.Equal("network", h.Lobby(code)["bwpl_password"]);
        }

        [Fact]
        public void RoomPasswordSync_DropsAChangeForAnotherRoomAndRetriesThreeTimes()
        {
            using var h = new Harness();
            RoomPasswordSync.SchedulePublish("early"); // no room yet: fails, retried 2 s later
            Harness.Wait(1f);
            string code = Harness.Host("Meadow", "Alice", "secret", 8);
            Harness.Wait(2f);
            Assert.Equal("early", h.Lobby(code)["bwpl_password"]);

            RoomPasswordSync.SchedulePublish("stale");
            string next = Harness.Host("Pasture", "Alice", "other", 8); // a new room before the window ends
            Harness.Wait(1f);
            Assert.Equal("other", h.Lobby(next)["bwpl_password"]);
            Assert.Contains("当前房间已变", h.Log);

            EOSPrivateLobbyManager.Instance.currentLobbyID = null; // the room is left
            int failures = h.Count("[Tag] 游戏内改密同步失败");
            RoomPasswordSync.SchedulePublish("lost");
            Harness.Wait(10f);
            Assert.Equal(failures + 3, h.Count("[Tag] 游戏内改密同步失败"));
            Assert.Equal(1, h.Count("[Tag] 游戏内改密同步连续失败，放弃本次"));
        }

        [Fact]
        public void UpdateAttributePostfix_InjectsOncePerModificationWithinHalfASecond()
        {
            using var h = new Harness();
            const string injected = "[Tag] 已请求写入模组标签";
            string code = Harness.Host("Meadow", "Alice", "", 8);
            Assert.Equal(1, h.Count(injected)); // the game wrote two attributes on one modification

            var eos = EOSManager.Instance;
            var options = new UpdateLobbyModificationOptions { LocalUserId = eos.GetProductUserId(), LobbyId = code };
            eos.GetEOSPlatformInterface().GetLobbyInterface().UpdateLobbyModification(ref options, out LobbyModification mod);
            var game = EOSPrivateLobbyManager.Instance;
            game.UpdateAttribute(mod, "world_name", "A");
            Assert.Equal(2, h.Count(injected)); // another modification
            game.UpdateAttribute(mod, "world_name", "B");
            Assert.Equal(2, h.Count(injected));
            Harness.Wait(0.6f);
            game.UpdateAttribute(mod, "world_name", "C");
            Assert.Equal(3, h.Count(injected));
        }

        [Fact]
        public void PasswordsOver64Bytes_AreNeverPublished()
        {
            using var h = new Harness();
            string max = "漫" + new string('a', 61), over = "漫" + new string('a', 62); // 64 and 65 bytes
            string code = Harness.Host("Meadow", "Alice", max, 8);
            Assert.Equal(max, h.Lobby(code)["bwpl_password"]);
            RoomPasswordSync.SchedulePublish(over);
            Harness.Wait(1f);
            Assert.False(h.Lobby(code).ContainsKey("bwpl_password")); // removed, not truncated
            RoomPasswordSync.SchedulePublish(max);
            Harness.Wait(1f);
            Assert.Equal(max, h.Lobby(code)["bwpl_password"]);

            var lobby = h.Lobby(Harness.Host("Meadow", "Alice", over, 8));
            Assert.False(lobby.ContainsKey("bwpl_password"));
            Assert.Equal("1", lobby["bwpl_open"]);
        }
    }
}
