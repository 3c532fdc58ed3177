// Stand-in for the EOS SDK's lobby interface, with a small lobby service behind it: each lobby is
// a JSON file (<LobbyId>.json) in one folder (BWPL_EOS_DIR, else a folder in the temp dir), written
// atomically, so processes on one machine see each other's lobbies. Every call that goes to the
// service completes on a later PlatformInterface.Tick(), as in the SDK.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Epic.OnlineServices.Platform;
using Il2CppInterop.Runtime.InteropTypes;

namespace Epic.OnlineServices.Lobby
{
    public enum LobbyPermissionLevel { Publicadvertised, Joinviapresence }

    public class AttributeDataValue { public string AsUtf8 { get; set; } }

    public class AttributeData
    {
        public string Key { get; set; }
        public AttributeDataValue Value { get; set; }
    }

    public struct Attribute { public AttributeData Data; }

    // Options, results and callbacks: the members the plugin and the game stand-in set or read.
    public struct CreateLobbySearchOptions { public uint MaxResults; }
    public struct CreateLobbyOptions { public ProductUserId LocalUserId; public uint MaxLobbyMembers; public LobbyPermissionLevel PermissionLevel; public string LobbyId; }
    public struct DestroyLobbyOptions { public ProductUserId LocalUserId; public string LobbyId; }
    public struct UpdateLobbyModificationOptions { public ProductUserId LocalUserId; public string LobbyId; }
    public struct UpdateLobbyOptions { public LobbyModification LobbyModificationHandle; }
    /// <summary>A class, not a struct: the plugin keeps these in an Il2CppReferenceArray.</summary>
    public class LobbySearchSetParameterOptions { public AttributeData Parameter; public ComparisonOp ComparisonOp; }
    public struct LobbySearchFindOptions { public ProductUserId LocalUserId; }
    public struct LobbySearchGetSearchResultCountOptions { }
    public struct LobbySearchCopySearchResultByIndexOptions { public uint LobbyIndex; }
    public struct LobbyDetailsCopyInfoOptions { }
    public struct LobbyDetailsGetMemberCountOptions { }
    public struct LobbyDetailsCopyAttributeByKeyOptions { public string AttrKey; }
    public struct LobbyModificationAddAttributeOptions { public AttributeData Attribute; }
    public struct LobbyModificationRemoveAttributeOptions { public string Key; }
    public struct LobbyModificationSetPermissionLevelOptions { public LobbyPermissionLevel PermissionLevel; }

    public struct LobbyDetailsInfo { public string LobbyId; }
    public struct CreateLobbyCallbackInfo { public Result ResultCode; public string LobbyId; }
    public struct DestroyLobbyCallbackInfo { public Result ResultCode; }
    public struct UpdateLobbyCallbackInfo { public Result ResultCode; public string LobbyId; }
    public struct LobbySearchFindCallbackInfo { public Result ResultCode; }

    public delegate void OnCreateLobbyCallback(ref CreateLobbyCallbackInfo data);
    public delegate void OnDestroyLobbyCallback(ref DestroyLobbyCallbackInfo data);
    public delegate void OnUpdateLobbyCallback(ref UpdateLobbyCallbackInfo data);
    public delegate void OnLobbySearchFindCallback(ref LobbySearchFindCallbackInfo data);

    public sealed class LobbyInterface
    {
        private readonly PlatformInterface _platform;

        internal LobbyInterface(PlatformInterface platform) { _platform = platform; }

        public Result CreateLobbySearch(ref CreateLobbySearchOptions options, out LobbySearch outLobbySearchHandle)
        {
            bool ok = options.MaxResults >= 1 && options.MaxResults <= 200;
            outLobbySearchHandle = ok ? new LobbySearch(_platform, options.MaxResults) : null;
            return ok ? Result.Success : Result.InvalidParameters;
        }

        /// <summary>Creates a lobby owned by the local user, who is its one member.</summary>
        public void CreateLobby(ref CreateLobbyOptions options, object clientData, OnCreateLobbyCallback completionDelegate)
        {
            var record = new LobbyRecord
            {
                LobbyId = options.LobbyId,
                OwnerUserId = options.LocalUserId.ToString(),
                OwnerProcessId = Environment.ProcessId,
                PermissionLevel = options.PermissionLevel,
                MaxMembers = options.MaxLobbyMembers
            };
            record.Members.Add(record.OwnerUserId);
            _platform.Enqueue(() =>
            {
                LobbyStore.Write(record);
                var info = new CreateLobbyCallbackInfo { ResultCode = Result.Success, LobbyId = record.LobbyId };
                completionDelegate?.Invoke(ref info);
            });
        }

        /// <summary>Removes a lobby the local user owns.</summary>
        public void DestroyLobby(ref DestroyLobbyOptions options, object clientData, OnDestroyLobbyCallback completionDelegate)
        {
            string lobbyId = options.LobbyId, user = options.LocalUserId.ToString();
            _platform.Enqueue(() =>
            {
                var info = new DestroyLobbyCallbackInfo { ResultCode = LobbyStore.Change(lobbyId, user, null) };
                completionDelegate?.Invoke(ref info);
            });
        }

        /// <summary>A handle that collects changes to one lobby; UpdateLobby sends them.</summary>
        public Result UpdateLobbyModification(ref UpdateLobbyModificationOptions options, out LobbyModification outLobbyModificationHandle)
        {
            bool ok = options.LocalUserId != null && !string.IsNullOrEmpty(options.LobbyId);
            outLobbyModificationHandle = ok ? new LobbyModification(options.LocalUserId.ToString(), options.LobbyId) : null;
            return ok ? Result.Success : Result.InvalidParameters;
        }

        /// <summary>Applies the modification's changes, as they are at this call, to a lobby the local user owns.</summary>
        public void UpdateLobby(ref UpdateLobbyOptions options, object clientData, OnUpdateLobbyCallback completionDelegate)
        {
            LobbyModification mod = options.LobbyModificationHandle;
            var attributes = new Dictionary<string, string>(mod.Attributes);
            LobbyPermissionLevel? permission = mod.Permission;
            _platform.Enqueue(() =>
            {
                Result result = LobbyStore.Change(mod.LobbyId, mod.User, record =>
                {
                    foreach (var kv in attributes)
                        if (kv.Value == null) record.Attributes.Remove(kv.Key);
                        else record.Attributes[kv.Key] = kv.Value;
                    if (permission.HasValue) record.PermissionLevel = permission.Value;
                });
                var info = new UpdateLobbyCallbackInfo { ResultCode = result, LobbyId = mod.LobbyId };
                completionDelegate?.Invoke(ref info);
            });
        }
    }

    /// <summary>Changes to one lobby, collected until UpdateLobby.</summary>
    public sealed class LobbyModification : Il2CppObjectBase
    {
        internal readonly string User, LobbyId;
        /// <summary>Attribute changes by key; a null value removes the key.</summary>
        internal readonly Dictionary<string, string> Attributes = new Dictionary<string, string>();
        internal LobbyPermissionLevel? Permission;

        internal LobbyModification(string user, string lobbyId) { User = user; LobbyId = lobbyId; }

        public Result AddAttribute(ref LobbyModificationAddAttributeOptions options)
        {
            string value = StringOf(options.Attribute);
            if (value == null) return Result.InvalidParameters;
            Attributes[options.Attribute.Key] = value;
            return Result.Success;
        }

        public Result RemoveAttribute(ref LobbyModificationRemoveAttributeOptions options)
        {
            if (string.IsNullOrEmpty(options.Key)) return Result.InvalidParameters;
            Attributes[options.Key] = null;
            return Result.Success;
        }

        public Result SetPermissionLevel(ref LobbyModificationSetPermissionLevelOptions options)
        {
            Permission = options.PermissionLevel;
            return Result.Success;
        }

        /// <summary>Nothing to free: UpdateLobby copied what it sends.</summary>
        public void Release() { }

        /// <summary>The string value of an attribute with a key; null when either is missing.</summary>
        internal static string StringOf(AttributeData data)
        {
            return data != null && !string.IsNullOrEmpty(data.Key) && data.Value != null ? data.Value.AsUtf8 : null;
        }
    }

    /// <summary>A lobby search: parameters, then Find; results stay until the next Find or Release.</summary>
    public sealed class LobbySearch
    {
        private readonly PlatformInterface _platform;
        private readonly uint _maxResults;
        private readonly Dictionary<string, string> _parameters = new Dictionary<string, string>();
        private List<LobbyRecord> _results = new List<LobbyRecord>();

        internal LobbySearch(PlatformInterface platform, uint maxResults) { _platform = platform; _maxResults = maxResults; }

        /// <summary>Success for a key equal to a string value; InvalidParameters otherwise.</summary>
        public Result SetParameter(ref LobbySearchSetParameterOptions options)
        {
            string value = options != null && options.ComparisonOp == ComparisonOp.Equal ? LobbyModification.StringOf(options.Parameter) : null;
            if (value == null) return Result.InvalidParameters;
            _parameters[options.Parameter.Key] = value;
            return Result.Success;
        }

        /// <summary>On a later Tick: the public-advertised lobbies of other users that match every
        /// parameter, at most MaxResults.</summary>
        public void Find(ref LobbySearchFindOptions options, object clientData, OnLobbySearchFindCallback completionDelegate)
        {
            string searcher = options.LocalUserId.ToString();
            var parameters = new Dictionary<string, string>(_parameters);
            _platform.Enqueue(() =>
            {
                _results = LobbyStore.ReadAll()
                    .Where(r => r.PermissionLevel == LobbyPermissionLevel.Publicadvertised && r.OwnerUserId != searcher)
                    .Where(r => parameters.All(p => r.Attributes.TryGetValue(p.Key, out string v) && v == p.Value))
                    .Take((int)_maxResults)
                    .ToList();
                var info = new LobbySearchFindCallbackInfo { ResultCode = Result.Success };
                completionDelegate?.Invoke(ref info);
            });
        }

        public uint GetSearchResultCount(ref LobbySearchGetSearchResultCountOptions options) { return (uint)_results.Count; }

        public Result CopySearchResultByIndex(ref LobbySearchCopySearchResultByIndexOptions options, out LobbyDetails outLobbyDetailsHandle)
        {
            bool ok = options.LobbyIndex < _results.Count;
            outLobbyDetailsHandle = ok ? new LobbyDetails(_results[(int)options.LobbyIndex]) : null;
            return ok ? Result.Success : Result.InvalidParameters;
        }

        public void Release() { _results = new List<LobbyRecord>(); }
    }

    /// <summary>A copy of one lobby as a search saw it.</summary>
    public sealed class LobbyDetails
    {
        private readonly LobbyRecord _record;

        internal LobbyDetails(LobbyRecord record) { _record = record; }

        public Result CopyInfo(ref LobbyDetailsCopyInfoOptions options, out LobbyDetailsInfo? outLobbyDetailsInfo)
        {
            outLobbyDetailsInfo = new LobbyDetailsInfo { LobbyId = _record.LobbyId };
            return Result.Success;
        }

        public uint GetMemberCount(ref LobbyDetailsGetMemberCountOptions options) { return (uint)_record.Members.Count; }

        /// <summary>NotFound when the lobby has no such attribute.</summary>
        public Result CopyAttributeByKey(ref LobbyDetailsCopyAttributeByKeyOptions options, out Attribute? outAttribute)
        {
            outAttribute = null;
            if (!_record.Attributes.TryGetValue(options.AttrKey, out string value)) return Result.NotFound;
            outAttribute = new Attribute { Data = new AttributeData { Key = options.AttrKey, Value = new AttributeDataValue { AsUtf8 = value } } };
            return Result.Success;
        }

        /// <summary>Nothing to free: the details are a copy.</summary>
        public void Release() { }
    }

    /// <summary>A lobby as its file holds it.</summary>
    internal sealed class LobbyRecord
    {
        public string LobbyId, OwnerUserId;
        /// <summary>The owner's process: a lobby whose process is gone is dropped, as the service
        /// drops lobbies whose owner disconnected.</summary>
        public int OwnerProcessId;
        public LobbyPermissionLevel PermissionLevel;
        public uint MaxMembers;
        public List<string> Members = new List<string>();
        public Dictionary<string, string> Attributes = new Dictionary<string, string>();
    }

    internal static class LobbyStore
    {
        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions
        {
            IncludeFields = true,
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter() }
        };

        private static string Dir
        {
            get
            {
                string dir = Environment.GetEnvironmentVariable("BWPL_EOS_DIR");
                if (string.IsNullOrEmpty(dir)) dir = Path.Combine(Path.GetTempPath(), "bwpl-eos-lobbies");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        private static string PathOf(string lobbyId) { return Path.Combine(Dir, lobbyId + ".json"); }

        /// <summary>Every lobby whose owner is still running, in lobby id order; the others are deleted.</summary>
        public static List<LobbyRecord> ReadAll()
        {
            var list = new List<LobbyRecord>();
            foreach (string file in Directory.GetFiles(Dir, "*.json").OrderBy(f => f, StringComparer.Ordinal))
            {
                LobbyRecord record = Read(file);
                if (record == null) continue;
                if (OwnerAlive(record.OwnerProcessId)) list.Add(record);
                else File.Delete(file);
            }
            return list;
        }

        /// <summary>Writes to a temporary file and moves it over the lobby's file.</summary>
        public static void Write(LobbyRecord record)
        {
            string path = PathOf(record.LobbyId), tmp = path + "." + Environment.ProcessId + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(record, Json));
            File.Move(tmp, path, true);
        }

        /// <summary>Changes a lobby the user owns and writes it back; a null change deletes it.</summary>
        public static Result Change(string lobbyId, string user, Action<LobbyRecord> change)
        {
            LobbyRecord record = Read(PathOf(lobbyId));
            if (record == null) return Result.NotFound;
            if (record.OwnerUserId != user) return Result.LobbyNotOwner;
            if (change == null) File.Delete(PathOf(lobbyId));
            else { change(record); Write(record); }
            return Result.Success;
        }

        public static void DeleteOwnedBy(string user)
        {
            foreach (LobbyRecord record in ReadAll())
                if (record.OwnerUserId == user) File.Delete(PathOf(record.LobbyId));
        }

        private static bool OwnerAlive(int processId)
        {
            if (processId == Environment.ProcessId) return true;
            try { using (Process p = Process.GetProcessById(processId)) return !p.HasExited; }
            catch (ArgumentException) { return false; }
        }

        /// <summary>Null when there is no such file (or it went away meanwhile).</summary>
        private static LobbyRecord Read(string path)
        {
            try { return JsonSerializer.Deserialize<LobbyRecord>(File.ReadAllText(path), Json); }
            catch (IOException) { return null; }
        }
    }
}
