// Stand-in for the EOS SDK's lobby interface, with a small lobby service behind it: each lobby is
// a JSON file (<LobbyId>.json) in one folder (BWPL_EOS_DIR, else a folder in the temp dir), written
// atomically, so processes on one machine see each other's lobbies. Every call that goes to the
// service completes on a later PlatformInterface.Tick(), as in the SDK.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Epic.OnlineServices.Platform;
using Il2CppInterop.Runtime.InteropTypes;

namespace Epic.OnlineServices.Lobby
{
    public enum LobbyPermissionLevel
    {
        Publicadvertised,
        Joinviapresence,
        Inviteonly
    }

    public enum LobbyAttributeVisibility
    {
        Public,
        Private
    }

    /// <summary>One attribute value: exactly one of the As* members is set (setting one clears the others).</summary>
    public class AttributeDataValue
    {
        private string _utf8;
        private long? _int64;
        private double? _double;
        private bool? _bool;

        public string AsUtf8 { get { return _utf8; } set { Clear(); _utf8 = value; } }
        public long? AsInt64 { get { return _int64; } set { Clear(); _int64 = value; } }
        public double? AsDouble { get { return _double; } set { Clear(); _double = value; } }
        public bool? AsBool { get { return _bool; } set { Clear(); _bool = value; } }

        /// <summary>Which member holds the value (String when none does).</summary>
        public AttributeType ValueType
        {
            get
            {
                if (_int64.HasValue) return AttributeType.Int64;
                if (_double.HasValue) return AttributeType.Double;
                if (_bool.HasValue) return AttributeType.Boolean;
                return AttributeType.String;
            }
        }

        internal bool HasValue { get { return _utf8 != null || _int64.HasValue || _double.HasValue || _bool.HasValue; } }

        public static implicit operator AttributeDataValue(string value) { return new AttributeDataValue { AsUtf8 = value }; }
        public static implicit operator AttributeDataValue(long value) { return new AttributeDataValue { AsInt64 = value }; }
        public static implicit operator AttributeDataValue(double value) { return new AttributeDataValue { AsDouble = value }; }
        public static implicit operator AttributeDataValue(bool value) { return new AttributeDataValue { AsBool = value }; }

        internal AttributeDataValue Copy()
        {
            return new AttributeDataValue { _utf8 = _utf8, _int64 = _int64, _double = _double, _bool = _bool };
        }

        private void Clear() { _utf8 = null; _int64 = null; _double = null; _bool = null; }
    }

    public class AttributeData
    {
        public string Key { get; set; }
        public AttributeDataValue Value { get; set; }
    }

    public struct Attribute
    {
        public AttributeData Data { get; set; }
        public LobbyAttributeVisibility Visibility { get; set; }
    }

    // ---------------------------------------------------------------- options

    public struct CreateLobbySearchOptions
    {
        /// <summary>1..200.</summary>
        public uint MaxResults { get; set; }
    }

    public struct CreateLobbyOptions
    {
        public ProductUserId LocalUserId { get; set; }
        public uint MaxLobbyMembers { get; set; }
        public LobbyPermissionLevel PermissionLevel { get; set; }
        /// <summary>A custom lobby id (letters, digits, '-' and '_'); empty = the service picks one.</summary>
        public string LobbyId { get; set; }
        public string BucketId { get; set; }
    }

    public struct DestroyLobbyOptions
    {
        public ProductUserId LocalUserId { get; set; }
        public string LobbyId { get; set; }
    }

    public struct UpdateLobbyModificationOptions
    {
        public ProductUserId LocalUserId { get; set; }
        public string LobbyId { get; set; }
    }

    public struct UpdateLobbyOptions
    {
        public LobbyModification LobbyModificationHandle { get; set; }
    }

    /// <summary>A class, not a struct: the plugin keeps these in an Il2CppReferenceArray.</summary>
    public class LobbySearchSetParameterOptions
    {
        public AttributeData Parameter { get; set; }
        public ComparisonOp ComparisonOp { get; set; }
    }

    public struct LobbySearchFindOptions
    {
        public ProductUserId LocalUserId { get; set; }
    }

    public struct LobbySearchGetSearchResultCountOptions
    {
    }

    public struct LobbySearchCopySearchResultByIndexOptions
    {
        public uint LobbyIndex { get; set; }
    }

    public struct LobbyDetailsCopyInfoOptions
    {
    }

    public struct LobbyDetailsGetMemberCountOptions
    {
    }

    public struct LobbyDetailsCopyAttributeByKeyOptions
    {
        public string AttrKey { get; set; }
    }

    public struct LobbyModificationAddAttributeOptions
    {
        public AttributeData Attribute { get; set; }
        public LobbyAttributeVisibility Visibility { get; set; }
    }

    public struct LobbyModificationRemoveAttributeOptions
    {
        public string Key { get; set; }
    }

    public struct LobbyModificationSetPermissionLevelOptions
    {
        public LobbyPermissionLevel PermissionLevel { get; set; }
    }

    // ---------------------------------------------------------------- results and callbacks

    public struct LobbyDetailsInfo
    {
        public string LobbyId { get; set; }
        public ProductUserId LobbyOwnerUserId { get; set; }
        public LobbyPermissionLevel PermissionLevel { get; set; }
        public uint AvailableSlots { get; set; }
        public uint MaxMembers { get; set; }
        public string BucketId { get; set; }
    }

    public struct CreateLobbyCallbackInfo
    {
        public Result ResultCode { get; set; }
        public object ClientData { get; set; }
        public string LobbyId { get; set; }
    }

    public struct DestroyLobbyCallbackInfo
    {
        public Result ResultCode { get; set; }
        public object ClientData { get; set; }
        public string LobbyId { get; set; }
    }

    public struct UpdateLobbyCallbackInfo
    {
        public Result ResultCode { get; set; }
        public object ClientData { get; set; }
        public string LobbyId { get; set; }
    }

    public struct LobbySearchFindCallbackInfo
    {
        public Result ResultCode { get; set; }
        public object ClientData { get; set; }
    }

    public delegate void OnCreateLobbyCallback(ref CreateLobbyCallbackInfo data);
    public delegate void OnDestroyLobbyCallback(ref DestroyLobbyCallbackInfo data);
    public delegate void OnUpdateLobbyCallback(ref UpdateLobbyCallbackInfo data);
    public delegate void OnLobbySearchFindCallback(ref LobbySearchFindCallbackInfo data);

    // ---------------------------------------------------------------- the interface

    public sealed class LobbyInterface
    {
        internal const uint MaxSearchResults = 200;
        internal const uint MaxMembersLimit = 64;

        private readonly PlatformInterface _platform;

        internal LobbyInterface(PlatformInterface platform) { _platform = platform; }

        public Result CreateLobbySearch(ref CreateLobbySearchOptions options, out LobbySearch outLobbySearchHandle)
        {
            outLobbySearchHandle = null;
            if (options.MaxResults < 1 || options.MaxResults > MaxSearchResults) return Result.InvalidParameters;
            outLobbySearchHandle = new LobbySearch(_platform, options.MaxResults);
            return Result.Success;
        }

        /// <summary>Creates a lobby owned by the local user, who is its one member.</summary>
        public void CreateLobby(ref CreateLobbyOptions options, object clientData, OnCreateLobbyCallback completionDelegate)
        {
            ProductUserId user = options.LocalUserId;
            uint maxMembers = options.MaxLobbyMembers;
            LobbyPermissionLevel permission = options.PermissionLevel;
            string lobbyId = string.IsNullOrEmpty(options.LobbyId) ? Guid.NewGuid().ToString("N") : options.LobbyId;
            string bucketId = options.BucketId ?? "";

            _platform.Enqueue(() =>
            {
                Result result;
                if (!user.IsSameAs(_platform.LocalUserId)) result = Result.InvalidUser;
                else if (maxMembers < 1 || maxMembers > MaxMembersLimit || !Enum.IsDefined(typeof(LobbyPermissionLevel), permission)
                         || !LobbyStore.IsValidId(lobbyId))
                    result = Result.InvalidParameters;
                else
                {
                    LobbyRecord existing = LobbyStore.Read(lobbyId);
                    if (existing != null && LobbyStore.OwnerAlive(existing)) result = Result.LobbyLobbyAlreadyExists;
                    else
                    {
                        var record = new LobbyRecord
                        {
                            LobbyId = lobbyId,
                            OwnerUserId = user.ToString(),
                            OwnerProcessId = Environment.ProcessId,
                            BucketId = bucketId,
                            PermissionLevel = permission,
                            MaxMembers = maxMembers,
                            Members = new List<string> { user.ToString() },
                            Attributes = new List<AttributeRecord>()
                        };
                        result = LobbyStore.Write(record) ? Result.Success : Result.UnexpectedError;
                    }
                }
                var info = new CreateLobbyCallbackInfo
                {
                    ResultCode = result,
                    ClientData = clientData,
                    LobbyId = result == Result.Success ? lobbyId : null
                };
                if (completionDelegate != null) completionDelegate(ref info);
            });
        }

        /// <summary>Removes a lobby the local user owns.</summary>
        public void DestroyLobby(ref DestroyLobbyOptions options, object clientData, OnDestroyLobbyCallback completionDelegate)
        {
            ProductUserId user = options.LocalUserId;
            string lobbyId = options.LobbyId;

            _platform.Enqueue(() =>
            {
                Result result;
                if (!user.IsSameAs(_platform.LocalUserId)) result = Result.InvalidUser;
                else if (!LobbyStore.IsValidId(lobbyId)) result = Result.InvalidParameters;
                else
                {
                    LobbyRecord record = LobbyStore.Read(lobbyId);
                    if (record == null) result = Result.NotFound;
                    else if (record.OwnerUserId != user.ToString()) result = Result.LobbyNotOwner;
                    else { LobbyStore.Delete(lobbyId); result = Result.Success; }
                }
                var info = new DestroyLobbyCallbackInfo { ResultCode = result, ClientData = clientData, LobbyId = lobbyId };
                if (completionDelegate != null) completionDelegate(ref info);
            });
        }

        /// <summary>A handle that collects changes to one lobby; UpdateLobby sends them.</summary>
        public Result UpdateLobbyModification(ref UpdateLobbyModificationOptions options, out LobbyModification outLobbyModificationHandle)
        {
            outLobbyModificationHandle = null;
            if (!ProductUserId.IsValid(options.LocalUserId) || string.IsNullOrEmpty(options.LobbyId)) return Result.InvalidParameters;
            outLobbyModificationHandle = new LobbyModification(options.LocalUserId, options.LobbyId);
            return Result.Success;
        }

        /// <summary>Applies the modification's changes (as they are now) to the lobby, if the local user owns it.</summary>
        public void UpdateLobby(ref UpdateLobbyOptions options, object clientData, OnUpdateLobbyCallback completionDelegate)
        {
            LobbyModification handle = options.LobbyModificationHandle;
            LobbyModification.Changes changes = handle != null && !handle.IsReleased ? handle.Snapshot() : null;

            _platform.Enqueue(() =>
            {
                Result result;
                string lobbyId = changes != null ? changes.LobbyId : null;
                if (changes == null) result = Result.InvalidParameters;
                else if (!changes.User.IsSameAs(_platform.LocalUserId)) result = Result.InvalidUser;
                else
                {
                    LobbyRecord record = LobbyStore.IsValidId(lobbyId) ? LobbyStore.Read(lobbyId) : null;
                    if (record == null) result = Result.NotFound;
                    else if (record.OwnerUserId != changes.User.ToString()) result = Result.LobbyNotOwner;
                    else
                    {
                        foreach (var change in changes.Attributes)
                        {
                            record.Attributes.RemoveAll(a => string.Equals(a.Key, change.Key, StringComparison.OrdinalIgnoreCase));
                            if (change.Value != null) record.Attributes.Add(change.Value);
                        }
                        if (changes.PermissionLevel.HasValue) record.PermissionLevel = changes.PermissionLevel.Value;
                        if (record.Attributes.Count > LobbyModification.MaxAttributes) result = Result.LimitExceeded;
                        else result = LobbyStore.Write(record) ? Result.Success : Result.UnexpectedError;
                    }
                }
                var info = new UpdateLobbyCallbackInfo { ResultCode = result, ClientData = clientData, LobbyId = lobbyId };
                if (completionDelegate != null) completionDelegate(ref info);
            });
        }
    }

    // ---------------------------------------------------------------- handles

    /// <summary>Changes to one lobby, collected until UpdateLobby; each call checks its option.</summary>
    public sealed class LobbyModification : Il2CppObjectBase
    {
        internal const int MaxAttributes = 64;
        internal const int MaxKeyLength = 64;
        internal const int MaxStringBytes = 1000;

        internal sealed class Changes
        {
            public ProductUserId User;
            public string LobbyId;
            /// <summary>In order; a null value removes the key.</summary>
            public List<KeyValuePair<string, AttributeRecord>> Attributes;
            public LobbyPermissionLevel? PermissionLevel;
        }

        private readonly ProductUserId _user;
        private readonly string _lobbyId;
        private readonly List<KeyValuePair<string, AttributeRecord>> _attributes = new List<KeyValuePair<string, AttributeRecord>>();
        private LobbyPermissionLevel? _permission;

        internal LobbyModification(ProductUserId user, string lobbyId)
        {
            _user = user;
            _lobbyId = lobbyId;
        }

        internal bool IsReleased { get; private set; }

        public Result AddAttribute(ref LobbyModificationAddAttributeOptions options)
        {
            CheckLive();
            AttributeData data = options.Attribute;
            if (data == null || !IsValidKey(data.Key) || data.Value == null || !data.Value.HasValue
                || !Enum.IsDefined(typeof(LobbyAttributeVisibility), options.Visibility))
                return Result.InvalidParameters;
            if (data.Value.AsUtf8 != null && Encoding.UTF8.GetByteCount(data.Value.AsUtf8) > MaxStringBytes)
                return Result.InvalidParameters;
            Set(data.Key, AttributeRecord.From(data, options.Visibility));
            if (_attributes.Count(a => a.Value != null) > MaxAttributes)
            {
                Set(data.Key, null);
                return Result.LimitExceeded;
            }
            return Result.Success;
        }

        public Result RemoveAttribute(ref LobbyModificationRemoveAttributeOptions options)
        {
            CheckLive();
            if (!IsValidKey(options.Key)) return Result.InvalidParameters;
            Set(options.Key, null);
            return Result.Success;
        }

        public Result SetPermissionLevel(ref LobbyModificationSetPermissionLevelOptions options)
        {
            CheckLive();
            if (!Enum.IsDefined(typeof(LobbyPermissionLevel), options.PermissionLevel)) return Result.InvalidParameters;
            _permission = options.PermissionLevel;
            return Result.Success;
        }

        public void Release() { IsReleased = true; }

        internal Changes Snapshot()
        {
            return new Changes
            {
                User = _user,
                LobbyId = _lobbyId,
                Attributes = new List<KeyValuePair<string, AttributeRecord>>(_attributes),
                PermissionLevel = _permission
            };
        }

        private void Set(string key, AttributeRecord value)
        {
            _attributes.RemoveAll(a => string.Equals(a.Key, key, StringComparison.OrdinalIgnoreCase));
            _attributes.Add(new KeyValuePair<string, AttributeRecord>(key, value));
        }

        private static bool IsValidKey(string key) { return !string.IsNullOrEmpty(key) && key.Length <= MaxKeyLength; }

        private void CheckLive()
        {
            if (IsReleased) throw new ObjectDisposedException(nameof(LobbyModification), "The lobby modification handle was released.");
        }
    }

    /// <summary>A lobby search: parameters, then Find; results stay until the next Find or Release.</summary>
    public sealed class LobbySearch : Il2CppObjectBase
    {
        private sealed class Parameter
        {
            public string Key;
            public AttributeDataValue Value;
            public ComparisonOp Op;
        }

        private readonly PlatformInterface _platform;
        private readonly uint _maxResults;
        private readonly List<Parameter> _parameters = new List<Parameter>();
        private List<LobbyRecord> _results = new List<LobbyRecord>();
        private ProductUserId _searcher;
        private bool _released;

        internal LobbySearch(PlatformInterface platform, uint maxResults)
        {
            _platform = platform;
            _maxResults = maxResults;
        }

        /// <summary>Success for a parameter with a key, a value and a comparison that suits the
        /// value; InvalidParameters otherwise.</summary>
        public Result SetParameter(ref LobbySearchSetParameterOptions options)
        {
            CheckLive();
            if (options == null) return Result.InvalidParameters;
            AttributeData data = options.Parameter;
            ComparisonOp op = options.ComparisonOp;
            if (data == null || string.IsNullOrEmpty(data.Key) || data.Value == null || !data.Value.HasValue
                || !Enum.IsDefined(typeof(ComparisonOp), op))
                return Result.InvalidParameters;
            bool numeric = data.Value.AsInt64.HasValue || data.Value.AsDouble.HasValue;
            bool ordering = op == ComparisonOp.GreaterThan || op == ComparisonOp.GreaterThanOrEqual
                            || op == ComparisonOp.LessThan || op == ComparisonOp.LessThanOrEqual;
            if (ordering && !numeric) return Result.InvalidParameters;
            if (op == ComparisonOp.Contains && data.Value.AsUtf8 == null) return Result.InvalidParameters;

            _parameters.RemoveAll(p => p.Op == op && string.Equals(p.Key, data.Key, StringComparison.OrdinalIgnoreCase));
            _parameters.Add(new Parameter { Key = data.Key, Value = data.Value.Copy(), Op = op });
            return Result.Success;
        }

        /// <summary>On a later Tick: the public-advertised lobbies of other users that match every
        /// parameter, at most MaxResults.</summary>
        public void Find(ref LobbySearchFindOptions options, object clientData, OnLobbySearchFindCallback completionDelegate)
        {
            CheckLive();
            ProductUserId searcher = options.LocalUserId;
            var parameters = new List<Parameter>(_parameters);

            _platform.Enqueue(() =>
            {
                Result result;
                if (!searcher.IsSameAs(_platform.LocalUserId))
                {
                    result = Result.InvalidUser;
                }
                else
                {
                    string self = searcher.ToString();
                    _searcher = searcher;
                    _results = LobbyStore.ReadAll()
                        .Where(r => r.PermissionLevel == LobbyPermissionLevel.Publicadvertised)
                        .Where(r => r.OwnerUserId != self)
                        .Where(r => parameters.All(p => Matches(r, p)))
                        .Take((int)_maxResults)
                        .ToList();
                    result = Result.Success;
                }
                var info = new LobbySearchFindCallbackInfo { ResultCode = result, ClientData = clientData };
                if (completionDelegate != null) completionDelegate(ref info);
            });
        }

        public uint GetSearchResultCount(ref LobbySearchGetSearchResultCountOptions options)
        {
            CheckLive();
            return (uint)_results.Count;
        }

        public Result CopySearchResultByIndex(ref LobbySearchCopySearchResultByIndexOptions options, out LobbyDetails outLobbyDetailsHandle)
        {
            CheckLive();
            outLobbyDetailsHandle = null;
            if (options.LobbyIndex >= _results.Count) return Result.InvalidParameters;
            outLobbyDetailsHandle = new LobbyDetails(_results[(int)options.LobbyIndex], _searcher);
            return Result.Success;
        }

        public void Release()
        {
            _released = true;
            _results = new List<LobbyRecord>();
        }

        private static bool Matches(LobbyRecord record, Parameter p)
        {
            AttributeRecord a = record.Attributes.FirstOrDefault(x => x.Visibility == LobbyAttributeVisibility.Public
                && string.Equals(x.Key, p.Key, StringComparison.OrdinalIgnoreCase));
            if (a == null) return false;
            AttributeDataValue v = p.Value;

            if (v.AsUtf8 != null)
            {
                if (a.Type != AttributeType.String) return p.Op == ComparisonOp.NotEqual;
                bool equal = string.Equals(a.String, v.AsUtf8, StringComparison.Ordinal);
                if (p.Op == ComparisonOp.Equal) return equal;
                if (p.Op == ComparisonOp.NotEqual) return !equal;
                if (p.Op == ComparisonOp.Contains) return a.String != null && a.String.Contains(v.AsUtf8, StringComparison.Ordinal);
                return false;
            }
            if (v.AsBool.HasValue)
            {
                bool same = a.Type == AttributeType.Boolean && a.Bool == v.AsBool;
                if (p.Op == ComparisonOp.Equal) return same;
                if (p.Op == ComparisonOp.NotEqual) return !same;
                return false;
            }

            double want = v.AsInt64.HasValue ? v.AsInt64.Value : v.AsDouble.Value;
            double have;
            if (a.Type == AttributeType.Int64 && a.Int64.HasValue) have = a.Int64.Value;
            else if (a.Type == AttributeType.Double && a.Double.HasValue) have = a.Double.Value;
            else return p.Op == ComparisonOp.NotEqual;
            switch (p.Op)
            {
                case ComparisonOp.Equal: return have == want;
                case ComparisonOp.NotEqual: return have != want;
                case ComparisonOp.GreaterThan: return have > want;
                case ComparisonOp.GreaterThanOrEqual: return have >= want;
                case ComparisonOp.LessThan: return have < want;
                case ComparisonOp.LessThanOrEqual: return have <= want;
                default: return false;
            }
        }

        private void CheckLive()
        {
            if (_released) throw new ObjectDisposedException(nameof(LobbySearch), "The lobby search handle was released.");
        }
    }

    /// <summary>A copy of one lobby as a search saw it. Private attributes are visible to members only.</summary>
    public sealed class LobbyDetails : Il2CppObjectBase
    {
        private readonly LobbyRecord _record;
        private readonly bool _viewerIsMember;
        private bool _released;

        internal LobbyDetails(LobbyRecord record, ProductUserId viewer)
        {
            _record = record;
            _viewerIsMember = viewer != null && record.Members.Contains(viewer.ToString());
        }

        public Result CopyInfo(ref LobbyDetailsCopyInfoOptions options, out LobbyDetailsInfo? outLobbyDetailsInfo)
        {
            CheckLive();
            uint members = (uint)_record.Members.Count;
            outLobbyDetailsInfo = new LobbyDetailsInfo
            {
                LobbyId = _record.LobbyId,
                LobbyOwnerUserId = ProductUserId.FromString(_record.OwnerUserId),
                PermissionLevel = _record.PermissionLevel,
                MaxMembers = _record.MaxMembers,
                AvailableSlots = _record.MaxMembers > members ? _record.MaxMembers - members : 0,
                BucketId = _record.BucketId
            };
            return Result.Success;
        }

        public uint GetMemberCount(ref LobbyDetailsGetMemberCountOptions options)
        {
            CheckLive();
            return (uint)_record.Members.Count;
        }

        /// <summary>NotFound when the lobby has no such attribute (visible to this viewer).</summary>
        public Result CopyAttributeByKey(ref LobbyDetailsCopyAttributeByKeyOptions options, out Attribute? outAttribute)
        {
            CheckLive();
            outAttribute = null;
            if (string.IsNullOrEmpty(options.AttrKey)) return Result.InvalidParameters;
            string key = options.AttrKey;
            AttributeRecord a = _record.Attributes.FirstOrDefault(x => string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase)
                && (x.Visibility == LobbyAttributeVisibility.Public || _viewerIsMember));
            if (a == null) return Result.NotFound;
            outAttribute = a.ToAttribute();
            return Result.Success;
        }

        public void Release() { _released = true; }

        private void CheckLive()
        {
            if (_released) throw new ObjectDisposedException(nameof(LobbyDetails), "The lobby details handle was released.");
        }
    }

    // ---------------------------------------------------------------- the service's files

    internal sealed class AttributeRecord
    {
        public string Key { get; set; }
        public LobbyAttributeVisibility Visibility { get; set; }
        public AttributeType Type { get; set; }
        public string String { get; set; }
        public long? Int64 { get; set; }
        public double? Double { get; set; }
        public bool? Bool { get; set; }

        public static AttributeRecord From(AttributeData data, LobbyAttributeVisibility visibility)
        {
            AttributeDataValue v = data.Value;
            return new AttributeRecord
            {
                Key = data.Key,
                Visibility = visibility,
                Type = v.ValueType,
                String = v.AsUtf8,
                Int64 = v.AsInt64,
                Double = v.AsDouble,
                Bool = v.AsBool
            };
        }

        public Attribute ToAttribute()
        {
            var value = new AttributeDataValue();
            switch (Type)
            {
                case AttributeType.Int64: value.AsInt64 = Int64; break;
                case AttributeType.Double: value.AsDouble = Double; break;
                case AttributeType.Boolean: value.AsBool = Bool; break;
                default: value.AsUtf8 = String; break;
            }
            return new Attribute { Data = new AttributeData { Key = Key, Value = value }, Visibility = Visibility };
        }
    }

    internal sealed class LobbyRecord
    {
        public string LobbyId { get; set; }
        public string OwnerUserId { get; set; }
        /// <summary>The owner's process: a lobby whose process is gone is dropped, as the service
        /// drops lobbies whose owner disconnected.</summary>
        public int OwnerProcessId { get; set; }
        public string BucketId { get; set; }
        public LobbyPermissionLevel PermissionLevel { get; set; }
        public uint MaxMembers { get; set; }
        public List<string> Members { get; set; } = new List<string>();
        public List<AttributeRecord> Attributes { get; set; } = new List<AttributeRecord>();
    }

    internal static class LobbyStore
    {
        public const string DirVariable = "BWPL_EOS_DIR";

        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions
        {
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter() }
        };

        public static string Dir
        {
            get
            {
                string dir = Environment.GetEnvironmentVariable(DirVariable);
                if (string.IsNullOrEmpty(dir)) dir = Path.Combine(Path.GetTempPath(), "bwpl-eos-lobbies");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        public static bool IsValidId(string id)
        {
            if (string.IsNullOrEmpty(id) || id.Length > 64) return false;
            foreach (char c in id)
                if (!(c >= 'a' && c <= 'z' || c >= 'A' && c <= 'Z' || c >= '0' && c <= '9' || c == '-' || c == '_')) return false;
            return true;
        }

        public static LobbyRecord Read(string lobbyId)
        {
            return ReadFile(Path.Combine(Dir, lobbyId + ".json"));
        }

        /// <summary>Every lobby whose owner is still running, in lobby id order; the others are deleted.</summary>
        public static List<LobbyRecord> ReadAll()
        {
            var list = new List<LobbyRecord>();
            string[] files;
            try { files = Directory.GetFiles(Dir); }
            catch (IOException) { return list; }
            Array.Sort(files, StringComparer.Ordinal);
            foreach (string file in files)
            {
                if (!file.EndsWith(".json", StringComparison.Ordinal)) continue;
                LobbyRecord record = ReadFile(file);
                if (record == null) continue;
                if (!OwnerAlive(record)) { TryDelete(file); continue; }
                list.Add(record);
            }
            return list;
        }

        /// <summary>Writes to a temporary file and moves it over the lobby's file.</summary>
        public static bool Write(LobbyRecord record)
        {
            string dir = Dir;
            string path = Path.Combine(dir, record.LobbyId + ".json");
            string tmp = Path.Combine(dir, record.LobbyId + ".json." + Environment.ProcessId + "." + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                File.WriteAllText(tmp, JsonSerializer.Serialize(record, Json), new UTF8Encoding(false));
                File.Move(tmp, path, true);
                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                TryDelete(tmp);
                Console.Out.WriteLine("[EOS] writing lobby " + record.LobbyId + " failed: " + e.Message);
                return false;
            }
        }

        public static void Delete(string lobbyId) { TryDelete(Path.Combine(Dir, lobbyId + ".json")); }

        public static void DeleteOwnedBy(ProductUserId user)
        {
            if (user == null) return;
            string id = user.ToString();
            string[] files;
            try { files = Directory.GetFiles(Dir); }
            catch (IOException) { return; }
            foreach (string file in files)
            {
                if (!file.EndsWith(".json", StringComparison.Ordinal)) continue;
                LobbyRecord record = ReadFile(file);
                if (record != null && record.OwnerUserId == id) TryDelete(file);
            }
        }

        public static bool OwnerAlive(LobbyRecord record)
        {
            if (record.OwnerProcessId <= 0 || record.OwnerProcessId == Environment.ProcessId) return true;
            try
            {
                using (Process p = Process.GetProcessById(record.OwnerProcessId)) return !p.HasExited;
            }
            catch (ArgumentException) { return false; }
            catch (InvalidOperationException) { return false; }
        }

        private static LobbyRecord ReadFile(string path)
        {
            try
            {
                if (!File.Exists(path)) return null;
                LobbyRecord record = JsonSerializer.Deserialize<LobbyRecord>(File.ReadAllText(path, Encoding.UTF8), Json);
                if (record == null || string.IsNullOrEmpty(record.LobbyId)) return null;
                if (record.Members == null) record.Members = new List<string>();
                if (record.Attributes == null) record.Attributes = new List<AttributeRecord>();
                record.Attributes.RemoveAll(a => a == null || string.IsNullOrEmpty(a.Key));
                return record;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is JsonException)
            {
                return null;
            }
        }

        private static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { }
        }
    }

    internal static class ProductUserIdExtensions
    {
        /// <summary>True when both are valid and name the same user.</summary>
        public static bool IsSameAs(this ProductUserId a, ProductUserId b)
        {
            return ProductUserId.IsValid(a) && a.Equals(b);
        }
    }
}
