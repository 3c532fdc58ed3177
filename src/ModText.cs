/*
 * Serves the mod's UI text in fifteen languages, keeps the current language in step with the game,
 * and decides whether a public room's world name or host name belongs to the player's script
 * group. Poll refreshes the static LangIndex at most once per second, reading the game's
 * LocalizationManager first and then falling back to guessing from the title menu's settings
 * button text. T looks strings up in Texts by that index, and CurrentGroup maps the same index to
 * a script group. RoomInGroup then tests room names against Unicode ranges and the two character
 * sets at the end. Because LangIndex is shared state, a change seen by Poll immediately alters
 * both the text lookups and the room filtering.
 */
using Mirror;
using UnityEngine;
using TMPro;
using System;
using System.Collections.Generic;
using Epic.OnlineServices;
using Epic.OnlineServices.Auth;
using Epic.OnlineServices.Connect;
using Epic.OnlineServices.Lobby;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace BigWalkPublicLobbies
{
    /// <summary>
    /// All members are static, so the language index, the probe caches and the once-only warning
    /// flags are shared by every caller for the whole session.
    /// </summary>
    static class ModText
    {
        // ==================== 多语言 ====================

        // 当前语言索引（0..14），与文案数组下标一致，由游戏语言枚举值减 1 得到。默认英语（0）。
        public static int LangIndex = 0;

        /// <summary>
        /// Looks the key up in Texts and picks the entry at LangIndex, so the result follows the
        /// latest Poll without any caching here.
        /// </summary>
        public static string T(string key)
        {
            if (Texts.TryGetValue(key, out var arr))
            {
                // HashSet.Add returns false for a key already seen, so the length warning is
                // logged at most once per key.
                if (arr.Length != 15 && _warnedKeys.Add(key))
                    DebugLog.Warn($"[本地化] 文案 key '{key}' 数组长度 {arr.Length} != 15，缺失语言将按末项截断");
                // Clamping to the last entry keeps short arrays from throwing: with a 10-entry
                // array and LangIndex 14, Math.Min(14, 9) returns entry 9.
                return arr[Math.Min(LangIndex, arr.Length - 1)];
            }
            // An unknown key is logged and returned unchanged, so the UI shows the raw key instead
            // of failing.
            DebugLog.Warn("[本地化] 未找到文案 key: " + key);
            return key;
        }

        /// <summary>
        /// Holds the keys whose array-length warning has already been logged.
        /// </summary>
        static readonly HashSet<string> _warnedKeys = new HashSet<string>();

        // 「保留数字」式文案：用 {0} 占位后做格式化。key 不存在或格式串有问题时回退原文。
        public static string T(string key, params object[] args)
        {
            // Formats the localized template. For example, T("showing", 3, 10) in English gives
            // "Showing 3/10 rooms". If the template asks for more placeholders than were passed,
            // such as "showing_lang" with only two arguments, string.Format throws a
            // FormatException and the unformatted template is returned instead.
            try { return string.Format(T(key), args); }
            catch (FormatException) { if (!_fmtWarned) { _fmtWarned = true; DebugLog.Warn("[本地化] 文案占位符与参数不匹配，已按原文返回: " + key); } return T(key); }
        }
        /// <summary>
        /// One flag for all keys: only the first placeholder mismatch in the session is logged.
        /// </summary>
        static bool _fmtWarned;
        /// <summary>
        /// Shared by all three language probes in DetectLangIndex, so only the first probe failure
        /// of the session is logged, whichever probe it was.
        /// </summary>
        static bool _langProbeWarned;

        // 当前语言所属分组：5/14 中文（简/繁），6 日，7 俄，8 韩，其余为拉丁字母语言。
        public enum LangGroup { Latin, Chinese, Japanese, Korean, Russian }
        /// <summary>
        /// Worked out from LangIndex on every read. For example, index 13 (Latin-American Spanish)
        /// falls to the default branch and is treated as Latin.
        /// </summary>
        public static LangGroup CurrentGroup
        {
            get
            {
                switch (LangIndex)
                {
                    case 5: case 14: return LangGroup.Chinese;
                    case 6:          return LangGroup.Japanese;
                    case 7:          return LangGroup.Russian;
                    case 8:          return LangGroup.Korean;
                    default:         return LangGroup.Latin;
                }
            }
        }

        // 房间归属判定（按当前语言分组）：
        //   中文：优先用「世界名」判定语言；世界名无法判定时退回「房主名」
        //   日文：假名 + 日文标志 + 日文独有汉字任一信号，且不含简体专属字；世界名或房主名命中即可
        //   其它语言：两个名字里只要有一个命中字集就算
        public static bool RoomInGroup(string worldName, string hostName)
        {
            // Each branch reads CurrentGroup afresh, so the filter follows a language change on
            // the next call.
            switch (CurrentGroup)
            {
                // The world name decides first. For example, world "Room1" gives neither signal,
                // so the host name decides: a host made only of Han characters counts as Chinese.
                // A world name holding kana or Japanese-only kanji rejects the room before the
                // host is looked at.
                case LangGroup.Chinese:
                    if (IsNonChineseLike(worldName)) return false;
                    if (IsChineseLike(worldName)) return true;
                    if (IsNonChineseLike(hostName)) return false;
                    return IsChineseLike(hostName);
                // In C#, && binds tighter than ||, so each name is tested on its own. For example,
                // a world name mixing a simplified-only character with kana fails, but the host
                // name can still qualify the room.
                case LangGroup.Japanese:
                    return HasJapaneseSignal(worldName) && !HasSimplifiedOnly(worldName)
                        || HasJapaneseSignal(hostName) && !HasSimplifiedOnly(hostName);
                // Latin, Korean and Russian only need one character in the group's range in either
                // name. For Latin, a single ASCII letter is enough, so a world name like "房间A"
                // matches.
                default:
                    return InGroup(worldName) || InGroup(hostName);
            }
        }

        // 名字像日文 / 韩文（非中文）时返 true。
        // 出现谚文即判非中文；≥2 个简体专属字判为中文；
        // 片假名 / 日语标志 / 日文专属汉字为强日文信号；
        // 平假名 ≥2 个，或单个平假名且无简体专属字时也判为日文。
        private static bool IsNonChineseLike(string s)
        {
            // Null or empty means there is no evidence, so the name is not treated as Japanese or
            // Korean.
            if (string.IsNullOrEmpty(s)) return false;
            int hira = 0, kata = 0, simp = 0;
            bool japMark = false, japKanji = false, hangul = false;
            foreach (var c in s)
            {
                // The else-if chain puts each character in one bucket only. A character found in
                // JapaneseOnlyKanji is never counted as simplified. Ordinary shared Han characters
                // fall through every test and count toward nothing.
                if (IsHiragana(c)) hira++;
                else if (IsKatakana(c)) kata++;
                else if (IsJapaneseMark(c)) japMark = true;
                else if (JapaneseOnlyKanji.Contains(c)) japKanji = true;
                else if (SimplifiedOnlyChars.Contains(c)) simp++;
                else if (IsHangulChar(c)) hangul = true;
            }
            // The order of these checks sets precedence. Hangul beats everything. Two
            // simplified-only characters then outweigh any kana. For example, "们这ア" returns false
            // even though it holds katakana.
            if (hangul) return true;                          // 谚文出现 → 非中文（含混搭谚文 + 汉字）
            if (simp >= 2) return false;                       // 多简体专属字 → 中文稳定信号
            if (kata >= 1 || japMark || japKanji) return true; // 强日文
            // Example: "你好の" has one hiragana and one simplified-only character (你), so it passes
            // the hira==1 test only when simp is 0 and ends up false, treated as Chinese.
            if (hira >= 2) return true;
            if (hira == 1 && simp == 0) return true;           // 单假名且无简体标志
            return false;
        }

        // 任一汉字（含简体专属字）即判为中文。
        private static bool IsChineseLike(string s)
        {
            // Any Han character counts, including shared and Japanese-only kanji. The Chinese
            // branch of RoomInGroup relies on calling IsNonChineseLike first to screen out
            // Japanese names.
            if (string.IsNullOrEmpty(s)) return false;
            foreach (var c in s)
                if (SimplifiedOnlyChars.Contains(c) || IsHanChar(c)) return true;
            return false;
        }
        /// <summary>
        /// A single hiragana, katakana, iteration or closing mark, or Japanese-only kanji is
        /// enough. Han characters alone are not.
        /// </summary>
        private static bool HasJapaneseSignal(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            foreach (var c in s)
                if (IsHiragana(c) || IsKatakana(c) || IsJapaneseMark(c) || JapaneseOnlyKanji.Contains(c)) return true;
            return false;
        }
        /// <summary>
        /// True as soon as one character from SimplifiedOnlyChars appears. The Japanese filter uses
        /// this to veto names that also carry simplified script.
        /// </summary>
        private static bool HasSimplifiedOnly(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            foreach (var c in s) if (SimplifiedOnlyChars.Contains(c)) return true;
            return false;
        }
        /// <summary>
        /// The whole Unicode Hiragana block, including the voicing marks and hiragana iteration
        /// marks.
        /// </summary>
        private static bool IsHiragana(char c) => c >= '\u3040' && c <= '\u309f';
        /// <summary>
        /// Covers full-width, half-width and phonetic-extension katakana, so half-width names are
        /// also detected.
        /// </summary>
        private static bool IsKatakana(char c) =>
            c >= '\u30a0' && c <= '\u30ff' ||   // Katakana
            c >= '\uff65' && c <= '\uff9f' ||   // Halfwidth Katakana
            c >= '\u31f0' && c <= '\u31ff';     // Katakana Phonetic Ext
        /// <summary>
        /// Exactly these five code points. They are Japanese iteration and abbreviation marks that
        /// are not counted as Han by IsHanChar.
        /// </summary>
        private static bool IsJapaneseMark(char c) =>
            c == '\u3005' || c == '\u3006' ||   // 々 〆
            c == '\u303b' || c == '\u303c' || c == '\u303d';  // 〻 〼 〽
        /// <summary>
        /// The same three ranges as the Korean branch of MatchGroup.
        /// </summary>
        private static bool IsHangulChar(char c) =>
            c >= '\uac00' && c <= '\ud7a3' ||   // Hangul syllables
            c >= '\u1100' && c <= '\u11ff' ||   // Hangul jamo
            c >= '\u3130' && c <= '\u318f';     // Hangul compatibility jamo
        /// <summary>
        /// CJK Extension A, the base block and the compatibility block. ContainsHan below checks
        /// only the base block.
        /// </summary>
        private static bool IsHanChar(char c) =>
            c >= '\u3400' && c <= '\u4dbf' ||  // CJK Ext A
            c >= '\u4e00' && c <= '\u9fff' ||  // CJK base
            c >= '\uf900' && c <= '\ufaff';     // CJK compat

        /// <summary>
        /// Returns on the first matching character. Inside this class it is called only from the
        /// default branch of RoomInGroup, so it only runs for the Latin, Korean and Russian groups.
        /// </summary>
        static bool InGroup(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            foreach (var c in s)
                if (MatchGroup(c)) return true;
            return false;
        }
        /// <summary>
        /// Any group other than Korean or Russian uses the Latin ranges: ASCII letters plus U+00C0
        /// to U+024F, which covers accented letters such as é or ł.
        /// </summary>
        static bool MatchGroup(char c)
        {
            switch (CurrentGroup)
            {
                case LangGroup.Korean:
                    return c >= '\uac00' && c <= '\ud7a3'   // Hangul 音节 完成字
                        || c >= '\u1100' && c <= '\u11ff'   // Hangul 자모
                        || c >= '\u3130' && c <= '\u318f';  // Hangul 호환 자모
                case LangGroup.Russian:
                    // The Cyrillic block only. Supplementary Cyrillic ranges do not count.
                    return c >= '\u0400' && c <= '\u04ff';
                default:
                    return c >= 'A' && c <= 'Z'
                        || c >= 'a' && c <= 'z'
                        || c >= '\u00c0' && c <= '\u024f';
            }
        }

        // ==================== 语言检测 ====================

        static float _nextPollTime;
        // 每秒轮询一次游戏语言（LocalizationManager.currentLanguage）。
        // 返回 true 表示「本次轮询刷新了语言索引」。
        public static bool Poll()
        {
            // Time.time is Unity's scaled game time, so the once-per-second throttle is counted in
            // game time. Calling Poll every frame costs a single comparison until the deadline
            // passes.
            if (Time.time < _nextPollTime) return false;
            _nextPollTime = Time.time + 1f;
            int detected = DetectLangIndex();
            // _init makes the first real poll report true even when the detected index equals the
            // default 0, so callers always build their text once.
            if (!_init || detected != LangIndex)
            {
                _init = true;
                LangIndex = detected;
                DebugLog.Info($"[本地化] 游戏语言 → 索引 {detected}");
                return true;
            }
            return false;
        }
        /// <summary>
        /// Set by the first completed detection in Poll.
        /// </summary>
        static bool _init;

        // 缓存语言探针，避免每次轮询重新查找。
        static TMP_Text _cachedSettingsTmp;
        /// <summary>
        /// Cached so LocalizationManager.instance is not fetched on every poll. It is cleared when
        /// reading currentLanguage throws, which forces a fresh fetch.
        /// </summary>
        static LocalizationManager _cachedLm;
        /// <summary>
        /// After a failed instance fetch, this holds off the next attempt for one second of real
        /// time.
        /// </summary>
        static float _lmRetryAt;

        /// <summary>
        /// Tries two probes in order and falls back to the current LangIndex when neither gives an
        /// answer. Returning LangIndex unchanged makes Poll report no change.
        /// </summary>
        static int DetectLangIndex()
        {
            // ① 直接询问游戏 LocalizationManager。
            if (_cachedLm == null && Time.realtimeSinceStartup >= _lmRetryAt)
            {
                // If the instance comes back null without throwing, _lmRetryAt is not moved, so
                // the fetch is tried again on the next poll.
                try { _cachedLm = LocalizationManager.instance; }
                catch (Exception e)
                {
                    _lmRetryAt = Time.realtimeSinceStartup + 1f;
                    if (!_langProbeWarned) { _langProbeWarned = true; DebugLog.Debug("[本地化] LocalizationManager 尚未就绪（先用设置页文本回退）: " + e.Message); }
                }
            }
            try
            {
                if (_cachedLm != null)
                {
                    // 语言枚举 1..15 对应文案索引 0..14，超出范围时走下方回退。
                    int g = (int)_cachedLm.currentLanguage;
                    // Example: an enum value of 6 gives index 5, which Texts lists as simplified
                    // Chinese. A value of 0 or above 15 skips to the settings-text probe.
                    if (g >= 1 && g <= 15) return g - 1;
                }
            }
            catch (Exception e)
            {
                // Dropping the cached instance makes the next poll fetch it again.
                _cachedLm = null;
                if (!_langProbeWarned) { _langProbeWarned = true; DebugLog.Warn("[本地化] LocalizationManager.currentLanguage 读取失败（改用设置页文本回退）: " + e.Message); }
            }

            // ② 备用：读设置页按钮文字的字符集粗略推断语言。
            try
            {
                // Without the title menu there is nothing to read, so the current index stands.
                if (ModState.TitleMenu == null) return LangIndex;
                if (_cachedSettingsTmp == null)
                {
                    // Searches the whole title menu tree depth first, so the button is found even
                    // when it is nested deeply.
                    var st = FindChildByName(ModState.TitleMenu.transform, "SettingsButton");
                    if (st == null) return LangIndex;
                    // Passing true includes inactive children, so the label is found even while
                    // the settings button is hidden.
                    _cachedSettingsTmp = st.GetComponentInChildren<TMP_Text>(true);
                    if (_cachedSettingsTmp == null) return LangIndex;
                }
                string t = _cachedSettingsTmp.text;
                // Example: a label in katakana matches U+3040 to U+30FF and returns 6. If the Han
                // test ran first, a label with kana and kanji would be read as Chinese. This probe
                // can only return indexes 6, 8, 5 or 0.
                if (ContainsRange(t, '\u3040', '\u30ff')) return 6;  // Japanese（CJK 前先判，否则纯假名会被吞掉）
                if (ContainsRange(t, '\uac00', '\ud7af')) return 8;  // Korean
                // Traditional Chinese labels also land here and map to index 5, not 14.
                if (ContainsHan(t)) return 5;                        // 汉字 → 简体中文
                return 0;                                            // 拉丁字母 / 未知 → 英语
            }
            catch (Exception e)
            {
                // Dropping the cached label makes the next poll search the tree again.
                _cachedSettingsTmp = null; // 可能是 UI 重建，丢掉缓存重找
                if (!_langProbeWarned) { _langProbeWarned = true; DebugLog.Debug("[本地化] 设置页文本探测失败（改用索引回退）: " + e.Message); }
                return LangIndex;
            }
        }
        /// <summary>
        /// Checks only the CJK base block, U+4E00 to U+9FFF.
        /// </summary>
        static bool ContainsHan(string s) { foreach (var c in s) if (c >= '\u4e00' && c <= '\u9fff') return true; return false; }
        /// <summary>
        /// Both bounds are inclusive. The search returns on the first character in range.
        /// </summary>
        static bool ContainsRange(string s, char lo, char hi) { foreach (var c in s) if (c >= lo && c <= hi) return true; return false; }

        /// <summary>
        /// Depth-first, pre-order search that includes the root itself and returns the first node
        /// whose name matches exactly. A null root returns null.
        /// </summary>
        internal static Transform FindChildByName(Transform root, string name)
        {
            if (root == null) return null;
            if (root.name == name) return root;
            for (int i = 0, n = root.childCount; i < n; i++)
            {
                var hit = FindChildByName(root.GetChild(i), name);
                if (hit != null) return hit;
            }
            return null;
        }

        // ==================== 文案表 ====================
        // 数组按语言索引顺序：
        // 0 英 1 法 2 意 3 德 4 西 5 简体中文 6 日 7 俄 8 韩 9 葡(巴) 10 波兰 11 土 12 捷克 13 西(拉丁美洲) 14 繁体中文
        static readonly Dictionary<string, string[]> Texts = new Dictionary<string, string[]>
        {
            { "title",          new[]{ "Public Lobbies","Salons publics","Stanze pubbliche","Öffentliche Räume","Salas públicas","公开房间","公開ルーム","Публичные комнаты","공개 방","Salas públicas","Publiczne pokoje","Genel odalar","Veřejné místnosti","Salas públicas","公開房間" } },
            { "search_ph",      new[]{ "Search: world / host","Rechercher : monde / hôte","Cerca: mondo / host","Suche: Welt / Gastgeber","Buscar: mundo / anfitrión","搜索：世界名 / 房主名","検索：ワールド名 / ホスト名","Поиск: мир / хост","검색: 월드명 / 호스트명","Buscar: mundo / anfitrião","Szukaj: świat / gospodarz","Ara: dünya / sunucu","Hledat: svět / hostitel","Buscar: mundo / anfitrión","搜尋：世界名稱 / 房主名稱" } },
            { "lang_toggle_format", new[]{ "{0}: {1}","{0} : {1}","{0}: {1}","{0}: {1}","{0}: {1}","{0}：{1}","{0}：{1}","{0}: {1}","{0}: {1}","{0}: {1}","{0}: {1}","{0}: {1}","{0}: {1}","{0}: {1}","{0}：{1}" } },
            { "refresh",        new[]{ "Refresh","Actualiser","Aggiorna","Aktualisieren","Actualizar","刷新","更新","Обновить","새로고침","Atualizar","Odśwież","Yenile","Obnovit","Actualizar","重新整理" } },
            { "searching",      new[]{ "Searching…","Recherche en cours…","Ricerca in corso…","Suche läuft…","Buscando…","搜索中…","検索中…","Поиск…","검색 중…","Procurando…","Szukanie…","Aranıyor…","Hledání…","Buscando…","搜尋中…" } },
            { "searching_base", new[]{ "Searching","Recherche en cours","Ricerca","Suche","Buscando","搜索中","検索中","Поиск","검색 중","Procurando","Szukanie","Aranıyor","Hledání","Buscando","搜尋中" } },
            { "loading",        new[]{ "Loading…","Chargement…","Caricamento…","Wird geladen…","Cargando…","加载中…","読み込み中…","Загрузка…","불러오는 중…","Carregando…","Ładowanie…","Yükleniyor…","Načítání…","Cargando…","載入中…" } },
            { "join",           new[]{ "Join Room","Rejoindre la salle","Entra nella stanza","Raum beitreten","Unirse a la sala","加入房间","ルームに参加","Войти в комнату","방 참가","Entrar na sala","Dołącz do pokoju","Odaya katıl","Připojit se","Unirse a la sala","加入房間" } },
            { "back",           new[]{ "Back","Retour","Indietro","Zurück","Volver","返回","戻る","Назад","뒤로","Voltar","Wstecz","Geri","Zpět","Volver","返回" } },

            { "empty_none",     new[]{ "No other public rooms right now","Aucun autre salon public pour le moment","Nessun'altra stanza pubblica al momento","Derzeit keine weiteren öffentlichen Räume","No hay otras salas públicas ahora mismo","当前没有其他公开房间","現在ほかの公開ルームはありません","Сейчас других публичных комнат нет","현재 다른 공개 방이 없습니다","Nenhuma outra sala pública no momento","Obecnie brak innych publicznych pokoi","Şu anda başka genel oda yok","Nyní nejsou žádné další veřejné místnosti","No hay otras salas públicas ahora mismo","目前沒有其他公開房間" } },
            { "empty_failed",   new[]{ "Search failed — EOS may be rate-limiting","Recherche échouée : EOS limite peut-être les requêtes","Ricerca non riuscita: EOS potrebbe limitare","Suche fehlgeschlagen — EOS drosselt evtl.","Búsqueda fallida: EOS puede estar limitando","搜索失败，可能触发了限流","検索に失敗しました（制限の可能性）","Поиск не удался — возможно, EOS ограничивает","검색 실패 — EOS 제한일 수 있습니다","Falha na busca — o EOS pode estar limitando","Wyszukiwanie nie powiodło się — możliwe ograniczenie EOS","Arama başarısız — EOS sınırlıyor olabilir","Hledání selhalo — EOS může omezovat","Búsqueda fallida: EOS puede estar limitando","搜尋失敗，可能觸發了限流" } },
            { "empty_self",     new[]{ "Only your own room is listed","Seul votre propre salon est listé","È elencata solo la tua stanza","Nur dein eigener Raum wird gelistet","Solo aparece tu propia sala","当前只有你自己的房间","表示されているのは自分のルームだけです","Показана только ваша комната","지금은 내 방만 표시됩니다","Apenas a sua própria sala está listada","Wymieniony jest tylko twój pokój","Yalnızca kendi odanız listeleniyor","Je uvedena jen vaše vlastní místnost","Solo aparece tu propia sala","目前只有你自己的房間" } },
            { "empty_filtered", new[]{ "No rooms match the filter","Aucun salon ne correspond au filtre","Nessuna stanza corrisponde al filtro","Kein Raum entspricht dem Filter","Ninguna sala coincide con el filtro","没有符合筛选条件的房间","絞り込み条件に合うルームがありません","Нет комнат по фильтру","검색 조건에 맞는 방이 없습니다","Nenhuma sala corresponde ao filtro","Brak pokoi pasujących do filtra","Filtreye uyan oda yok","Filtru neodpovídá žádná místnost","Ninguna sala coincide con el filtro","沒有符合篩選條件的房間" } },
            { "empty_hint_refresh", new[]{ "Other players' rooms appear here once they host and publish.","Les salons des autres joueurs apparaîtront ici dès qu'ils hébergeront.","Le stanze degli altri appariranno qui quando le ospiteranno.","Räume anderer Spieler erscheinen hier, sobald sie hosten.","Las salas de otros jugadores aparecerán aquí cuando alojen.","其他玩家开房并公开后，会出现在这里；稍后可再点「刷新」。","他のプレイヤーがルームを立てて公開すると、ここに表示されます。","Комнаты других игроков появятся здесь, когда они создадут игру.","다른 플레이어가 방을 열고 공개하면 여기에 표시됩니다.","As salas de outros jogadores aparecem aqui quando eles hospedarem.","Pokoje innych graczy pojawią się tutaj, gdy zaczną hostować.","Diğer oyuncuların odaları açtıklarında burada görünür.","Místnosti ostatních hráčů se objeví, jakmile začnou hostovat.","Las salas de otros jugadores aparecerán aquí cuando alojen.","其他玩家開房並公開後，會出現在這裡；稍後可再點「重新整理」。" } },
            { "empty_hint_filter",  new[]{ "Clear the search box or turn off the language filter.","Effacez la recherche ou désactivez le filtre de langue.","Cancella la ricerca o disattiva il filtro lingua.","Suchfeld leeren oder Sprachfilter ausschalten.","Borra la búsqueda o desactiva el filtro de idioma.","清空搜索框，或关闭「仅本语言」再试。","検索欄を空にするか「日本語のみ」をオフにしてください。","Очистите поле поиска или отключите фильтр языка.","검색창을 비우거나 언어 필터를 끄세요.","Limpe a busca ou desative o filtro de idioma.","Wyczyść pole wyszukiwania lub wyłącz filtr języka.","Arama kutusunu temizleyin veya dil filtresini kapatın.","Vymažte hledání nebo vypněte filtr jazyka.","Borra la búsqueda o desactiva el filtro de idioma.","清空搜尋框，或關閉「僅本語言」再試。" } },
            { "join_short",     new[]{ "Join","Entrer","Entra","Beitreten","Unirse","加入","参加","Войти","참가","Entrar","Dołącz","Katıl","Připojit","Unirse","加入" } },

            { "empty_title",    new[]{ "No public rooms found","Aucun salon public trouvé","Nessuna stanza pubblica trovata","Keine öffentlichen Räume gefunden","No se encontraron salas públicas","没有找到公开房间","公開ルームが見つかりません","Публичные комнаты не найдены","공개 방을 찾지 못했습니다","Nenhuma sala pública encontrada","Nie znaleziono publicznych pokoi","Genel oda bulunamadı","Nebyly nalezeny veřejné místnosti","No se encontraron salas públicas","沒有找到公開房間" } },
            { "no_rooms",       new[]{ "No rooms found: EOS search may be rate-limited. Please wait a moment and refresh again.","Aucune salle trouvée : la recherche EOS est peut-être limitée. Attendez un instant puis actualisez.","Nessuna stanza trovata: la ricerca EOS potrebbe essere limitata. Attendi e aggiorna.","Keine Räume gefunden: die EOS-Suche ist evtl. limitiert. Bitte warten und aktualisieren.","No se encontraron salas: la búsqueda de EOS puede estar limitada. Espere y actualice.","未搜索到房间：可能触发了 EOS 搜索限流，请等待片刻后再刷新。","ルームが見つかりませんでした。EOS の検索制限の可能性があります。少し待ってから再更新してください。","Комнаты не найдены: возможно, ограничение поиска EOS. Подождите и обновите.","방을 찾지 못했습니다. EOS 검색 제한일 수 있습니다. 잠시 후 다시 새로고침하세요.","Nenhuma sala encontrada: a busca EOS pode estar limitada. Aguarde e atualize.","Nie znaleziono pokoi: wyszukiwanie EOS może być ograniczone. Poczekaj i odśwież.","Oda bulunamadı: EOS araması sınırlanmış olabilir. Bekleyip yenileyin.","Žádné místnosti nenalezeny: vyhledávání EOS může být omezeno. Počkejte a obnovte.","No se encontraron salas: la búsqueda de EOS puede estar limitada. Espere y actualice.","未搜尋到房間：可能觸發了 EOS 搜尋限流，請稍候再重新整理。" } },
            { "rooms_count",    new[]{ "{0} public rooms (click a card, then Join Room)","{0} salons publics (cliquez, puis rejoindre)","{0} stanze pubbliche (clicca, poi entra)","{0} öffentliche Räume (klicken, dann beitreten)","{0} salas públicas (clic, luego unirse)","共 {0} 个公开房间（单击卡片选中，点「加入房间」进房）","公開ルーム {0} 件（カードをクリックして選択、「ルームに参加」で入室）","{0} публичных комнат (клик, затем войти)","공개 방 {0}개 (카드를 클릭하여 선택, '방 참가'로 입장)","{0} salas públicas (clique, depois entre)","{0} publicznych pokoi (kliknij, potem dołącz)","{0} genel oda (tıklayın, sonra katılın)","{0} veřejných místností (klikněte, pak se připojte)","{0} salas públicas (clic, luego unirse)","共 {0} 個公開房間（按一下卡片選取，點「加入房間」進房）" } },
            { "selected",       new[]{ "Selected: {0} (code {1}). Press Join Room.","Sélectionné : {0} (code {1}). Rejoignez.","Selezionata: {0} (codice {1}). Entra.","Ausgewählt: {0} (Code {1}). Beitreten.","Seleccionada: {0} (código {1}). Unirse.","已选中：{0}（码 {1}）。点「加入房间」进房。","選択中：{0}（コード {1}）。「ルームに参加」で入室。","Выбрано: {0} (код {1}). Войти.","선택됨: {0} (코드 {1}). '방 참가'를 눌러 입장하세요.","Selecionada: {0} (código {1}). Entre.","Wybrano: {0} (kod {1}). Dołącz.","Seçildi: {0} (kod {1}). Katılın.","Vybráno: {0} (kód {1}). Připojit se.","Seleccionada: {0} (código {1}). Unirse.","已選取：{0}（碼 {1}）。點「加入房間」進房。" } },
            { "select_first",   new[]{ "Select a room first.","Sélectionnez d'abord une salle.","Seleziona prima una stanza.","Wählen Sie zuerst einen Raum.","Seleccione una sala primero.","请先单击选中一个房间。","先にルームをクリックして選択してください。","Сначала выберите комнату.","먼저 방을 클릭하여 선택하세요.","Selecione uma sala primeiro.","Najpierw wybierz pokój.","Önce bir oda seçin.","Nejprve vyberte místnost.","Seleccione una sala primero.","請先按一下選取一個房間。" } },
            { "already_in_session", new[]{ "Already in a session — leave it first.","Déjà en session — quittez-la d'abord.","Già in sessione — esci prima.","Bereits in einer Sitzung — erst verlassen.","Ya en una sesión: sal primero.","你已在会话中，请先退出再加入。","すでにセッション中です。先に退出してください。","Вы уже в сессии — сначала выйдите.","이미 세션 중입니다. 먼저 나가세요.","Já em uma sessão — saia primeiro.","Już w sesji — najpierw wyjdź.","Zaten oturumdasınız — önce çıkın.","Již v relaci — nejprve ji opusťte.","Ya en una sesión: sal primero.","你已在工作階段中，請先退出再加入。" } },
            { "join_no_error_ui",  new[]{ "Connecting directly — no error screen.","Connexion directe — pas d'écran d'erreur.","Connessione diretta — nessuna schermata.","Direkte Verbindung — kein Fehlerbildschirm.","Conexión directa — sin pantalla de error.","已直接连接（此路径无原版错误界面）。","直接接続中（エラー画面なし）。","Прямое подключение — без экрана ошибки.","직접 연결 중(오류 화면 없음).","Conexão direta — sem tela de erro.","Połączenie bezpośrednie — bez ekranu błędu.","Doğrudan bağlanıyor — hata ekranı yok.","Přímé připojení — bez chybové obrazovky.","Conexión directa — sin pantalla de error.","已直接連線（此路徑無原版錯誤介面）。" } },
            { "join_failed",    new[]{ "Join failed: {0}","Échec de la connexion : {0}","Errore di ingresso: {0}","Beitritt fehlgeschlagen: {0}","Error al unirse: {0}","加入失败：{0}","参加に失敗しました：{0}","Ошибка входа: {0}","참가 실패: {0}","Falha ao entrar: {0}","Błąd dołączenia: {0}","Katılma hatası: {0}","Chyba připojení: {0}","Error al unirse: {0}","加入失敗：{0}" } },
            { "showing",        new[]{ "Showing {0}/{1} rooms","{0}/{1} salons","{0}/{1} stanze","{0}/{1} Räume","{0}/{1} salas","显示 {0}/{1} 个房间","{0}/{1} 件表示","Показано {0}/{1} комнат","{0}/{1}개 표시","Exibindo {0}/{1} salas","Pokazano {0}/{1} pokoi","{0}/{1} oda gösteriliyor","Zobrazeno {0}/{1} místností","{0}/{1} salas","顯示 {0}/{1} 個房間" } },
            { "showing_lang",   new[]{ "Showing {0}/{1} rooms ({2} only {3})","{0}/{1} salons ({2} seul {3})","{0}/{1} stanze (solo {2} {3})","{0}/{1} Räume (nur {2} {3})","{0}/{1} salas (solo {2} {3})","显示 {0}/{1} 个房间（仅{2} {3}）","{0}/{1} 件表示（{2}のみ {3}）","Показано {0}/{1} комнат (только {2} {3})","{0}/{1}개 표시 ({2}만 {3})","{0}/{1} salas (só {2} {3})","{0}/{1} pokoi (tylko {2} {3})","{0}/{1} oda (sadece {2} {3})","{0}/{1} místností (jen {2} {3})","{0}/{1} salas (solo {2} {3})","顯示 {0}/{1} 個房間（僅{2} {3}）" } },
            { "lang_on",        new[]{ "ON","ON","ON","AN","ON","开","オン","ВКЛ","켜짐","ON","WŁ","AÇIK","ZAP","ON","開" } },
            { "lang_off",       new[]{ "OFF","OFF","OFF","AUS","OFF","关","オフ","ВЫКЛ","꺼짐","OFF","WYŁ","KAPALI","VYP","OFF","關" } },
            { "lang_group_name",new[]{ "Latin","latin","latino","Latein","latín","中文","日本語","RU","한국어","latim","łacina","Latin","latinka","latín","中文" } },
            { "host",           new[]{ "Host: {0}","Hôte : {0}","Host: {0}","Gastgeber: {0}","Anfitrión: {0}","房主：{0}","ホスト：{0}","Хост: {0}","호스트: {0}","Anfitrião: {0}","Gospodarz: {0}","Sunucu: {0}","Hostitel: {0}","Anfitrión: {0}","房主：{0}" } },
            { "code",           new[]{ "Code {0}","Code {0}","Codice {0}","Code {0}","Código {0}","码 {0}","コード {0}","Код {0}","코드 {0}","Código {0}","Kod {0}","Kod {0}","Kód {0}","Código {0}","碼 {0}" } },
            { "host_label",     new[]{ "Host: ","Hôte : ","Host: ","Gastgeber: ","Anfitrión: ","房主：","ホスト：","Хост: ","호스트: ","Anfitrião: ","Gospodarz: ","Sunucu: ","Hostitel: ","Anfitrión: ","房主：" } },
            { "code_caption",   new[]{ "Room code","Code","Codice","Raumcode","Código","房间码","コード","Код","방 코드","Código","Kod","Oda kodu","Kód","Código","房間碼" } },
            { "pw_caption",     new[]{ "Password","Mot de passe","Password","Passwort","Contraseña","密码","パスワード","Пароль","비밀번호","Senha","Hasło","Şifre","Heslo","Contraseña","密碼" } },
            { "unknown_world",  new[]{ "Unnamed World","Monde sans nom","Mondo senza nome","Unbenannte Welt","Mundo sin nombre","未命名世界","名前のないワールド","Безымянный мир","이름 없는 월드","Mundo sem nome","Świat bez nazwy","Adsız dünya","Svět beze jména","Mundo sin nombre","未命名世界" } },
            { "unknown_host",   new[]{ "Unknown host","Hôte inconnu","Host sconosciuto","Unbekannter Gastgeber","Anfitrión desconocido","未知房主","不明なホスト","Неизвестный хост","알 수 없는 호스트","Anfitrião desconhecido","Nieznany gospodarz","Bilinmeyen sunucu","Neznámý hostitel","Anfitrión desconocido","未知房主" } },
            { "pw_unavailable", new[]{ "unavailable","indisponible","non disponibile","nicht verfügbar","no disponible","不可用","利用不可","недоступен","사용 불가","indisponível","niedostępne","kullanılamaz","nedostupné","no disponible","不可用" } },
            { "pw_none",        new[]{ "(none)","(aucun)","(nessuna)","(keins)","(ninguna)","（无）","（なし）","(нет)","(없음)","(nenhuma)","(brak)","(yok)","(žádné)","(ninguna)","（無）" } },
            { "tag_off",        new[]{ "Room tag: OFF","Étiquette salle: OFF","Etichetta stanza: OFF","Raum-Markierung: AUS","Etiqueta de sala: OFF","模组房标签: 关","ルームタグ: オフ","Метка комнаты: ВЫКЛ","방 태그: 꺼짐","Etiqueta da sala: OFF","Znacznik pokoju: WYŁ","Oda etiketi: KAPALI","Značka místnosti: VYP","Etiqueta de sala: OFF","模組房標籤: 關" } },
            { "tag_on",         new[]{ "Room tag: ON","Étiquette salle: ON","Etichetta stanza: ON","Raum-Markierung: AN","Etiqueta de sala: ON","模组房标签: 开","ルームタグ: オン","Метка комнаты: ВКЛ","방 태그: 켜짐","Etiqueta da sala: ON","Znacznik pokoju: WŁ","Oda etiketi: AÇIK","Značka místnosti: ZAP","Etiqueta de sala: ON","模組房標籤: 開" } },
            { "tag_tip",        new[]{ "ON: your room is tagged and its password published (public data, readable by anyone) so players with this mod can join it from the Public Lobbies list. OFF: nothing is published.","Activé : votre salon est étiqueté et son mot de passe publié (données publiques, lisibles par tous) afin que les joueurs avec ce mod puissent le rejoindre depuis la liste Salons publics. Désactivé : rien n'est publié.","Attivo: la tua stanza viene etichettata e la sua password pubblicata (dati pubblici, leggibili da tutti) così i giocatori con questa mod possono entrare dall'elenco Stanze pubbliche. Disattivo: nulla viene pubblicato.","An: Dein Raum wird markiert und sein Passwort veröffentlicht (öffentliche Daten, für jeden lesbar), damit Spieler mit dieser Mod ihn über die Liste Öffentliche Räume beitreten können. Aus: Es wird nichts veröffentlicht.","Activado: tu sala se etiqueta y su contraseña se publica (datos públicos, legibles por cualquiera) para que los jugadores con este mod puedan unirse desde la lista Salas públicas. Desactivado: no se publica nada.","开启：你的房间自动打模组房标签并公开当前密码（公开数据，任何人可读），其他装了本模组的玩家可在「公开房间」列表查看并加入。关闭：不发布任何信息。","オン：作成した部屋にタグを付け、現在のパスワードを公開します（公開データ、誰でも読み取り可能）。このMODを入れたプレイヤーが「公開ルーム」リストから参加できます。オフ：何も公開しません。","Вкл.: ваша комната помечается и её пароль публикуется (открытые данные, доступны всем), чтобы игроки с этим модом могли войти из списка «Публичные комнаты». Выкл.: ничего не публикуется.","켜기: 방에 태그가 붙고 현재 비밀번호가 공개됩니다(공개 데이터, 누구나 읽을 수 있음). 이 모드를 설치한 플레이어가 '공개 방' 목록에서 참가할 수 있습니다. 끄기: 아무것도 공개하지 않습니다.","Ligado: sua sala é marcada e a senha publicada (dados públicos, legíveis por qualquer um) para que jogadores com este mod possam entrar pela lista Salas públicas. Desligado: nada é publicado.","Włączone: twój pokój jest oznaczany, a jego hasło publikowane (dane publiczne, czytelne dla każdego), by gracze z tym modem mogli dołączyć z listy Publiczne pokoje. Wyłączone: nic nie jest publikowane.","Açık: odanız etiketlenir ve şifresi yayınlanır (herkesin okuyabileceği genel veri); bu modu kuran oyuncular Genel Odalar listesinden katılabilir. Kapalı: hiçbir şey yayınlanmaz.","Zapnuto: vaše místnost je označena a její heslo zveřejněno (veřejná data, čitelná kýmkoli), aby hráči s tímto modem mohli vstoupit ze seznamu Veřejné místnosti. Vypnuto: nic se nezveřejňuje.","Activado: tu sala se etiqueta y su contraseña se publica (datos públicos, legibles por cualquiera) para que los jugadores con este mod puedan unirse desde la lista Salas públicas. Desactivado: no se publica nada.","開啟：你的房間自動加模組房標籤並公開目前密碼（公開資料，任何人可讀），其他安裝了本模組的玩家可在「公開房間」列表查看並加入。關閉：不發布任何資訊。" } },
        };

        // 非中文房间识别：日文独有字集 + 简体独有汉字兜底 + 单个假名判定
        // CJK 字集有大量重叠：日文出现过：込辻峠畑働凪凧匂俣俵栃榊畠蛍噂桜広図価拡囲渋沢縦続検権険緑訳鉄歩辺売駅
        // 竜暦齢円児毎対変帰帯斎壊拠処従塀（这些字不出现在简体里，作为日文专属单字就可识别）。

        static readonly HashSet<char> SimplifiedOnlyChars = new HashSet<char>
        {
            '们','这','说','时','还','个','么','让','进','过','边','给','现','从','对','车','东','买','长',
            '问','没','谁','两','写','习','汉','话','语','读','书','电','视','脑','动','开','关','门','间','场',
            '块','环','压','厌','历','厅','发','马','鱼','鸟','广','龙','你','无','兴','办','帮','师','帅','卫',
            '业','乡','头','欢','乐','齐','华','丽','亲','贝','见','页','风','飞','银','红','蓝','绿',
            '键','码','号','酱'
        };

        /// <summary>
        /// IsNonChineseLike tests this set before SimplifiedOnlyChars, so a character found here
        /// always counts as Japanese. Every entry sits in the CJK base block, so IsChineseLike
        /// would also count it as Han. That is why the Chinese branch of RoomInGroup runs
        /// IsNonChineseLike first.
        /// </summary>
        static readonly HashSet<char> JapaneseOnlyKanji = new HashSet<char>
        {
            '込','辻','峠','畑','働','凪','凧','匂','俣','俵','栃','榊','畠',
            '蛍','噂','桜','広','図','価','拡','囲','渋','沢','縦','続','検','権','険','緑','訳','鉄',
            '歩','辺','売','駅','竜','暦','齢','円','児','毎','対','変','帰','帯','斎','壊','拠','処','従',
            '塀'
        };
    }
}
