// The Host: prints what the player sees as it appears (tips, chat), and the views `show` asks for.
using System;
using System.Linq;
using TMPro;
using UnityEngine;

namespace Host
{
    internal static class Screen
    {
        private static HUDManager hud;
        private static int tips, chat;

        /// <summary>New tips and chat lines since the last frame.</summary>
        public static void Print()
        {
            var now = HUDManager.Instance;
            if (now == null) return;
            if (now != hud) { hud = now; tips = chat = 0; }
            for (; tips < hud.tipsShown.Count; tips++)
                Console.WriteLine($"[Tip] {hud.tipsShown[tips].header}: {hud.tipsShown[tips].body}");
            for (; chat < hud.chatMessages.Count; chat++)
                Console.WriteLine($"[Chat] {hud.chatMessages[chat]}");
        }

        /// <summary>Every shown text under the live objects whose name holds the word, top to bottom.</summary>
        public static void Texts(string word)
        {
            var shown = UnityEngine.Object.FindObjectsOfType<TMP_Text>()
                .Where(t => t.isActiveAndEnabled && !string.IsNullOrEmpty(t.text) && Under(t.transform, word))
                .OrderBy(t => Place(t.transform), StringComparer.Ordinal).ToList();
            if (shown.Count == 0) Console.WriteLine("(nothing shown)");
            foreach (TMP_Text t in shown) Console.WriteLine(t.text);
        }

        /// <summary>Where it stands in its hierarchy (root, then each parent's child number), to sort top to bottom.</summary>
        private static string Place(Transform t)
        {
            string place = "";
            for (; t.parent != null; t = t.parent)
                place = t.parent.Cast<Transform>().ToList().IndexOf(t).ToString("D4") + "/" + place;
            return t.name + "/" + place;
        }

        private static bool Under(Transform t, string word)
        {
            for (; t != null; t = t.parent)
                if (t.name.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }
    }
}
