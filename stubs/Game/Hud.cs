// Stand-in for the game: the HUD (tips, control tips, chat, camera shake), the shown ones kept as lists the Host can print.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using Unity.Netcode;
using UnityEngine;

public enum ScreenShakeType
{
    Small
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance;

    /// <summary>One tip as shown in the corner: header and body.</summary>
    public class Tip
    {
        public string header;
        public string body;
    }

    // What is shown, in order.
    public List<Tip> tipsShown = new List<Tip>();
    public List<string> controlTipLines = new List<string>();
    public List<string> chatMessages = new List<string>();

    // The chat box the local player types into.
    public TMP_InputField chatTextField;

    private readonly HashSet<string> tipsSeen = new HashSet<string>();

    private void Awake()
    {
        Instance = this;
    }

    /// <summary>Shows a tip. With useSave, a tip with that prefsKey is shown only the first time.</summary>
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1")
    {
        if (useSave)
        {
            if (tipsSeen.Contains(prefsKey))
            {
                return;
            }
            tipsSeen.Add(prefsKey);
        }
        tipsShown.Add(new Tip { header = headerText, body = bodyText });
    }

    /// <summary>The control tips in the corner become allLines.</summary>
    public void ChangeControlTipMultiple(string[] allLines, bool holdingItem = false, Item itemProperties = null)
    {
        controlTipLines.Clear();
        if (allLines != null)
        {
            controlTipLines.AddRange(allLines);
        }
    }

    public void ClearControlTips()
    {
        controlTipLines.Clear();
    }

    public void ShakeCamera(ScreenShakeType shakeType)
    {
    }

    /// <summary>The local player presses enter in the chat box: what they typed goes to the chat.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SubmitChat_performed()
    {
        if (chatTextField == null)
        {
            return;
        }
        string text = chatTextField.text;
        chatTextField.text = "";
        var me = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (me != null)
        {
            me.isTypingChat = false;
        }
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }
        AddTextToChatOnServer(text, me != null ? (int)me.playerClientId : -1);
    }

    /// <summary>Sends a chat line to everyone; playerId -1 is a line from no player.</summary>
    public void AddTextToChatOnServer(string chatMessage, int playerId = -1)
    {
        string name = "";
        var players = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
        if (playerId >= 0 && players != null && playerId < players.Length && players[playerId] != null)
        {
            name = players[playerId].playerUsername;
        }
        AddChatMessage(chatMessage, name);
    }

    public void AddChatMessage(string chatMessage, string nameOfUserWhoTyped = "")
    {
        chatMessages.Add(string.IsNullOrEmpty(nameOfUserWhoTyped) ? chatMessage : nameOfUserWhoTyped + ": " + chatMessage);
    }
}
