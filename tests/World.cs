using System.Collections;
using HarmonyLib;
using RavenFlight;
using UnityEngine;

// The tests share the game's static state, so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace RavenFlight.Tests
{
    /// <summary>The stand-in game with the plug-in loaded the way the start loads it.</summary>
    internal static class World
    {
        public static Player Player;

        /// <summary>
        /// A new world: the plug-in is loaded, settings may be changed before the vanilla prefabs
        /// are announced, then the player spawns at the origin: the local one, or on a server with
        /// no local player one that is only loaded.
        /// </summary>
        public static Player Start(System.Action beforeContent = null, bool local = true)
        {
            // One process loads the plug-in once; each test loads it again, so the last load's
            // patches and calls are cleared first.
            new Harmony(RavenFlightPlugin.ModGuid).UnpatchAll(RavenFlightPlugin.ModGuid);
            ((IDictionary)AccessTools.Field(typeof(RavenNet), "LastCallByPlayer").GetValue(null)).Clear();
            GameHost.Start();
            RavenMount.Local = null;
            new GameObject("BepInEx_Manager").AddComponent<RavenFlightPlugin>();
            beforeContent?.Invoke();
            GameHost.AnnounceVanillaPrefabs();
            Player = GameHost.SpawnPlayer(Vector3.zero, local);
            StandIn.Step();
            return Player;
        }

        /// <summary>Places a raven with the hammer and lets it wake.</summary>
        public static RavenMount Place(Vector3 at)
        {
            GameObject raven = Player.PlacePiece(RavenFlightPlugin.RavenPrefabName, at, Quaternion.identity);
            StandIn.Step();
            return raven.GetComponent<RavenMount>();
        }

        public static void Look(RavenMount raven)
        {
            Player.SetHover(raven.GetComponentInChildren<RavenPart>().gameObject);
        }

        public static void Press(string button)
        {
            ZInput.PressButton(button);
            StandIn.Step();
        }

        public static void Key(KeyCode key)
        {
            StandIn.PressKey(key);
            StandIn.Step();
        }

        /// <summary>Places a raven, looks at it and presses Use.</summary>
        public static RavenMount Mount(Vector3 at)
        {
            RavenMount raven = Place(at);
            Look(raven);
            Press("Use");
            return raven;
        }

        public static ZDO Zdo(RavenMount raven)
        {
            return raven.GetComponent<ZNetView>().GetZDO();
        }

        public static ItemDrop.ItemData Give(string prefab, int amount = 1)
        {
            return Player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(prefab), amount);
        }

        /// <summary>Uses an item from the player's inventory on the raven, as the game does.</summary>
        public static void Use(RavenMount raven, ItemDrop.ItemData item)
        {
            Look(raven);
            Player.UseItem(Player.GetInventory(), item, false);
            StandIn.Step();
        }

        public static RavenEquip Equip(RavenMount raven)
        {
            return raven.GetComponentInChildren<RavenEquip>(true);
        }

        public static string LastMessage()
        {
            return MessageHud.instance.Shown.Count > 0 ? MessageHud.instance.Shown[MessageHud.instance.Shown.Count - 1] : null;
        }

        public static string Text(string token)
        {
            return Localization.instance.Localize(token);
        }

        public static object Get(object target, string field)
        {
            return AccessTools.Field(target.GetType(), field).GetValue(target);
        }
    }
}
