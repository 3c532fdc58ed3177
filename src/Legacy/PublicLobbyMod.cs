/*
 * A MonoBehaviour that runs each frame. It refreshes fonts and texts when the language changes,
 * ticks the panel, password sync and auto-fill expiry, and handles Escape and the dev-mode F5
 * toggle. It then injects UI into the main menu: it finds the TitleMenu (retrying every 0.5 s) and
 * a template button (retrying every 1 s). It clones a button onto the TitleMenu whose text becomes
 * UiStyle.ButtonTextTemplate. Only once that template exists does it look for the host select and
 * host confirm pages (every 1 s) and add a room-tag toggle and tip to each. When injected objects
 * are destroyed, the flags reset and injection repeats.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BigWalkPublicLobbies.Legacy;

/// <summary>
/// 在 MainMenu 的 TitleMenu 里注入 "公开房间" 按钮（克隆官方"加入游戏"按钮），
/// 并在建房页注入"模组房标签"开关；每帧驱动面板、改密同步与密码预置清理。
/// </summary>
public class PublicLobbyMod : MonoBehaviour
{
    /// <summary>
    /// Cached once found. A destroyed TitleMenu compares equal to null under Unity's equality
    /// operator, which makes the search run again.
    /// </summary>
    private TitleMenu? _titleMenu;
    private bool _buttonInjected;
    private GameObject? _buttonTemplate;
    private GameObject? _injectedButton;
    private TMP_Text? _injectedTmp;
    /// <summary>
    /// _titleRetryTime and _templateRetryTime are Time.time thresholds that throttle the TitleMenu
    /// search and the template-button scan.
    /// </summary>
    private float _titleRetryTime;
    private float _templateRetryTime;

    // v1.6：建房页"模组房标签"开关（注入成功后显示在建立主机页左侧）
    private GameObject? _hostSwitchGo;
    /// <summary>
    /// Labels from both host pages are tracked, so a toggle or a language change rewrites every
    /// copy.
    /// </summary>
    private readonly System.Collections.Generic.List<TMP_Text> _hostSwitchTmps =
        new System.Collections.Generic.List<TMP_Text>();
    private readonly System.Collections.Generic.List<TMP_Text> _hostTipTmps =
        new System.Collections.Generic.List<TMP_Text>();
    /// <summary>
    /// Set only when both pages have their switch. The two per-page flags let one page be injected
    /// while the other is still missing.
    /// </summary>
    private bool _hostSwitchInjected;
    private bool _hostSwitchSelInjected;
    private bool _hostSwitchHcInjected;
    private float _hostSwitchLogTime;
    /// <summary>
    /// _hostSwitchLogTime limits the "not found" warning to once per 10 s. _hostSwitchFindTime
    /// limits the page search to once per 1 s.
    /// </summary>
    private float _hostSwitchFindTime;

    private void Update()
    {
        // 异常隔离：任一帧内逻辑异常均不外泄。
        try { UpdateCore(); }
        catch (Exception e) { DebugLog.Warn("[模组] Update 异常（已隔离，本帧跳过）: " + e.Message); }
    }

    /// <summary>
    /// Fallback fonts are set up once on the first frame, separately from any language change.
    /// </summary>
    private bool _fontKickDone;
    private void UpdateCore()
    {
        if (UiStyle.Unloaded) return;
        if (!_fontKickDone)
        {
            _fontKickDone = true;
            UiStyle.EnsureFallbackFonts();
        }

        // A true result from ModText.Poll is treated as a language change. The font mapping is
        // rebuilt before texts are reassigned, so the new strings get the new mapping.
        if (ModText.Poll())
        {
            try
            {
                UiStyle.RefreshFontMapping();
                UiStyle.EnsureFallbackFonts();
                ModState.Panel?.RefreshAllTexts(forceDesc: true);
                RefreshMainButtonText();
                RefreshHostSwitchText(); // 切语言刷新模组房标签开关文字
            }
            catch (Exception e) { DebugLog.Warn("[UI] 语言切换刷新异常: " + e.Message); }
        }
        UiStyle.TickSpecialFontCreation();
        UiStyle.TickGlyphPreload();

        ModState.Panel?.Tick();
        RoomPasswordSync.Tick(); // 公开房改密同步
        PasswordAutoFill.Tick(); // 自动填入密码预置到期兜底（防陈旧预置长驻）
        // Escape only hides an open panel; it never opens one.
        if (ModState.Panel != null && ModState.Panel.IsShown && Input.GetKeyDown(KeyCode.Escape))
        {
            ModState.Panel.Hide();
        }
        // 开发者模式：任意界面按 F5 切换公开房间
        if (ModState.DevMode && Input.GetKeyDown(KeyCode.F5))
        {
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

        UpdateHostSwitch();

        // Once the button is injected, the title, template and button search below is skipped on
        // every frame.
        if (_buttonInjected)
        {
            // 注入的按钮被销毁后复位状态，允许重新注入。
            if (_injectedButton == null)
            {
                _buttonInjected = false;
                _injectedTmp = null;
                UiStyle.ButtonTextTemplate = null; // 文本模板取自注入的按钮，已随之销毁
            }
            return;
        }

        if (_titleMenu == null)
        {
            // Example: a miss at Time.time 10.0 blocks the next search until 10.5.
            if (Time.time < _titleRetryTime) return;
            _titleRetryTime = Time.time + 0.5f;
            _titleMenu = FindObjectOfType<TitleMenu>();
            if (_titleMenu == null)
            {
                // Clearing the shared references lets other code see that no title menu is
                // present.
                ModState.TitleMenu = null;
                ModState.StartButtons = null;
                return;
            }
        }

        ModState.TitleMenu = _titleMenu;
        if (ModState.StartButtons == null)
        {
            // Searched every frame until found, with no throttle of its own.
            var sb = ModText.FindChildByName(_titleMenu.transform, "StartButtons");
            if (sb != null) ModState.StartButtons = sb.gameObject;
        }

        if (_buttonTemplate == null)
        {
            if (Time.time < _templateRetryTime) return;
            _templateRetryTime = Time.time + 1f;
            try { _buttonTemplate = FindJoinMenuButton(_titleMenu); }
            catch (Exception e) { DebugLog.Warn("[模组] 查找「加入游戏」模板按钮失败: " + e.Message); _buttonTemplate = null; }
        }
        if (_buttonTemplate == null)
        {
            // 模板尚未找到，等待下次重试。
            return;
        }

        TryInjectButton();
    }

    // 取 onClick 持久事件为 TitleMenu.GoToJoinMenu 的按钮作为克隆模板；找不到则退用第一个激活的按钮。
    private static GameObject? FindJoinMenuButton(TitleMenu titleMenu)
    {
        // Passing true includes inactive buttons, so buttons on hidden sub-objects are considered
        // too.
        var buttons = titleMenu.GetComponentsInChildren<Button>(true);
        foreach (var b in buttons)
        {
            try
            {
                // Only the first persistent listener is checked. A button whose GoToJoinMenu
                // listener is not at index 0 won't match.
                if (b.onClick == null || b.onClick.GetPersistentEventCount() == 0) continue;
                if (b.onClick.GetPersistentMethodName(0) == "GoToJoinMenu")
                {
                    var tgt = b.onClick.GetPersistentTarget(0);
                    // The target must actually cast to TitleMenu, not merely use a method of that
                    // name.
                    if (tgt != null && tgt.TryCast<TitleMenu>() != null)
                        return b.gameObject;
                }
            }
            catch (Exception ex)
            {
                var n = b != null ? b.name : "?";
                DebugLog.Debug("[模组] 读取按钮持久事件失败（" + n + "）: " + ex.Message);
            }
        }
        // Fallback: the first button whose own activeSelf is true, even if a parent is inactive.
        // Returns null when there is none.
        foreach (var b in buttons)
            if (b.gameObject.activeSelf) return b.gameObject;
        return null;
    }

    // 主菜单按钮：以官方按钮为样式模板克隆，只换文本。
    private void TryInjectButton()
    {
        // Reads styling from the template before CreateTextButton builds the clone from it.
        UiStyle.Capture(_buttonTemplate);

        var btnGo = UiStyle.CreateTextButton(_titleMenu!.transform, "PublicLobbiesButton",
            ModText.T("title"), 36f, UiStyle.InkPrimary,
            () => { ModState.Panel.Show(); });
        if (btnGo == null)
        {
            DebugLog.Error("创建主菜单「公开房间」按钮失败");
            return;
        }

        // 记录注入的按钮，并以其文本作为后续文本克隆的模板。
        _injectedButton = btnGo;
        _injectedTmp = btnGo.GetComponentInChildren<TMP_Text>(true);
        if (_injectedTmp != null)
            UiStyle.ButtonTextTemplate = _injectedTmp.gameObject;

        var rect = btnGo.GetComponent<RectTransform>();
        if (rect != null)
        {
            // The button is anchored at the parent's right middle, with its pivot on its own right
            // edge. The -230 x offset puts that edge 230 units left of the parent's right edge,
            // and -60 moves it below centre.
            rect.anchorMin = new Vector2(1f, 0.5f);
            rect.anchorMax = new Vector2(1f, 0.5f);
            rect.pivot = new Vector2(1f, 0.5f);
            rect.sizeDelta = new Vector2(320f, 76f);
            rect.anchoredPosition = new Vector2(-230f, -60f);
        }
        UiStyle.CreateRingBehind(btnGo, UiStyle.AccentYellow, 116f);

        _buttonInjected = true;
        DebugLog.Info("[模组] 已注入「公开房间」按钮（右侧，挂在 TitleMenu 下）");
    }

    private void RefreshMainButtonText()
    {
        if (_injectedTmp != null)
        {
            UiStyle.ApplyFont(_injectedTmp);
            _injectedTmp.text = ModText.T("title");
        }
    }

    // ---------------- v1.6：建房页"模组房标签"开关 ----------------
    // 在建房选择页（HostMenuSelect）与规则确认页（HostMenuConfirm）左侧各注入一个整行按钮和一段提示文本；
    // 点击切换 ModState.EnableRoomTag 并写回 config。
    private const string HostSwitchName = "RoomTagToggle";

    private void UpdateHostSwitch()
    {
        // Host pages are only searched while a TitleMenu is cached.
        if (_titleMenu == null) return; // 不在主菜单，不注入
        // If the stored switch was destroyed, all flags and label lists reset so both pages are
        // injected again. Only the first page's switch is watched.
        if (_hostSwitchGo == null) { _hostSwitchInjected = false; _hostSwitchSelInjected = false; _hostSwitchHcInjected = false; _hostSwitchTmps.Clear(); _hostTipTmps.Clear(); }
        if (_hostSwitchInjected) return;
        // 需要先有按钮文本模板（主菜单按钮注入后才有）。
        if (UiStyle.ButtonTextTemplate == null)
        {
            // With no template yet, Capture(null) runs only while UiStyle.Font is still null, and
            // the search waits for a later frame.
            if (UiStyle.Font == null) UiStyle.Capture(null);
            return;
        }
        if (Time.time < _hostSwitchFindTime) return;
        _hostSwitchFindTime = Time.time + 1f;

        try
        {
            // The true argument finds pages that are currently inactive as well.
            var hostSel = FindObjectOfType<HostMenuSelect>(true);
            var hostConfirm = FindObjectOfType<HostMenuConfirm>(true);
            if (hostSel == null && hostConfirm == null)
            {
                if (Time.time > _hostSwitchLogTime)
                {
                    _hostSwitchLogTime = Time.time + 10f;
                    DebugLog.Warn("[模组] 未找到 HostMenuSelect/HostMenuConfirm（主菜单未就绪？），等待重试");
                }
                return;
            }
            // ①「建房选择页」HostMenuSelect
            if (hostSel != null && hostSel.gameObject != null && !_hostSwitchSelInjected)
            { InjectHostSwitch(hostSel.transform); _hostSwitchSelInjected = true; }
            // ②「规则确认页」HostMenuConfirm
            if (hostConfirm != null && hostConfirm.gameObject != null && !_hostSwitchHcInjected)
            { InjectHostSwitch(hostConfirm.transform); _hostSwitchHcInjected = true; }
            // If only one page exists, the search repeats every second until the other appears.
            // The page already injected is skipped.
            _hostSwitchInjected = _hostSwitchSelInjected && _hostSwitchHcInjected;
            if (_hostSwitchInjected)
                DebugLog.Info("[模组] 已在「建立主机」页（选择页+确认页）左侧注入模组房标签开关");
        }
        catch (Exception e)
        {
            DebugLog.Warn("[模组] 注入「建立主机」标签开关失败: " + e.Message);
        }
    }

    private void InjectHostSwitch(Transform parent)
    {
        // 整行按钮（false = 不加背景图）
        var go = UiStyle.CreateOverlayButton(parent, HostSwitchName, ToggleRoomTag, false);
        if (go == null) return;
        var rect = go.GetComponent<RectTransform>();
        if (rect != null)
        {
            // The anchors stretch the button over 3–17% of the parent's width and 52–58% of its
            // height. Zero offsets make it fill exactly that area.
            rect.anchorMin = new Vector2(0.03f, 0.52f);
            rect.anchorMax = new Vector2(0.17f, 0.58f);
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            rect.pivot = new Vector2(0.5f, 0.5f);
        }
        var label = UiStyle.OverlayLabel(go, ModText.T(ModState.EnableRoomTag ? "tag_on" : "tag_off"), 30f, UiStyle.InkPrimary);
        if (label != null) _hostSwitchTmps.Add(label);
        else DebugLog.Warn("[模组] host 开关标签文本创建失败（OverlayLabel 返回 null）");
        // The tip sits right below the button, at 30–52% of height, and is wider (3–30% of width).
        var tip = UiStyle.CreateLabel("RoomTagTip", parent, ModText.T("tag_tip"), 30f,
            TextAlignmentOptions.Left, UiStyle.InkPrimary, true, 8f);
        if (tip == null)
        {
            DebugLog.Warn("[模组] host 开关提示文本创建失败（CreateLabel 返回 null）");
        }
        else
        {
            // Overflow lets the tip text run past its box instead of being cut.
            tip.overflowMode = TextOverflowModes.Overflow;
            var tRect = tip.rectTransform;
            tRect.anchorMin = new Vector2(0.03f, 0.30f);
            tRect.anchorMax = new Vector2(0.30f, 0.52f);
            tRect.offsetMin = Vector2.zero;
            tRect.offsetMax = Vector2.zero;
            _hostTipTmps.Add(tip);
        }
        // Only the first injected switch is stored. Its loss is what UpdateHostSwitch uses to
        // reset everything.
        if (_hostSwitchGo == null) _hostSwitchGo = go;
    }

    // 切换模组房标签开关：改 ModState.EnableRoomTag（即时生效）+ 写 config + 刷文字。
    // 不改任何已存在的 Lobby 属性（关掉后已发布的属性不追溯移除，重开房间即消失）。
    private void ToggleRoomTag()
    {
        // Setting the entry's Value raises SettingChanged when the value differs. Plugin's handler
        // then sets the same flag again and logs the privacy state.
        ModState.EnableRoomTag = !ModState.EnableRoomTag;
        if (ModState.EnableRoomTagEntry != null)
            ModState.EnableRoomTagEntry.Value = ModState.EnableRoomTag;
        RefreshHostSwitchText();
        DebugLog.Info($"[模组] 模组房标签开关 → {ModState.EnableRoomTag}");
    }

    /// <summary>
    /// Destroyed labels stay in both lists. The null checks skip them rather than remove them.
    /// </summary>
    private void RefreshHostSwitchText()
    {
        var val = ModText.T(ModState.EnableRoomTag ? "tag_on" : "tag_off");
        var tip = ModText.T("tag_tip");
        for (int i = 0; i < _hostSwitchTmps.Count; i++)
            if (_hostSwitchTmps[i] != null) { UiStyle.ApplyFont(_hostSwitchTmps[i]); _hostSwitchTmps[i].text = val; }
        for (int i = 0; i < _hostTipTmps.Count; i++)
            if (_hostTipTmps[i] != null) { UiStyle.ApplyFont(_hostTipTmps[i]); _hostTipTmps[i].text = tip; }
    }
}
