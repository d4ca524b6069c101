// Stand-in for the game: launch screen, main menu, save slots, hosting, the pause menu and player settings.
using System.IO;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

public class HostSettings
{
    public string lobbyName;
    public bool isLobbyPublic;
    public string serverTag;

    public HostSettings(string name, bool isPublic, string setTag = "")
    {
        lobbyName = name;
        isLobbyPublic = isPublic;
        serverTag = setTag;
    }
}

/// <summary>The first screen: online or LAN. Choosing goes on to the main menu.</summary>
public class PreInitSceneScript : MonoBehaviour
{
    public void ChooseLaunchOption(bool online)
    {
        MenuManager.OpenMainMenu();
        Object.Destroy(gameObject);
    }
}

/// <summary>The main menu.</summary>
public class MenuManager : MonoBehaviour
{
    public bool isInitScene;

    /// <summary>Brings up the main menu and the network manager that stays for the whole session.</summary>
    public static MenuManager OpenMainMenu()
    {
        if (GameNetworkManager.Instance == null)
        {
            var gnm = new GameObject("GameNetworkManager");
            Object.DontDestroyOnLoad(gnm);
            gnm.AddComponent<GameNetworkManager>();
            if (NetworkManager.Singleton == null)
            {
                gnm.AddComponent<NetworkManager>();
            }
        }
        var menu = new GameObject("MenuManager").AddComponent<MenuManager>();
        menu.isInitScene = false;
        return menu;
    }
}

/// <summary>The button that deletes save slot fileToDelete (0 is the first slot).</summary>
public class DeleteFileButton : MonoBehaviour
{
    public int fileToDelete;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DeleteFile()
    {
        string path = GameSave.PathOf("LCSaveFile" + (fileToDelete + 1));
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }
}

/// <summary>The pause menu.</summary>
public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenQuickMenu()
    {
        isMenuOpen = true;
    }

    public void CloseQuickMenu()
    {
        isMenuOpen = false;
    }
}

/// <summary>The player's settings, with the input actions the game reads.</summary>
public class IngamePlayerSettings : MonoBehaviour
{
    public static IngamePlayerSettings Instance;

    public PlayerInput playerInput;

    private void Awake()
    {
        Instance = this;
        if (playerInput == null)
        {
            playerInput = GetComponent<PlayerInput>() ?? gameObject.AddComponent<PlayerInput>();
        }
        if (playerInput.actions == null)
        {
            // The game's default bindings for the actions its code looks up by name.
            var actions = ScriptableObject.CreateInstance<InputActionAsset>();
            InputActionMap movement = actions.AddActionMap("Movement");
            movement.AddAction("Interact", "<Keyboard>/e");
            movement.AddAction("BuildMode", "<Keyboard>/b");
            movement.AddAction("OpenMenu", "<Keyboard>/escape");
            playerInput.actions = actions;
        }
    }
}

/// <summary>The session: which save slot is played, hosting and leaving, saving.</summary>
public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;

    public int gameVersionNum = 1;
    public string currentSaveFileName = "LCSaveFile1";
    public HostSettings lobbyHostSettings;
    public bool isHostingGame;
    public PlayerControllerB localPlayerController;

    private void Awake()
    {
        Instance = this;
    }

    /// <summary>The player's settings come up with the network manager and stay for the session.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        if (IngamePlayerSettings.Instance == null)
        {
            var settings = new GameObject("IngamePlayerSettings");
            Object.DontDestroyOnLoad(settings);
            settings.AddComponent<IngamePlayerSettings>();
        }
    }

    /// <summary>Hosts the current save slot: the network starts and the ship scene loads.</summary>
    public void StartHost()
    {
        if (NetworkManager.Singleton != null && !NetworkManager.Singleton.IsListening)
        {
            NetworkManager.Singleton.StartHost();
        }
        isHostingGame = true;
        foreach (MenuManager menu in Object.FindObjectsOfType<MenuManager>())
        {
            Object.Destroy(menu.gameObject);
        }
        ShipScene.Load();
    }

    /// <summary>Joins the game another player hosts: the network starts as a client and the ship scene loads.</summary>
    public void StartClient()
    {
        NetworkManager.Singleton.StartClient();
        isHostingGame = false;
        foreach (MenuManager menu in Object.FindObjectsOfType<MenuManager>())
        {
            Object.Destroy(menu.gameObject);
        }
        ShipScene.Load();
    }

    /// <summary>Leaves the game: the ship scene goes and the main menu comes back.</summary>
    public void Disconnect()
    {
        ShipScene.Unload();
        localPlayerController = null;
        isHostingGame = false;
        if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsListening)
        {
            NetworkManager.Singleton.Shutdown();
        }
        MenuManager.OpenMainMenu();
    }

    /// <summary>Writes the save slot: credits, quota and days, the moon, and the ship's items.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveGame()
    {
        if (!isHostingGame || StartOfRound.Instance == null)
        {
            return;
        }
        GameSave.Save(StartOfRound.Instance);
    }

    public void SaveItemsInShip()
    {
        if (StartOfRound.Instance == null)
        {
            return;
        }
        GameSave.SaveShipItems(StartOfRound.Instance);
    }
}
