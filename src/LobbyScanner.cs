/*
 * Finds public lobbies through EOS and keeps them in a cache keyed by join code. ResetBatch ends
 * the previous round and starts a search through a hidden EOSLobby component. A change in the
 * version counter of that component's foundLobbies list serves as the completion signal.
 * TryFinishBatch is then polled: once the search completes or a time cap passes, it moves the
 * result handles into a queue. Each call converts at most ResultBudget of them into RoomInfo
 * entries and releases each handle. GetRoomsSnapshot returns sorted copies of the cache; the local
 * lobby is merged in separately.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Epic.OnlineServices;
using Epic.OnlineServices.Lobby;
using PlayEveryWare.EpicOnlineServices;
using UnityEngine;

namespace BigWalkPublicLobbies
{
    public static partial class LobbyScanner
    {
        /// <summary>
        /// AddOrMerge writes into this cache, so a join code seen more than once stays a single
        /// entry.
        /// </summary>
        private static readonly Dictionary<string, RoomInfo> Cache = new Dictionary<string, RoomInfo>();
        /// <summary>
        /// Handles copied out of the carrier's list. Entries before _consumeCursor are already
        /// released; the rest are still held until TryFinishBatch or Abandon releases them.
        /// </summary>
        private static readonly List<LobbyDetails> Incoming = new List<LobbyDetails>();

        private static bool _searchStarted;
        private static bool _searchDone;
        /// <summary>
        /// The 15-second no-signal window counts from here, while the 30-second cap uses
        /// BatchWatch, which every ResetBatch restarts.
        /// </summary>
        private static float _searchStartAt;
        private static readonly System.Diagnostics.Stopwatch BatchWatch = new System.Diagnostics.Stopwatch();

        /// <summary>
        /// Value of foundLobbies._version after the last known write, or -1 when the field could
        /// not be read.
        /// </summary>
        private static int _baseVersion;
        private static int _consumeCursor;
        /// <summary>
        /// Results merged in this round, reported in log lines.
        /// </summary>
        private static int _taggedGot;
        /// <summary>
        /// Set when the previous round ended without a completion signal; it lets an early signal
        /// in this round be logged as a possible late callback.
        /// </summary>
        private static bool _lastRoundAbandoned;

        /// <summary>
        /// Created lazily by EnsureCarrier and reused for every search; nothing here destroys it.
        /// </summary>
        private static EOSLobby _carrier;
        /// <summary>
        /// Limits version-read warnings to one per batch; ResetBatch clears it.
        /// </summary>
        private static bool _readFailWarned;

        /// <summary>
        /// True once AddLocalRoom has put the local lobby into the cache this round.
        /// </summary>
        public static bool LocalRoomMerged { get; private set; }
        public static SearchOutcome Outcome { get; private set; } = SearchOutcome.NotStarted;

        /// <summary>
        /// Success means a version change was seen. NoSignal means 15 s passed without one.
        /// TimedOut means the 30 s batch cap passed first.
        /// </summary>
        public enum SearchOutcome
        {
            NotStarted,
            Success,
            NoSignal,
            TimedOut
        }

        private const float BatchTimeoutSec = 30f;
        private const float NoSignalCapSec = 15f;

        /// <summary>
        /// MaxResults goes to both the self-check search and FindLobbies. ResultBudget caps
        /// conversions per TryFinishBatch call: for example, 120 results are converted as 50, 50
        /// and 20 over three calls, and only the third call returns true.
        /// </summary>
        private const uint MaxResults = 200;
        private const int ResultBudget = 50;

        /// <summary>
        /// Empties Incoming and resets the cursor without calling Release on the queued handles,
        /// and leaves the carrier in place.
        /// </summary>
        public static void ReleaseCarrierOnUnload()
        {
            try
            {
                float since = Time.realtimeSinceStartup - _searchStartAt;
                DebugLog.Debug($"[LobbyScanner] 卸载清理：搜索载体保留给进程回收（_searchStarted={_searchStarted}，" +
                               $"距上次发起 {since:F1}s；未消费结果 {Incoming.Count - _consumeCursor} 条随进程结束一并回收）");
                _consumeCursor = 0;
                Incoming.Clear();
            }
            catch (Exception ex)
            {
                DebugLog.Debug("[LobbyScanner] 卸载清理失败（忽略）: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the cached carrier or builds one. On failure the new object is destroyed and
        /// null is returned; _carrier stays null, so the next call tries again.
        /// </summary>
        private static EOSLobby EnsureCarrier()
        {
            if (_carrier != null) return _carrier;
            var go = new GameObject("BWPL_LobbySearch");
            try
            {
                UnityEngine.Object.DontDestroyOnLoad(go);
                // The object persists across scene loads and is inactive before the component is
                // added, so Unity runs none of the component's Awake or Update callbacks.
                go.SetActive(false);
                _carrier = go.AddComponent<EOSLobby>();
                return _carrier;
            }
            catch (Exception ex)
            {
                DebugLog.Warn("[Tag] 创建 EOSLobby 搜索载体失败: " + ex.Message);
                try { UnityEngine.Object.Destroy(go); }
                catch (Exception destroyEx) { DebugLog.Debug("[Tag] 销毁临时搜索载体失败（忽略）: " + destroyEx.Message); }
                return null;
            }
        }

        /// <summary>
        /// Always abandons the current round and restarts the batch clock. With startSearches
        /// false, the cache and Outcome are kept, no search is sent, and TryFinishBatch then
        /// returns true at once.
        /// </summary>
        public static void ResetBatch(bool startSearches = true)
        {
            _readFailWarned = false;
            // Handles from the old round are released before the cache is cleared, so none of them
            // reach the new round.
            Abandon("重置");
            BatchWatch.Restart();

            if (startSearches)
            {
                Cache.Clear();
                _searchStarted = false;
                _searchDone = false;
                _taggedGot = 0;
                Outcome = SearchOutcome.NotStarted;
                LocalRoomMerged = false;

                StartTaggedSearches();
            }
        }

        /// <summary>
        /// Releases every unconsumed handle, empties the queue and clears both search flags. It
        /// then drains results that the carrier wrote after the round ended.
        /// </summary>
        private static void Abandon(string reason)
        {
            int unconsumed = Incoming.Count - _consumeCursor;
            if (unconsumed > 0)
                DebugLog.Debug($"[LobbyScanner] {reason}：释放 {unconsumed} 条未消费结果的句柄");
            for (int i = _consumeCursor; i < Incoming.Count; i++)
                ReleaseDetails(Incoming[i]);
            Incoming.Clear();
            _consumeCursor = 0;
            _searchStarted = false;
            _searchDone = false;
            DrainOrphans(reason);
        }

        private static void StartTaggedSearches()
        {
            try
            {
                // No search flags are set on this path, so TryFinishBatch returns true at once and
                // the list stays empty.
                if (ModState.TaggedRounds <= 0)
                {
                    DebugLog.Debug("[LobbyScanner] TaggedRounds=0，本轮不发起搜索（立即空列表）");
                    return;
                }

                var carrier = EnsureCarrier();
                if (carrier == null)
                {
                    DebugLog.Warn("[LobbyScanner] EOSLobby 搜索载体不可用，本轮无搜索（显示空列表）");
                    return;
                }

                // The carrier writes search results into this list; it is created here if missing
                // so that its version can be watched.
                var buffer = carrier.foundLobbies;
                if (buffer == null)
                {
                    try
                    {
                        carrier.foundLobbies = new Il2CppSystem.Collections.Generic.List<LobbyDetails>();
                        buffer = carrier.foundLobbies;
                        DebugLog.Debug("[Tag] EOSLobby.foundLobbies 为空，已显式初始化");
                    }
                    catch (Exception ex)
                    {
                        DebugLog.Warn("[Tag] 初始化 EOSLobby.foundLobbies 失败: " + ex.Message);
                    }
                }

                if (buffer == null)
                {
                    DebugLog.Warn("[LobbyScanner] EOSLobby.foundLobbies 不可用，本轮无搜索（显示空列表）");
                    return;
                }

                // Read before the request, so any later write by the carrier changes the version.
                _baseVersion = ReadVersion(buffer);

                LocalRoomMerged = false;
                // The local lobby goes into the cache directly, independent of the search results.
                AddLocalRoom();

                _searchStarted = true;
                _searchDone = false;
                _searchStartAt = Time.realtimeSinceStartup;

                // Checked once per process: 0 becomes 1 or -1, and a failed check is never
                // retried.
                if (_filterVerified == 0)
                    _filterVerified = SelfCheckFilter() ? 1 : -1;

                Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<LobbySearchSetParameterOptions> parameters;
                if (_filterVerified == 1)
                {
                    parameters = BuildFilteredArray();
                    DebugLog.Info("[Tag] 自检通过 → 使用带 bwpl_open 过滤的参数数组（服务端过滤生效）");
                }
                else
                {
                    // An empty array sends the search without the server-side attribute filter.
                    parameters = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<LobbySearchSetParameterOptions>(0);
                    DebugLog.Warn("[Tag] 自检未通过 → 退回空参数数组（无服务端过滤，只能客户端筛选）");
                }

                if (parameters == null)
                {
                    DebugLog.Warn("[LobbyScanner] 构造搜索参数失败，本轮无搜索（显示空列表）");
                    return;
                }

                // Asynchronous; TryFinishBatch detects completion later.
                carrier.FindLobbies(MaxResults, parameters);
            }
            catch (Exception ex)
            {
                DebugLog.Warn("[Tag] 定向搜索发起失败: " + ex.Message);
            }
        }

        // ─── 服务端属性过滤 ──────────────────────────────────────────────────
        private static int _filterVerified;

        /// <summary>
        /// FilterState exposes the raw tri-state: 0 unchecked, 1 accepted, -1 rejected.
        /// </summary>
        public static bool FilterVerified => _filterVerified == 1;
        public static int FilterState => _filterVerified;

        /// <summary>
        /// Creates a throwaway LobbySearch, applies the parameter from BuildFilteredElementRaw and
        /// releases the search again. The filter counts as usable only if SetParameter returns
        /// Success; every early exit returns false and releases any handle that was created.
        /// </summary>
        private static bool SelfCheckFilter()
        {
            bool ok = false;
            try
            {
                var managerInst = EOSManager.Instance;
                if (managerInst == null) { DebugLog.Warn("[Tag] 自检：EOSManager.Instance 为空"); return false; }
                var platform = managerInst.GetEOSPlatformInterface();
                if (platform == null) { DebugLog.Warn("[Tag] 自检：platform 为空"); return false; }
                var li = platform.GetLobbyInterface();
                if (li == null) { DebugLog.Warn("[Tag] 自检：LobbyInterface 为空"); return false; }

                LobbySearch search = null;
                try
                {
                    var createOptions = new CreateLobbySearchOptions { MaxResults = MaxResults };
                    var rCreate = li.CreateLobbySearch(ref createOptions, out search);
                    if (rCreate != Result.Success || search == null)
                    {
                        DebugLog.Warn($"[Tag] 自检 CreateLobbySearch → {rCreate}，search={(search == null ? "null" : "ok")}");
                        if (search != null)
                            try { search.Release(); }
                            catch (Exception ex) { DebugLog.Warn("[Tag] 自检句柄释放失败: " + ex.Message); }
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    DebugLog.Warn("[Tag] 自检 CreateLobbySearch 异常: " + ex.Message);
                    if (search != null)
                        try { search.Release(); }
                        catch (Exception e2) { DebugLog.Warn("[Tag] 自检句柄释放失败: " + e2.Message); }
                    return false;
                }

                try
                {
                    var opt = BuildFilteredElementRaw();
                    var rSet = search.SetParameter(ref opt);
                    DebugLog.Info($"[Tag] 自检 SetParameter(bwpl_open=1) → {rSet}");
                    ok = rSet == Result.Success;
                }
                catch (Exception ex)
                {
                    DebugLog.Warn("[Tag] 自检 SetParameter 异常: " + ex.Message);
                }

                try { search.Release(); }
                catch (Exception ex)
                {
                    DebugLog.Warn("[Tag] 自检 search 句柄释放失败（EOS 句柄可能泄漏）: " + ex.Message);
                }
            }
            catch (Exception ex)
            {
                DebugLog.Warn("[Tag] 自检异常: " + ex.Message);
            }
            return ok;
        }

        /// <summary>
        /// One element, the same parameter the self-check accepted. Null on failure, which
        /// StartTaggedSearches treats as no search this round.
        /// </summary>
        private static Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<LobbySearchSetParameterOptions> BuildFilteredArray()
        {
            try
            {
                var arr = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<LobbySearchSetParameterOptions>(1);
                arr[0] = BuildFilteredElementRaw();
                return arr;
            }
            catch (Exception ex)
            {
                DebugLog.Warn("[Tag] 构造过滤数组异常: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Runs only when room tagging is enabled and the current lobby has a join code; anything
        /// else leaves the cache unchanged.
        /// </summary>
        private static void AddLocalRoom()
        {
            try
            {
                if (!ModState.EnableRoomTag) return;
                var inst = EOSPrivateLobbyManager.Instance;
                var info = inst == null ? null : inst.CurrentLobbyInfo;
                if (info == null) return;
                string code = info.joinCode;
                if (string.IsNullOrEmpty(code)) return;

                var room = new RoomInfo
                {
                    JoinCode = code,
                    WorldName = info.worldName,
                    HostName = info.WorldOwnerUserName,
                    Tag = RoomTag.AttributeValue
                };
                // A null save or password means no password attribute, and a read error is treated
                // the same way.
                try
                {
                    var save = SaveManager.instance != null ? SaveManager.instance.currentData : null;
                    room.Password = save == null ? null : save.password;
                    room.HasPasswordAttribute = room.Password != null;
                }
                catch (Exception ex)
                {
                    room.HasPasswordAttribute = false;
                    DebugLog.Warn("[Tag] 读取本机房间密码属性失败（按无属性处理）: " + ex.Message);
                }
                AddOrMerge(room);
                LocalRoomMerged = true;
                DebugLog.Info("[Tag] 已并入本机房间（EOS 搜索会排除自己所在的房间）: " + code + " / " + (info.worldName ?? "<无世界名>"));
            }
            catch (Exception ex)
            {
                DebugLog.Warn("[Tag] 并入本机房间失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads the list's internal modification counter, which changes on writes such as Add or
        /// Clear. Returns -1 if the field cannot be read.
        /// </summary>
        private static int ReadVersion(Il2CppSystem.Collections.Generic.List<LobbyDetails> buffer)
        {
            try { return buffer._version; }
            catch (Exception ex)
            {
                if (!_readFailWarned)
                {
                    _readFailWarned = true;
                    DebugLog.Warn("[Tag] 读取 foundLobbies._version 失败（改用宽限兜底，本批次不再重复）: " + ex.Message);
                }
                return -1;
            }
        }

        /// <summary>
        /// Polled until it returns true. It returns true at once when no search is running.
        /// Otherwise it first waits for the completion signal or a cap, then converts queued
        /// results in budget-sized slices.
        /// </summary>
        public static bool TryFinishBatch()
        {
            if (!_searchStarted) return true;

            if (!_searchDone)
            {
                float sinceSearch = Time.realtimeSinceStartup - _searchStartAt;

                bool completed = false;
                // Measured from ResetBatch, not from the search request.
                bool capped = BatchWatch.Elapsed.TotalSeconds > BatchTimeoutSec;
                try
                {
                    var buffer = _carrier != null ? _carrier.foundLobbies : null;
                    // Any version change since _baseVersion means the carrier has written results.
                    if (buffer != null && _baseVersion >= 0)
                        completed = ReadVersion(buffer) != _baseVersion;
                    // Without a readable version, a non-empty list is the only sign of completion,
                    // so an empty result can end only through a cap.
                    if (!completed && _baseVersion < 0 && buffer != null && buffer.Count > 0)
                        completed = true;
                }
                catch (Exception ex)
                {
                    if (!_readFailWarned)
                    {
                        _readFailWarned = true;
                        DebugLog.Warn("[Tag] 检查搜索完成状态失败（本批次不再重复）: " + ex.Message);
                    }
                }

                // Both windows are still open, so keep waiting: at 8 s with no version change this
                // returns false, and at 15 s the round ends as NoSignal.
                if (!completed && !capped && sinceSearch < NoSignalCapSec)
                    return false;

                if (capped)
                    DebugLog.Warn($"[LobbyScanner] 批次超时 {BatchTimeoutSec:F0}s，强制结束（已并入 {_taggedGot} 条）");
                else if (!completed)
                    DebugLog.Warn($"[LobbyScanner] {NoSignalCapSec:F0}s 内未收到搜索完成信号（搜索可能失败），按无结果处理");

                // Completion is checked first, so a signal seen after the 30 s cap still gives
                // Success.
                Outcome = completed ? SearchOutcome.Success :
                          capped ? SearchOutcome.TimedOut : SearchOutcome.NoSignal;

                if (completed && _lastRoundAbandoned && sinceSearch < 1f)
                    DebugLog.Debug($"[LobbyScanner] 本轮完成信号在 {sinceSearch:F2}s 内到达，且上一轮是无信号收工 → 疑似上一轮迟到回调（结果仍是真实快照）");

                if (completed && _baseVersion >= 0)
                {
                    try
                    {
                        int now = ReadVersion(_carrier != null ? _carrier.foundLobbies : null);
                        int count = (_carrier != null && _carrier.foundLobbies != null) ? _carrier.foundLobbies.Count : 0;
                        // Expects one version step plus one per entry: with a base of 10 and 3
                        // lobbies, the version should read 14. Any other difference is only
                        // logged.
                        if (now >= 0 && now - _baseVersion != 1 + count)
                            DebugLog.Warn($"[LobbyScanner] 完成信号 delta 异常：{now - _baseVersion} ≠ 1 + {count}（预期外写入者，仅留痕）");
                    }
                    catch (Exception ex)
                    {
                        DebugLog.Warn("[LobbyScanner] delta 自检读取失败（忽略）: " + ex.Message);
                    }
                }

                // Read by the next round's late-callback check.
                _lastRoundAbandoned = !completed;

                DebugLog.Info($"[LobbyScanner] 本轮结局={Outcome}（_version {(completed ? "已递增" : "未变")}，本机房间并入={LocalRoomMerged}，并入条数={_taggedGot}）");

                // Runs once per round, because _searchDone stops this block from repeating.
                CopyFoundLobbies();
                _searchDone = true;
            }

            int processed = 0;
            while (_consumeCursor < Incoming.Count && processed < ResultBudget)
            {
                // The cursor advances before conversion, so an entry that fails is skipped rather
                // than retried, and the finally block releases its handle either way.
                var details = Incoming[_consumeCursor++];
                processed++;
                try
                {
                    var room = ToRoomInfo(details);
                    if (room != null) { AddOrMerge(room); _taggedGot++; }
                }
                catch (Exception ex)
                {
                    DebugLog.Warn("[Tag] 处理单条搜索结果失败: " + ex.Message);
                }
                finally
                {
                    ReleaseDetails(details);
                }
            }

            // Every queued handle has been released by now, so the queue can be reset.
            if (_consumeCursor >= Incoming.Count)
            {
                Incoming.Clear();
                _consumeCursor = 0;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Copies the non-null handles into Incoming, which then holds them until they are
        /// released.
        /// </summary>
        private static void CopyFoundLobbies()
        {
            try
            {
                var buffer = _carrier != null ? _carrier.foundLobbies : null;
                if (buffer == null) return;
                int count = buffer.Count;
                _takenBuf.Clear();
                for (int i = 0; i < count; i++)
                {
                    var d = buffer[i];
                    if (d != null) _takenBuf.Add(d);
                }
                // Clearing changes the version, so _baseVersion is read again afterwards;
                // otherwise the next poll would take the Clear as a new completion.
                buffer.Clear();
                _baseVersion = ReadVersion(buffer);
                for (int i = 0; i < _takenBuf.Count; i++) Incoming.Add(_takenBuf[i]);
                _takenBuf.Clear();
            }
            catch (Exception ex)
            {
                DebugLog.Warn("[Tag] 读取搜索结果失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Scratch list shared by CopyFoundLobbies and DrainOrphans; both clear it before and after
        /// use.
        /// </summary>
        private static readonly List<LobbyDetails> _takenBuf = new List<LobbyDetails>();

        /// <summary>
        /// Releases handles written after a round was abandoned, so they are not taken as the next
        /// round's results, and rebases the version for the next search.
        /// </summary>
        private static void DrainOrphans(string reason)
        {
            try
            {
                var buffer = _carrier != null ? _carrier.foundLobbies : null;
                if (buffer == null) return;
                int count = buffer.Count;
                if (count <= 0) return;
                _takenBuf.Clear();
                for (int i = 0; i < count; i++)
                {
                    var d = buffer[i];
                    if (d != null) _takenBuf.Add(d);
                }
                buffer.Clear();
                _baseVersion = ReadVersion(buffer);
                for (int i = 0; i < _takenBuf.Count; i++) ReleaseDetails(_takenBuf[i]);
                DebugLog.Debug($"[LobbyScanner] {reason}：回收到达于收工之后的 {_takenBuf.Count} 条孤儿结果句柄");
                _takenBuf.Clear();
            }
            catch (Exception ex)
            {
                DebugLog.Debug("[LobbyScanner] 孤儿结果回收失败（忽略）: " + ex.Message);
            }
        }

        /// <summary>
        /// Null-safe; a failed release is logged and not rethrown, so loops keep going.
        /// </summary>
        private static void ReleaseDetails(LobbyDetails d)
        {
            if (d == null) return;
            try { d.Release(); }
            catch (Exception ex)
            {
                DebugLog.Warn("[Tag] 释放房间详情句柄失败（EOS 句柄可能泄漏）: " + ex.Message);
            }
        }

        // ─── 属性读取 ────────────────────────────────────────────────────────
        private static string Attr(LobbyDetails details, string key)
        {
            // Empty strings and read failures both come back as null, so callers only need to test
            // for null.
            try
            {
                string v = details.TryGetStringAttribute(key);
                return string.IsNullOrEmpty(v) ? null : v;
            }
            catch (Exception ex)
            {
                DebugLog.Debug("[Tag] 读取属性 " + key + " 失败: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns copies, so callers cannot change cached entries. Rooms without a join code are
        /// left out, and sorting is by world name then join code, ignoring case, with null world
        /// names first.
        /// </summary>
        public static List<RoomInfo> GetRoomsSnapshot()
        {
            return Cache.Values
                .Where(r => !string.IsNullOrEmpty(r.JoinCode))
                .Select(r => new RoomInfo
                {
                    JoinCode = r.JoinCode,
                    WorldName = r.WorldName,
                    HostName = r.HostName,
                    CurrentPlayers = r.CurrentPlayers,
                    MaxPlayers = r.MaxPlayers,
                    Tag = r.Tag,
                    Password = r.Password,
                    HasPasswordAttribute = r.HasPasswordAttribute
                })
                .OrderBy(r => r.WorldName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(r => r.JoinCode ?? "", StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Rooms without a join code are ignored; a new code is stored as given.
        /// </summary>
        private static void AddOrMerge(RoomInfo room)
        {
            if (string.IsNullOrEmpty(room.JoinCode)) return;
            if (Cache.TryGetValue(room.JoinCode, out var existing))
            {
                // For a known code, world and host names are overwritten only by non-empty values,
                // while the tag and password always follow the newest record.
                if (!string.IsNullOrEmpty(room.WorldName)) existing.WorldName = room.WorldName;
                if (!string.IsNullOrEmpty(room.HostName)) existing.HostName = room.HostName;
                existing.Tag = room.Tag;
                existing.Password = room.Password;
                existing.HasPasswordAttribute = room.HasPasswordAttribute;
                // Player counts are filled only when the cached maximum is unknown: a cached -1
                // and a new 2 of 4 gives 2/4.
                if (existing.MaxPlayers < 0 && room.MaxPlayers >= 0)
                {
                    existing.MaxPlayers = room.MaxPlayers;
                    existing.CurrentPlayers = room.CurrentPlayers;
                }
            }
            else
            {
                Cache[room.JoinCode] = room;
            }
            // Every merge queues the room's characters for UiStyle prebaking, even when nothing
            // changed.
            UiStyle.EnqueueRoomCharsForPrebake(RoomChars(room));
        }

        /// <summary>
        /// Lazy: yields code points of the world name and the host name, plus the password only
        /// when the password attribute is set.
        /// </summary>
        private static IEnumerable<uint> RoomChars(RoomInfo room)
        {
            if (!string.IsNullOrEmpty(room.WorldName))
                foreach (var cp in UiStyle.CodePoints(room.WorldName)) yield return cp;
            if (!string.IsNullOrEmpty(room.HostName))
                foreach (var cp in UiStyle.CodePoints(room.HostName)) yield return cp;
            if (room.HasPasswordAttribute && !string.IsNullOrEmpty(room.Password))
                foreach (var cp in UiStyle.CodePoints(room.Password)) yield return cp;
        }
    }

    /// <summary>
    /// Process-wide settings and UI references shared across the mod.
    /// </summary>
    internal static class ModState
    {
        internal static ConfigEntry<bool> EnableRoomTagEntry;
        internal static PublicLobbyPanel Panel;
        internal static TitleMenu TitleMenu;
        internal static GameObject StartButtons;
        /// <summary>
        /// Must be above zero for StartTaggedSearches to send a search.
        /// </summary>
        internal static int TaggedRounds = 1;
        /// <summary>
        /// Copied from EnableRoomTagEntry at load; AddLocalRoom checks it.
        /// </summary>
        internal static bool EnableRoomTag = true;
        internal static bool AutoFillPassword = true;
        internal static bool DevMode = false;
    }
}
