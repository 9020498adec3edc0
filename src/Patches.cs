/*
 * Hooks five game methods through Harmony while the local player rides a raven. Apply must run
 * first: it stores the log that Patch uses, and Patch logs and skips any target it cannot find or
 * patch instead of stopping the others. Every hook treats a non-null RavenMount.Local as riding.
 * The camera prefix keeps _cameraRiding and _gameMaxDistance between frames, so it acts only when
 * riding starts or ends.
 */
using System;
using System.Collections;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace RavenFlight
{
    /// <summary>
    /// The game patches: the rider is kept on until the raven lets go, a removed raven drops its
    /// pack and gear, the camera pulls back while riding, and empty gear slots show their hints.
    /// </summary>
    internal static class Patches
    {
        private static ManualLogSource _log;

        private static readonly FieldInfo CameraDistanceField = AccessTools.Field(typeof(GameCamera), "m_distance");
        private static readonly FieldInfo CameraMaxDistanceField = AccessTools.Field(typeof(GameCamera), "m_maxDistance");
        private static readonly FieldInfo GridInventory = AccessTools.Field(typeof(InventoryGrid), "m_inventory");
        private static readonly FieldInfo GridElements = AccessTools.Field(typeof(InventoryGrid), "m_elements");

        // The camera's own maximum, kept while riding so it can be put back after leaving.
        private static bool _cameraRiding;
        private static float _gameMaxDistance;

        public static void Apply(Harmony harmony, ManualLogSource log)
        {
            _log = log;
            Patch(harmony, typeof(Player), "AttachStop", nameof(AttachStopPrefix), null);
            Patch(harmony, typeof(Piece), "DropResources", nameof(DropResourcesPrefix), null);
            Patch(harmony, typeof(GameCamera), "UpdateCamera", nameof(UpdateCameraPrefix), null);
            Patch(harmony, typeof(GameCamera), "GetCameraPosition", null, nameof(GetCameraPositionPostfix));
            Patch(harmony, typeof(InventoryGrid), "UpdateGui", null, nameof(UpdateGuiPostfix));
        }

        private static void Patch(Harmony harmony, Type type, string method, string prefix, string postfix)
        {
            MethodInfo target = AccessTools.Method(type, method);
            if (target == null)
            {
                _log.LogWarning("Patch target not found: " + type.Name + "." + method);
                return;
            }
            try
            {
                harmony.Patch(target,
                    prefix != null ? new HarmonyMethod(typeof(Patches), prefix) : null,
                    postfix != null ? new HarmonyMethod(typeof(Patches), postfix) : null);
            }
            catch (Exception ex)
            {
                _log.LogWarning("Patch " + type.Name + "." + method + " failed: " + ex.Message);
            }
        }

        /// <summary>The game's own stand-up is held off while riding; Leave raises AllowRelease.</summary>
        private static bool AttachStopPrefix(Player __instance)
        {
            // Returning false skips the game's AttachStop; it runs as usual once release is
            // allowed, when no mount is local, or for any player but the local one.
            return RavenMount.AllowRelease || RavenMount.Local == null || __instance != Player.m_localPlayer;
        }

        private static void DropResourcesPrefix(Piece __instance)
        {
            RavenMount mount = __instance.GetComponent<RavenMount>();
            if (mount != null) mount.DropExtras();
        }

        private static void UpdateCameraPrefix(GameCamera __instance)
        {
            bool riding = RavenMount.Local != null;
            // Acting only when the riding state changes pushes the configured distances once at
            // the start and restores the game's maximum once at the end, rather than every frame;
            // a missing reflection field turns the swap off.
            if (riding == _cameraRiding || CameraDistanceField == null || CameraMaxDistanceField == null) return;
            _cameraRiding = riding;
            if (riding)
            {
                // The game's maximum is read before it is overwritten, or leaving would restore
                // the riding value.
                _gameMaxDistance = (float)CameraMaxDistanceField.GetValue(__instance);
                CameraMaxDistanceField.SetValue(__instance, RavenFlightPlugin.CameraMaxDistance.Value);
                CameraDistanceField.SetValue(__instance, RavenFlightPlugin.CameraDistance.Value);
            }
            else
            {
                // The game clamps the distance to its own limits again.
                CameraMaxDistanceField.SetValue(__instance, _gameMaxDistance);
            }
        }

        private static void GetCameraPositionPostfix(ref Vector3 pos)
        {
            // Runs after the game placed the camera, so the configured height is added on top: a
            // height of 2 lifts it 2 units straight up.
            if (RavenMount.Local != null) pos += Vector3.up * RavenFlightPlugin.CameraHeight.Value;
        }

        private static void UpdateGuiPostfix(InventoryGrid __instance)
        {
            Inventory inventory = GridInventory != null ? GridInventory.GetValue(__instance) as Inventory : null;
            IList elements = GridElements != null ? GridElements.GetValue(__instance) as IList : null;
            // Only the gear inventory, matched by its $rf_equip name, gets hints; every other grid
            // stays as the game drew it.
            if (inventory == null || elements == null || inventory.GetName() != "$rf_equip") return;
            foreach (InventoryGrid.Element element in elements)
            {
                if (inventory.GetItemAt(element.m_pos.x, element.m_pos.y) != null) continue;
                // The hint follows the cell's column x, so all cells in one column share one hint.
                Sprite hint = RavenFlightPlugin.SlotHint(element.m_pos.x);
                if (hint == null) continue;
                element.m_icon.enabled = true;
                element.m_icon.sprite = hint;
                // White at 35% alpha shows the hint faded, so it reads apart from a real item
                // icon.
                element.m_icon.color = new Color(1f, 1f, 1f, 0.35f);
            }
        }
    }
}
