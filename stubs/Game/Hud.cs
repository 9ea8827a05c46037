// Stand-in for the game's HUD and menus: HUDManager (+HUDElement), MenuManager, QuickMenuManager,
// SteamLobbyManager, GameNetworkManager and ManualCameraRenderer (the ship's radar map). Each
// singleton is set in Awake (the HUD builds its parts and its ping action there); methods the mod patches exist with
// the game's parameters.
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using Steamworks;
using TMPro;
using UnityEngine.InputSystem;
using UnityEngine.UI;

/// <summary>
/// Imitates the game's HUD and menu objects. HUDManager builds a bare tree of UI parts and the ping
/// input action in Awake, and most display methods here do nothing or only set a field.
/// </summary>
[System.Serializable]
public class HUDElement
{
    public CanvasGroup canvasGroup;
    public float targetAlpha = 1f;
}

public enum ScreenShakeType
{
    Small,
    Big,
    Long,
    VeryStrong
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance;

    private bool hudHidden;
    public HUDElement PlayerInfo;
    public HUDElement Tooltips;
    public HUDElement Clock;
    public HUDElement Inventory;
    public HUDElement InstabilityCounter;
    public HUDElement Compass;
    public GameObject HUDContainer;
    public GameObject SpectateBoxesContainer;
    public Image PTTIcon;
    public AudioSource UIAudio;
    public AudioClip scanSFX;
    public Image[] itemSlotIconFrames = new Image[0];
    public Image[] itemSlotIcons = new Image[0];
    public Image itemOnlySlotIcon;
    public Image holdingTwoHandedItem;
    public TextMeshProUGUI[] controlTipLines = new TextMeshProUGUI[0];
    public TextMeshProUGUI holdButtonToEndGameEarlyText;
    public TextMeshProUGUI spectatingPlayerText;
    public TextMeshProUGUI statusEffectText;
    public bool displayingNewQuota;

    // The HUD of the game's scene: in its container the faded groups (player info with the
    // push-to-talk icon, tips with three control lines, clock, inventory with four hotbar frames
    // and their icons, instability counter, compass), the status and spectating texts and the
    // spectate boxes.
    private void Awake()
    {
        Instance = this;
        HUDContainer = Part<RectTransform>("HUDContainer", null).gameObject;
        PlayerInfo = Element("PlayerInfo");
        Tooltips = Element("Tooltips");
        Clock = Element("Clock");
        Inventory = Element("Inventory");
        InstabilityCounter = Element("InstabilityCounter");
        Compass = Element("Compass");
        PTTIcon = Part<Image>("PTTIcon", PlayerInfo.canvasGroup.transform);
        controlTipLines = new[] { Part<TextMeshProUGUI>("ControlTip1", Tooltips.canvasGroup.transform),
            Part<TextMeshProUGUI>("ControlTip2", Tooltips.canvasGroup.transform), Part<TextMeshProUGUI>("ControlTip3", Tooltips.canvasGroup.transform) };
        itemSlotIconFrames = new Image[4];
        itemSlotIcons = new Image[4];
        for (int i = 0; i < 4; i++)
        {
            itemSlotIconFrames[i] = Part<Image>("Slot" + i, Inventory.canvasGroup.transform);
            itemSlotIconFrames[i].rectTransform.anchoredPosition = new Vector2(50f * i, 0f);
            itemSlotIcons[i] = Part<Image>("Icon", itemSlotIconFrames[i].transform);
        }
        itemOnlySlotIcon = Part<Image>("ItemOnlySlotIcon", Inventory.canvasGroup.transform);
        holdingTwoHandedItem = Part<Image>("HoldingTwoHandedItem", Inventory.canvasGroup.transform);
        statusEffectText = Part<TextMeshProUGUI>("StatusEffects", HUDContainer.transform);
        spectatingPlayerText = Part<TextMeshProUGUI>("SpectatingPlayer", HUDContainer.transform);
        holdButtonToEndGameEarlyText = Part<TextMeshProUGUI>("HoldButtonToEndGameEarly", HUDContainer.transform);
        SpectateBoxesContainer = Part<RectTransform>("SpectateBoxes", HUDContainer.transform).gameObject;
        // The ping, on the right mouse button, among the project-wide actions.
        if (InputSystem.actions == null)
            InputSystem.actions = ScriptableObject.CreateInstance<InputActionAsset>();
        InputAction ping = InputSystem.actions.AddActionMap("Movement").AddAction("PingScan", InputActionType.Button, "<Mouse>/rightButton");
        ping.performed += PingScan_performed;
        ping.Enable();
    }

    private HUDElement Element(string name)
    {
        return new HUDElement { canvasGroup = Part<CanvasGroup>(name, HUDContainer.transform) };
    }

    private static T Part<T>(string name, Transform parent) where T : Component
    {
        GameObject part = new GameObject(name, typeof(RectTransform));
        part.transform.SetParent(parent, false);
        return part.GetComponent<T>() ?? part.AddComponent<T>();
    }

    public void Update()
    {
    }

    /// <summary>
    /// Sets the start alpha and the target at once, and nothing ever moves the alpha towards
    /// targetAlpha because Update is empty. The game fades the element after the delay.
    /// </summary>
    public void PingHUDElement(HUDElement element, float delay = 2f, float startAlpha = 1f, float endAlpha = 0.2f)
    {
        if (element == null)
            return;
        element.targetAlpha = endAlpha;
        if (element.canvasGroup != null)
            element.canvasGroup.alpha = startAlpha;
    }

    public void PingScan_performed(InputAction.CallbackContext context)
    {
    }

    public void DisplayGlobalNotification(string displayText)
    {
    }

    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1")
    {
    }

    public void ClearControlTips()
    {
        foreach (TextMeshProUGUI line in controlTipLines)
        {
            if (line != null)
                line.text = "";
        }
    }

    /// <summary>
    /// Only records the flag here and changes no element's alpha, while the game fades the HUD
    /// elements out.
    /// </summary>
    public void HideHUD(bool hide)
    {
        hudHidden = hide;
    }

    public void UpdateHealthUI(int health, bool hurtPlayer = true)
    {
    }

    public void SetCracksOnVisor(float playerHealth)
    {
    }

    public void ShakeCamera(ScreenShakeType shakeType)
    {
    }

    // The clock text for a time of day, as the HUD shows it ("2:30\nPM").
    public string GetClockTimeFormatted(float timeNormalized, float numberOfHours, bool createNewLine = true)
    {
        int minutes = (int)(timeNormalized * (60f * numberOfHours)) + 360;
        int hours = minutes / 60;
        string amPm = hours >= 24 ? "AM" : hours < 12 ? "AM" : "PM";
        hours %= 12;
        if (hours == 0)
            hours = 12;
        return hours + ":" + (minutes % 60).ToString("00") + (createNewLine ? "\n" : " ") + amPm;
    }

    public static void FillImageWithSteamProfile(RawImage image, SteamId steamId, bool large = true)
    {
    }
}

public class MenuManager : MonoBehaviour
{
    public bool isInitScene;
    public GameObject menuNotification;
    public TextMeshProUGUI menuNotificationText;
    public TextMeshProUGUI menuNotificationButtonText;
    public TMP_InputField lobbyTagInputField;

    // Shows the notification box with its text and button label.
    public void DisplayMenuNotification(string notificationText, string buttonText, bool important = false)
    {
        if (menuNotificationText != null)
            menuNotificationText.text = notificationText;
        if (menuNotificationButtonText != null)
            menuNotificationButtonText.text = buttonText;
        if (menuNotification != null)
            menuNotification.SetActive(true);
    }

    private void Awake()
    {
    }

    private void Start()
    {
    }

    public void ClickHostButton()
    {
    }
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
    public GameObject menuContainer;

    public void CloseQuickMenu()
    {
        isMenuOpen = false;
        if (menuContainer != null)
            menuContainer.SetActive(false);
    }
}

public class SteamLobbyManager : MonoBehaviour
{
    public TMP_InputField serverTagInputField;

    private void OnEnable()
    {
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;

    public PlayerControllerB localPlayerController;
    public string currentSaveFileName = "LCSaveFile1";
    public bool disableSteam;
    public int saveFileNum;

    private void Awake()
    {
        Instance = this;
    }

    /// <summary>
    /// Empty in this stub, so nothing is written to the save file named by currentSaveFileName,
    /// unlike the game.
    /// </summary>
    public void SaveGame()
    {
    }
}

public class ScanNodeProperties : MonoBehaviour
{
    public string headerText;
    public int maxRange = 7;
}
