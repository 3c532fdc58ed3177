/*
 * Styles the mod's UI after the game's own and keeps its text readable in every language. Capture
 * records a template button and the game's TMP font, and the Create methods copy that template or
 * build plain Unity UI objects whose text gets the captured font. EnsureFallbackFonts makes the
 * captured font cover the current language group: it either adds an already loaded asset to the
 * font's fallback table or queues an OS font, which TickSpecialFontCreation turns into a dynamic
 * asset, one per call. Room names go through EnqueueRoomCharsForPrebake and TickGlyphPreload,
 * which add their characters to dynamic fallbacks in small batches. All state is static.
 * CleanupOnUnload sets Unloaded, which makes the public entry points return early, and removes
 * only the fallbacks recorded in _added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace BigWalkPublicLobbies
{
    /// <summary>
    /// 模组界面的外观与字体：以原版「加入游戏」按钮为模板复制按钮、生成文字，
    /// 并给游戏字体挂上覆盖当前语言（以及房间名里出现的文字）的兜底字体。
    /// 兜底只挂在字体资产的 fallback 表上；卸载时只摘除自己挂上的，不销毁任何资产。
    /// </summary>
    internal static class UiStyle
    {
        /// <summary>
        /// Set only by CleanupOnUnload and never cleared here. After it is set, the creating
        /// methods return null and the ticks do nothing.
        /// </summary>
        public static bool Unloaded;

        public static readonly Color InkPrimary = new Color(0.96f, 0.94f, 0.89f, 1f);   // 浅色文字
        public static readonly Color AccentYellow = new Color(1f, 0.8f, 0.18f, 1f);     // 强调黄
        private static readonly Color ButtonFill = new Color(0.08f, 0.08f, 0.1f, 0.85f); // 无模板按钮的底色

        public static TMP_FontAsset Font;                 // 捕获到的游戏字体
        public static GameObject ButtonTextTemplate;      // 主菜单注入按钮的文字对象（PublicLobbyMod 设置）
        private static GameObject _buttonTemplate;        // 原版「加入游戏」按钮（外观模板）

        // Indexed by ModText.LangGroup (Latin, Chinese, Japanese, Korean, Russian): a short sample of
        // the group's own characters, and the OS fonts tried in order when no loaded asset has them.
        private static readonly string[] Samples =
        {
            "àéñöüßąłśğışřů", "公开房间搜索刷新加入返回密码公開房間搜尋", "公開ルーム検索更新参加戻る",
            "공개방검색새로고침참가", "ПубличныекомнатыОбновить",
        };
        /// <summary>
        /// Must have as many rows as Samples, in the same group order, since both are indexed by
        /// (int)group. A group past the end throws, and the callers' catch blocks log it.
        /// </summary>
        private static readonly string[][] OsCandidates =
        {
            new[] { "Arial", "DejaVu Sans" },
            new[] { "Microsoft YaHei", "Noto Sans CJK SC", "WenQuanYi Micro Hei" },
            new[] { "Yu Gothic", "Noto Sans CJK JP" },
            new[] { "Malgun Gothic", "Noto Sans CJK KR" },
            new[] { "Arial", "DejaVu Sans" },
        };
        /// <summary>
        /// The rows flattened with duplicates removed, so Arial and DejaVu Sans appear once.
        /// OsFontFor tries these after the current group's own names.
        /// </summary>
        private static readonly string[] AllOsCandidates = OsCandidates.SelectMany(c => c).Distinct().ToArray();

        private const int GlyphsPerFrame = 8;             // 每帧最多预载的字符数

        /// <summary>
        /// Together with _ensuredGroup this is a cache key: EnsureFallbackFonts does nothing while
        /// both still match the current font and group.
        /// </summary>
        private static TMP_FontAsset _ensuredFont;        // 已为哪个字体 / 语言分组选好兜底（null = 需重选）
        private static ModText.LangGroup _ensuredGroup;
        /// <summary>
        /// Each entry keeps the font it was added to, so unloading removes it from that table even
        /// after Font has changed.
        /// </summary>
        private static readonly List<(TMP_FontAsset owner, TMP_FontAsset fallback)> _added
            = new List<(TMP_FontAsset, TMP_FontAsset)>(); // 本模组挂上的兜底（卸载时只摘这些）
        private static readonly Queue<string> _pendingOsFonts = new Queue<string>();  // 待建资产的系统字体
        private static readonly Dictionary<string, UnityEngine.Font> _osFonts = new Dictionary<string, UnityEngine.Font>();
        /// <summary>
        /// Null until the first OsFont call, which fills it once. A name removed here is never
        /// returned by OsFont again.
        /// </summary>
        private static HashSet<string> _installed;        // 系统已装字体（建资产失败的会被移出）
        /// <summary>
        /// Contains is checked before every Enqueue, so each code point waits here at most once.
        /// </summary>
        private static readonly Queue<uint> _glyphQueue = new Queue<uint>();          // 待预载的房间字符（不重复）

        // ------------------------------------------------ 模板 / 字体捕获

        /// <summary>记下模板按钮（外观）与其文字的字体；template 为 null 时取屏幕上任一文字的字体。</summary>
        public static void Capture(GameObject template)
        {
            if (Unloaded) return;
            try
            {
                TMP_FontAsset found = null;
                // A given template always replaces the stored one, even when its font turns out to
                // be the one already captured.
                if (template != null)
                {
                    _buttonTemplate = template;
                    TMP_Text t = template.GetComponentInChildren<TMP_Text>(true);
                    if (t != null) found = t.font;
                }
                // The screen is searched only while no font is known, so Capture(null) never
                // replaces a captured font.
                if (found == null && Font == null) found = FindScreenFont();
                if (found == null || found == Font) return;

                Font = found;
                DebugLog.Info("[UI] 已捕获游戏字体: " + found.name + (template != null ? "（来自模板按钮）" : "（来自屏幕文字）"));
                // The new Font no longer matches _ensuredFont, so this call chooses fallbacks
                // afresh for it.
                EnsureFallbackFonts();
            }
            catch (Exception e) { DebugLog.Warn("[UI] 捕获模板按钮/字体失败: " + e.Message); }
        }

        // Any text's font, an active text's first.
        private static TMP_FontAsset FindScreenFont() => Resources.FindObjectsOfTypeAll<TMP_Text>()
            .Where(t => t != null && t.font != null).OrderByDescending(t => t.gameObject.activeInHierarchy)
            .Select(t => t.font).FirstOrDefault();

        // ------------------------------------------------ 控件

        /// <summary>复制模板按钮：新名字、全新 onClick（去掉原版持久调用 GoToJoinMenu）、给定文字。
        /// 没有模板时建一个朴素按钮。</summary>
        public static GameObject CreateTextButton(Transform parent, string name, string text, float size, Color color, Action onClick)
        {
            if (Unloaded || parent == null) return null;
            GameObject go = null;
            try
            {
                // The copy is activated because the template may be inactive, and Instantiate
                // keeps that state.
                if (_buttonTemplate != null)
                {
                    go = Object.Instantiate(_buttonTemplate, parent);
                    go.SetActive(true);
                }
                else
                {
                    // This plain button has a background and no listener; the onClick set below
                    // supplies the click.
                    go = CreateOverlayButton(parent, name, null, true);   // 无模板：朴素按钮
                    if (go == null) return null;
                }
                go.name = name;

                Button btn = go.GetComponent<Button>();
                if (btn == null) btn = go.AddComponent<Button>();
                // A fresh event: the copied persistent call would open the game's join menu.
                btn.onClick = new Button.ButtonClickedEvent();
                if (onClick != null) btn.onClick.AddListener(UiDelegates.Ua(onClick));
                btn.interactable = true;

                TMP_Text tmp = go.GetComponentInChildren<TMP_Text>(true);
                // A copy without any TMP text gets a stretched overlay label instead, and is
                // returned from here.
                if (tmp == null) { OverlayLabel(go, text, size, color); return go; }
                tmp.gameObject.SetActive(true);
                SetText(tmp, text, size, color);
                return go;
            }
            catch (Exception e) { DebugLog.Warn("[UI] 创建按钮失败（" + name + "）: " + e.Message); if (go != null) Object.Destroy(go); return null; }
        }

        /// <summary>在 target 的同级、紧挨其前（先画 = 在其下方）放一块色环：锚点/轴心与 target 相同、
        /// 同心，短边外径为 size（四周等宽外扩；size 不大于短边时四周各扩 size/2）。</summary>
        public static GameObject CreateRingBehind(GameObject target, Color color, float size)
        {
            if (Unloaded || target == null) return null;
            try
            {
                RectTransform trt = target.GetComponent<RectTransform>();
                if (trt == null) return null;
                var go = new GameObject(target.name + "Ring", typeof(RectTransform));
                go.transform.SetParent(trt.parent, false);
                // Taking the target's index pushes the target one place later, so the ring is
                // drawn first and sits under it.
                go.transform.SetSiblingIndex(trt.GetSiblingIndex());

                float shortSide = Math.Min(trt.rect.width, trt.rect.height);
                // Example: a 200x60 target with size 80 gives shortSide 60 and pad 20, so the ring
                // is 220x80, 10 wider on every side. With size 40 (not above 60), pad is 40, or 20
                // per side. A zero short side uses size as pad.
                float pad = size > shortSide && shortSide > 0f ? size - shortSide : size;
                var rt = go.GetComponent<RectTransform>();
                rt.anchorMin = trt.anchorMin;
                rt.anchorMax = trt.anchorMax;
                rt.pivot = trt.pivot;
                // Adding pad to sizeDelta widens the rect by pad whatever the anchors, because
                // sizeDelta is the size beyond the anchor span.
                rt.sizeDelta = trt.sizeDelta + new Vector2(pad, pad);
                // Same centre as the target whatever its pivot.
                rt.anchoredPosition = trt.anchoredPosition + (trt.pivot - new Vector2(0.5f, 0.5f)) * pad;
                rt.localScale = trt.localScale;

                Image img = go.AddComponent<Image>();
                img.color = color;
                img.raycastTarget = false;   // 不挡按钮点击
                return go;
            }
            catch (Exception e) { DebugLog.Warn("[UI] 创建按钮底环失败: " + e.Message); return null; }
        }

        /// <summary>透明（或带底色）的点击区域：RectTransform + Image + Button。</summary>
        public static GameObject CreateOverlayButton(Transform parent, string name, Action onClick, bool withBackground)
        {
            if (Unloaded || parent == null) return null;
            try
            {
                var go = new GameObject(name, typeof(RectTransform));
                go.transform.SetParent(parent, false);
                Image img = go.AddComponent<Image>();
                // Even the clear colour keeps raycastTarget on, so an invisible area still takes
                // clicks.
                img.color = withBackground ? ButtonFill : Color.clear;
                img.raycastTarget = true;   // 透明也要接收点击
                Button btn = go.AddComponent<Button>();
                btn.targetGraphic = img;
                if (onClick != null) btn.onClick.AddListener(UiDelegates.Ua(onClick));
                return go;
            }
            catch (Exception e) { DebugLog.Warn("[UI] 创建点击区域失败（" + name + "）: " + e.Message); return null; }
        }

        /// <summary>铺满按钮的居中标签。</summary>
        public static TMP_Text OverlayLabel(GameObject button, string text, float size, Color color)
        {
            if (Unloaded || button == null) return null;
            TMP_Text tmp = CreateLabel("Label", button.transform, text, size, TextAlignmentOptions.Center, color, false, 0f);
            if (tmp == null) return null;
            RectTransform rt = tmp.rectTransform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.pivot = new Vector2(0.5f, 0.5f);
            // Zero offsets with full anchors make the label fill the button exactly.
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            return tmp;
        }

        /// <summary>文字：复制 ButtonTextTemplate 后重设全部属性；无模板时新建 TextMeshProUGUI。</summary>
        public static TMP_Text CreateLabel(string name, Transform parent, string text, float size,
            TextAlignmentOptions alignment, Color color, bool wrap, float margin)
        {
            if (Unloaded || parent == null) return null;
            GameObject go = null;
            try
            {
                TMP_Text tmp = null;
                if (ButtonTextTemplate != null)
                {
                    go = Object.Instantiate(ButtonTextTemplate, parent);
                    go.SetActive(true);
                    tmp = go.GetComponent<TMP_Text>();
                    // A template copy without a TMP_Text is discarded, and go becomes null, so the
                    // branch below builds a new label.
                    if (tmp == null) { Object.Destroy(go); go = null; }   // 模板上没有文字组件：改为新建
                }
                if (go == null)
                {
                    go = new GameObject(name, typeof(RectTransform));
                    go.transform.SetParent(parent, false);
                    tmp = go.AddComponent<TextMeshProUGUI>();
                }
                go.name = name;
                SetText(tmp, text, size, color);
                tmp.alignment = alignment;
                tmp.enableWordWrapping = wrap;
                // One margin value is applied to all four sides.
                tmp.margin = new Vector4(margin, margin, margin, margin);
                return tmp;
            }
            catch (Exception e) { DebugLog.Warn("[UI] 创建文字失败（" + name + "）: " + e.Message); if (go != null) Object.Destroy(go); return null; }
        }

        /// <summary>给文字套上游戏字体（兜底字体挂在字体资产上，随之生效）。</summary>
        public static void ApplyFont(TMP_Text text)
        {
            if (text == null || Font == null) return;
            // The font is assigned only when it differs, which avoids re-setting a label that
            // already uses it.
            try { if (text.font != Font) text.font = Font; }
            catch (Exception e) { DebugLog.Warn("[UI] 设置字体失败: " + e.Message); }
        }

        // ------------------------------------------------ 兜底字体

        /// <summary>给游戏字体挂上覆盖当前语言分组的兜底：先找已加载且含样本字符的字体资产，
        /// 否则排队由系统字体创建动态资产（TickSpecialFontCreation 逐帧完成）。</summary>
        public static void EnsureFallbackFonts()
        {
            if (Unloaded) return;
            try
            {
                // If this call captures a font, Capture runs EnsureFallbackFonts itself. This
                // outer call then stops at the cache check, because that inner call has already
                // recorded the font.
                if (Font == null) Capture(null);   // 新捕获时 Capture 会再进入本方法
                if (Font == null) return;
                ModText.LangGroup group = ModText.CurrentGroup;
                if (_ensuredFont == Font && _ensuredGroup == group) return;
                // The choice is recorded before searching, so a font and group with no coverage is
                // searched, and warned about, only once until RefreshFontMapping or a new font.
                _ensuredFont = Font; _ensuredGroup = group;

                string sample = Samples[(int)group];
                // HasCharacter with both flags searches the fallbacks and lets dynamic assets add
                // missing glyphs. HasAll skips whitespace in the sample.
                if (HasAll(sample, c => Font.HasCharacter(c, true, true))) return;   // 游戏字体（含兜底）已覆盖
                foreach (var asset in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
                {
                    // The first loaded asset that covers the whole sample wins, even if it is not
                    // the closest match.
                    if (asset == null || asset == Font || !HasAll(sample, c => asset.HasCharacter(c, true, true))) continue;
                    AddFallback(asset, "已加载字体，语言分组 " + group);
                    return;
                }
                foreach (var name in OsCandidates[(int)group])
                {
                    UnityEngine.Font os = OsFont(name);
                    if (os == null || !HasAll(sample, os.HasCharacter)) continue;
                    DebugLog.Debug("[UI] 语言分组 " + group + " 无已加载字体可用，排队由系统字体创建: " + name);
                    // Only queued here: the asset is built and hung on the font by a later
                    // TickSpecialFontCreation.
                    QueueOsFont(name);
                    return;
                }
                DebugLog.Warn("[UI] 找不到覆盖语言分组 " + group + " 的字体（已加载资产与系统字体均无），该语言文字可能显示为方框");
            }
            catch (Exception e) { DebugLog.Warn("[UI] 准备兜底字体失败: " + e.Message); }
        }

        /// <summary>语言切换：忘掉当前分组的选择，下次 EnsureFallbackFonts 重新选（已建资产保留、可复用）。</summary>
        public static void RefreshFontMapping() { _ensuredFont = null; }

        /// <summary>每帧最多由一个待建系统字体做出动态资产（建过的直接复用），挂到游戏字体的兜底表。</summary>
        public static void TickSpecialFontCreation()
        {
            // While Font is null the queue is left untouched, so pending names wait for a captured
            // font.
            if (Unloaded || _pendingOsFonts.Count == 0 || Font == null) return;
            string name = _pendingOsFonts.Dequeue();
            try
            {
                // An asset already made from this OS font, such as one from before a reload, is
                // reused instead of building another.
                TMP_FontAsset asset = FindOsAsset(name);
                if (asset == null)
                {
                    UnityEngine.Font source = OsFont(name);
                    asset = source != null ? TMP_FontAsset.CreateFontAsset(source) : null;
                    if (asset == null) throw new InvalidOperationException("CreateFontAsset 返回 null");
                    DebugLog.Info("[UI] 已由系统字体创建动态字体资产: " + asset.name);
                }
                AddFallback(asset, "系统字体 " + name);
            }
            catch (Exception e)
            {
                // With the name gone from _installed, OsFont returns null for it, so neither
                // EnsureFallbackFonts nor OsFontFor picks it again.
                _installed?.Remove(name);   // 不再选用、不再重试
                DebugLog.Warn("[UI] 由系统字体 " + name + " 创建动态字体资产失败: " + e.Message);
            }
        }

        /// <summary>排队游戏字体（含兜底）还没有的房间字符，由 TickGlyphPreload 分帧预载。</summary>
        public static void EnqueueRoomCharsForPrebake(IEnumerable<uint> codePoints)
        {
            if (Unloaded || codePoints == null) return;
            try
            {
                foreach (var cp in codePoints)
                {
                    if (cp < 0x80 || _glyphQueue.Contains(cp)) continue;   // ASCII 游戏字体必有
                    // HasGlyph only checks, adding nothing. Without a captured font every
                    // non-ASCII point is queued, to be handled once a font exists.
                    if (Font == null || !HasGlyph(Font, cp, 0)) _glyphQueue.Enqueue(cp);
                }
            }
            catch (Exception e) { DebugLog.Warn("[UI] 房间文字排队预载失败: " + e.Message); }
        }

        /// <summary>每帧取至多 GlyphsPerFrame 个排队字符，加进源字体覆盖它们的动态兜底；还没有这样的兜底时
        /// 排队创建覆盖它们的系统字体（所有分组的候选），字符留到下一轮。</summary>
        public static void TickGlyphPreload()
        {
            if (Unloaded || _glyphQueue.Count == 0 || Font == null) return;
            try
            {
                var batch = new List<uint>();
                while (batch.Count < GlyphsPerFrame && _glyphQueue.Count > 0) batch.Add(_glyphQueue.Dequeue());

                uint[] missing = batch.ToArray();
                var table = Font.fallbackFontAssetTable;
                // Only dynamic fallbacks can take new characters. Each one gets what the previous
                // ones could not add, and the loop stops once nothing is left.
                for (int i = 0; table != null && i < table.Count && missing.Length > 0; i++)
                {
                    TMP_FontAsset fb = table[i];
                    if (fb == null || fb.atlasPopulationMode != AtlasPopulationMode.Dynamic) continue;
                    fb.TryAddCharacters(missing, out uint[] still);
                    // A null remainder is taken to mean that every character was added.
                    missing = still ?? new uint[0];
                }

                foreach (var cp in missing)
                {
                    string os = OsFontFor(cp);
                    // A point goes back to the end of the queue when its OS font is pending or
                    // newly queued. If QueueOsFont returns false, the font's asset is already a
                    // fallback and could not add the point, so the point is dropped.
                    if (os != null && QueueOsFont(os)) _glyphQueue.Enqueue(cp);   // 等字体建好再试
                    else DebugLog.Debug("[UI] 没有能显示 U+" + cp.ToString("X4") + " 的字体，放弃预载");
                }
            }
            catch (Exception e) { DebugLog.Warn("[UI] 房间文字预载失败: " + e.Message); }
        }

        /// <summary>字符串的码位（代理对算一个）。</summary>
        public static IEnumerable<uint> CodePoints(string s)
        {
            if (string.IsNullOrEmpty(s)) yield break;
            for (int i = 0; i < s.Length; i++)
            {
                // Only a high surrogate followed by a low one is combined, and ++i skips the low
                // half. A lone surrogate is yielded as its own char value.
                bool pair = char.IsHighSurrogate(s[i]) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]);
                yield return pair ? (uint)char.ConvertToUtf32(s[i], s[++i]) : s[i];
            }
        }

        /// <summary>卸载：置 Unloaded，摘除本模组挂上的兜底，丢弃队列与模板；不销毁任何资产。</summary>
        public static void CleanupOnUnload()
        {
            Unloaded = true;
            int removed = 0;
            try
            {
                // Remove returns false for a fallback already taken off the table, so only real
                // removals are counted.
                foreach (var (owner, fallback) in _added)
                    if (owner != null && owner.fallbackFontAssetTable != null && owner.fallbackFontAssetTable.Remove(fallback))
                        removed++;
            }
            catch (Exception e) { DebugLog.Warn("[UI] 摘除兜底字体失败: " + e.Message); }
            // Only references are dropped here. Dynamic assets made from OS fonts stay loaded, and
            // FindOsAsset can find them after a reload.
            _added.Clear(); _pendingOsFonts.Clear(); _glyphQueue.Clear(); _osFonts.Clear();
            _installed = null;
            _ensuredFont = null;
            _buttonTemplate = ButtonTextTemplate = null;
            Font = null;
            DebugLog.Info("[UI] 界面样式已清理：摘除兜底字体 " + removed + " 个，丢弃队列与模板（未销毁任何资产）");
        }

        // ------------------------------------------------ 内部工具

        private static void SetText(TMP_Text tmp, string text, float size, Color color)
        {
            ApplyFont(tmp);
            tmp.enabled = true;
            // Null text becomes an empty string.
            tmp.text = text ?? "";
            tmp.fontSize = size;
            tmp.color = color;
            tmp.raycastTarget = false;   // 文字不挡点击
        }

        private static void AddFallback(TMP_FontAsset asset, string why)
        {
            // Reads Font before any check, so it needs a captured font; every caller checks Font
            // first.
            var table = Font.fallbackFontAssetTable;
            // Already present assets are skipped, so each pair enters _added once, and a font
            // without a table gets nothing.
            if (asset == null || asset == Font || table == null || table.Contains(asset)) return;
            table.Add(asset);
            _added.Add((Font, asset));
            DebugLog.Info("[UI] 已为游戏字体 " + Font.name + " 添加兜底字体 " + asset.name + "（" + why + "）");
        }

        /// <summary>
        /// True for an empty or whitespace-only sample.
        /// </summary>
        private static bool HasAll(string sample, Func<char, bool> has) => sample.All(c => char.IsWhiteSpace(c) || has(c));

        // In the asset or a fallback's table already, without adding anything (depth-limited
        // against fallback cycles).
        private static bool HasGlyph(TMP_FontAsset asset, uint cp, int depth)
        {
            // Depth 0 to 4 allows five levels of fallback tables and stops a cycle of tables from
            // recursing forever.
            if (asset == null || depth > 4) return false;
            if (asset.HasCharacter((int)cp)) return true;
            var table = asset.fallbackFontAssetTable;
            for (int i = 0; table != null && i < table.Count; i++)
                if (HasGlyph(table[i], cp, depth + 1)) return true;
            return false;
        }

        // The OS font by name, made once and kept: the probe for coverage and the source of its asset.
        private static UnityEngine.Font OsFont(string name)
        {
            if (_installed == null)
            {
                _installed = new HashSet<string>();
                // If the list cannot be read, the set stays empty and every later OsFont call
                // returns null.
                try { _installed.UnionWith(UnityEngine.Font.GetOSInstalledFontNames()); }
                catch (Exception e) { DebugLog.Warn("[UI] 读取系统字体列表失败: " + e.Message); }
            }
            if (!_installed.Contains(name)) return null;
            UnityEngine.Font font;
            if (!_osFonts.TryGetValue(name, out font) || font == null)
                _osFonts[name] = font = UnityEngine.Font.CreateDynamicFontFromOSFont(name, 90);
            return font;
        }

        // An OS font that has the character: the current group's candidates first, then all others.
        private static string OsFontFor(uint cp)
        {
            // Points above 0xFFFF never get an OS font and are dropped by TickGlyphPreload.
            if (cp > 0xFFFF) return null;   // Font.HasCharacter 只收 char
            // The current group's names come first and may be tried again in the full list; the
            // first font with the character wins.
            foreach (var name in OsCandidates[(int)ModText.CurrentGroup].Concat(AllOsCandidates))
            {
                UnityEngine.Font font = OsFont(name);
                if (font != null && font.HasCharacter((char)cp)) return name;
            }
            return null;
        }

        // A dynamic asset already made from this OS font (also one from before a reload).
        private static TMP_FontAsset FindOsAsset(string name) => Resources.FindObjectsOfTypeAll<TMP_FontAsset>().FirstOrDefault(a =>
            a != null && a.atlasPopulationMode == AtlasPopulationMode.Dynamic && a.sourceFontFile != null && a.sourceFontFile.name == name);

        // True while the font's asset is still to be hung on the game font (queued now or before).
        private static bool QueueOsFont(string name)
        {
            if (_pendingOsFonts.Contains(name)) return true;
            TMP_FontAsset asset = FindOsAsset(name);
            // False when that OS font's asset already hangs on the game font, so the caller has
            // nothing to wait for.
            if (asset != null && Font.fallbackFontAssetTable != null && Font.fallbackFontAssetTable.Contains(asset)) return false;
            _pendingOsFonts.Enqueue(name);
            return true;
        }
    }
}
