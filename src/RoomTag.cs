/*
 * Holds the lobby attribute keys, the value that marks an open room, and a 64-byte password cap,
 * kept as constants so every caller uses the same strings.
 */
using BepInEx;
using BepInEx.Unity.IL2CPP;
using Epic.OnlineServices;
using Epic.OnlineServices.Lobby;
using Epic.OnlineServices.P2P;
using Epic.OnlineServices.Platform;
using HarmonyLib;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace BigWalkPublicLobbies;

internal static class RoomTag
{
    public const string AttributeKey = "bwpl_open";
    /// <summary>
    /// Paired with AttributeKey, this value makes up the key/value attribute that flags a room as
    /// open.
    /// </summary>
    public const string AttributeValue = "1";
    public const string PasswordAttributeKey = "bwpl_password";
    public const string MaxPlayersAttributeKey = "bwpl_max";
    public const string WorldNameAttributeKey = "world_name";
    public const string WorldUserNameAttributeKey = "world_username";
    public const int MaxPasswordBytes = 64;
}
