// Another mod loaded beside Company R&D, for the tests: a scrap of its own, the Api asked in chat.
using BepInEx;
using HarmonyLib;
using LethalLib.Modules;
using UnityEngine;

namespace ExampleMod
{
    /// <summary>
    /// The dependency on the Company R&amp;D plug-in's id makes BepInEx load that plug-in before
    /// this one.
    /// </summary>
    [BepInPlugin("example.companyrnd.caller", "Example mod", "1.0.0")]
    [BepInDependency("solnebex.companyrnd")]
    public class ExamplePlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set in Awake and used by the static chat patch, which needs this instance's Logger.
        /// </summary>
        internal static ExamplePlugin Me;

        private void Awake()
        {
            Me = this;
            // Its scrap, common on every moon.
            var item = ScriptableObject.CreateInstance<Item>();
            // The scrap's name comes from this mod's own config and defaults to Tin Whistle.
            item.itemName = Config.Bind("Scrap", "Name", "Tin Whistle", "The scrap this mod adds").Value;
            item.isScrap = true;
            item.minValue = 30;
            item.maxValue = 60;
            item.weight = 1f;
            item.toolTips = new string[0];
            var prefab = NetworkPrefabs.CreateNetworkPrefab(item.itemName);
            prefab.hideFlags = HideFlags.None;
            prefab.layer = LayerMask.NameToLayer("Props");
            prefab.AddComponent<BoxCollider>().size = Vector3.one * 0.4f;
            var prop = prefab.AddComponent<PhysicsProp>();
            prop.itemProperties = item;
            prop.grabbable = true;
            // The item and the prefab point at each other: the prop holds its item, and the item
            // holds its spawn prefab.
            item.spawnPrefab = prefab;
            NetworkPrefabs.RegisterNetworkPrefab(prefab);
            Items.RegisterScrap(item, 100000, Levels.LevelTypes.All);
            // Applies every Harmony patch in this assembly, ChatPatch among them.
            new Harmony("example.companyrnd.caller").PatchAll(typeof(ExamplePlugin).Assembly);
        }

        /// <summary>`api NAME`: the Api's answers now.</summary>
        internal void Said(string text)
        {
            // Drops the first four characters, 'api ', leaving the item name.
            string name = text.Substring(4);
            // The carried gear is logged twice: as names without locked items, then only as a
            // count with locked items included.
            Logger.LogInfo("Api carried: " + string.Join(", ", CompanyRnD.Api.GetCarriedGear(false)));
            Logger.LogInfo("Api carried with locked: " + CompanyRnD.Api.GetCarriedGear(true).Length);
            Logger.LogInfo($"Api {name}: price {CompanyRnD.Api.GetPrice(name)}, charge {CompanyRnD.Api.HasCharge(name)}");
        }
    }

    [HarmonyPatch(typeof(HUDManager), nameof(HUDManager.SubmitChat_performed))]
    internal static class ChatPatch
    {
        /// <summary>
        /// Runs before chat is submitted. A message starting with 'api ' is cleared from the field
        /// so the normal submit has nothing to send, and the text goes to the plugin instead.
        /// </summary>
        private static void Prefix(HUDManager __instance)
        {
            // A null field text is treated as empty, so StartsWith cannot throw.
            string text = __instance.chatTextField.text ?? "";
            if (!text.StartsWith("api ")) return;
            __instance.chatTextField.text = "";
            ExamplePlugin.Me.Said(text);
        }
    }
}
