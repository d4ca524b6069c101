// Stand-in for the game: the ship's terminal (typed words, nodes, credits, the store's orders).
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using Unity.Netcode;
using UnityEngine;

public class TerminalNode : ScriptableObject
{
    public string displayText = "";
    public bool clearPreviousText;
    public int maxCharactersToType = 25;
}

public class TerminalKeyword : ScriptableObject
{
    public string word = "";
    public TerminalNode specialKeywordResult;
}

public class TerminalNodesList : ScriptableObject
{
    public TerminalKeyword[] allKeywords = new TerminalKeyword[0];
    public List<TerminalNode> specialNodes = new List<TerminalNode>();
}

public class Terminal : NetworkBehaviour
{
    public const int StartingCredits = 60;

    public TerminalNodesList terminalNodes;
    public TMP_InputField screenText;
    public TerminalNode currentNode;
    public string currentText = "";
    public int textAdded;
    public bool terminalInUse;

    // Money and the store.
    public int groupCredits = StartingCredits;
    public Item[] buyableItemsList = new Item[0];
    public List<int> orderedItemsFromTerminal = new List<int>();
    public int orderedVehicleFromTerminal = -1;
    public int numberOfItemsInDropship;

    // The game's words and pages are one asset, kept for the whole run: every terminal shares them.
    private static TerminalNodesList nodesAsset;

    /// <summary>Sets up the words the terminal knows and shows the start screen.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        if (terminalNodes == null)
        {
            if (nodesAsset == null)
            {
                nodesAsset = DefaultNodes();
            }
            terminalNodes = nodesAsset;
        }
        if (screenText == null)
        {
            screenText = gameObject.AddComponent<TMP_InputField>();
        }
        TerminalNode welcome = terminalNodes.specialNodes.FirstOrDefault();
        if (welcome != null)
        {
            LoadNewNode(welcome);
        }
    }

    private static TerminalNodesList DefaultNodes()
    {
        var list = ScriptableObject.CreateInstance<TerminalNodesList>();
        TerminalNode welcome = Page("Welcome to the ship's terminal.\nType \"help\" for a list of commands.\n\n");
        TerminalNode help = Page(">MOONS\nTo see the list of moons the autopilot can route to.\n\n"
            + ">STORE\nTo see the company store's selection of useful items.\n\n"
            + "[numberOfItemsOnRoute]\n");
        TerminalNode moons = Page("[moonsList]\n\n");
        TerminalNode store = Page("[storeList]\n\n");
        TerminalNode flash = Page("[flashRadarBooster]\n\n");
        TerminalNode unknown = Page("[There was no action supplied with the word.]\n\n");
        list.allKeywords = new[] { Keyword("help", help), Keyword("moons", moons), Keyword("store", store), Keyword("flash", flash) };
        list.specialNodes = new List<TerminalNode> { welcome, unknown };
        return list;
    }

    // A page that clears the screen before it shows.
    private static TerminalNode Page(string text)
    {
        var node = ScriptableObject.CreateInstance<TerminalNode>();
        node.displayText = text;
        node.clearPreviousText = true;
        return node;
    }

    private static TerminalKeyword Keyword(string word, TerminalNode result)
    {
        var k = ScriptableObject.CreateInstance<TerminalKeyword>();
        k.word = word;
        k.specialKeywordResult = result;
        return k;
    }

    // ---- Typing ----

    public void BeginUsingTerminal()
    {
        terminalInUse = true;
        var me = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (me != null)
        {
            me.inTerminalMenu = true;
        }
    }

    public void QuitTerminal()
    {
        terminalInUse = false;
        var me = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (me != null)
        {
            me.inTerminalMenu = false;
        }
    }

    /// <summary>The screen's text changed: what goes past the shown text is what the player typed.</summary>
    public void TextChanged(string newText)
    {
        if (screenText != null && screenText.text != newText)
        {
            screenText.text = newText;
        }
        textAdded = Mathf.Max(0, newText.Length - currentText.Length);
    }

    /// <summary>Enter: the typed sentence is parsed and its node shown.</summary>
    public void OnSubmit()
    {
        if (screenText == null || textAdded <= 0)
        {
            return;
        }
        TerminalNode node = ParsePlayerSentence();
        LoadNewNode(node ?? terminalNodes.specialNodes.ElementAtOrDefault(1));
    }

    /// <summary>Finds the node for what was typed: the first word, or the start of one, the terminal knows.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private TerminalNode ParsePlayerSentence()
    {
        string screen = screenText.text ?? "";
        int added = Mathf.Clamp(textAdded, 0, screen.Length);
        string typed = screen.Substring(screen.Length - added).Trim().ToLowerInvariant();
        string first = typed.Split(' ').FirstOrDefault(w => w != "") ?? "";
        if (first.Length == 0)
        {
            return null;
        }
        TerminalKeyword keyword = terminalNodes.allKeywords.FirstOrDefault(k => k != null && k.word == first)
            ?? (first.Length >= 3 ? terminalNodes.allKeywords.FirstOrDefault(k => k != null && k.word.StartsWith(first)) : null);
        return keyword?.specialKeywordResult;
    }

    /// <summary>Shows node on the screen.</summary>
    public void LoadNewNode(TerminalNode node)
    {
        if (node == null)
        {
            return;
        }
        currentNode = node;
        string text = TextPostProcess(node.displayText, node);
        currentText = node.clearPreviousText ? "\n\n" + text : currentText + "\n" + text;
        textAdded = 0;
        if (screenText != null)
        {
            screenText.text = currentText;
        }
    }

    /// <summary>Fills in the placeholders a node's text may hold.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private string TextPostProcess(string modifiedDisplayText, TerminalNode node)
    {
        string text = modifiedDisplayText ?? "";
        if (text.Contains("[numberOfItemsOnRoute]"))
        {
            text = text.Replace("[numberOfItemsOnRoute]",
                numberOfItemsInDropship > 0 ? $"{numberOfItemsInDropship} purchased items on route." : "");
        }
        if (text.Contains("[moonsList]"))
        {
            var levels = StartOfRound.Instance != null ? StartOfRound.Instance.levels : new SelectableLevel[0];
            text = text.Replace("[moonsList]", string.Join("\n", levels.Where(l => l != null).Select(l => "* " + l.PlanetName)));
        }
        if (text.Contains("[flashRadarBooster]"))
        {
            RadarBoosterItem booster = Object.FindObjectsOfType<RadarBoosterItem>().FirstOrDefault(b => b.isBeingUsed);
            text = text.Replace("[flashRadarBooster]", booster == null ? "No radar booster is switched on."
                : booster.Flash() ? "Flashed the radar booster." : "The radar booster's flash is recharging.");
        }
        if (text.Contains("[storeList]"))
        {
            text = text.Replace("[storeList]", string.Join("\n",
                buyableItemsList.Where(i => i != null).Select(i => $"* {i.itemName}  //  Price: ${i.creditsWorth}")));
        }
        return text;
    }

    /// <summary>Everyone's credits become newGroupCredits; numItemsInShip is what is on the dropship.</summary>
    public void SyncGroupCreditsClientRpc(int newGroupCredits, int numItemsInShip)
    {
        // Without a ClientRpc attribute, this stub only sets the fields on the instance it is
        // called on, where a Netcode ClientRpc called on the server runs on every client.
        groupCredits = newGroupCredits;
        numberOfItemsInDropship = numItemsInShip;
    }
}
