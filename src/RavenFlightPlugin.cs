/*
 * Registers the raven mod with the game: it binds every configuration entry, applies the Harmony
 * patches, adds the HUD and control components, and waits for the vanilla prefabs before
 * registering content. Once the prefabs exist, it adds the translations, the crafted upgrade items
 * and three rider resistance effects. It then clones the Valkyrie prefab into a buildable raven
 * piece with seats, a bag container, a lantern and a gear container. The static config entries,
 * logger, effect hashes and cached icons are shared with the other mod classes through internal
 * static members.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace RavenFlight
{
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class RavenFlightPlugin : BaseUnityPlugin
    {
        public const string ModGuid = "lanvito.RavenFlight";
        public const string ModName = "RavenFlight";
        public const string ModVersion = "1.1.0";

        public const string RavenPrefabName = "RF_Raven";
        public const string SeatPilotName = "RF_SeatPilot";
        public const string SeatPassengerName = "RF_SeatPassenger";
        public const string BagName = "RF_Bag";
        public const string LanternName = "RF_Lantern";
        public const string EquipName = "RF_Equip";

        /// <summary>
        /// Set in Awake before anything else runs, so static helpers and other components can reach
        /// the live plugin and its logger.
        /// </summary>
        internal static RavenFlightPlugin Instance;
        /// <summary>
        /// Used by the static helpers LoadIcon and ApplyRiderResist, which have no instance logger
        /// of their own.
        /// </summary>
        internal static ManualLogSource Log;

        internal static ConfigEntry<float> CruiseSpeed;
        internal static ConfigEntry<float> BoostMultiplier;
        internal static ConfigEntry<float> ClimbSpeed;
        internal static ConfigEntry<float> StrafeSpeed;
        internal static ConfigEntry<float> TurnRate;
        internal static ConfigEntry<float> Acceleration;
        internal static ConfigEntry<float> MaxAltitude;
        internal static ConfigEntry<bool> MouseSteering;
        internal static ConfigEntry<bool> PitchWithCamera;
        internal static ConfigEntry<float> Banking;

        internal static ConfigEntry<float> MaxStamina;
        internal static ConfigEntry<float> BoostDrain;
        internal static ConfigEntry<float> StaminaRegen;

        internal static ConfigEntry<float> HarnessBonusScale;
        internal static ConfigEntry<float> PlumageBonusScale;
        internal static ConfigEntry<float> WindDrift;

        internal static ConfigEntry<float> CallMaxDistance;
        internal static ConfigEntry<bool> ShowMapPins;

        internal static ConfigEntry<float> ModelScale;
        internal static ConfigEntry<string> AttachAnimation;
        internal static ConfigEntry<float> SeatForward;
        internal static ConfigEntry<float> SeatUp;
        internal static ConfigEntry<float> SeatSpacing;
        internal static ConfigEntry<float> SafeDismountHeight;
        internal static ConfigEntry<KeyCode> BagKey;
        internal static ConfigEntry<KeyCode> EquipKey;
        internal static ConfigEntry<KeyCode> CallKey;

        internal static ConfigEntry<float> CameraDistance;
        internal static ConfigEntry<float> CameraMaxDistance;
        internal static ConfigEntry<float> CameraHeight;
        internal static ConfigEntry<bool> ShowHud;
        internal static ConfigEntry<bool> ShowHints;

        /// <summary>
        /// Maps each rider resistance kind to the stable hash of its status effect name. It is
        /// filled in AddRiderEffect and read in ApplyRiderResist, so a kind whose effect failed to
        /// register simply has no entry.
        /// </summary>
        private static readonly Dictionary<RiderResist, int> ResistHashes = new Dictionary<RiderResist, int>();

        /// <summary>
        /// Instance and Log are assigned first, and then the config is bound, so every static
        /// ConfigEntry is set before GameApi, the patches or the added components exist.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Log = Logger;

            BindConfig();
            GameApi.Init(Logger);

            Patches.Apply(new Harmony(ModGuid), Logger);

            gameObject.AddComponent<RavenHud>();
            gameObject.AddComponent<RavenControls>();

            // Content can only be built once the vanilla prefabs are loaded, because the raven is
            // cloned from one of them; RegisterContent runs from this event.
            PrefabManager.OnVanillaPrefabsAvailable += RegisterContent;
        }

        private void BindConfig()
        {
            // Each AcceptableValueRange limits what the config manager accepts; for example, a
            // CruiseSpeed of 80 is outside the 3 to 60 range.
            CruiseSpeed = Config.Bind("Flight", "CruiseSpeed", 13f,
                new ConfigDescription("Forward flight speed, m/s.", new AcceptableValueRange<float>(3f, 60f)));
            BoostMultiplier = Config.Bind("Flight", "BoostMultiplier", 1.8f,
                new ConfigDescription("Speed multiplier while sprinting (Run key).", new AcceptableValueRange<float>(1f, 4f)));
            ClimbSpeed = Config.Bind("Flight", "ClimbSpeed", 8f,
                new ConfigDescription("Vertical speed for Jump / Crouch keys, m/s.", new AcceptableValueRange<float>(1f, 30f)));
            StrafeSpeed = Config.Bind("Flight", "StrafeSpeed", 4f,
                new ConfigDescription("Sideways speed (A/D) when MouseSteering is on, m/s.", new AcceptableValueRange<float>(0f, 20f)));
            TurnRate = Config.Bind("Flight", "TurnRate", 110f,
                new ConfigDescription("How fast the raven turns, degrees per second.", new AcceptableValueRange<float>(20f, 360f)));
            Acceleration = Config.Bind("Flight", "Acceleration", 9f,
                new ConfigDescription("How quickly the raven reaches the target speed, m/s^2.", new AcceptableValueRange<float>(1f, 60f)));
            MaxAltitude = Config.Bind("Flight", "MaxAltitude", 400f,
                new ConfigDescription("Flight ceiling (world height, sea level is 30).", new AcceptableValueRange<float>(60f, 2000f)));
            MouseSteering = Config.Bind("Flight", "MouseSteering", true,
                "On: the raven flies where the camera looks while you hold Forward, A/D slide sideways. Off: A/D turn the raven, the camera is free.");
            PitchWithCamera = Config.Bind("Flight", "PitchWithCamera", true,
                "With MouseSteering: looking clearly up or down while flying forward also climbs or dives.");
            Banking = Config.Bind("Flight", "Banking", 1f,
                new ConfigDescription("How strongly the raven leans into turns and climbs (0 = stays level).", new AcceptableValueRange<float>(0f, 2f)));

            MaxStamina = Config.Bind("Stamina", "MaxStamina", 100f,
                new ConfigDescription("Raven stamina used by sprinting.", new AcceptableValueRange<float>(10f, 1000f)));
            BoostDrain = Config.Bind("Stamina", "BoostDrain", 12f,
                new ConfigDescription("Stamina used per second of sprinting.", new AcceptableValueRange<float>(0f, 100f)));
            StaminaRegen = Config.Bind("Stamina", "Regen", 8f,
                new ConfigDescription("Stamina restored per second when not sprinting.", new AcceptableValueRange<float>(0f, 100f)));

            // Upgrade scales default to 1, which leaves the bonuses unchanged; 0 removes them.
            HarnessBonusScale = Config.Bind("Upgrades", "HarnessBonusScale", 1f,
                new ConfigDescription("Multiplies every harness speed bonus (1 = +20/40/60/80%, 0.5 = half of that).", new AcceptableValueRange<float>(0f, 5f)));
            PlumageBonusScale = Config.Bind("Upgrades", "PlumageBonusScale", 1f,
                new ConfigDescription("Multiplies every plumage stamina bonus.", new AcceptableValueRange<float>(0f, 5f)));
            WindDrift = Config.Bind("Flight", "WindDrift", 3f,
                new ConfigDescription("How strongly the wind pushes a flying raven high up, m/s at full wind. The silver harness cancels it. 0 = off.", new AcceptableValueRange<float>(0f, 15f)));

            // A value of 0 is a special case meaning no distance limit, not a distance of zero.
            CallMaxDistance = Config.Bind("Totem", "CallMaxDistance", 0f,
                new ConfigDescription("Hugin's totem: how far away a raven still hears the whistle, metres. 0 = anywhere in the world. Server setting.", new AcceptableValueRange<float>(0f, 20000f)));
            ShowMapPins = Config.Bind("Totem", "ShowMapPins", true,
                "Hugin's totem: show your ravens on the map.");

            ModelScale = Config.Bind("Raven", "ModelScale", 1f,
                new ConfigDescription("Size multiplier of the raven model. Needs a game restart.", new AcceptableValueRange<float>(0.3f, 3f)));
            // Stored as free text, not a range or an enum, so any animation name can be entered
            // here.
            AttachAnimation = Config.Bind("Raven", "AttachAnimation", "intro",
                "Player animation while carried. 'intro' is the pose from the arrival flight; 'attach_chair' is sitting.");
            SeatForward = Config.Bind("Raven", "SeatForward", 0f,
                "Moves the carried players forward (+) or back (-) relative to the claws, metres.");
            SeatUp = Config.Bind("Raven", "SeatUp", 0f,
                "Moves the carried players up (+) or down (-) relative to the claws, metres.");
            SeatSpacing = Config.Bind("Raven", "SeatSpacing", 0.55f,
                new ConfigDescription("Sideways distance of each player from the centre when two are carried, metres.", new AcceptableValueRange<float>(0f, 2f)));
            SafeDismountHeight = Config.Bind("Raven", "SafeDismountHeight", 4f,
                new ConfigDescription("Above this height letting go needs a second key press.", new AcceptableValueRange<float>(0f, 50f)));

            // The config keys are "GearKey" and "WhistleKey", not the field names EquipKey and
            // CallKey, so existing config files keep using those names.
            BagKey = Config.Bind("Controls", "BagKey", KeyCode.B, "Opens the raven pack while you are carried.");
            EquipKey = Config.Bind("Controls", "GearKey", KeyCode.G, "Opens the raven gear window (look at the raven, or while carried).");
            CallKey = Config.Bind("Controls", "WhistleKey", KeyCode.H, "Hugin's totem: whistle for your raven.");

            CameraDistance = Config.Bind("Camera", "Distance", 11f,
                new ConfigDescription("Camera distance when you grab on to the raven, metres. Mouse wheel still zooms in flight.", new AcceptableValueRange<float>(2f, 40f)));
            CameraMaxDistance = Config.Bind("Camera", "MaxDistance", 30f,
                new ConfigDescription("How far the mouse wheel may zoom out while flying, metres.", new AcceptableValueRange<float>(4f, 60f)));
            CameraHeight = Config.Bind("Camera", "Height", 3f,
                new ConfigDescription("Raises the camera above the carried player so the raven does not block the view, metres.", new AcceptableValueRange<float>(0f, 10f)));
            ShowHud = Config.Bind("HUD", "ShowHud", true, "Show speed, height and raven stamina while flying.");
            ShowHints = Config.Bind("HUD", "ShowHints", true, "Show the control hints for a few seconds after take-off.");
        }

        /// <summary>
        /// Runs once: it unsubscribes itself first, so a later firing of the event cannot register
        /// duplicate items, effects or pieces. Each step has its own try block, so a failure is
        /// logged and the next step still runs. Rider effects are registered before the raven.
        /// </summary>
        private void RegisterContent()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterContent;

            try
            {
                CustomLocalization localization = LocalizationManager.Instance.GetLocalization();
                string language = "English";
                // AddTranslation takes the language by ref, so it needs a variable, not a literal;
                // the same variable is reused for the second language.
                localization.AddTranslation(ref language, Upgrades.English);
                language = "Russian";
                localization.AddTranslation(ref language, Upgrades.Russian);
            }
            catch (Exception ex)
            {
                Logger.LogError("Localization failed: " + ex);
            }

            try
            {
                RegisterUpgradeItems();
            }
            catch (Exception ex)
            {
                Logger.LogError("Upgrade items failed: " + ex);
            }

            try
            {
                RegisterRiderEffects();
            }
            catch (Exception ex)
            {
                Logger.LogError("Rider effects failed: " + ex);
            }

            try
            {
                RegisterRaven();
            }
            catch (Exception ex)
            {
                Logger.LogError("Raven prefab failed: " + ex);
            }
        }

        /// <summary>
        /// Builds one crafted item per entry in Upgrades.All by cloning that entry's base prefab.
        /// Name and description are localization tokens ("$token" and "$token_desc"), which the
        /// translations added earlier resolve.
        /// </summary>
        private void RegisterUpgradeItems()
        {
            foreach (UpgradeDef upgrade in Upgrades.All)
            {
                ItemConfig config = new ItemConfig
                {
                    Name = "$" + upgrade.Token,
                    Description = "$" + upgrade.Token + "_desc",
                    CraftingStation = upgrade.Station,
                    MinStationLevel = upgrade.StationLevel,
                    Amount = 1,
                    Weight = 2f,
                    Requirements = upgrade.Cost
                };
                // Set apart from the initializer, but the effect is the same: each upgrade stacks
                // one per slot.
                config.StackSize = 1;

                Sprite icon = LoadIcon(upgrade.IconFile);
                // If the icon is missing or the game runs headless, the item keeps the base
                // prefab's icon instead of an empty icon array.
                if (icon != null)
                {
                    config.Icons = new[] { icon };
                }

                CustomItem item = new CustomItem(upgrade.Prefab, upgrade.BasePrefab, config);
                // A clone that failed to build is skipped, so one bad base prefab name costs only
                // that single item.
                if (item.ItemPrefab == null)
                {
                    Logger.LogError("Could not create item " + upgrade.Prefab + " from " + upgrade.BasePrefab);
                    continue;
                }

                ItemManager.Instance.AddItem(item);
            }
        }

        /// <summary>
        /// Turns a clone of the Valkyrie into the raven piece. It reads the seat geometry from the
        /// Valkyrie component before removing its scripts. It then adds networking and kinematic
        /// physics, builds the child objects, and registers the piece with the hammer.
        /// </summary>
        private void RegisterRaven()
        {
            // The cache lookup is tried first; the Player prefab's own reference is the fallback
            // when the cache has no "Valkyrie".
            GameObject valkyrie = PrefabManager.Cache.GetPrefab<GameObject>("Valkyrie");
            if (valkyrie == null)
            {
                valkyrie = FindValkyrieOnPlayer();
            }
            if (valkyrie == null)
            {
                Logger.LogError("Vanilla prefab 'Valkyrie' not found - the raven can not be created.");
                return;
            }

            // Returns null if the clone cannot be made, and the method then stops without logging.
            GameObject raven = PrefabManager.Instance.CreateClonedPrefab(RavenPrefabName, valkyrie);
            if (raven == null)
            {
                return;
            }

            // The Valkyrie LOOKS right, but its attach transform is set in code
            // and is not always where the model says it is, so the PLAYERS end
            // up hanging next to the raven instead of on it.
            Transform attach = null;
            // Where the players stand once found.
            Vector3 seatBase = new Vector3(0f, 0f, -1f);

            // Looked up by type name through reflection, so the game's Valkyrie type is not
            // referenced at compile time.
            Component valkyrieComponent = raven.GetComponent("Valkyrie");
            if (valkyrieComponent != null)
            {
                Type type = valkyrieComponent.GetType();
                FieldInfo attachField = AccessTools.Field(type, "m_attachPoint");
                FieldInfo attachOffsetField = AccessTools.Field(type, "m_attachOffset");
                if (attachField != null)
                {
                    // Reading the fields must happen before the loop below destroys this
                    // component; after that, the values would be gone.
                    attach = attachField.GetValue(valkyrieComponent) as Transform;
                }
                // m_attachOffset is a signed amount the character component
                // moves the player by before parenting ("-m_attachOffset"), so
                // it is the pose's own owner saying where the seat really sits.
                if (attachOffsetField != null && attachOffsetField.GetValue(valkyrieComponent) is Vector3 attachOffset)
                {
                    // Example: an offset of (0, 1.2, 0.4) gives a seat base of (0, -1.2, -0.4). If
                    // the field is missing, the default (0, 0, -1) is kept.
                    seatBase = -attachOffset;
                }
            }

            // The vanilla Valkyrie script must not run inside the raven.
            foreach (MonoBehaviour script in raven.GetComponents<MonoBehaviour>())
            {
                // The network view and transform sync are kept because the raven must stay a
                // persistent, synchronised network object. Every other script is removed,
                // including any the clone brings along.
                if (script == null || script is ZNetView || script is ZSyncTransform)
                {
                    continue;
                }
                // DestroyImmediate is used because this runs on a prefab, not in the live scene.
                UnityEngine.Object.DestroyImmediate(script);
            }

            if (attach == null)
            {
                Logger.LogWarning("Valkyrie attach point not found, using the model root. Tune [Raven] SeatUp / SeatForward.");
                attach = raven.transform;
                // Without the declared offset, hang back off the claws so the
                // pilot is under the body rather than under the legs.
                seatBase = new Vector3(0f, -2.5f, 0f);
            }

            // Repeats the config range so an edited file value is still bounded; for example, 5
            // becomes 3. The factor multiplies the cloned scale instead of replacing it.
            float scale = Mathf.Clamp(ModelScale.Value, 0.3f, 3f);
            raven.transform.localScale = raven.transform.localScale * scale;

            ZNetView netView = raven.GetComponent<ZNetView>();
            if (netView == null)
            {
                netView = raven.AddComponent<ZNetView>();
            }
            // Persistent, so a built raven is saved with the world.
            netView.m_persistent = true;

            Rigidbody body = raven.GetComponent<Rigidbody>();
            if (body == null)
            {
                body = raven.AddComponent<Rigidbody>();
            }
            // Kinematic and without gravity: the raven is moved by setting its transform, not by
            // physics forces. Interpolation smooths the motion between physics steps.
            body.isKinematic = true;
            body.useGravity = false;
            body.interpolation = RigidbodyInterpolation.Interpolate;

            ZSyncTransform sync = raven.GetComponent<ZSyncTransform>();
            if (sync == null)
            {
                sync = raven.AddComponent<ZSyncTransform>();
            }
            // Position and rotation are synced so other clients see the raven's flight.
            sync.m_syncPosition = true;
            sync.m_syncRotation = true;

            // The seats, bag, lantern and gear objects are parented to the attach point, so they
            // follow it when the model moves. RavenMount finds them by these names.
            NewChild(attach, SeatPilotName);
            NewChild(attach, SeatPassengerName);

            GameObject bagChild = NewChild(attach, BagName);
            GameObject lanternChild = NewChild(attach, LanternName);
            Light light = lanternChild.AddComponent<Light>();
            light.color = new Color(1f, 0.74f, 0.42f);
            light.range = 32f;
            light.intensity = 1.7f;
            // Starts switched off; the light is only a warm-coloured lamp until something enables
            // it.
            light.enabled = false;

            // This is a static value shared by every raven. It must be set before AddComponent so
            // the mount already has it.
            RavenMount.SeatBaseOffset = seatBase;
            raven.AddComponent<RavenMount>();

            FieldInfo overrideField = AccessTools.Field(typeof(Container), "m_rootObjectOverride");
            // When the game has the root override field, the bag lives on its own child object and
            // points back at the raven root. Without that field, the container goes directly on
            // the raven root.
            Container bag = (overrideField != null ? bagChild : raven).AddComponent<Container>();
            bag.m_name = "$rf_bag";
            bag.m_width = RavenMount.BagBaseWidth;
            bag.m_height = RavenMount.BagBaseHeight;
            if (overrideField != null)
            {
                // The field type moved between game builds (ZNetView on older
                // ones, GameObject on newer ones) - assigning the wrong type
                // throws ArgumentException inside Instantiate.
                Type fieldType = overrideField.FieldType;
                // The netView is tried first, then the GameObject, then the Transform. The first
                // type that fits is assigned; if none fits, the field is left unset rather than
                // risk the exception.
                if (fieldType.IsInstanceOfType(netView))
                {
                    overrideField.SetValue(bag, netView);
                }
                else if (fieldType.IsInstanceOfType(raven))
                {
                    overrideField.SetValue(bag, raven);
                }
                else if (fieldType.IsInstanceOfType(raven.transform))
                {
                    overrideField.SetValue(bag, raven.transform);
                }
            }

            GameObject equipChild = NewChild(attach, EquipName);
            RavenEquip equip = equipChild.AddComponent<RavenEquip>();
            equip.m_name = "$rf_equip";
            // Five columns by one row matches the five slot hint icons in SlotHintFiles, which
            // SlotHint returns by column index.
            equip.m_width = 5;
            equip.m_height = 1;

            raven.AddComponent<Piece>();

            // Built with the hammer, in Misc / Transport.
            PieceConfig pieceConfig = new PieceConfig
            {
                Name = "$rf_raven",
                Description = "$rf_raven_desc",
                PieceTable = "Hammer",
                Category = "Misc",
                Icon = LoadIcon("raven.png"),
                Requirements = new[]
                {
                    new RequirementConfig("Wood", 15, 0, true),
                    new RequirementConfig("Resin", 6, 0, true),
                    new RequirementConfig("LeatherScraps", 4, 0, true)
                }
            };
            // Setting Usage may throw, for example if the property does not exist. That failure
            // only loses the build menu tags, so it is logged as a warning and the piece is still
            // added.
            try
            {
                pieceConfig.Usage = new[] { "Transport", "Misc" };
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Build menu tags not set: " + ex.Message);
            }

            PieceManager.Instance.AddPiece(new CustomPiece(raven, false, pieceConfig));
            Logger.LogInfo("RavenFlight 1.1.0: 'RF_Raven' registered (hammer -> Misc / Transport).");
        }

        /// <summary>
        /// Creates three timed resistance effects, one each for poison, frost and fire, each with
        /// its own plumage icon.
        /// </summary>
        private void RegisterRiderEffects()
        {
            AddRiderEffect(RiderResist.Poison, "RF_SE_Poison", "rf_se_poison", "plumage_swamp.png", HitData.DamageType.Poison);
            AddRiderEffect(RiderResist.Frost, "RF_SE_Frost", "rf_se_frost", "plumage_frost.png", HitData.DamageType.Frost);
            AddRiderEffect(RiderResist.Fire, "RF_SE_Fire", "rf_se_fire", "plumage_ash.png", HitData.DamageType.Fire);
        }

        /// <summary>
        /// Builds a status effect that grants Resistant to a single damage type. Its name is both
        /// the prefab name and the key whose stable hash is stored for ApplyRiderResist.
        /// </summary>
        private void AddRiderEffect(RiderResist kind, string name, string token, string icon, HitData.DamageType type)
        {
            SE_Stats effect = ScriptableObject.CreateInstance<SE_Stats>();
            effect.name = name;
            effect.m_name = "$" + token;
            effect.m_tooltip = "$" + token + "_tip";
            effect.m_icon = LoadIcon(icon);
            // Lasts three seconds, so the protection fades soon after ApplyRiderResist stops being
            // called.
            effect.m_ttl = 3f;
            effect.m_mods = new List<HitData.DamageModPair>
            {
                new HitData.DamageModPair { m_type = type, m_modifier = HitData.DamageModifier.Resistant }
            };
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(effect, false));
            ResistHashes[kind] = name.GetStableHashCode();
        }

        /// <summary>
        /// Adds, or with the second argument set to true resets, the timed resistance for the given
        /// kind on the player. It does nothing for a null player or an unregistered kind, and it
        /// logs a warning instead of throwing, so a caller in a per-frame path cannot be broken by
        /// it.
        /// </summary>
        internal static void ApplyRiderResist(Player player, RiderResist kind)
        {
            try
            {
                if (player == null || !ResistHashes.TryGetValue(kind, out int hash))
                {
                    return;
                }
                player.GetSEMan().AddStatusEffect(hash, true);
            }
            catch (Exception ex)
            {
                Log.LogWarning("Rider protection: " + ex.Message);
            }
        }

        /// <summary>
        /// The order matters: index i is the hint icon for gear slot column i, from 0 to 4.
        /// </summary>
        private static readonly string[] SlotHintFiles = { "harness.png", "plumage.png", "bags.png", "lantern.png", "totem.png" };

        private static Sprite[] _slotHints;

        private static Sprite _pinIcon;

        /// <summary>
        /// Loads all hint icons on the first call and caches the array. On a headless server, the
        /// cached array holds nulls and is never reloaded. Columns outside 0 to 4 return null.
        /// </summary>
        internal static Sprite SlotHint(int column)
        {
            if (_slotHints == null)
            {
                _slotHints = new Sprite[SlotHintFiles.Length];
                for (int i = 0; i < SlotHintFiles.Length; i++)
                {
                    _slotHints[i] = LoadIcon(SlotHintFiles[i]);
                }
            }
            return column >= 0 && column < _slotHints.Length ? _slotHints[column] : null;
        }

        /// <summary>
        /// Cached once loaded. While LoadIcon keeps returning null, for example when headless,
        /// every access tries loading again.
        /// </summary>
        internal static Sprite PinIcon => _pinIcon == null ? (_pinIcon = LoadIcon("pin_raven.png")) : _pinIcon;

        /// <summary>
        /// The second source for the Valkyrie prefab: reads the private m_valkyrie field of the
        /// Player prefab's Player component. Any missing piece, or any exception, gives null.
        /// </summary>
        private static GameObject FindValkyrieOnPlayer()
        {
            try
            {
                GameObject player = PrefabManager.Cache.GetPrefab<GameObject>("Player");
                Player component = player != null ? player.GetComponent<Player>() : null;
                FieldInfo field = AccessTools.Field(typeof(Player), "m_valkyrie");
                return component != null && field != null ? field.GetValue(component) as GameObject : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Passing false keeps the child's local position, rotation and scale at their defaults, so
        /// it starts exactly at the parent's origin. The child also takes the parent's layer.
        /// </summary>
        private static GameObject NewChild(Transform parent, string name)
        {
            GameObject child = new GameObject(name);
            child.transform.SetParent(parent, false);
            child.layer = parent.gameObject.layer;
            return child;
        }

        /// <summary>
        /// Reads an embedded PNG named "RavenFlight.icons." + file and turns it into a sprite
        /// centred on its pivot. It returns null when headless, when the resource is missing or
        /// cannot be decoded, or on any exception, so every caller must accept a null sprite.
        /// </summary>
        internal static Sprite LoadIcon(string file)
        {
            try
            {
                if (GUIManager.IsHeadless())
                {
                    return null;
                }
                using (System.IO.Stream stream = typeof(RavenFlightPlugin).Assembly.GetManifestResourceStream("RavenFlight.icons." + file))
                {
                    if (stream == null)
                    {
                        Log.LogWarning("Icon missing: " + file);
                        return null;
                    }

                    byte[] data = new byte[stream.Length];
                    int offset = 0;
                    // Stream.Read may return fewer bytes than asked for, so reading loops until
                    // the buffer is full. On a read of 0, the loop stops and decodes whatever has
                    // arrived.
                    while (offset < data.Length)
                    {
                        int read = stream.Read(data, offset, data.Length - offset);
                        if (read <= 0)
                        {
                            break;
                        }
                        offset += read;
                    }

                    Texture2D texture = AssetUtils.LoadImage(data);
                    if (texture == null)
                    {
                        return null;
                    }
                    // The "rf_" prefix keeps this texture's name apart from vanilla textures that
                    // use the same file name.
                    texture.name = "rf_" + file;
                    Rect rect = new Rect(0f, 0f, texture.width, texture.height);
                    return Sprite.Create(texture, rect, new Vector2(0.5f, 0.5f));
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning("Icon " + file + ": " + ex.Message);
                return null;
            }
        }
    }
}
