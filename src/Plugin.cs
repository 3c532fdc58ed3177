/*
 * BepInEx IL2CPP entry point plus the persistent MonoBehaviour that drives the mod each frame.
 * Load binds the config entries into ModState statics and keeps them in step through
 * SettingChanged handlers. It then attaches PublicLobbyMod, creates a Harmony instance and applies
 * each patch in its own try, and creates the panel hidden. Unload reverses this in one guarded
 * pass. PublicLobbyMod ticks the panel, password sync and auto-fill every frame, handles ESC and
 * the F5 key, and keeps retrying on timers to inject the main-menu button and the host-page switch
 * until the game's menus exist. The host-page switch is only injected after the main button has
 * set UiStyle.ButtonTextTemplate.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using UnityEngine;

namespace BigWalkPublicLobbies
{
    [BepInPlugin(GUID, Name, Version)]
    public class Plugin : BasePlugin
    {
        /// <summary>
        /// GUID is also the Harmony id, so UnpatchSelf in Unload removes only the patches made
        /// under this id.
        /// </summary>
        public const string GUID = "com.bigwalk.publiclobbies";
        public const string Name = "BigWalk Public Lobbies";
        public const string Version = "1.7.0";

        /// <summary>
        /// Shared logger, set at the start of Load; null before Load runs.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;

        private Harmony _harmony;

        public override void Load()
        {
            Log = base.Log;
            UiStyle.Unloaded = false; // reload 后必须重置此静态（否则静默不挂载）
            var verbose = Config.Bind("Debug", "Verbose", false,
                "打印详细诊断日志（EOS 搜索、UI 结构探测、布局等）");
            // Read once here, then kept current by the SettingChanged handler, so toggling Verbose
            // takes effect without a restart.
            DebugLog.Verbose = verbose.Value;
            verbose.SettingChanged += (s, e) => { DebugLog.Verbose = verbose.Value; };

            var taggedRounds = Config.Bind("Search", "TaggedRounds", 1,
                "一次刷新执行的定向搜索（模组房 bwpl_open）轮数：单轮上限 200，模组房总数远小于 200，1 轮即全量，"
                + "多轮仅容错；0 = 关闭搜索（不发任何请求，立即显示空列表）；最大 10（过大会单帧连发触发 EOS 限流）");
            // Clamped on load and on every change, so a hand-edited value of 25 becomes 10 and -3
            // becomes 0.
            ModState.TaggedRounds = NormalizeTaggedRounds(taggedRounds.Value);
            taggedRounds.SettingChanged += (_, _) =>
                ModState.TaggedRounds = NormalizeTaggedRounds(taggedRounds.Value);

            // 房间标签/公开密码由 config 开关控制（默认开启：任何玩家建房
            // 都会公开本房间密码 = EOS 公开属性）。改法：建房页（「建立主机」
            // 选择页/确认页）左侧的「模组房标签」开关（立即生效，并把新状态
            // 写回本项、落盘到 cfg，下次启动仍生效），或直接改 config。
            ModState.EnableRoomTagEntry = Config.Bind("Mod", "EnableRoomTag", true,
                "建房时给房间打模组房标签并公开当前房间密码（EOS Lobby 公开属性 "
                + "bwpl_open=\"1\" / bwpl_password）。默认开启。"
                + "注意：密码是公开元数据，任何能搜到该房间的客户端都可读"
                + "（仅省去手动输入，加入仍需原版密码验证），不要使用你在别处"
                + "复用的密码。关闭方式：建房页（「建立主机」选择页/确认页）左侧"
                + "的「模组房标签」开关（立即生效，并把新状态写回本项、落盘到 "
                + "cfg，下次启动仍生效），或直接改本项。关闭后不再打标签、改密"
                + "也不再同步；已发布到当前房间的属性不追溯移除（重开房间即消失）。");
            // The entry itself is kept in ModState so ToggleRoomTag can write back to it;
            // EnableRoomTag is the plain bool the rest of the code reads.
            ModState.EnableRoomTag = ModState.EnableRoomTagEntry.Value;
            // BepInEx raises SettingChanged when Value is set to a different value, so a click on
            // the host-page switch, which writes the entry, also reaches this handler and logs the
            // new privacy state. The text refresh is only flagged here and runs in the next
            // Update.
            ModState.EnableRoomTagEntry.SettingChanged += (s, e) =>
            {
                ModState.EnableRoomTag = ModState.EnableRoomTagEntry.Value;
                // 配置改写时刷新建房页开关显示文本
                PublicLobbyMod.RefreshHostSwitchFromConfig();
                LogPrivacyState();
            };

            var devMode = Config.Bind("Dev", "DevMode", false,
                "开发者选项：开启后在任意场景按 F5 打开/关闭「公开房间」，用于测试自己的房间是否被识别为模组房");
            ModState.DevMode = devMode.Value;
            devMode.SettingChanged += (s, e) =>
            {
                ModState.DevMode = devMode.Value;
            };

            // 自动填入原版密码页：从本模组「公开房间」列表加入带公开密码的
            // 房间时，密码页自动填好（只填入、不提交，仍由玩家点原版确认
            // 按钮加入）。密码本就是公开数据（列表已经显示），自动填只是
            // 省去手动输入，默认开启。
            var autoFill = Config.Bind("Join", "AutoFillPassword", true,
                "从「公开房间」列表加入带公开密码（bwpl_password）的房间时，自动把该密码"
                + "填进原版密码页：只填入不提交，仍由你点原版确认按钮加入（可先核对/修改）。"
                + "密码本就显示在列表里，此项仅省去手动输入；认证流程与原版完全一致。"
                + "关闭后密码页保持空白，需手动输入");
            ModState.AutoFillPassword = autoFill.Value;
            autoFill.SettingChanged += (s, e) => { ModState.AutoFillPassword = autoFill.Value; };

            // Update reads ModState.Panel through null checks because the panel is only created
            // further down in this method.
            AddComponent<PublicLobbyMod>();

            // If construction throws, _harmony stays null and all four patch and check steps are
            // skipped, while the component and panel are still set up.
            try { _harmony = new Harmony(GUID); }
            catch (System.Exception e) { DebugLog.Error("Harmony 实例创建失败: " + e); }
            // Each patch step has its own try, so one failing patch does not stop the others from
            // being applied.
            if (_harmony != null)
            {
                // 建房时把 EOS Lobby 设成模组房并发布公开密码
                try { RoomTagPatch.ApplyRoomTagWrite(_harmony); }
                catch (System.Exception e) { DebugLog.Error("建房写标签 patch 初始化失败: " + e); }
                // 房主改密码时刷新对应 EOS Lobby 的公开密码属性
                try { RoomTagPatch.ApplyPasswordSync(_harmony); }
                catch (System.Exception e) { DebugLog.Error("改密同步 patch 初始化失败: " + e); }
                // 从本模组列表加入公开房间时，自动把公开密码填进原版
                // 密码页（只填入不提交，仍由玩家点原版确认按钮加入）
                try { PasswordAutoFill.Apply(_harmony); }
                catch (System.Exception e) { DebugLog.Error("密码自动填入 patch 初始化失败: " + e); }
                // 启动期检查本模组依赖的游戏成员
                try { RoomTagPatch.CheckGameDependencies(); }
                catch (System.Exception e) { DebugLog.Error("启动期依赖自检失败: " + e); }
            }

            // Created hidden; it is opened later by the main-menu button or by F5 in dev mode.
            ModState.Panel = new PublicLobbyPanel();
            ModState.Panel.Hide();

            DebugLog.Info($"{Name} v{Version} 已加载（Verbose 日志={DebugLog.Verbose}）。");
            // Logged at load as well as on every EnableRoomTag change, so the log always shows
            // whether the room password is being published.
            LogPrivacyState();
        }

        public override bool Unload()
        {
            // A single try covers every step, so an exception in one skips the remaining cleanup,
            // which is then only logged.
            try
            {
                UiStyle.CleanupOnUnload();
                _harmony?.UnpatchSelf();
                DebugLog.Info("[模组] 卸载清理中（作废密码 / 回收句柄 / 摘除字体注册；不销毁任何资产）…");
                RoomPasswordSync.CleanupOnUnload();
                PasswordAutoFill.Clear();           // 作废待填密码，防止驻留内存
                ModState.Panel?.Destroy();
                LobbyScanner.ReleaseCarrierOnUnload();
                DebugLog.Info("[模组] 卸载清理完成（无异常）");
            }
            catch (System.Exception e)
            {
                DebugLog.Warn("Unload 清理失败: " + e.Message); // 吞异常，保证仍 return true
            }
            // Returns true whether or not cleanup threw.
            return true;
        }

        private static void LogPrivacyState()
        {
            if (ModState.EnableRoomTag)
                DebugLog.Info("[模组] 模组房标签=开启（默认）：建房时会公开本房间的密码"
                              + "（EOS 公开属性，任何搜索者可读）——不想公开请在建房页关闭"
                              + "「模组房标签」开关，或把 config 里 [Mod] EnableRoomTag 改为 false。");
            else
                DebugLog.Info("[模组] 模组房标签=关闭：你的房间不会出现在别人的「公开房间」列表里"
                              + "（当前房间已发布的属性不会追溯移除，重开房间即消失）。"
                              + "想让模组玩家看到你的房间：建房页打开「模组房标签」开关，"
                              + "或把 config 里 [Mod] EnableRoomTag 改为 true。");
        }

        // TaggedRounds 范围夹紧：0 = 关闭搜索；正数上限 10（过大会单帧连发触发 EOS 限流）。
        private static int NormalizeTaggedRounds(int value)
        {
            // Example: 0 stays 0 (search off), 4 stays 4, 11 becomes 10.
            if (value < 0) return 0;
            if (value > 10) return 10;
            return value;
        }
    }

    /// <summary>
    /// 模组的常驻组件：每帧驱动面板与同步逻辑，
    /// 在主菜单注入「公开房间」按钮，在建房页注入模组房标签开关。
    /// </summary>
    public class PublicLobbyMod : MonoBehaviour
    {
        /// <summary>
        /// Cached TitleMenu; once the scene replaces it, Unity's null check turns true and
        /// UpdateCore searches again at most every 0.5 s.
        /// </summary>
        private TitleMenu _titleMenu;
        private bool _buttonInjected;
        private GameObject _buttonTemplate;
        private GameObject _injectedButton;
        private TMPro.TMP_Text _injectedTmp; // 主菜单按钮标签：仅变化时重写（绝不每帧写 text）
        /// <summary>
        /// Time.time before which no new TitleMenu search is made.
        /// </summary>
        private float _titleRetryTime;
        /// <summary>
        /// Time.time before which no new template-button search is made.
        /// </summary>
        private float _templateRetryTime;

        // host 页「模组房标签」开关（点击切换配置并写回 ConfigEntry）
        private GameObject _hostSwitchGo;
        /// <summary>
        /// True only when both pages below have been injected; the two flags after it track the
        /// select page and the confirm page separately.
        /// </summary>
        private bool _hostSwitchInjected;                 // 两页均已注入
        private bool _hostSwitchSelInjected;
        private bool _hostSwitchHcInjected;
        /// <summary>
        /// Static because RefreshHostSwitchFromConfig is static and is called from Plugin's config
        /// handler without an instance.
        /// </summary>
        private static bool _hostTextDirty;               // 配置改写要求刷新
        /// <summary>
        /// Next Time.time at which the "host pages not found" warning may be logged again, limiting
        /// it to once per 10 s.
        /// </summary>
        private float _hostSwitchLogTime;
        /// <summary>
        /// Next Time.time at which the host pages are searched for, limiting searches to once per
        /// second.
        /// </summary>
        private float _hostSwitchFindTime;
        private bool _fontKickDone;                       // 字体兜底只做一次
        /// <summary>
        /// Labels created on both host pages; they are rewritten on toggle and language change and
        /// emptied when the switch button is destroyed.
        /// </summary>
        private readonly System.Collections.Generic.List<TMPro.TMP_Text> _hostSwitchTmps
            = new System.Collections.Generic.List<TMPro.TMP_Text>();
        private readonly System.Collections.Generic.List<TMPro.TMP_Text> _hostTipTmps
            = new System.Collections.Generic.List<TMPro.TMP_Text>();

        private void Update()
        {
            // An exception only skips the rest of this frame; the component keeps running and
            // tries again next frame.
            try { UpdateCore(); }
            catch (System.Exception e) { DebugLog.Warn("[模组] Update 异常（已隔离，本帧跳过）: " + e.Message); }
        }

        private void UpdateCore()
        {
            // After unload has set this flag, the component does nothing; Load resets it to false.
            if (UiStyle.Unloaded) return;

            // 一次性：准备兜底字体
            if (!_fontKickDone)
            {
                // Set before the call so a throw in EnsureFallbackFonts is not retried every
                // frame.
                _fontKickDone = true;
                UiStyle.EnsureFallbackFonts();
            }
            // 配置改写后在主线程刷新建房开关显示文本
            if (_hostTextDirty)
            {
                // Cleared first; if no switch exists yet the request is dropped, and the labels
                // get current text when they are created.
                _hostTextDirty = false;
                if (_hostSwitchGo != null) RefreshHostSwitchText();
            }
            // 语言切换 → 刷新全部界面
            if (ModText.Poll())
            {
                // Runs only on frames where ModText.Poll returns true; fonts are remapped before
                // any text is rewritten.
                try
                {
                    UiStyle.RefreshFontMapping();
                    UiStyle.EnsureFallbackFonts();
                    ModState.Panel?.RefreshAllTexts(forceDesc: true);
                    RefreshMainButtonText();
                    RefreshHostSwitchText();
                }
                catch (System.Exception e) { DebugLog.Warn("[UI] 语言切换刷新异常: " + e.Message); }
            }

            UiStyle.TickSpecialFontCreation();
            UiStyle.TickGlyphPreload();

            // These ticks run every frame, whatever menu is showing and whether or not the button
            // was injected.
            if (ModState.Panel != null) ModState.Panel.Tick();
            RoomPasswordSync.Tick(); // 房主改密码后的 EOS 元数据刷新
            PasswordAutoFill.Tick(); // 自动填入预置到期 → 作废（防过期密码被后续密码页吃掉）

            // ESC 关闭面板
            if (ModState.Panel != null && ModState.Panel.IsShown && Input.GetKeyDown(KeyCode.Escape))
                ModState.Panel.Hide();

            // 开发者选项 F5：切换面板（无菜单按钮可点也能看）
            if (ModState.DevMode && Input.GetKeyDown(KeyCode.F5))
            {
                // F5 toggles: hides the panel if shown, otherwise shows it.
                if (ModState.Panel != null && ModState.Panel.IsShown)
                {
                    DebugLog.Info("[模组] 开发者模式：F5 关闭公开房间");
                    ModState.Panel.Hide();
                }
                else
                {
                    DebugLog.Info("[模组] 开发者模式：F5 打开公开房间");
                    ModState.Panel?.Show();
                }
            }

            // host 页「模组房标签」开关注入（独立于主按钮注入）
            UpdateHostSwitch();

            // Once injected, every later frame returns here without any scene search; destroying
            // the button (Unity null) resets the flags so the search restarts next frame.
            if (_buttonInjected)
            {
                // 不每帧找 TitleMenu（避免每帧全场景扫描）；主菜单丢失时仅清标记以便重新注入
                if (_injectedButton == null)
                {
                    _buttonInjected = false;
                    _injectedTmp = null;
                    // Cleared because it pointed at the destroyed button's text object, and
                    // UpdateHostSwitch waits for it to be set again.
                    UiStyle.ButtonTextTemplate = null;
                }
                return;
            }

            // 1) 主菜单控制器（限频）
            if (_titleMenu == null)
            {
                // Throttle: a failed search at Time.time 10.2 means the next try is not before
                // 10.7.
                if (Time.time < _titleRetryTime) return;
                _titleRetryTime = Time.time + 0.5f;
                _titleMenu = FindObjectOfType<TitleMenu>();
                if (_titleMenu == null)
                {
                    // Clears the shared references so other code does not keep using a menu that
                    // no longer exists.
                    ModState.TitleMenu = null;
                    ModState.StartButtons = null;
                    return;
                }
            }
            ModState.TitleMenu = _titleMenu;

            if (ModState.StartButtons == null)
            {
                // Searched once per frame while still null and not throttled; the result is only
                // stored when found.
                Transform sb = ModText.FindChildByName(_titleMenu.transform, "StartButtons");
                if (sb != null) ModState.StartButtons = sb.gameObject;
            }

            // 2) 「加入游戏」按钮作为外观模板
            if (_buttonTemplate == null)
            {
                if (Time.time < _templateRetryTime) return;
                // Template search is throttled to once per second while it keeps failing.
                _templateRetryTime = Time.time + 1f;
                try { _buttonTemplate = FindJoinMenuButton(_titleMenu); }
                catch (System.Exception e)
                {
                    DebugLog.Warn("[模组] 查找「加入游戏」模板按钮失败: " + e.Message);
                    _buttonTemplate = null;
                }
            }
            if (_buttonTemplate == null) return;

            TryInjectButton();
        }

        /// <summary>
        /// 找到原版「加入游戏」按钮（持久调用 TitleMenu.GoToJoinMenu）；
        /// 找不到时任取一个激活的按钮。
        /// </summary>
        private static GameObject FindJoinMenuButton(TitleMenu titleMenu)
        {
            // Passing true includes inactive buttons, so the join button is found even while its
            // page is hidden.
            var buttons = titleMenu.GetComponentsInChildren<UnityEngine.UI.Button>(true);

            foreach (var b in buttons)
            {
                try
                {
                    if (b.onClick == null) continue;
                    if (b.onClick.GetPersistentEventCount() == 0) continue;
                    // Only the first persistent listener (index 0) is inspected, and its target
                    // must cast to TitleMenu.
                    if (b.onClick.GetPersistentMethodName(0) == "GoToJoinMenu")
                    {
                        UnityEngine.Object t = b.onClick.GetPersistentTarget(0);
                        // TryCast is the IL2CPP interop cast; it yields null when the target is
                        // not a TitleMenu.
                        if (t != null && t.TryCast<TitleMenu>() != null)
                            return b.gameObject;
                    }
                }
                catch (System.Exception e)
                {
                    // 单个按钮读事件失败不影响其余按钮（宽捕获）
                    string n = b != null ? b.name : "?";
                    DebugLog.Debug("[模组] 读取按钮持久事件失败（" + n + "）: " + e.Message);
                }
            }

            // 兜底：任取一个激活的按钮做外观模板
            foreach (var b in buttons)
            {
                // activeSelf checks the button's own flag, not whether its parents are active;
                // null is returned if no button is active.
                if (b.gameObject.activeSelf) return b.gameObject;
            }
            return null;
        }

        private void TryInjectButton()
        {
            // 按钮材质镜像 + 共享文字模板
            UiStyle.Capture(_buttonTemplate);
            // Capture runs first so the new button copies the template's look; the click lambda
            // reads ModState.Panel when clicked, not when created.
            GameObject inst = UiStyle.CreateTextButton(_titleMenu.transform, "PublicLobbiesButton",
                ModText.T("title"), 36f, UiStyle.InkPrimary,
                () => ModState.Panel.Show());
            // _buttonInjected stays false, so the whole injection is retried on the next frame.
            if (inst == null) { DebugLog.Error("创建主菜单「公开房间」按钮失败"); return; }

            _injectedButton = inst;
            _injectedTmp = inst.GetComponentInChildren<TMPro.TMP_Text>(true);
            // Setting ButtonTextTemplate is what lets UpdateHostSwitch proceed, so the host-page
            // switch is only injected after this button exists.
            if (_injectedTmp != null) UiStyle.ButtonTextTemplate = _injectedTmp.gameObject;

            // 右侧中部锚点，固定尺寸与偏移；按钮下方加一圈黄环
            var rt = inst.GetComponent<RectTransform>();
            if (rt != null)
            {
                // Anchor and pivot sit at the parent's right-middle, so (-230, -60) places the
                // button's right edge 230 units left of that edge and 60 units below the vertical
                // centre.
                rt.anchorMin = new Vector2(1f, 0.5f);
                rt.anchorMax = new Vector2(1f, 0.5f);
                rt.pivot = new Vector2(1f, 0.5f);
                rt.sizeDelta = new Vector2(320f, 76f);
                rt.anchoredPosition = new Vector2(-230f, -60f);
            }
            UiStyle.CreateRingBehind(inst, UiStyle.AccentYellow, 116f);

            _buttonInjected = true;
            DebugLog.Info("[模组] 已注入「公开房间」按钮（右侧，挂在 TitleMenu 下）");
        }

        /// <summary>主菜单按钮标签文字刷新（语言切换用）——绝不每帧写</summary>
        private void RefreshMainButtonText()
        {
            if (_injectedTmp != null)
            {
                UiStyle.ApplyFont(_injectedTmp);
                _injectedTmp.text = ModText.T("title");
            }
        }

        // ------------------------------------------------ host 页开关（建房页）

        /// <summary>在建房选择页与确认页注入模组房标签开关（点击切换开/关）
        /// 及其说明文字。</summary>
        private void UpdateHostSwitch()
        {
            // Nothing is done until the main menu has been found.
            if (_titleMenu == null) return;

            // 场景重建时（_hostSwitchGo 被销毁 → unity null）重置，触发重注入
            if (_hostSwitchGo == null)
            {
                // _hostSwitchGo is the first switch button created, so only its destruction resets
                // all three flags and both label lists.
                _hostSwitchInjected = false;
                _hostSwitchSelInjected = false;
                _hostSwitchHcInjected = false;
                _hostSwitchTmps.Clear();
                _hostTipTmps.Clear();
            }
            if (_hostSwitchInjected) return;
            if (UiStyle.ButtonTextTemplate == null)
            {
                // TMP 模板由主按钮注入时捕获；没有它时仅准备兜底字体
                if (UiStyle.Font == null) UiStyle.Capture(null);
                return;
            }
            // Throttle: at most one search for the host pages per second.
            if (Time.time < _hostSwitchFindTime) return;
            _hostSwitchFindTime = Time.time + 1f;

            try
            {
                // Passing true includes inactive objects, so both host pages are found before the
                // player opens them.
                HostMenuSelect sel     = FindObjectOfType<HostMenuSelect>(true);
                HostMenuConfirm confirm = FindObjectOfType<HostMenuConfirm>(true);
                if (sel == null && confirm == null)
                {
                    if (Time.time > _hostSwitchLogTime)
                    {
                        _hostSwitchLogTime = Time.time + 10f;
                        DebugLog.Warn("[模组] 未找到 HostMenuSelect/HostMenuConfirm（主菜单未就绪？），等待重试");
                    }
                    return;
                }
                // Each page is injected once; if only one page is found, its flag is set and the
                // search repeats each second until the other appears.
                if (sel != null && sel.gameObject != null && !_hostSwitchSelInjected)
                {
                    InjectHostSwitch(sel.transform);
                    _hostSwitchSelInjected = true;
                }
                if (confirm != null && confirm.gameObject != null && !_hostSwitchHcInjected)
                {
                    InjectHostSwitch(confirm.transform);
                    _hostSwitchHcInjected = true;
                }
                _hostSwitchInjected = _hostSwitchSelInjected && _hostSwitchHcInjected;
                if (_hostSwitchInjected)
                    DebugLog.Info("[模组] 已在「建立主机」页（选择页+确认页）左侧注入模组房标签开关");
            }
            catch (System.Exception e)
            {
                // fail-safe：注入失败 = 开关缺失，配置仍正常工作
                DebugLog.Warn("[模组] 注入「建立主机」标签开关失败: " + e.Message);
            }
        }

        private void InjectHostSwitch(Transform parent)
        {
            // 开关按钮：点击 = 翻转值并落盘
            GameObject btn = UiStyle.CreateOverlayButton(parent, "RoomTagToggle",
                ToggleRoomTag, false);
            if (btn == null) return;

            RectTransform rt = btn.GetComponent<RectTransform>();
            if (rt != null)
            {
                // 左侧位置（父级锚点内的相对坐标）
                rt.anchorMin = new Vector2(0.03f, 0.52f);
                rt.anchorMax = new Vector2(0.17f, 0.58f);
                rt.offsetMin = Vector2.zero;
                rt.offsetMax = Vector2.zero;
                rt.pivot = new Vector2(0.5f, 0.5f);
            }

            TMPro.TMP_Text lbl = UiStyle.OverlayLabel(btn,
                ModText.T(ModState.EnableRoomTag ? "tag_on" : "tag_off"),
                30f, UiStyle.InkPrimary);
            // A label that failed to create is not tracked, so it is never refreshed.
            if (lbl != null) _hostSwitchTmps.Add(lbl);
            else DebugLog.Warn("[模组] host 开关标签文本创建失败（OverlayLabel 返回 null）");

            // 说明文字（开关下方）
            TMPro.TMP_Text tip = UiStyle.CreateLabel("RoomTagTip", parent,
                ModText.T("tag_tip"), 30f,
                TMPro.TextAlignmentOptions.Left,
                UiStyle.InkPrimary, true, 8f);
            if (tip == null) { DebugLog.Warn("[模组] host 开关提示文本创建失败（CreateLabel 返回 null）"); }
            else
            {
                // Overflow lets the tip text run past its box instead of being cut off.
                tip.overflowMode = TMPro.TextOverflowModes.Overflow;
                RectTransform trt = tip.rectTransform;
                // The tip box spans 3%–30% of the width and 30%–52% of the height, starting where
                // the switch box's bottom edge (52%) is.
                trt.anchorMin = new Vector2(0.03f, 0.30f);
                trt.anchorMax = new Vector2(0.30f, 0.52f);
                trt.offsetMin = Vector2.zero;
                trt.offsetMax = Vector2.zero;
                _hostTipTmps.Add(tip);
            }

            // Only the first page's button is kept; it serves as the marker whose destruction
            // triggers reinjection.
            if (_hostSwitchGo == null) _hostSwitchGo = btn;
        }

        private void ToggleRoomTag()
        {
            // The in-memory flag changes first, then the config entry; writing a changed Value
            // fires the entry's SettingChanged handler, which sets the same value again and marks
            // the text dirty.
            ModState.EnableRoomTag = !ModState.EnableRoomTag;
            if (ModState.EnableRoomTagEntry != null)
                ModState.EnableRoomTagEntry.Value = ModState.EnableRoomTag;
            // Refreshed at once here as well, so the clicked label updates without waiting for the
            // dirty flag.
            RefreshHostSwitchText();
            DebugLog.Info($"[模组] 模组房标签开关 → {ModState.EnableRoomTag}");
        }

        /// <summary>config 被改写时置脏，下一帧在主线程刷新开关显示文本</summary>
        internal static void RefreshHostSwitchFromConfig() { _hostTextDirty = true; }

        private void RefreshHostSwitchText()
        {
            // Both strings are looked up once and applied to every tracked label on both pages.
            string val = ModText.T(ModState.EnableRoomTag ? "tag_on" : "tag_off");
            string tip = ModText.T("tag_tip");
            for (int i = 0; i < _hostSwitchTmps.Count; i++)
            {
                // Destroyed labels (Unity null) are skipped; the font is applied before the text
                // so the current language's glyphs are available.
                if (_hostSwitchTmps[i] != null) { UiStyle.ApplyFont(_hostSwitchTmps[i]); _hostSwitchTmps[i].text = val; }
            }
            for (int i = 0; i < _hostTipTmps.Count; i++)
            {
                if (_hostTipTmps[i] != null) { UiStyle.ApplyFont(_hostTipTmps[i]); _hostTipTmps[i].text = tip; }
            }
        }
    }
}
