/*
 * Turns EOS lobby search results into RoomInfo entries and builds the one server-side search
 * parameter for tagged lobbies. ToRoomInfo drops a result when its tag attribute differs from
 * RoomTag.AttributeValue or when its lobby id cannot be read. Otherwise it fills name, host,
 * password and, when possible, player counts.
 */
using System;
using Epic.OnlineServices;
using Epic.OnlineServices.Lobby;

namespace BigWalkPublicLobbies
{
    public static partial class LobbyScanner
    {
        /// <summary>
        /// Turns one search result into a room, or null when it is not tagged; the tag is checked
        /// here too, because without the server filter every lobby comes back.
        /// </summary>
        private static RoomInfo ToRoomInfo(LobbyDetails details)
        {
            if (details == null) return null;
            // 服务端过滤未生效时在客户端筛选模组房
            string tag = Attr(details, RoomTag.AttributeKey);
            // The comparison is exact, so a different case or extra spaces in the tag also drop
            // the lobby.
            if (tag != RoomTag.AttributeValue) return null;

            var room = new RoomInfo
            {
                WorldName = Attr(details, RoomTag.WorldNameAttributeKey),
                HostName = Attr(details, RoomTag.WorldUserNameAttributeKey),
                Tag = tag
            };
            try
            {
                var infoOptions = new LobbyDetailsCopyInfoOptions();
                // The join code is the EOS lobby id. A failed copy or an exception leaves it null,
                // and the check below then drops the result.
                if (details.CopyInfo(ref infoOptions, out var info) == Result.Success && info.HasValue)
                    room.JoinCode = info.Value.LobbyId;
            }
            catch (Exception ex)
            {
                DebugLog.Debug("[Tag] 读取房间码失败（跳过该条结果）: " + ex.Message);
            }
            if (string.IsNullOrEmpty(room.JoinCode)) return null;

            room.Password = Attr(details, RoomTag.PasswordAttributeKey);
            // Only a missing attribute counts as no password; an empty string still sets
            // HasPasswordAttribute.
            room.HasPasswordAttribute = room.Password != null;

            // 人数：bwpl_max 可解析时才显示，否则两者都保持 -1（未知）
            if (int.TryParse(Attr(details, RoomTag.MaxPlayersAttributeKey), out int max))
            {
                try
                {
                    var countOptions = new LobbyDetailsGetMemberCountOptions();
                    room.CurrentPlayers = (int)details.GetMemberCount(ref countOptions);
                    room.MaxPlayers = max;
                }
                catch (Exception ex)
                {
                    DebugLog.Debug("[Tag] 读取房间人数失败（不显示人数）: " + ex.Message);
                }
            }
            return room;
        }

        /// <summary>
        /// The one search parameter: bwpl_open equal to "1".
        /// </summary>
        private static LobbySearchSetParameterOptions BuildFilteredElementRaw()
        {
            // The value is compared as a UTF-8 string with Equal, matching the client-side check
            // in ToRoomInfo.
            return new LobbySearchSetParameterOptions
            {
                Parameter = new AttributeData
                {
                    Key = RoomTag.AttributeKey,
                    Value = new AttributeDataValue { AsUtf8 = RoomTag.AttributeValue }
                },
                ComparisonOp = ComparisonOp.Equal
            };
        }
    }
}
