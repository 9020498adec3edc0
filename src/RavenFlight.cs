/*
 * Lets a player find and summon ravens whose totem-owner field holds their player id, through
 * requests to the server. RavenControls runs every frame: it makes sure RavenNet's RPC handlers
 * are registered and asks the server for raven positions every 5 seconds. Its hotkeys open a
 * mount's equipment or send a call request. On the server, RavenNet scans all raven ZDOs to answer
 * both kinds of request, and a call moves the nearest free raven. Replies come back as minimap
 * pins or a centre-screen message. RavenPart sits on child objects and hands hover and interaction
 * to the RavenMount above it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace RavenFlight
{
    /// <summary>Forwards hover and interaction to the parent mount.</summary>
    public class RavenPart : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Cached parent mount, filled on first access.
        /// </summary>
        private RavenMount _mount;

        private RavenMount Mount
        {
            get
            {
                // While no mount has been found, every access searches the parents again.
                if (_mount == null)
                {
                    _mount = GetComponentInParent<RavenMount>();
                }
                return _mount;
            }
        }

        public string GetHoverText()
        {
            RavenMount m = Mount;
            // Without a mount above this part there is no hover text.
            return m != null ? m.HoverText() : string.Empty;
        }

        public string GetHoverName()
        {
            RavenMount m = Mount;
            return m != null ? m.HoverName() : string.Empty;
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            RavenMount m = Mount;
            // Returns false when no mount is found, otherwise whatever the mount's handler
            // returns.
            return m != null && m.OnInteract(user, hold, alt);
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            RavenMount m = Mount;
            return m != null && m.OnUseItem(user, item);
        }
    }

    internal static class RavenNet
    {
        /// <summary>
        /// ZDO keys. The totem owner holds the player id a raven belongs to. The summon pair
        /// records who summoned it and when, in UTC ticks, and is written by Summon only when no
        /// loaded instance or remote owner can take the request.
        /// </summary>
        public const string ZTotemOwner = "rf_totem_owner";
        public const string ZSummonPlayer = "rf_sum";
        public const string ZSummonTime = "rf_sum_t";

        private const string RpcCall = "RF_Call";
        private const string RpcCallResult = "RF_CallResult";
        private const string RpcLocate = "RF_Locate";
        private const string RpcLocations = "RF_Locations";

        /// <summary>
        /// Reflected handle on ZRoutedRpc.GetServerPeerID, which ServerPeer uses to address
        /// requests to the server.
        /// </summary>
        private static readonly MethodInfo GetServerPeerId =
            AccessTools.Method(typeof(ZRoutedRpc), "GetServerPeerID");

        /// <summary>
        /// Server side: the Time.time of the last accepted call for each player id, used for the
        /// 3-second throttle in OnCall.
        /// </summary>
        private static readonly Dictionary<long, float> LastCallByPlayer = new Dictionary<long, float>();
        /// <summary>
        /// Client side: the pins currently on the map, so each locations reply can remove the
        /// previous set before drawing new ones.
        /// </summary>
        private static readonly List<Minimap.PinData> Pins = new List<Minimap.PinData>();
        /// <summary>
        /// The ZRoutedRpc instance the handlers were last registered on; a different instance
        /// causes registration to run again.
        /// </summary>
        private static ZRoutedRpc _registeredOn;
        private static MethodInfo _addPin;

        /// <summary>
        /// Called every frame, so it returns at once unless a new ZRoutedRpc instance exists. Each
        /// instance gets its handlers once. The Pins list is emptied here without removing anything
        /// from the map.
        /// </summary>
        public static void Register()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null || ReferenceEquals(rpc, _registeredOn))
            {
                return;
            }

            _registeredOn = rpc;
            Pins.Clear();
            rpc.Register<Vector3, long>(RpcCall, OnCall);
            rpc.Register<int, float>(RpcCallResult, OnCallResult);
            rpc.Register<long>(RpcLocate, OnLocate);
            rpc.Register<ZPackage>(RpcLocations, OnLocations);
        }

        /// <summary>
        /// Any exception from the reflected call falls back to this peer's own session id. That
        /// includes the NullReferenceException raised when the method was not found.
        /// </summary>
        private static long ServerPeer()
        {
            try
            {
                return (long)GetServerPeerId.Invoke(ZRoutedRpc.instance, null);
            }
            catch
            {
                return ZDOMan.GetSessionID();
            }
        }

        public static void RequestCall(Player player)
        {
            if (ZRoutedRpc.instance == null || player == null)
            {
                return;
            }

            // The server measures raven distances from the position sent here, not from a
            // server-side copy.
            ZRoutedRpc.instance.InvokeRoutedRPC(
                ServerPeer(),
                RpcCall,
                player.transform.position,
                player.GetPlayerID());
        }

        public static void RequestLocations(Player player)
        {
            if (ZRoutedRpc.instance == null || player == null)
            {
                return;
            }

            ZRoutedRpc.instance.InvokeRoutedRPC(
                ServerPeer(),
                RpcLocate,
                player.GetPlayerID());
        }

        /// <summary>
        /// Codes sent by OnCall: 1 means summoned, and the distance is rounded for display, so 87.6
        /// shows as "88 m". 2 means every candidate is occupied by another player, and 3 means
        /// throttled. Anything else, which is 0 in practice, means none was found or it was out of
        /// range.
        /// </summary>
        private static void OnCallResult(long sender, int code, float distance)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            switch (code)
            {
                case 1:
                    player.Message(
                        MessageHud.MessageType.Center,
                        "$rf_call_flying (" + Mathf.RoundToInt(distance) + " m)");
                    break;
                case 2:
                    player.Message(MessageHud.MessageType.Center, "$rf_call_busy");
                    break;
                case 3:
                    player.Message(MessageHud.MessageType.Center, "$rf_call_wait");
                    break;
                default:
                    player.Message(MessageHud.MessageType.Center, "$rf_call_none");
                    break;
            }
        }

        private static void OnLocations(long sender, ZPackage pkg)
        {
            Minimap map = Minimap.instance;
            if (map == null)
            {
                return;
            }

            // Old pins are removed before the ShowMapPins check, so switching the option off
            // clears them at the next reply.
            foreach (Minimap.PinData pin in Pins)
            {
                map.RemovePin(pin);
            }
            Pins.Clear();

            if (!RavenFlightPlugin.ShowMapPins.Value)
            {
                return;
            }

            int n = pkg.ReadInt();
            string name = GameApi.Loc("$rf_raven");
            // At most 32 pins are drawn; any further positions stay unread in the package.
            for (int i = 0; i < n && i < 32; i++)
            {
                Vector3 p = pkg.ReadVector3();
                Minimap.PinData pin = AddPin(map, p, name);
                if (pin != null)
                {
                    Sprite icon = RavenFlightPlugin.PinIcon;
                    if (icon != null)
                    {
                        // The icon is set both on the pin data and on its UI element, if that
                        // element already exists.
                        pin.m_icon = icon;
                        if (pin.m_iconElement != null)
                        {
                            pin.m_iconElement.sprite = icon;
                        }
                    }
                    Pins.Add(pin);
                }
            }
        }

        /// <summary>
        /// Finds the first public instance overload named AddPin that takes at least three
        /// parameters with a Vector3 first, and caches it. It then fills the arguments by position
        /// and returns the created pin, or null on any failure.
        /// </summary>
        private static Minimap.PinData AddPin(Minimap map, Vector3 pos, string label)
        {
            try
            {
                if (_addPin == null)
                {
                    foreach (MethodInfo m in typeof(Minimap).GetMethods(
                        BindingFlags.Public | BindingFlags.Instance))
                    {
                        if (m.Name != "AddPin")
                        {
                            continue;
                        }
                        ParameterInfo[] pr = m.GetParameters();
                        if (pr.Length >= 3 && pr[0].ParameterType == typeof(Vector3))
                        {
                            _addPin = m;
                            break;
                        }
                    }
                }

                if (_addPin == null)
                {
                    return null;
                }

                ParameterInfo[] ps = _addPin.GetParameters();
                object[] args = new object[ps.Length];
                // Candidate values in order. A slot gets its candidate only if the parameter type
                // accepts it, otherwise its declared default, otherwise zero or null. For example,
                // an overload (Vector3, PinType, string, bool, bool, long) receives all six values
                // unchanged.
                object[] known = { pos, Minimap.PinType.Icon3, label, false, false, 0L };
                for (int i = 0; i < args.Length; i++)
                {
                    if (i < known.Length &&
                        ps[i].ParameterType.IsInstanceOfType(known[i]))
                    {
                        args[i] = known[i];
                    }
                    else if (ps[i].HasDefaultValue)
                    {
                        args[i] = ps[i].DefaultValue;
                    }
                    else
                    {
                        args[i] = ps[i].ParameterType.IsValueType
                            ? Activator.CreateInstance(ps[i].ParameterType)
                            : null;
                    }
                }

                // A result that is not a PinData also yields null.
                return _addPin.Invoke(map, args) as Minimap.PinData;
            }
            catch (Exception ex)
            {
                RavenFlightPlugin.Log.LogWarning("Map pin: " + ex.Message);
                return null;
            }
        }

        public static void ClearPins()
        {
            Minimap map = Minimap.instance;
            if (map != null)
            {
                foreach (Minimap.PinData pin in Pins)
                {
                    map.RemovePin(pin);
                }
            }
            Pins.Clear();
        }

        /// <summary>
        /// Returns the ZDOs of the raven prefab whose totem owner equals playerId.
        /// </summary>
        private static List<ZDO> FindTotemRavens(long playerId)
        {
            List<ZDO> all = new List<ZDO>();
            int idx = 0;
            int guard = 0;
            // The iterative call returns false until the scan is complete; the guard stops it
            // after 100000 rounds.
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(RavenFlightPlugin.RavenPrefabName, all, ref idx))
            {
                if (++guard > 100000)
                {
                    break;
                }
            }

            List<ZDO> result = new List<ZDO>();
            foreach (ZDO zdo in all)
            {
                if (zdo == null)
                {
                    continue;
                }
                // A zero player id matches nothing, so ravens without an owner are never returned.
                if (playerId == 0L || zdo.GetLong(ZTotemOwner, 0L) != playerId)
                {
                    continue;
                }
                result.Add(zdo);
            }
            return result;
        }

        /// <summary>
        /// Runs only on the server. It replies to the asking peer with a count followed by that
        /// many positions.
        /// </summary>
        private static void OnLocate(long sender, long playerId)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }

            ZPackage pkg = new ZPackage();
            List<ZDO> ravens = FindTotemRavens(playerId);
            pkg.Write(ravens.Count);
            foreach (ZDO zdo in ravens)
            {
                pkg.Write(zdo.GetPosition());
            }

            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcLocations, pkg);
        }

        private static void OnCall(long sender, Vector3 playerPos, long playerId)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }

            // A call within 3 s of the last accepted one for the same player gets code 3 and does
            // not move the timestamp. Example: with the last call at 10.0, a call at 12.5 is
            // refused and one at 13.0 is accepted.
            float now = Time.time;
            float prev;
            if (LastCallByPlayer.TryGetValue(playerId, out prev) && now - prev < 3f)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcCallResult, 3, 0f);
                return;
            }
            LastCallByPlayer[playerId] = now;

            List<ZDO> ravens = FindTotemRavens(playerId);

            ZDO best = null;
            float bestDist = float.MaxValue;
            bool anyBusy = false;
            foreach (ZDO zdo in ravens)
            {
                long pilot = zdo.GetLong(RavenMount.ZPilot, 0L);
                long pass = zdo.GetLong(RavenMount.ZPassenger, 0L);
                // A raven counts as busy if its pilot or passenger slot holds another player;
                // empty slots or slots holding the caller count as free.
                if ((pilot != 0L && pilot != playerId) || (pass != 0L && pass != playerId))
                {
                    anyBusy = true;
                    continue;
                }
                float d = Vector3.Distance(zdo.GetPosition(), playerPos);
                if (d < bestDist)
                {
                    bestDist = d;
                    best = zdo;
                }
            }

            if (best == null)
            {
                // With no free raven, the reply is code 2 if at least one was skipped as busy,
                // otherwise 0.
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcCallResult, anyBusy ? 2 : 0, 0f);
                return;
            }

            float maxRange = RavenFlightPlugin.CallMaxDistance.Value;
            // A CallMaxDistance of zero or less disables the limit; otherwise a nearest free raven
            // beyond it is reported like no raven at all.
            if (maxRange > 0f && bestDist > maxRange)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcCallResult, 0, 0f);
                return;
            }

            Vector3 target = best.GetPosition();
            // Within 120 m the target is the raven's own position. Beyond that, the target is a
            // random point on a 70 m circle around the player, 35 m up; an angle of 0 gives
            // playerPos + (70, 35, 0).
            if (bestDist > 120f)
            {
                float ang = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                target = playerPos + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * 70f
                         + Vector3.up * 35f;
            }

            Summon(best, target, playerId, sender);
            // The reported distance is from the raven's original position, not from the relocated
            // target.
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcCallResult, 1, bestDist);
        }

        /// <summary>
        /// Takes one of three routes. A raven loaded here and owned by the server or unowned is
        /// told directly. One owned by another peer gets RpcSummon routed to that owner for this
        /// ZDO. Otherwise the ZDO is edited in place.
        /// </summary>
        private static void Summon(ZDO zdo, Vector3 target, long playerId, long callerPeer)
        {
            long serverPeer = ZDOMan.GetSessionID();
            long owner = zdo.GetOwner();
            ZNetView view = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
            RavenMount mount = view != null ? view.GetComponent<RavenMount>() : null;

            if (mount != null && (owner == serverPeer || owner == 0L))
            {
                mount.Summon(target, playerId);
                return;
            }

            if (owner != 0L && owner != serverPeer)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(
                    owner,
                    zdo.m_uid,
                    RavenMount.RpcSummon,
                    target,
                    playerId);
                return;
            }

            // Ownership is taken before the writes and handed to the calling peer afterwards.
            zdo.SetOwner(serverPeer);
            zdo.SetPosition(target);
            zdo.Set(ZSummonPlayer, playerId);
            zdo.Set(ZSummonTime, DateTime.UtcNow.Ticks);
            zdo.SetOwner(callerPeer);
        }
    }

    /// <summary>Equip and call hotkeys, plus periodic raven location requests.</summary>
    public class RavenControls : MonoBehaviour
    {
        /// <summary>
        /// Time.time values gating the next call and the next locate request. A positive
        /// _nextLocate also marks that polling has run, so pins are cleared only once after leaving
        /// the world.
        /// </summary>
        private float _nextCall;
        private float _nextLocate;

        private void Update()
        {
            // Registering every frame attaches the handlers as soon as a ZRoutedRpc instance
            // appears.
            RavenNet.Register();
            Player player = Player.m_localPlayer;
            if (player == null || ZNet.instance == null)
            {
                // With no local player, the pins are cleared once and the timer is reset to 0, so
                // polling starts at once on return.
                if (_nextLocate > 0f)
                {
                    RavenNet.ClearPins();
                    _nextLocate = 0f;
                }
                return;
            }

            if (Time.time >= _nextLocate)
            {
                _nextLocate = Time.time + 5f;
                RavenNet.RequestLocations(player);
            }

            // Both hotkeys are ignored while GameApi.TakeInput returns false.
            if (!GameApi.TakeInput(player))
            {
                return;
            }

            if (GameApi.KeyDown(RavenFlightPlugin.EquipKey.Value))
            {
                // The equip key targets the mount the player is on, falling back to a mount above
                // the hovered object.
                RavenMount mount = RavenMount.Local;
                if (mount == null)
                {
                    GameObject hover = player.GetHoverObject();
                    if (hover != null)
                    {
                        mount = hover.GetComponentInParent<RavenMount>();
                    }
                }
                if (mount != null)
                {
                    mount.OpenEquip(player);
                }
            }

            if (!GameApi.KeyDown(RavenFlightPlugin.CallKey.Value))
            {
                return;
            }

            // Calling is skipped while the player has a local mount.
            if (RavenMount.Local != null)
            {
                return;
            }

            // A 4 s client cooldown runs alongside the server's 3 s throttle; a press during it
            // shows the wait message without contacting the server.
            if (Time.time < _nextCall)
            {
                player.Message(MessageHud.MessageType.Center, "$rf_call_wait");
                return;
            }
            _nextCall = Time.time + 4f;
            RavenNet.RequestCall(player);
        }
    }
}
