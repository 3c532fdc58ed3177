// Stand-in for the game's own classes that the plugin uses: the EOS lobby managers (hosting a
// lobby whose id is the join code, searching, changing attributes), the save data with the
// password, the password pages, the title menu and its pages, the language setting, and
// TitleScene, which builds the title scene in code. Global namespace, as in the game.
using System;
using System.Runtime.CompilerServices;
using System.Text;
using Epic.OnlineServices;
using Epic.OnlineServices.Lobby;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Mirror;
using PlayEveryWare.EpicOnlineServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

internal static class GameLog
{
    public static void Line(string text) { Console.Out.WriteLine("[Game] " + text); }

    /// <summary>The EOS lobby interface, or null (logged) when EOS is not ready.</summary>
    public static LobbyInterface Lobbies(string what)
    {
        EOSManager eos = EOSManager.Instance;
        LobbyInterface lobbies = eos != null ? eos.GetEOSPlatformInterface().GetLobbyInterface() : null;
        if (lobbies == null) Line(what + ": EOS is not ready");
        return lobbies;
    }

    /// <summary>Adds a public string attribute to a pending lobby change.</summary>
    public static Result AddAttribute(LobbyModification mod, string key, string value)
    {
        var options = new LobbyModificationAddAttributeOptions { Attribute = new AttributeData { Key = key, Value = new AttributeDataValue { AsUtf8 = value } } };
        return mod.AddAttribute(ref options);
    }
}

public class PrivateLobbyInfo
{
    public string joinCode;
    public string worldName;
    public string WorldOwnerUserName;
}

/// <summary>The lobby of the world this player hosts.</summary>
public class EOSPrivateLobbyManager : MonoBehaviour
{
    private const string JoinCodeChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

    public static EOSPrivateLobbyManager Instance { get; private set; }

    public PrivateLobbyInfo CurrentLobbyInfo;
    public string currentLobbyID;

    private void Awake() { Instance = this; }

    /// <summary>Adds a public string attribute to a pending lobby change.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAttribute(LobbyModification update, string attributeKey, string value)
    {
        Result result = GameLog.AddAttribute(update, attributeKey, value);
        if (result != Result.Success) GameLog.Line("lobby attribute " + attributeKey + " not added: " + result);
    }

    /// <summary>Creates the lobby of a newly hosted world (id = a new join code, join via presence),
    /// then writes its name and owner in one modification.</summary>
    public void HostLobby(string worldName, string ownerName)
    {
        LobbyInterface lobbies = GameLog.Lobbies("cannot host");
        if (lobbies == null) return;
        ProductUserId user = EOSManager.Instance.GetProductUserId();

        if (!string.IsNullOrEmpty(currentLobbyID))
        {
            // The previous world's lobby goes away when a new world is hosted.
            var destroy = new DestroyLobbyOptions { LocalUserId = user, LobbyId = currentLobbyID };
            lobbies.DestroyLobby(ref destroy, null, null);
            currentLobbyID = null;
            CurrentLobbyInfo = null;
        }

        string joinCode = NewJoinCode();
        var create = new CreateLobbyOptions
        {
            LocalUserId = user,
            MaxLobbyMembers = (uint)Math.Max(1, PlayerCountSwapper.playerCount),
            PermissionLevel = LobbyPermissionLevel.Joinviapresence,
            LobbyId = joinCode
        };
        lobbies.CreateLobby(ref create, null, (ref CreateLobbyCallbackInfo info) =>
        {
            currentLobbyID = info.LobbyId;
            CurrentLobbyInfo = new PrivateLobbyInfo { joinCode = joinCode, worldName = worldName, WorldOwnerUserName = ownerName };
            GameLog.Line("hosting world \"" + worldName + "\" with join code " + joinCode);

            var modOptions = new UpdateLobbyModificationOptions { LocalUserId = user, LobbyId = info.LobbyId };
            lobbies.UpdateLobbyModification(ref modOptions, out LobbyModification mod);
            UpdateAttribute(mod, "world_name", worldName);
            UpdateAttribute(mod, "world_username", ownerName);
            var update = new UpdateLobbyOptions { LobbyModificationHandle = mod };
            lobbies.UpdateLobby(ref update, null, (ref UpdateLobbyCallbackInfo done) =>
            {
                GameLog.Line("lobby " + done.LobbyId + " attributes updated: " + done.ResultCode);
            });
            mod.Release();
        });
    }

    private static string NewJoinCode()
    {
        var sb = new StringBuilder(6);
        for (int i = 0; i < 6; i++) sb.Append(JoinCodeChars[System.Random.Shared.Next(JoinCodeChars.Length)]);
        return sb.ToString();
    }
}

/// <summary>The game's older lobby component: a lobby search into foundLobbies and attribute
/// changes to currentLobbyId. Needs no Awake or Update.</summary>
public class EOSLobby : MonoBehaviour
{
    public Il2CppSystem.Collections.Generic.List<LobbyDetails> foundLobbies = new Il2CppSystem.Collections.Generic.List<LobbyDetails>();
    public string currentLobbyId;

    /// <summary>Searches; on completion foundLobbies is cleared once and gets one Add per result.</summary>
    public void FindLobbies(uint maxResults, Il2CppReferenceArray<LobbySearchSetParameterOptions> parameters)
    {
        LobbyInterface lobbies = GameLog.Lobbies("cannot search lobbies");
        if (lobbies == null) return;

        var createOptions = new CreateLobbySearchOptions { MaxResults = maxResults };
        LobbySearch search;
        Result r = lobbies.CreateLobbySearch(ref createOptions, out search);
        if (r != Result.Success) { GameLog.Line("lobby search not created: " + r); return; }

        for (int i = 0; i < parameters.Length; i++)
        {
            LobbySearchSetParameterOptions p = parameters[i];
            Result pr = search.SetParameter(ref p);
            if (pr != Result.Success) GameLog.Line("lobby search parameter " + i + " rejected: " + pr);
        }

        var findOptions = new LobbySearchFindOptions { LocalUserId = EOSManager.Instance.GetProductUserId() };
        search.Find(ref findOptions, null, (ref LobbySearchFindCallbackInfo info) =>
        {
            foundLobbies.Clear();
            var countOptions = new LobbySearchGetSearchResultCountOptions();
            uint count = search.GetSearchResultCount(ref countOptions);
            for (uint i = 0; i < count; i++)
            {
                var copyOptions = new LobbySearchCopySearchResultByIndexOptions { LobbyIndex = i };
                if (search.CopySearchResultByIndex(ref copyOptions, out LobbyDetails details) == Result.Success)
                    foundLobbies.Add(details);
            }
            search.Release();
        });
    }

    public void UpdateLobbyAttribute(string key, string value)
    {
        Modify("update " + key, mod => GameLog.AddAttribute(mod, key, value));
    }

    public void RemoveAttribute(string key)
    {
        Modify("remove " + key, mod =>
        {
            var options = new LobbyModificationRemoveAttributeOptions { Key = key };
            return mod.RemoveAttribute(ref options);
        });
    }

    private void Modify(string what, Func<LobbyModification, Result> change)
    {
        if (string.IsNullOrEmpty(currentLobbyId)) { GameLog.Line("lobby " + what + ": no current lobby"); return; }
        LobbyInterface lobbies = GameLog.Lobbies("lobby " + what);
        if (lobbies == null) return;

        var modOptions = new UpdateLobbyModificationOptions { LocalUserId = EOSManager.Instance.GetProductUserId(), LobbyId = currentLobbyId };
        lobbies.UpdateLobbyModification(ref modOptions, out LobbyModification mod);
        Result r = change(mod);
        if (r == Result.Success)
        {
            var update = new UpdateLobbyOptions { LobbyModificationHandle = mod };
            lobbies.UpdateLobby(ref update, null, (ref UpdateLobbyCallbackInfo done) =>
            {
                GameLog.Line("lobby " + done.LobbyId + " " + what + ": " + done.ResultCode);
            });
        }
        else GameLog.Line("lobby " + what + ": " + r);
        mod.Release();
    }
}

public static class LobbyDetailsExtensions
{
    /// <summary>The attribute's string value; null when the lobby has no such attribute.</summary>
    public static string TryGetStringAttribute(this LobbyDetails details, string key)
    {
        if (details == null || string.IsNullOrEmpty(key)) return null;
        var options = new LobbyDetailsCopyAttributeByKeyOptions { AttrKey = key };
        return details.CopyAttributeByKey(ref options, out Epic.OnlineServices.Lobby.Attribute? attribute) == Result.Success
            ? attribute.Value.Data.Value.AsUtf8 : null;
    }
}

public class SaveData
{
    public string password = "";
}

public class SaveManager : MonoBehaviour
{
    public static SaveManager instance { get; private set; }

    public SaveData currentData = new SaveData();

    private void Awake() { instance = this; }
}

/// <summary>The host's in-game page for changing the session password.</summary>
public class SessionPasswordMenu : MonoBehaviour
{
    public TMP_InputField passwordField;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ActionConfirm()
    {
        SaveManager.instance.currentData.password = passwordField.text;
        NetworkMinder.SetServerPassword(passwordField.text);
    }
}

public class NetworkMinder : MonoBehaviour
{
    public static string serverPassword = "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SetServerPassword(string password)
    {
        serverPassword = password;
    }
}

/// <summary>The page a joining player types the server's password into; it opens blank.</summary>
public class PasswordMenu : MonoBehaviour
{
    public TMP_InputField passwordField;

    // Public, as interop assemblies show every game method.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnEnable()
    {
        passwordField.text = "";
    }
}

public class TitleMenu : MonoBehaviour
{
    /// <summary>The Join button's persistent call.</summary>
    public void GoToJoinMenu() { ShowPage("JoinMenu"); }

    /// <summary>The Host button's persistent call.</summary>
    public void GoToHostMenu() { ShowPage("HostMenuSelect"); }

    private void ShowPage(string page)
    {
        transform.Find("StartButtons").gameObject.SetActive(false);
        transform.Find(page).gameObject.SetActive(true);
    }
}

public class HostMenuSelect : MonoBehaviour
{
}

public class HostMenuConfirm : MonoBehaviour
{
    /// <summary>Starts hosting a world with the given password and player count.</summary>
    public void StartHost(string worldName, string ownerName, string password, int players)
    {
        SaveManager.instance.currentData.password = password;
        PlayerCountSwapper.playerCount = players;
        // Only Mirror's flag is set here, with no server started: in Mirror, NetworkServer.active
        // turns true when the server starts listening, and its setter is not public.
        NetworkServer.active = true;
        EOSPrivateLobbyManager.Instance.HostLobby(worldName, ownerName);
    }
}

/// <summary>The game's 15 languages, numbered from 1 in the order the plugin's texts follow.</summary>
public enum Language
{
    English = 1, French, Italian, German, Spanish, ChineseSimplified, Japanese, Russian, Korean,
    PortugueseBrazil, Polish, Turkish, Czech, SpanishLatinAmerica, ChineseTraditional
}

public class LocalizationManager : MonoBehaviour
{
    public static LocalizationManager instance { get; private set; }

    public Language currentLanguage = Language.English;

    private void Awake() { instance = this; }
}

public static class PlayerCountSwapper
{
    public static int playerCount = 4;
}

/// <summary>Builds the title scene in code, with the managers kept across scenes.</summary>
public static class TitleScene
{
    private static GameObject _managers;
    private static TMP_FontAsset _font;

    /// <summary>The game's font: Latin only, so other scripts need a fallback.</summary>
    public static TMP_FontAsset GameFont
    {
        get
        {
            if (_font == null)
                _font = TMP_FontAsset.CreateStatic("LiberationSans SDF", (0x20, 0x7E), (0xA0, 0x17F), (0x2010, 0x2027), (0x2030, 0x203A));
            return _font;
        }
    }

    public static void Load()
    {
        StandInHost.UnloadScene();

        if (_managers == null)
        {
            _managers = new GameObject("Managers");
            UnityEngine.Object.DontDestroyOnLoad(_managers);
            _managers.AddComponent<EOSManager>();
            _managers.AddComponent<EOSPrivateLobbyManager>();
            _managers.AddComponent<SaveManager>();
            _managers.AddComponent<LocalizationManager>();
            _managers.AddComponent<NetworkManager>();
        }

        GameObject canvas = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas));

        GameObject menu = Node("TitleMenu", canvas.transform);
        Stretch(menu);
        TitleMenu titleMenu = menu.AddComponent<TitleMenu>();

        GameObject startButtons = Node("StartButtons", menu.transform);
        Stretch(startButtons);
        Button host = MakeButton(startButtons.transform, "HostButton", "Host", 100f);
        host.onClick.AddPersistentCall(titleMenu, "GoToHostMenu");
        Button join = MakeButton(startButtons.transform, "JoinButton", "Join", 0f);
        join.onClick.AddPersistentCall(titleMenu, "GoToJoinMenu");
        MakeButton(startButtons.transform, "SettingsButton", "Settings", -100f);

        GameObject select = Page("HostMenuSelect", menu.transform, "Host a world");
        select.AddComponent<HostMenuSelect>();
        GameObject confirm = Page("HostMenuConfirm", menu.transform, "Start hosting");
        confirm.AddComponent<HostMenuConfirm>();
        Page("JoinMenu", menu.transform, "Join with a code");

        GameObject passwordPage = Page("PasswordMenu", menu.transform, "Password");
        PasswordMenu passwordMenu = passwordPage.AddComponent<PasswordMenu>();
        passwordMenu.passwordField = Field(passwordPage.transform, "PasswordField");

        GameObject sessionPage = Page("SessionPasswordMenu", menu.transform, "Session password");
        SessionPasswordMenu sessionMenu = sessionPage.AddComponent<SessionPasswordMenu>();
        sessionMenu.passwordField = Field(sessionPage.transform, "SessionPasswordField");
    }

    private static GameObject Node(string name, Transform parent)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return go;
    }

    private static void Stretch(GameObject go)
    {
        RectTransform rt = go.GetComponent<RectTransform>();
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;
    }

    private static void Place(GameObject go, Vector2 size, Vector2 position)
    {
        RectTransform rt = go.GetComponent<RectTransform>();
        rt.sizeDelta = size;
        rt.anchoredPosition = position;
    }

    private static TextMeshProUGUI Label(Transform parent, string name, string text, float size)
    {
        GameObject go = Node(name, parent);
        Stretch(go);
        TextMeshProUGUI tmp = go.AddComponent<TextMeshProUGUI>();
        tmp.font = GameFont;
        tmp.fontSize = size;
        tmp.alignment = TextAlignmentOptions.Center;
        tmp.color = new Color(0.1f, 0.1f, 0.1f);
        tmp.text = text;
        return tmp;
    }

    private static Button MakeButton(Transform parent, string name, string label, float y)
    {
        GameObject go = Node(name, parent);
        Place(go, new Vector2(320f, 76f), new Vector2(0f, y));
        Image image = go.AddComponent<Image>();
        Button button = go.AddComponent<Button>();
        button.targetGraphic = image;
        Label(go.transform, "Text", label, 36f);
        return button;
    }

    /// <summary>An inactive page filling the title menu, with a title at its top.</summary>
    private static GameObject Page(string name, Transform parent, string title)
    {
        GameObject page = Node(name, parent);
        page.SetActive(false);
        Stretch(page);
        TextMeshProUGUI heading = Label(page.transform, "Title", title, 48f);
        RectTransform rt = heading.rectTransform;
        rt.anchorMin = new Vector2(0f, 1f);
        rt.anchorMax = new Vector2(1f, 1f);
        rt.pivot = new Vector2(0.5f, 1f);
        rt.sizeDelta = new Vector2(0f, 100f);
        rt.anchoredPosition = Vector2.zero;
        return page;
    }

    private static TMP_InputField Field(Transform parent, string name)
    {
        GameObject go = Node(name, parent);
        Place(go, new Vector2(600f, 80f), Vector2.zero);
        Image image = go.AddComponent<Image>();
        TMP_InputField field = go.AddComponent<TMP_InputField>();
        field.targetGraphic = image;
        TextMeshProUGUI text = Label(go.transform, "Text", "", 36f);
        text.alignment = TextAlignmentOptions.Left;
        TextMeshProUGUI placeholder = Label(go.transform, "Placeholder", "Enter password", 36f);
        placeholder.alignment = TextAlignmentOptions.Left;
        placeholder.color = new Color(0.5f, 0.5f, 0.5f);
        field.textComponent = text;
        field.placeholder = placeholder;
        return field;
    }
}
