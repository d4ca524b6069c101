// Stand-in for the game: the save slot file (a small JSON key/value file in the save folder).
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Unity.Netcode;
using UnityEngine;

public static class GameSave
{
    public static string PathOf(string saveFileName) => Path.Combine(Application.persistentDataPath, saveFileName);

    private static string CurrentPath()
    {
        string name = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.currentSaveFileName : "LCSaveFile1";
        return PathOf(name);
    }

    private static JObject Read()
    {
        string path = CurrentPath();
        return File.Exists(path) ? JObject.Parse(File.ReadAllText(path)) : new JObject();
    }

    private static void Write(JObject data)
    {
        string path = CurrentPath();
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, data.ToString());
    }

    /// <summary>Writes the round's state and the ship's items to the current slot.</summary>
    public static void Save(StartOfRound round)
    {
        JObject data = Read();
        Terminal terminal = Object.FindObjectOfType<Terminal>();
        if (terminal != null)
        {
            data["groupCredits"] = terminal.groupCredits;
        }
        TimeOfDay time = TimeOfDay.Instance;
        if (time != null)
        {
            data["profitQuota"] = time.profitQuota;
            data["quotaFulfilled"] = time.quotaFulfilled;
            data["timesFulfilledQuota"] = time.timesFulfilledQuota;
            data["timeUntilDeadline"] = time.timeUntilDeadline;
        }
        data["currentLevelID"] = round.currentLevelID;
        data["shipItems"] = ShipItems(round);
        Write(data);
    }

    public static void SaveShipItems(StartOfRound round)
    {
        JObject data = Read();
        data["shipItems"] = ShipItems(round);
        Write(data);
    }

    private static JArray ShipItems(StartOfRound round)
    {
        var items = new JArray();
        foreach (GrabbableObject g in Object.FindObjectsOfType<GrabbableObject>())
        {
            bool carriedInShip = g != null && g.isHeld && g.playerHeldBy != null && g.playerHeldBy.isInHangarShipRoom;
            if (g == null || g.itemProperties == null || g.deactivated || !(g.isInShipRoom || g.isInElevator || carriedInShip))
            {
                continue;
            }
            Vector3 at = g.transform.position;
            var entry = new JObject
            {
                ["item"] = g.itemProperties.itemName,
                ["x"] = at.x,
                ["y"] = at.y,
                ["z"] = at.z,
                ["value"] = g.scrapValue,
            };
            if (g.itemProperties.saveItemVariable)
            {
                entry["data"] = g.GetItemDataToSave();
            }
            items.Add(entry);
        }
        return items;
    }

    /// <summary>Puts the slot's credits, quota, days and moon into the round; a missing file is a new game.</summary>
    public static void LoadInto(StartOfRound round)
    {
        JObject data = Read();
        Terminal terminal = Object.FindObjectOfType<Terminal>();
        if (terminal != null)
        {
            terminal.groupCredits = (int?)data["groupCredits"] ?? Terminal.StartingCredits;
        }
        TimeOfDay time = TimeOfDay.Instance;
        if (time != null)
        {
            time.profitQuota = (int?)data["profitQuota"] ?? time.startingQuota;
            time.quotaFulfilled = (int?)data["quotaFulfilled"] ?? 0;
            time.timesFulfilledQuota = (int?)data["timesFulfilledQuota"] ?? 0;
            time.timeUntilDeadline = (float?)data["timeUntilDeadline"] ?? time.totalTime * time.quotaDays;
            time.UpdateProfitQuotaCurrentTime();
        }
        int level = (int?)data["currentLevelID"] ?? round.currentLevelID;
        if (level >= 0 && level < round.levels.Length)
        {
            round.currentLevelID = level;
            round.currentLevel = round.levels[level];
        }
    }

    /// <summary>Spawns the ship's saved items in the ship, with their values and saved data.</summary>
    public static void LoadShipItems(StartOfRound round)
    {
        JObject data = Read();
        if (!(data["shipItems"] is JArray items) || round.allItemsList == null)
        {
            return;
        }
        foreach (JObject entry in items.OfType<JObject>())
        {
            string name = (string)entry["item"];
            Item item = round.allItemsList.itemsList.FirstOrDefault(i => i != null && i.itemName == name);
            if (item == null || item.spawnPrefab == null)
            {
                continue;
            }
            var at = new Vector3((float)entry["x"], (float)entry["y"], (float)entry["z"]);
            GameObject go = Object.Instantiate(item.spawnPrefab, at, Quaternion.Euler(item.restingRotation), round.elevatorTransform);
            GrabbableObject grab = go.GetComponent<GrabbableObject>();
            grab.fallTime = 1f;
            grab.isInShipRoom = true;
            grab.isInElevator = true;
            grab.scrapPersistedThroughRounds = true;
            NetworkObject net = go.GetComponent<NetworkObject>();
            net.Spawn(false);
            int value = (int?)entry["value"] ?? 0;
            if (value > 0)
            {
                grab.SetScrapValue(value);
            }
            if (entry["data"] != null && item.saveItemVariable)
            {
                grab.LoadItemSaveData((int)entry["data"]);
            }
        }
    }
}
