using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace RavenFlight
{
    /// <summary>
    /// The thing you ride. Two seats: the front one flies, the rear one rides along.
    /// Movement is simulated by the ZDO owner only; seating is synced through the ZDO.
    /// </summary>
    public class RavenMount : MonoBehaviour, IDoodadController
    {
        public enum Seat
        {
            None = 0,
            Pilot = 1,
            Passenger = 2
        }

        public const int BagBaseWidth = 3;
        public const int BagBaseHeight = 2;
        public const int BagBigWidth = 4;
        public const int BagBigHeight = 3;

        /// <summary>Sea level in this world.</summary>
        public const float WaterLevel = 30f;

        // Synced state
        internal const string ZPilot = "rf_pilot";
        /// <summary>
        /// These keys are read by every client; renaming one stops reading values already written.
        /// </summary>
        internal const string ZPassenger = "rf_pass";
        private const string ZLegacyUpgrades = "rf_up";

        public const string RpcSummon = "RF_Summon";

        // RPCs
        private const string RpcPassenger = "RF_Passenger"; // (long playerId, bool enter)

        /// <summary>
        /// The raven the local player sits on, or null. TryMount refuses while it is set, so there
        /// is at most one.
        /// </summary>
        public static RavenMount Local;

        /// <summary>
        /// Raised by Leave around its own detach of the rider.
        /// </summary>
        public static bool AllowRelease;
        private ZNetView _nview;
        private Rigidbody _body;

        private Container _bag;
        private RavenEquip _equip;

        // Upgrades currently fitted (resolved from the equip window)
        private UpgradeDef _harness;
        private UpgradeDef _plumage;
        private UpgradeDef _bags;
        private UpgradeDef _lanternGear;
        private UpgradeDef _totem;

        private float _nextResist;

        // Summon-in-progress (one at a time)
        private long _summonPlayer;
        private float _summonUntil;

        private Light _lantern;
        private Transform _pilotSeat;
        private Transform _passengerSeat;

        private Transform _seatParent;
        private PassengerControl _passengerControl;
        private GameObject _colliders;
        private int _solidMask;
        private int _terrainMask;
        private bool _ready;

        private long _pilotId;
        private long _passengerId;
        private float _nextPoll;
        private float _sideBlend; // eased 0 (solo) .. 1 (passenger aboard)

        // Local seat
        private Seat _seat = Seat.None;
        private float _seatTime;
        private float _nextVerify;
        private int _passengerRetries;

        // Pilot input
        private Vector3 _inMove;
        private bool _inRun;
        private float _inVertical;
        private float _inputTime;

        // Simulation state (only meaningful on the owner)
        private float _yaw;
        private float _forwardSpeed;
        private float _sideSpeed;
        private float _verticalSpeed;
        private float _roll;
        private float _pitch;
        private float _stamina;
        private bool _exhausted;
        private float _foreignPilotTime;
        private float _nextHousekeeping;

        // HUD (valid on the local player's raven)
        public float HudSpeed { get; private set; }
        public float HudHeight { get; private set; }
        public float HudStamina01 { get; private set; }
        public bool HudBoosting { get; private set; }

        public Seat LocalSeat => _seat;
        public float SeatedFor => Time.time - _seatTime;
        public bool HasPassenger => _passengerId != 0;

        // Loop sounds that play only while someone is seated
        private readonly List<Behaviour> _sounds = new List<Behaviour>();
        /// <summary>
        /// -1 is neither state, so the first ReadState always sets the sounds.
        /// </summary>
        private int _soundState = -1;

        private int _lastDismountFrame = -1;
        /// <summary>
        /// Far in the past so the first high dismount always warns.
        /// </summary>
        private float _warnTime = -100f;
        private int _lastInteractFrame = -1;

        // Camera direction, used for mouse steering
        private Vector3 _inLook = Vector3.forward;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _body = GetComponent<Rigidbody>();

            // The gear window is a RavenEquip; the first other Container is the saddlebag
            foreach (Container c in GetComponentsInChildren<Container>(true))
            {
                if (c == null) continue;
                // The first non-gear container found becomes the bag; later ones are ignored.
                if (c is RavenEquip equip) _equip = equip;
                else if (_bag == null) _bag = c;
            }
            _pilotSeat = FindDeep(transform, RavenFlightPlugin.SeatPilotName);
            _passengerSeat = FindDeep(transform, RavenFlightPlugin.SeatPassengerName);
            Transform lanternT = FindDeep(transform, RavenFlightPlugin.LanternName);
            if (lanternT != null) _lantern = lanternT.GetComponent<Light>();

            // Loop sounds are collected here; ReadState switches them with the seating.
            foreach (Behaviour b in GetComponentsInChildren<Behaviour>(true))
            {
                if (b == null) continue;
                string n = b.GetType().Name;
                // Matched by type name.
                if (n == "AudioSource" || n == "ZSFX") _sounds.Add(b);
            }

            // _ready stays false, so every entry point that checks it does nothing.
            if (_nview == null || _nview.GetZDO() == null || _pilotSeat == null || _passengerSeat == null)
            {
                enabled = false;
                return;
            }

            _seatParent = _pilotSeat.parent;

            _solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
            _terrainMask = LayerMask.GetMask("terrain");

            _stamina = MaxStamina;
            _yaw = transform.eulerAngles.y;
            _passengerControl = new PassengerControl(this);

            _nview.Register<long, bool>(RpcPassenger, RPC_Passenger);
            _nview.Register<Vector3, long>(RpcSummon, RPC_Summon);

            // Must run before the bag, lantern and gear are placed, since those copy the pilot
            // seat's solo position.
            PlaceSeats(0f);

            Transform bagBone = FindDeep(transform, RavenFlightPlugin.BagName);
            if (bagBone != null) bagBone.localPosition = _pilotSeat.localPosition;

            if (lanternT != null)
                lanternT.localPosition = _pilotSeat.localPosition + ToSeatLocal(new Vector3(0f, 1.2f, 1.4f));

            if (_equip != null)
            {
                Transform gearT = _equip.transform;
                if (gearT != transform) gearT.localPosition = _pilotSeat.localPosition;
                _equip.Changed += OnEquipChanged;
            }
            OnEquipChanged();
            ReadState(true);

            _ready = true;
        }

        private void Start()
        {
            if (!_ready) return;
            BuildColliders();
            MigrateLegacyUpgrades();
        }

        /// <summary>
        /// 1.0 kept upgrades as bits in a zdo int; now they live in a container. Move any left
        /// over into the gear window once, then clear the old key.
        /// </summary>
        private void MigrateLegacyUpgrades()
        {
            try
            {
                // Only the owner migrates, so one client does it. The key is then cleared, which
                // makes later runs return at once.
                if (_equip == null || !_nview.IsOwner()) return;
                ZDO zdo = _nview.GetZDO();
                int legacy = zdo.GetInt(ZLegacyUpgrades, 0);
                if (legacy == 0) return;
                foreach (KeyValuePair<int, string> bit in Upgrades.LegacyBits)
                    if ((legacy & bit.Key) != 0) _equip.Insert(bit.Value);
                zdo.Set(ZLegacyUpgrades, 0);
                RavenFlightPlugin.Log.LogInfo("Moved 1.0 upgrades of a raven into its gear window.");
            }
            catch (Exception e)
            {
                RavenFlightPlugin.Log.LogWarning("Upgrade migration: " + e.Message);
            }
        }

        private void OnDestroy()
        {
            // Detaches the local rider without network writes; the view may already be gone.
            if (Local == this) Leave(false);
        }

        // ---------------------------------------------------------------------
        // Geometry
        // ---------------------------------------------------------------------

        private static Transform FindDeep(Transform root, string name)
        {
            if (root.name == name) return root;
            for (int i = 0; i < root.childCount; i++)
            {
                Transform f = FindDeep(root.GetChild(i), name);
                if (f != null) return f;
            }
            return null;
        }

        /// <summary>
        /// Convert a distance in world metres into the bone's own parent space - so the
        /// seats stay the configured distance apart whatever the raven's scale happens to be.
        /// </summary>
        private Vector3 ToSeatLocal(Vector3 metres)
        {
            // Abs keeps a mirrored scale positive, and the 0.001 floor avoids dividing by zero.
            // Example: at scale 2, 1 m becomes 0.5 local units.
            Vector3 scale = _seatParent != null ? _seatParent.lossyScale : Vector3.one;
            return new Vector3(
                metres.x / Mathf.Max(Mathf.Abs(scale.x), 0.001f),
                metres.y / Mathf.Max(Mathf.Abs(scale.y), 0.001f),
                metres.z / Mathf.Max(Mathf.Abs(scale.z), 0.001f));
        }

        /// <summary>Base seat position in metres, before the configured offsets.</summary>
        internal static Vector3 SeatBaseOffset = new Vector3(0f, 0f, -1f);

        private void PlaceSeats(float sideBlend)
        {
            // With a passenger aboard the pilot slides aside; the passenger seat sits at the full spacing.
            Vector3 basePos = SeatBaseOffset + new Vector3(0f, RavenFlightPlugin.SeatUp.Value, RavenFlightPlugin.SeatForward.Value);
            float spacing = RavenFlightPlugin.SeatSpacing.Value;
            // With blend 0 the pilot sits on the base point. At 1 the pilot is spacing to one side
            // and the passenger the same distance to the other.
            _pilotSeat.localPosition = ToSeatLocal(basePos + new Vector3(-spacing * sideBlend, 0f, 0f));
            _passengerSeat.localPosition = ToSeatLocal(basePos + new Vector3(spacing, 0f, 0f));
        }

        /// <summary>
        /// Two spheres on the raven: one around the saddle and one higher up, so the
        /// mount can be hovered and hit while parked.
        /// </summary>
        private void BuildColliders()
        {
            int layer = LayerMask.NameToLayer("vehicle");
            // Falls back to "piece", then to layer 0, when the named layer does not exist.
            if (layer < 0) layer = LayerMask.NameToLayer("piece");
            if (layer < 0) layer = 0;

            var go = new GameObject("RF_Colliders");
            _colliders = go;
            go.layer = layer;
            go.transform.SetParent(transform, false);
            go.AddComponent<RavenPart>();

            // One radius for all axes, taken from x. Dividing by the scale keeps the world-space
            // size in metres.
            float scale = Mathf.Max(Mathf.Abs(transform.lossyScale.x), 0.001f);
            Vector3 seat = SeatCentreWorld();

            // Around the saddle
            var body = go.AddComponent<SphereCollider>();
            body.center = go.transform.InverseTransformPoint(seat + Vector3.up * 0.9f);
            body.radius = 1.05f / scale;

            // Up near the head
            Vector3 headWorld = seat + Vector3.up * 2.6f;
            float headRadius = 1.2f;

            // If the model's skinned meshes give sensible bounds near the seat, centre the upper sphere on them
            bool hasBounds = false;
            Bounds bounds = new Bounds(transform.position, Vector3.zero);
            foreach (SkinnedMeshRenderer smr in GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                if (!hasBounds) { bounds = smr.bounds; hasBounds = true; }
                else bounds.Encapsulate(smr.bounds);
            }
            // Bounds are used only if their half height is 0.3–40 m and their centre is within 12
            // m of the seat. The radius is then held to 0.8–2 m.
            if (hasBounds && bounds.extents.y > 0.3f && bounds.extents.y < 40f)
            {
                Vector3 c = bounds.center;
                if ((c - seat).magnitude < 12f)
                {
                    headWorld = c;
                    headRadius = Mathf.Clamp(Mathf.Min(bounds.extents.y, bounds.extents.z) * 0.8f, 0.8f, 2f);
                }
            }

            var head = go.AddComponent<SphereCollider>();
            head.center = go.transform.InverseTransformPoint(headWorld);
            head.radius = headRadius / scale;
        }

        private Vector3 SeatCentreWorld()
        {
            Vector3 o = SeatBaseOffset + new Vector3(0f, RavenFlightPlugin.SeatUp.Value, RavenFlightPlugin.SeatForward.Value);
            return _seatParent.TransformPoint(ToSeatLocal(o));
        }

        // ---------------------------------------------------------------------
        // Upgrades
        // ---------------------------------------------------------------------

        private float SpeedFactor => 1f + (_harness != null ? _harness.SpeedBonus * RavenFlightPlugin.HarnessBonusScale.Value : 0f);
        private float StaminaFactor => 1f + (_plumage != null ? _plumage.StaminaBonus * RavenFlightPlugin.PlumageBonusScale.Value : 0f);
        private float MaxStamina => RavenFlightPlugin.MaxStamina.Value * StaminaFactor;

        private void OnEquipChanged()
        {
            if (_equip != null && _equip.Ready)
            {
                _harness = _equip.Get(UpgradeSlot.Harness);
                _plumage = _equip.Get(UpgradeSlot.Plumage);
                _bags = _equip.Get(UpgradeSlot.Bags);
                _lanternGear = _equip.Get(UpgradeSlot.Lantern);
                _totem = _equip.Get(UpgradeSlot.Totem);
            }
            else
            {
                _harness = _plumage = _bags = _lanternGear = _totem = null;
            }

            ApplyBagSize();
            // Removing a plumage lowers the maximum, so stamina is clipped to it.
            _stamina = Mathf.Min(_stamina, MaxStamina);
            // Only the owner writes the totem mark, and only once the gear has loaded.
            if (_equip == null || !_equip.Ready || _nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;

            // The totem records who fitted it
            ZDO zdo = _nview.GetZDO();
            long marked = zdo.GetLong(RavenNet.ZTotemOwner, 0L);
            bool totemFitted = _totem != null && _totem.Totem;
            // The owner's local player is recorded, and only while no mark exists. A missing local
            // player leaves it unmarked.
            if (totemFitted && marked == 0L)
            {
                long id = LocalPlayerId();
                if (id != 0L) zdo.Set(RavenNet.ZTotemOwner, id);
            }
            else if (!totemFitted && marked != 0L)
            {
                zdo.Set(RavenNet.ZTotemOwner, 0L);
            }
        }

        /// <summary>
        /// Live read of who is seated where. Runs twice a second on every client, so it does
        /// no work that writes to the network; the bag is resized here only when forced.
        /// </summary>
        private void ReadState(bool force)
        {
            ZDO zdo = _nview.GetZDO();
            if (zdo == null) return;
            _pilotId = zdo.GetLong(ZPilot, 0L);
            _passengerId = zdo.GetLong(ZPassenger, 0L);

            if (force) ApplyBagSize();

            bool mounted = _pilotId != 0 || _passengerId != 0;
            // Lit only when the fitted lantern gear gives light and someone is aboard.
            if (_lantern != null) _lantern.enabled = (_lanternGear != null && _lanternGear.Light) && mounted;

            // Switch the loop sounds only when the mounted state actually changes
            int soundState = mounted ? 1 : 0;
            // Starting at -1 makes the first read always apply.
            if (soundState != _soundState)
            {
                _soundState = soundState;
                for (int i = 0; i < _sounds.Count; i++)
                    if (_sounds[i] != null) _sounds[i].enabled = mounted;
            }
        }

        // ---------------------------------------------------------------------
        // Saddlebag - the raven's own container.
        // ---------------------------------------------------------------------

        // Inventory keeps its size in private fields; writing them resizes it in place.
        private static readonly FieldInfo InvWidth = AccessTools.Field(typeof(Inventory), "m_width");

        private static readonly FieldInfo InvHeight = AccessTools.Field(typeof(Inventory), "m_height");

        /// <summary>
        /// Size the pack to what the fitted bags allow. Items outside the new grid are moved
        /// into free slots or dropped at the seat. Only the owner moves them.
        /// </summary>
        private void ApplyBagSize()
        {
            if (_bag == null) return;
            int width = _bags != null ? _bags.BagWidth : BagBaseWidth;
            int height = _bags != null ? _bags.BagHeight : BagBaseHeight;
            _bag.m_width = width;
            _bag.m_height = height;
            try
            {
                Inventory inv = _bag.GetInventory();
                if (inv == null || InvWidth == null || InvHeight == null) return;
                // Returns when the size already matches, so calling this on every bag open is
                // cheap.
                if (inv.GetWidth() == width && inv.GetHeight() == height) return;
                InvWidth.SetValue(inv, width);
                InvHeight.SetValue(inv, height);
                // Every client resizes its copy, but only the owner moves items.
                if (!_nview.IsValid() || !_nview.IsOwner()) return;
                bool spilled = false;
                // Iterates a copy because the loop removes and re-adds items.
                foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(inv.GetAllItems()))
                {
                    if (item.m_gridPos.x < width && item.m_gridPos.y < height) continue;
                    // Re-add into a free slot of the smaller grid; drop it at the seat if there is none
                    inv.RemoveItem(item);
                    if (!inv.AddItem(item))
                    {
                        ItemDrop.DropItem(item, item.m_stack, SeatCentreWorld() + Vector3.up * 0.5f, Quaternion.identity);
                        spilled = true;
                    }
                }
                if (spilled && Player.m_localPlayer != null)
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$rf_pack_spill");
            }
            catch (Exception e)
            {
                RavenFlightPlugin.Log.LogWarning("Pack resize failed: " + e.Message);
            }
        }

        private void RPC_Passenger(long sender, long playerId, bool enter)
        {
            if (!_nview.IsValid() || !_nview.IsOwner()) return;
            ZDO zdo = _nview.GetZDO();
            long current = zdo.GetLong(ZPassenger, 0L);

            if (enter)
            {
                // Takes the seat only when free or already theirs, and leaving only clears their
                // own claim. A repeated request therefore changes nothing.
                if (current == 0 || current == playerId) zdo.Set(ZPassenger, playerId);
            }
            else if (current == playerId)
            {
                zdo.Set(ZPassenger, 0L);
            }

            ReadState(false);
        }

        // ---------------------------------------------------------------------
        // Interaction (the raven is a Hoverable; the player's Interact calls these)
        // ---------------------------------------------------------------------

        public string HoverText()
        {
            if (!_ready) return string.Empty;

            string equipKey = "[<color=yellow><b>" + RavenFlightPlugin.EquipKey.Value + "</b></color>] ";
            string s = "$rf_raven";

            if (Local == this)
            {
                s += "\n[<color=yellow><b>$KEY_Use</b></color>] $rf_dismount";
            }
            else
            {
                long localId = LocalPlayerId();
                // A seat held by the local player counts as free to them.
                bool pilotFree = _pilotId == 0 || _pilotId == localId;
                bool passengerFree = _passengerId == 0 || _passengerId == localId;

                if (pilotFree) s += "\n[<color=yellow><b>$KEY_Use</b></color>] $rf_ride_pilot";
                else if (passengerFree) s += "\n[<color=yellow><b>$KEY_Use</b></color>] $rf_ride_pass";
                else s += "\n$rf_full";
            }

            s += "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] $rf_open_bag";
            s += "\n" + equipKey + "$rf_open_equip";

            string names = string.Empty;
            foreach (UpgradeDef u in new[] { _harness, _plumage, _bags, _lanternGear, _totem })
                if (u != null) names += (names.Length > 0 ? ", " : string.Empty) + "$" + u.Token;
            s += "\n<color=#c8b48c>$rf_upgrades: " + (names.Length > 0 ? names : "$rf_none") + "</color>";

            return GameApi.Loc(s);
        }

        public string HoverName() { return GameApi.Loc("$rf_raven"); }

        public bool OnInteract(Humanoid user, bool hold, bool alt)
        {
            if (hold || !_ready) return false;

            Player player = user as Player;
            if (player == null || player != Player.m_localPlayer) return false;

            // One press, one step
            if (Time.frameCount == _lastInteractFrame) return true;
            _lastInteractFrame = Time.frameCount;

            if (alt)
            {
                OpenBag(player);
                return true;
            }

            if (Local == this) RequestDismount(player);
            else TryMount(player);
            return true;
        }

        public bool OnUseItem(Humanoid user, ItemDrop.ItemData item)
        {
            if (!_ready || item == null || _equip == null) return false;

            // Using an upgrade item on the raven fits it into the gear window
            UpgradeDef fitted = Upgrades.Find(item);
            if (fitted == null) return false;
            // Refreshed so the pilot check uses the synced seats.
            ReadState(false);

            long localId = LocalPlayerId();
            if (_pilotId != 0 && _pilotId != localId)
            {
                user.Message(MessageHud.MessageType.Center, "$rf_busy");
                // Returns true so the use is treated as handled and not passed on.
                return true;
            }

            _equip.Fit(user as Player, item, fitted);
            return true;
        }

        /// <summary>
        /// Open the gear window. Refused while somebody else is piloting.
        /// </summary>
        public void OpenEquip(Player player)
        {
            if (!_ready || _equip == null || player == null) return;

            ReadState(false);
            long localId = LocalPlayerId();
            if (_pilotId != 0 && _pilotId != localId)
            {
                player.Message(MessageHud.MessageType.Center, "$rf_bag_busy");
                return;
            }

            _equip.Open(player);
        }

        /// <summary>
        /// Open the saddlebag. Refused while somebody else is piloting.
        /// </summary>
        public void OpenBag(Player player)
        {
            if (_bag == null) return;

            ReadState(false);
            long localId = LocalPlayerId();
            if (_pilotId != 0 && _pilotId != localId)
            {
                player.Message(MessageHud.MessageType.Center, "$rf_bag_busy");
                return;
            }

            // Resized first so the grid matches the fitted bags.
            ApplyBagSize();
            _bag.Interact(player, false, false);
        }

        private static long LocalPlayerId()
        {
            Player p = Player.m_localPlayer;
            return p != null ? p.GetPlayerID() : 0L;
        }

        /// <summary>
        /// Take a seat aboard the raven. ZDO writes are owner-only: the pilot claims ownership
        /// and writes its seat, a passenger's claim is sent to the owner as an RPC.
        /// </summary>
        private void TryMount(Player player)
        {
            if (Local != null) return;
            if (player.IsAttached()) { player.Message(MessageHud.MessageType.Center, "$rf_already_seated"); return; }

            ReadState(false);
            long id = player.GetPlayerID();
            // The player's own ids count as empty, which lets a passenger step into the pilot
            // seat.
            long pilot = _pilotId == id ? 0 : _pilotId;
            long pass = _passengerId == id ? 0 : _passengerId;

            if (pilot == 0)
            {
                _nview.ClaimOwnership();
                ZDO zdo = _nview.GetZDO();
                // Moving from the passenger seat to the pilot seat frees the passenger seat
                zdo.Set(ZPilot, id);
                // Checks _passengerId, not pass, which was zeroed for this player above.
                if (_passengerId == id) zdo.Set(ZPassenger, 0L);
                Sit(player, Seat.Pilot);
            }
            else if (pass == 0)
            {
                // Passenger seat: ask the owner. VerifySeat re-asks if the RPC is lost.
                _passengerRetries = 0;
                _nview.InvokeRPC(RpcPassenger, id, true);
                Sit(player, Seat.Passenger);
            }
            else
            {
                player.Message(MessageHud.MessageType.Center, "$rf_full");
            }
        }

        private void Sit(Player player, Seat seat)
        {
            Transform seatT = seat == Seat.Pilot ? _pilotSeat : _passengerSeat;
            string attachAnim = RavenFlightPlugin.AttachAnimation.Value;
            if (string.IsNullOrEmpty(attachAnim)) attachAnim = "intro";
            if (!GameApi.AttachStart(player, seatT, gameObject, attachAnim, ToSeatLocal(new Vector3(0f, 0.15f, 0f)))
                || !player.IsAttached())
            {
                // Refused by the game: undo the claim we made so the seat is still free
                if (seat == Seat.Pilot && _nview.IsOwner()) _nview.GetZDO().Set(ZPilot, 0L);
                if (seat == Seat.Passenger) _nview.InvokeRPC(RpcPassenger, player.GetPlayerID(), false);
                return;
            }

            _seat = seat;
            Local = this;

            // The hover spheres are off while seated; Leave turns them back on.
            if (_colliders != null) _colliders.SetActive(false);
            _seatTime = Time.time;
            _nextVerify = Time.time + 3f;
            _warnTime = -100f;
            _inMove = Vector3.zero;
            _inVertical = 0f;
            _inRun = false;

            if (seat == Seat.Pilot)
            {
                // Starts from the current heading and at rest, so the raven does not jerk on
                // mounting.
                _yaw = transform.eulerAngles.y;
                _forwardSpeed = _sideSpeed = _verticalSpeed = 0f;
                player.StartDoodadControl(this);
            }
            else
            {
                player.StartDoodadControl(_passengerControl);
            }

            ReadState(false);
        }

        /// <summary>
        /// Leave the seat. Above the safe height the first press only warns; pressing again
        /// within 2.5 seconds leaves anyway.
        /// </summary>
        public void RequestDismount(Player player)
        {
            if (Time.frameCount == _lastDismountFrame) return;
            _lastDismountFrame = Time.frameCount;

            // _warnTime starts at -100 and is reset on Sit, so the first press high up always
            // warns.
            if (HeightAboveSurface() > RavenFlightPlugin.SafeDismountHeight.Value
                && Time.time - _warnTime > 2.5f)
            {
                _warnTime = Time.time;
                player.Message(MessageHud.MessageType.Center, "$rf_too_high");
                return;
            }

            Leave(true);
        }

        public void Leave(bool notifyNetwork)
        {
            Seat was = _seat;
            // Local seat state is cleared before the detach calls, so a failed detach still leaves
            // this raven unseated.
            _seat = Seat.None;
            if (Local == this) Local = null;
            if (_colliders != null) _colliders.SetActive(true);

            Player player = Player.m_localPlayer;
            AllowRelease = true;
            try
            {
                if (player != null)
                {
                    player.StopDoodadControl();
                    if (player.IsAttached()) player.AttachStop();
                }
            }
            catch (Exception e)
            {
                RavenFlightPlugin.Log.LogWarning("Detach: " + e.Message);
            }
            finally
            {
                // Reset in finally so it never stays raised after an exception.
                AllowRelease = false;
            }

            _inMove = Vector3.zero;
            _inVertical = 0f;
            _inRun = false;

            // With notifyNetwork false, or no local player, the synced seats are left for the
            // owner's housekeeping to clear.
            if (!notifyNetwork || _nview == null || !_nview.IsValid() || player == null) return;

            if (was == Seat.Pilot)
            {
                if (_nview.IsOwner()) _nview.GetZDO().Set(ZPilot, 0L);
            }
            else if (was == Seat.Passenger)
            {
                _nview.InvokeRPC(RpcPassenger, player.GetPlayerID(), false);
            }

            ReadState(false);
        }

        public void OnUseStop(Player player)
        {
        }

        public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block)
        {
            // Auto-run flies forward
            if (autoRun && moveDir.z < 0.5f) moveDir.z = 1f;
            _inMove = moveDir;
            // A near-zero look keeps the last direction, so mouse steering does not snap to a
            // default.
            if (lookDir.sqrMagnitude > 0.01f) _inLook = lookDir;
            _inRun = run;
            _inputTime = Time.time;
        }

        public Component GetControlledComponent()
        {
            return this;
        }

        public Vector3 GetPosition()
        {
            return Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : transform.position;
        }

        public bool IsValid()
        {
            // Unity's overloaded comparison makes this false once the component is destroyed.
            return this != null;
        }

        // ---------------------------------------------------------------------
        // Update / simulation
        // ---------------------------------------------------------------------

        private void Update()
        {
            if (!_ready || !_nview.IsValid()) return;

            if (Time.time >= _nextPoll)
            {
                _nextPoll = Time.time + 0.5f;
                ReadState(false);
            }

            float target = _passengerId != 0 ? 1f : 0f;
            if (!Mathf.Approximately(_sideBlend, target))
            {
                // Eases at 1.5 per second, so a full shift takes about 0.67 s. The Approximately
                // check stops rewriting the seats once settled.
                _sideBlend = Mathf.MoveTowards(_sideBlend, target, Time.deltaTime * 1.5f);
                PlaceSeats(_sideBlend);
            }

            if (Local != this) return;

            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead() || !player.IsAttached())
            {
                // Network state is only written when a local player still exists.
                Leave(player != null);
                return;
            }

            // The game can clear the controller; retake it rather than losing the rider.
            if (GameApi.GetDoodadController(player) == null)
            {
                if (_seat == Seat.Pilot) player.StartDoodadControl(this);
                else player.StartDoodadControl(_passengerControl);
            }

            if (Time.time >= _nextVerify)
            {
                _nextVerify = Time.time + 1f;
                // VerifySeat may have left the seat; nothing else runs for a seat that is gone.
                if (!VerifySeat(player)) return;
            }

            if (Time.time >= _nextResist)
            {
                _nextResist = Time.time + 1f;
                if (_plumage != null && _plumage.Resist != RiderResist.None)
                    RavenFlightPlugin.ApplyRiderResist(player, _plumage.Resist);
            }

            bool ok = GameApi.TakeInput(player);

            if (_seat == Seat.Pilot)
            {
                // Cleared each frame, so releasing jump or crouch stops the climb at once.
                _inVertical = 0f;
                if (ok)
                {
                    float up = GameApi.Button("Jump") || GameApi.Button("JoyJump") ? 1f : 0f;
                    float down = GameApi.Button("Crouch") || GameApi.Button("JoyCrouch") ? 1f : 0f;
                    _inVertical = up - down;
                }

                // No fresh input: stop pushing the raven
                if (!ok || Time.time - _inputTime > 0.4f)
                {
                    _inMove = Vector3.zero;
                    _inRun = false;
                }
            }

            if (!ok) return;

            // Returns so the same frame cannot also dismount.
            if (GameApi.KeyDown(RavenFlightPlugin.BagKey.Value)) { OpenBag(player); return; }

            // Use while mounted and not hovering anything: dismount
            if ((GameApi.ButtonDown("Use") || GameApi.ButtonDown("JoyUse"))
                && player.GetHoverObject() == null
                && Time.frameCount != _lastInteractFrame)
            {
                _lastInteractFrame = Time.frameCount;
                RequestDismount(player);
            }
        }

        /// <summary>
        /// Check that the synced seat still names the local player. A free pilot seat is
        /// retaken by the owner; a lost passenger claim is re-sent up to three times.
        /// </summary>
        private bool VerifySeat(Player player)
        {
            ReadState(false);
            long id = player.GetPlayerID();

            if (_seat == Seat.Pilot)
            {
                if (_pilotId == id) return true;
                // A non-owner whose seat is empty keeps sitting; FixedUpdate's ownership claim and
                // housekeeping rewrite it.
                if (_nview.IsOwner() && _pilotId == 0L)
                {
                    _nview.GetZDO().Set(ZPilot, id);            // owner stepping back into the seat
                    return true;
                }
                if (_pilotId != 0L)
                {
                    Leave(false);
                    player.Message(MessageHud.MessageType.Center, "$rf_seat_lost");
                    return false;
                }
                return true;
            }

            if (_passengerId == id) return true;
            // Post-increment: three re-sends a second apart, then the fourth failed check unseats.
            if (_passengerRetries++ < 3)
            {
                _nview.InvokeRPC(RpcPassenger, id, true);
                return true;
            }

            Leave(false);
            player.Message(MessageHud.MessageType.Center, "$rf_seat_lost");
            return false;
        }

        private void FixedUpdate()
        {
            if (!_ready || !_nview.IsValid()) return;

            // The pilot must own the raven to simulate it
            bool piloting = Local == this && _seat == Seat.Pilot;
            // Asked again every fixed step until ownership arrives. Until then the raven is not
            // simulated here.
            if (piloting && !_nview.IsOwner()) _nview.ClaimOwnership();

            if (!_nview.IsOwner()) return;

            float dt = Time.fixedDeltaTime;

            if (Time.time >= _nextHousekeeping)
            {
                _nextHousekeeping = Time.time + 1f;
                Housekeeping(piloting);
            }

            if (piloting) SimulatePiloted(dt);
            else SimulateIdle(dt);
        }

        private void Housekeeping(bool piloting)
        {
            ZDO zdo = _nview.GetZDO();

            // A piloted raven drops any pending summon; an idle one picks it up
            if (piloting && zdo.GetLong(RavenNet.ZSummonPlayer, 0L) != 0L) EndSummon();
            else if (!piloting) ReadSummon();

            long pilot = zdo.GetLong(ZPilot, 0L);
            long passenger = zdo.GetLong(ZPassenger, 0L);

            if (piloting)
            {
                _foreignPilotTime = 0f;
                long id = LocalPlayerId();
                // Puts the pilot back if the key was cleared while flying.
                if (pilot == 0L && id != 0L) zdo.Set(ZPilot, id);
            }
            else if (pilot != 0L)
            {
                // A pilot who is gone, or who has not taken ownership for a few seconds, loses the seat
                _foreignPilotTime++;
                if (Player.GetPlayer(pilot) == null || _foreignPilotTime > 4f)
                {
                    zdo.Set(ZPilot, 0L);
                    _foreignPilotTime = 0f;
                }
            }

            // Clean up a passenger seat whose player is gone
            if (passenger != 0L && Player.GetPlayer(passenger) == null)
                zdo.Set(ZPassenger, 0L);
        }

        private void SimulatePiloted(float dt)
        {
            float speedFactor = SpeedFactor;

            float fwd = Mathf.Clamp(_inMove.z, -1f, 1f);
            float strafe = Mathf.Clamp(_inMove.x, -1f, 1f);

            // Stamina: boosting drains it; once exhausted, boosting waits until a quarter is back
            float maxStamina = MaxStamina;
            bool wantsBoost = _inRun && fwd > 0.1f;
            // Hysteresis: after running dry, boosting stays locked until stamina is above a
            // quarter. Example: with 100 max it resumes only above 25.
            if (_exhausted && _stamina > maxStamina * 0.25f) _exhausted = false;
            bool boosting = wantsBoost && !_exhausted && _stamina > 0f;

            // Boosting can only start with stamina above zero. Reaching zero sets _exhausted, so
            // "boost held, not exhausted, empty" never lasts a step.
            if (boosting)
            {
                _stamina -= RavenFlightPlugin.BoostDrain.Value * dt;
                if (_stamina <= 0f) { _stamina = 0f; _exhausted = true; }
            }
            else if (!wantsBoost || _exhausted)
            {
                _stamina = Mathf.Min(maxStamina, _stamina + RavenFlightPlugin.StaminaRegen.Value * StaminaFactor * dt);
            }

            // Steering
            float turn = RavenFlightPlugin.TurnRate.Value;
            float prevYaw = _yaw;
            float targetSide = 0f;

            if (RavenFlightPlugin.MouseSteering.Value)
            {
                // Steer where the camera looks while moving; strafe slides sideways
                Vector3 flat = new Vector3(_inLook.x, 0f, _inLook.z);
                if ((Mathf.Abs(fwd) > 0.1f || Mathf.Abs(strafe) > 0.1f) && flat.sqrMagnitude > 0.0001f)
                {
                    float target = Mathf.Atan2(flat.x, flat.z) * Mathf.Rad2Deg;
                    _yaw = Mathf.MoveTowardsAngle(_yaw, target, turn * dt);
                }

                targetSide = strafe * RavenFlightPlugin.StrafeSpeed.Value * speedFactor;
            }
            else
            {
                // Without mouse steering, strafe turns at 75% of the turn rate and there is no
                // sideways slide (targetSide stays 0).
                _yaw += strafe * turn * 0.75f * dt;
            }

            // Actual turn rate, used for the bank
            float yawDelta = Mathf.DeltaAngle(prevYaw, _yaw) / dt;

            float cruise = RavenFlightPlugin.CruiseSpeed.Value * speedFactor;
            float targetForward;
            if (fwd > 0f) targetForward = cruise * fwd * (boosting ? RavenFlightPlugin.BoostMultiplier.Value : 1f);
            else targetForward = cruise * 0.3f * fwd; // braking / reversing slowly

            // The speed bonus helps climbing less than cruising. Example: a factor of 1.44 gives
            // ×1.2 climb.
            float vertical = _inVertical * RavenFlightPlugin.ClimbSpeed.Value * Mathf.Sqrt(speedFactor);

            // Forward-lean pitch: looking up or down while flying forward climbs or dives,
            // scaled by the current forward speed
            if (RavenFlightPlugin.MouseSteering.Value && RavenFlightPlugin.PitchWithCamera.Value
                && fwd > 0.1f)
            {
                float cam = Mathf.Clamp(_inLook.normalized.y, -0.85f, 0.85f);
                float lean = Mathf.Abs(cam);
                // 0.34 is roughly sin 20°. Past it the climb rises linearly, reaching 1 at the
                // 0.85 clamp. Example: looking fully up at 10 m/s forward adds 8 m/s climb,
                // halfway (0.595) adds 4 m/s.
                if (lean > 0.34f) // dead zone around level flight (~20 degrees)
                {
                    vertical += Mathf.Sign(cam) * (lean - 0.34f) / 0.51f
                        * Mathf.Max(_forwardSpeed, 0f) * 0.8f;
                }
            }

            float accel = RavenFlightPlugin.Acceleration.Value;
            _forwardSpeed = Mathf.MoveTowards(_forwardSpeed, targetForward, accel * (boosting ? 1.6f : 1f) * dt);
            _sideSpeed = Mathf.MoveTowards(_sideSpeed, targetSide, accel * dt);
            _verticalSpeed = Mathf.MoveTowards(_verticalSpeed, vertical, accel * 1.5f * dt);

            Quaternion rot = Quaternion.Euler(0f, _yaw, 0f);
            Vector3 intended = rot * new Vector3(_sideSpeed, 0f, _forwardSpeed) + Vector3.up * _verticalSpeed;

            // Wind is added after the speeds are eased, so it moves the raven without building up
            // in _forwardSpeed.
            Vector3 drift = _harness == null || !_harness.WindProof ? WindDrift() : Vector3.zero;
            intended += drift;

            // Move returns a displacement; dividing by dt turns it back into a velocity.
            Vector3 actual = Move(intended * dt) / dt;

            // Where the world stopped the raven, the speeds follow what actually happened
            // instead of building up while pushing into a wall; the wind's share is not the world's.
            Vector3 local = Quaternion.Inverse(rot) * (actual - drift);
            // Only pulled down, when the world let through less than was asked. Free flight leaves
            // the speed alone.
            if (Mathf.Abs(local.z) < Mathf.Abs(_forwardSpeed))
                _forwardSpeed = Mathf.Lerp(_forwardSpeed, local.z, 0.5f);
            if (Mathf.Abs(actual.y) < Mathf.Abs(_verticalSpeed))
                _verticalSpeed = Mathf.Lerp(_verticalSpeed, actual.y, 0.5f);

            Lean(yawDelta, _sideSpeed, _verticalSpeed, _forwardSpeed, dt);

            HudSpeed = actual.magnitude;
            HudHeight = HeightAboveSurface();
            // Guards a zero maximum.
            HudStamina01 = maxStamina > 0f ? Mathf.Clamp01(_stamina / maxStamina) : 0f;
            HudBoosting = boosting;
        }

        /// <summary>
        /// Horizontal push from the game's own wind, zeroed by the harness upgrade.
        /// It ramps in with height: nothing below 10 m above the surface, full at 50 m.
        /// </summary>
        private Vector3 WindDrift()
        {
            float strength = RavenFlightPlugin.WindDrift.Value;
            if (strength <= 0f || EnvMan.instance == null) return Vector3.zero;

            Vector3 dir = EnvMan.instance.GetWindDir();
            dir.y = 0f;
            float intensity = EnvMan.instance.GetWindIntensity();

            // Example: 30 m above the surface gives half strength.
            float ramp = Mathf.Clamp01((HeightAboveSurface() - 10f) / 40f);
            return dir.normalized * (strength * intensity * ramp);
        }

        private void RPC_Summon(long sender, Vector3 target, long playerId)
        {
            Summon(target, playerId);
        }

        public void Summon(Vector3 target, long playerId)
        {
            if (!_ready || !_nview.IsValid()) return;
            if (!_nview.IsOwner()) _nview.ClaimOwnership();
            ReadState(false);
            // An occupied raven ignores a summon, and nothing is written for it.
            if (_pilotId != 0 || _passengerId != 0) return; // occupied

            // Jump to the requested spot first; the flight then covers the last stretch to the caller
            if ((target - transform.position).sqrMagnitude > 1f)
            {
                transform.position = target;
                _body.position = target;
            }

            ZDO zdo = _nview.GetZDO();
            zdo.Set(RavenNet.ZSummonPlayer, playerId);
            // Read by ReadSummon on whichever client owns the raven next, so the deadline holds
            // across an ownership change.
            zdo.Set(RavenNet.ZSummonTime, DateTime.UtcNow.Ticks);

            _summonPlayer = playerId;
            // Same 180 s as the limit in ReadSummon.
            _summonUntil = Time.time + 180f;
        }

        /// <summary>
        /// Pick up a summon written to the ZDO by another owner. The deadline runs from when
        /// the summon was issued, not from when this copy noticed it.
        /// </summary>
        private void ReadSummon()
        {
            ZDO zdo = _nview.GetZDO();
            long caller = zdo.GetLong(RavenNet.ZSummonPlayer, 0L);
            if (caller == 0)
            {
                _summonPlayer = 0;
                return;
            }

            // The deadline is only worked out when the caller changes, so the once-a-second check
            // does not keep pushing it back.
            if (caller != _summonPlayer)
            {
                long started = zdo.GetLong(RavenNet.ZSummonTime, 0L);
                // Ticks are 100 ns, so dividing by 1e7 gives seconds. Wall-clock ticks are used
                // because Time.time differs on every client.
                double age = (DateTime.UtcNow.Ticks - started) / 1e7;
                // An age up to 60 s in the future is tolerated for clock differences between
                // machines. Anything older than the 180 s deadline, or with no start time, is
                // cleared.
                if (started == 0 || age > 180.0 || age < -60.0)
                {
                    zdo.Set(RavenNet.ZSummonPlayer, 0L);
                    _summonPlayer = 0;
                    return;
                }

                _summonPlayer = caller;
                // Only the time left is granted. Example: a summon issued 30 s ago ends 150 s from
                // now.
                _summonUntil = Time.time + (float)(180.0 - age);
            }
        }

        private void EndSummon()
        {
            _summonPlayer = 0;
            if (_nview.IsValid() && _nview.IsOwner())
                _nview.GetZDO().Set(RavenNet.ZSummonPlayer, 0L);
        }

        /// <summary>
        /// Fly toward the summoning player. Speed falls off with distance so the raven
        /// settles beside them instead of overshooting. Returns whether it acted.
        /// </summary>
        private bool SimulateSummon(float dt)
        {
            if (_summonPlayer == 0) return false;

            if (Time.time > _summonUntil)
            {
                EndSummon();
                return false;
            }

            Player caller = Player.GetPlayer(_summonPlayer);
            // A caller not loaded on this client keeps the summon pending until the deadline, and
            // the raven idles meanwhile.
            if (caller == null) return false;

            // Measured from the seat, not the transform
            Vector3 seatPos = SeatCentreWorld();

            Vector3 toCaller = caller.transform.position - seatPos;
            Vector3 flat = new Vector3(toCaller.x, 0f, toCaller.z);
            float dist = flat.magnitude;

            // Horizontal distance only. The target sits 3 m short, so the summon ends once the
            // raven is inside 4 m and it never chases the last metre.
            if (dist < 4.0f)
            {
                EndSummon();
                return false;
            }

            // Stop a little short of the caller, slightly above them
            Vector3 target = caller.transform.position - flat.normalized * 3f + Vector3.up * 0.5f;

            // Far away: fly high above the terrain or the sea
            if (dist > 40f)
            {
                float under = Mathf.Max(
                    TerrainHeight(seatPos),
                    WaterLevel);
                // At least 15 m above the caller's level and 12 m above the terrain or sea under
                // the raven.
                target.y = Mathf.Max(target.y + 15f, under + 12f);
            }

            Vector3 delta = target - seatPos;
            // Capped at 1.3× cruise; close in, the distance term wins. Example: 6 m from the
            // target gives 11 m/s.
            float speed = Mathf.Min(RavenFlightPlugin.CruiseSpeed.Value * SpeedFactor * 1.3f,
                delta.magnitude * 1.5f + 2f);
            Vector3 step = delta.normalized * speed;
            if (flat.sqrMagnitude > 0.01f)
            {
                // Turn at 180 deg/s, not with the regular turn rate
                _yaw = Mathf.MoveTowardsAngle(_yaw, Mathf.Atan2(flat.x, flat.z) * Mathf.Rad2Deg, 180f * dt);
            }

            // Taken from the transform because _yaw has already been moved this step.
            float oldYaw = transform.eulerAngles.y;
            Move(step * dt);
            Lean(Mathf.DeltaAngle(oldYaw, _yaw) / dt, 0f, step.y, speed, dt);
            return true;
        }

        /// <summary>
        /// A raven left with nobody in it slows down and settles just above whatever solid
        /// surface or water lies beneath it, unless it is answering a summon.
        /// </summary>
        private void SimulateIdle(float dt)
        {
            if (SimulateSummon(dt)) return;

            _forwardSpeed = Mathf.MoveTowards(_forwardSpeed, 0f, 12f * dt);
            _sideSpeed = Mathf.MoveTowards(_sideSpeed, 0f, 12f * dt);
            _stamina = Mathf.Min(MaxStamina, _stamina + RavenFlightPlugin.StaminaRegen.Value * StaminaFactor * dt);

            // Idle heading follows the body's heading, so an empty raven never turns.
            _yaw = transform.eulerAngles.y;

            // Sink when high, rise when too close, hold around 0.3 m
            float height = HeightAboveSolid();
            float targetVSpeed = 0f;
            // A 0.1 m dead band around 0.3 m stops hunting. Example: 2.3 m up sinks at 3.3 m/s;
            // the limits are 5 m/s down and 3 m/s up.
            if (height > 0.3f + 0.05f)
                targetVSpeed = -Mathf.Min(5f, (height - 0.3f) * 1.5f + 0.3f);
            else if (height < 0.3f - 0.05f)
                targetVSpeed = Mathf.Min(3f, (0.3f - height) * 3f + 0.2f);
            _verticalSpeed = Mathf.MoveTowards(_verticalSpeed, targetVSpeed, 10f * dt);

            Vector3 vel = Quaternion.Euler(0f, _yaw, 0f) * new Vector3(_sideSpeed, 0f, _forwardSpeed)
                + Vector3.up * _verticalSpeed;
            // Skips near-zero moves so a settled raven stops sweeping for obstacles.
            if (vel.sqrMagnitude > 0.0001f) Move(vel * dt);
            Lean(0f, 0f, 0f, 0f, dt);
        }

        /// <summary>
        /// Ease towards the flight's bank and pitch: roll from the turn rate and strafe,
        /// pitch from climbing and forward speed, both scaled by the banking setting.
        /// </summary>
        private void Lean(float yawRate, float side, float vertical, float forward, float dt)
        {
            float b = RavenFlightPlugin.Banking.Value;

            // Example: turning at 90°/s rolls to -25.2°, before the banking scale. The ±32° clamp
            // applies before the scale, so banking above 1 can exceed it.
            float targetRoll = Mathf.Clamp(-yawRate * 0.28f - side * 2.5f, -32f, 32f) * b;
            float targetPitch = Mathf.Clamp(-vertical * 1.8f + Mathf.Max(forward, 0f) * 0.35f, -24f, 24f) * b;

            // Frame-rate independent easing. At dt 0.02 each step covers about 7.7% of the gap.
            float lerp = 1f - Mathf.Exp(-4f * dt);
            _roll = Mathf.Lerp(_roll, targetRoll, lerp);
            _pitch = Mathf.Lerp(_pitch, targetPitch, lerp);

            _body.MoveRotation(Quaternion.Euler(_pitch, _yaw, _roll));
        }

        // ---------------------------------------------------------------------
        // Movement + terrain avoidance
        // ---------------------------------------------------------------------

        /// <summary>
        /// Displace by <paramref name="delta"/> without tunnelling through walls,
        /// keeping clear of the ground and the sea. Returns what actually happened.
        /// </summary>
        private Vector3 Move(Vector3 delta)
        {
            Vector3 start = transform.position;
            Vector3 here = SeatCentreWorld() + Vector3.up * 0.9f;
            Vector3 travelled = Vector3.zero;
            Vector3 remaining = delta;

            // At most three cast-and-slide passes; whatever is left after the third is dropped.
            // The tiny threshold stops the loop once the slide has nothing left.
            for (int pass = 0; pass < 3 && remaining.sqrMagnitude > 0.00000001f; pass++)
            {
                float len = remaining.magnitude;
                Vector3 dir = remaining / len;

                RaycastHit hit;
                // The 1 m sphere starts at seat + 0.9 m, the same centre as the saddle collider,
                // so the cast stands in for the raven's body. Stopping 0.05 m short keeps the next
                // cast from starting inside the surface.
                if (Physics.SphereCast(here + travelled, 1.0f, dir, out hit, len + 0.05f, _solidMask, QueryTriggerInteraction.Ignore))
                {
                    // Stop at the obstacle and slide the rest along its surface
                    float stop = Mathf.Max(hit.distance - 0.05f, 0f);
                    travelled += dir * stop;
                    Vector3 leftover = remaining - dir * stop;
                    // Removing the part of the leftover that points into the hit normal leaves
                    // only the slide along the surface.
                    remaining = leftover - Vector3.Project(leftover, hit.normal);
                }
                else
                {
                    travelled += remaining;
                    break;
                }
            }

            Vector3 desired = start + travelled;

            // Keep the seat above the terrain AND above the sea, whichever is higher,
            // rising at no more than 20 m/s
            float seatOffset = (SeatCentreWorld() - start).y;
            // The floor is for the seat, not the transform, so the seat's height above the pivot
            // is taken off. Example: terrain 28 and sea 30 give 30.1 for the seat; with the seat
            // 1.5 m above the pivot the transform may not go below 28.6.
            float floor = Mathf.Max(TerrainHeight(here + travelled), WaterLevel) + 0.1f - seatOffset;
            if (desired.y < floor)
                desired.y = Mathf.Max(desired.y,
                    Mathf.Min(floor, start.y + 20f * Time.fixedDeltaTime));

            float ceiling = RavenFlightPlugin.MaxAltitude.Value;
            // Applied after the floor, so where the ceiling is lower than the floor the ceiling
            // wins.
            if (desired.y > ceiling) desired.y = ceiling;

            _body.MovePosition(desired);
            return desired - start;
        }

        private float TerrainHeight(Vector3 at)
        {
            // Starts 1500 m above the point, or above 0 for points below it, and casts 6000 m
            // down.
            Vector3 origin = new Vector3(at.x, Mathf.Max(at.y, 0f) + 1500f, at.z);
            RaycastHit hit;
            if (Physics.Raycast(origin, Vector3.down, out hit, 6000f, _terrainMask, QueryTriggerInteraction.Ignore))
                return hit.point.y;
            // No terrain below: so low that WaterLevel always wins where this is compared with the
            // sea.
            return -10000f;
        }

        /// <summary>How far the raven is above the terrain or the sea, whichever is higher.</summary>
        public float HeightAboveSurface()
        {
            Vector3 p = SeatCentreWorld();
            return p.y - Mathf.Max(TerrainHeight(p), WaterLevel);
        }

        /// <summary>
        /// How far the seat is above the nearest solid thing beneath it, with open water
        /// counted at sea level.
        /// </summary>
        private float HeightAboveSolid()
        {
            Vector3 p = SeatCentreWorld();
            float ground = WaterLevel;
            RaycastHit hit;
            // Cast from 1.5 m above the seat with a 0.5 m sphere; taking off the radius gives
            // roughly where the sphere touched. Open water always counts as a floor at WaterLevel.
            if (Physics.SphereCast(p + Vector3.up * 1.5f, 0.5f, Vector3.down, out hit, 3000f, _solidMask, QueryTriggerInteraction.Ignore))
                ground = Mathf.Max(ground, p.y + 1.5f - hit.distance - 0.5f);
            return p.y - ground;
        }

        // ---------------------------------------------------------------------
        // Belongings
        // ---------------------------------------------------------------------

        /// <summary>
        /// Put the bag's contents and the fitted upgrades down at the seat. Owner only.
        /// </summary>
        public void DropExtras()
        {
            if (!_ready || !_nview.IsValid() || !_nview.IsOwner()) return;
            Vector3 dropAt = SeatCentreWorld() + Vector3.up * 0.5f;
            try
            {
                Inventory inv = _bag != null ? _bag.GetInventory() : null;
                if (inv != null)
                {
                    foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(inv.GetAllItems()))
                    {
                        // Spread up to 0.4 m so the drops do not land stacked in one spot.
                        Vector3 jitter = UnityEngine.Random.insideUnitSphere * 0.4f;
                        ItemDrop.DropItem(item, item.m_stack, dropAt + jitter, Quaternion.identity);
                    }

                    // Cleared after the loop, so a failed drop part-way leaves the rest in the
                    // bag.
                    inv.RemoveAll();
                }
            }
            catch (Exception e)
            {
                RavenFlightPlugin.Log.LogWarning("Dropping pack contents failed: " + e);
            }

            try
            {
                if (_equip != null) _equip.DropAll(dropAt);
                // The totem mark goes with the upgrades.
                _nview.GetZDO().Set(RavenNet.ZTotemOwner, 0L);
            }
            catch (Exception e)
            {
                RavenFlightPlugin.Log.LogWarning("Dropping upgrades failed: " + e);
            }
        }

        /// <summary>
        /// Controller for the passenger seat: it takes no input, it only keeps the rider attached.
        /// </summary>
        private sealed class PassengerControl : IDoodadController
        {
            /// <summary>
            /// The passenger's controller hands the game the mount itself, so both seats report the
            /// raven as what they control.
            /// </summary>
            private readonly RavenMount _mount;

            public PassengerControl(RavenMount mount)
            {
                _mount = mount;
            }

            public void OnUseStop(Player player)
            {
            }

            public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block)
            {
            }

            public Component GetControlledComponent()
            {
                return _mount;
            }

            public Vector3 GetPosition()
            {
                return _mount.GetPosition();
            }

            public bool IsValid()
            {
                return _mount != null;
            }
        }
    }
}
