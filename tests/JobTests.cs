/*
 * Drives the RavenFlight plug-in through the game's own entry points and checks one behaviour per
 * test. Each test calls World.Start, builds a scene with World.Place, World.Mount or Ride, and
 * feeds input through ZInput buttons, World.Press and World.Key. It advances time with
 * StandIn.Step or StepSeconds, then asserts on the raven's ZDO fields, the player's attach state,
 * the GUI and the last message. Seat changes written straight into a ZDO are always followed by
 * stepped time before anything is asserted. Most tests end by requiring StandIn.Errors to be
 * empty, so any entry there fails a test even when the checked behaviour was right.
 */
using System.Collections;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace RavenFlight.Tests
{
    /// <summary>One test per job of jobs.md, each started the way the game starts it.</summary>
    public class JobTests
    {
        private static Player P => World.Player;

        /// <summary>
        /// Searches the whole hierarchy under root, inactive parts included; First throws when no
        /// part has that name, so a renamed or missing child fails the test at this lookup rather
        /// than later on a null.
        /// </summary>
        private static Transform Part(Component root, string name) =>
            root.GetComponentsInChildren<Transform>(true).First(t => t.name == name);

        /// <summary>
        /// The raven carries two containers and the gear one is a RavenEquip, so excluding it
        /// leaves the pack; First throws if no plain Container exists.
        /// </summary>
        private static Inventory Bag(RavenMount r) =>
            r.GetComponentsInChildren<Container>(true).First(c => !(c is RavenEquip)).GetInventory();

        /// <summary>
        /// Callers cast this to Container or compare it with World.Equip, so it must be the very
        /// container object the inventory window is showing.
        /// </summary>
        private static object Shown() => World.Get(InventoryGui.instance, "m_currentContainer");

        /// <summary>
        /// Holding AltPlace during the Use press turns it into the open-the-pack action that the
        /// hover text shows as Left Shift + E; releasing it right after keeps later plain Use
        /// presses as mount presses.
        /// </summary>
        private static void Alt(RavenMount r)
        {
            World.Look(r);
            ZInput.SetButton("AltPlace", true);
            World.Press("Use");
            ZInput.SetButton("AltPlace", false);
        }

        /// <summary>
        /// Spawns a second player at x and writes its id straight into the given seat field of the
        /// raven's ZDO, then steps 0.6 s before returning. Where two extra players are needed the
        /// second one is placed at 5 instead of 3. The returned id lets Job18 tell the kept player
        /// apart.
        /// </summary>
        private static long Other(RavenMount r, string seat, float x = 3f)
        {
            long id = GameHost.SpawnPlayer(new Vector3(x, 0f, 0f), false).GetPlayerID();
            World.Zdo(r).Set(seat, id);
            StandIn.StepSeconds(0.6f);
            return id;
        }

        /// <summary>
        /// Steps two seconds after placing so the raven has settled before the look and the Use
        /// press; with both seats empty that press takes the pilot seat, which Job06 then steers
        /// from.
        /// </summary>
        private static RavenMount Ride(Vector3 at)
        {
            RavenMount r = World.Place(at);
            StandIn.StepSeconds(2f);
            World.Look(r);
            World.Press("Use");
            return r;
        }

        /// <summary>Lets go, lets another player pilot, then the window must stay shut with $rf_bag_busy.</summary>
        private static void RefusedWhileOtherPilots(RavenMount r, System.Action open)
        {
            // Every caller is riding when this runs, so this Use gets the local player off first;
            // the refusal that follows then comes only from the pilot written by Other.
            World.Press("Use");
            Other(r, "rf_pilot");
            open();
            Assert.False(InventoryGui.IsVisible());
            Assert.Equal(World.Text("$rf_bag_busy"), World.LastMessage());
            Assert.Empty(StandIn.Errors);
        }

        /// <summary>
        /// Horizontal length only: for (3, 40, 4) it gives 5, so climbs and descents never count as
        /// movement.
        /// </summary>
        private static float Flat(Vector3 v) => new Vector3(v.x, 0f, v.z).magnitude;

        /// <summary>
        /// Slot x of row 0, the only row of the 5x1 gear grid; an empty slot gives null through the
        /// null-conditional.
        /// </summary>
        private static string Item(Inventory inv, int x) => inv.GetItemAt(x, 0)?.m_dropPrefab.name;

        [Fact]
        public void Job01_Load()
        {
            // The action runs inside World.Start, and at that point the raven prefab must not yet
            // be in ZNetScene.
            World.Start(() => Assert.Null(ZNetScene.instance.GetPrefab(RavenFlightPlugin.RavenPrefabName)));
            Assert.Equal(13f, RavenFlightPlugin.CruiseSpeed.Value);
            Assert.Equal(400f, RavenFlightPlugin.MaxAltitude.Value);
            Assert.Equal(KeyCode.G, RavenFlightPlugin.EquipKey.Value);
            // Out-of-range settings are clamped on write: an altitude of 5000 reads back as 2000
            // and a scale of 0 as 0.3.
            RavenFlightPlugin.MaxAltitude.Value = 5000f;
            RavenFlightPlugin.ModelScale.Value = 0f;
            Assert.Equal(2000f, RavenFlightPlugin.MaxAltitude.Value);
            Assert.Equal(0.3f, RavenFlightPlugin.ModelScale.Value);
            foreach (string m in new[] { "AttachStop", "DropResources", "UpdateCamera", "GetCameraPosition", "UpdateGui" })
            {
                // Each method name is looked up on the four types in turn and the first type that
                // declares it is taken, so a name found on none makes First throw; the mod's GUID
                // must then be among that method's Harmony patch owners.
                var target = new[] { typeof(Player), typeof(Piece), typeof(GameCamera), typeof(InventoryGrid) }
                    .Select(t => AccessTools.Method(t, m)).First(x => x != null);
                Assert.Contains(RavenFlightPlugin.ModGuid, Harmony.GetPatchInfo(target).Owners);
            }
            GameObject host = GameObject.FindObjectsOfType<RavenFlightPlugin>().Single().gameObject;
            Assert.True(host.GetComponent<RavenHud>().enabled && host.GetComponent<RavenControls>().enabled);
            // Announcing the vanilla prefabs a second time must leave exactly one raven piece on
            // the hammer's table and add no ObjectDB items, so the registration has to tolerate
            // being run again.
            int items = ObjectDB.instance.m_items.Count;
            GameHost.AnnounceVanillaPrefabs();
            PieceTable table = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            Assert.Single(table.m_pieces, p => p.name == RavenFlightPlugin.RavenPrefabName);
            Assert.Equal(items, ObjectDB.instance.m_items.Count);
            Assert.Empty(StandIn.Errors);
        }

        [Fact]
        public void Job02_Content()
        {
            // A model scale of 2 set in the start action must reach the root scale of the built
            // prefab, checked near the end.
            World.Start(() => RavenFlightPlugin.ModelScale.Value = 2f);
            Assert.Equal("Raven", World.Text("$rf_raven"));
            foreach (UpgradeDef u in Upgrades.All)
            {
                Recipe r = ObjectDB.instance.m_recipes.Single(x => x.m_item.name == u.Prefab);
                Assert.Equal(u.Station, r.m_craftingStation.name);
                Assert.Equal(u.StationLevel, r.m_minStationLevel);
                // Each recipe cost is compared as a sequence of name-plus-amount strings, so the
                // order as well as the amounts must match the UpgradeDef.
                Assert.Equal(u.Cost.Select(c => c.Item + c.Amount), r.m_resources.Select(q => q.m_resItem.name + q.m_amount));
            }
            Recipe iron = ObjectDB.instance.m_recipes.Single(x => x.m_item.name == "RF_HarnessIron");
            // Station name, level and resources joined into one string: station forge, level 2,
            // then Iron 8 and DeerHide 4.
            Assert.Equal("forge2Iron8DeerHide4", iron.m_craftingStation.name + iron.m_minStationLevel + string.Concat(iron.m_resources.Select(q => q.m_resItem.name + q.m_amount)));
            foreach (var (se, type) in new[] { ("RF_SE_Poison", HitData.DamageType.Poison), ("RF_SE_Frost", HitData.DamageType.Frost), ("RF_SE_Fire", HitData.DamageType.Fire) })
                Assert.Equal(type, ((SE_Stats)ObjectDB.instance.m_StatusEffects.Single(s => s.name == se)).m_mods.Single(m => m.m_modifier == HitData.DamageModifier.Resistant).m_type);
            GameObject raven = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces.Single(p => p.name == "RF_Raven");
            Piece piece = raven.GetComponent<Piece>();
            Assert.Equal(Piece.PieceCategory.Misc, piece.m_category);
            // The build cost reads back as Wood 15, Resin 6 and LeatherScraps 4 in that order;
            // Job16 expects the 15 wood back when the raven is removed.
            Assert.Equal("Wood15Resin6LeatherScraps4", string.Concat(piece.m_resources.Select(q => q.m_resItem.name + q.m_amount)));
            Assert.NotNull(raven.GetComponentInChildren<SkinnedMeshRenderer>(true));
            Assert.NotNull(Part(raven.transform, "RF_SeatPilot"));
            Assert.NotNull(Part(raven.transform, "RF_SeatPassenger"));
            Container pack = raven.GetComponentsInChildren<Container>(true).Single(c => !(c is RavenEquip));
            RavenEquip gear = raven.GetComponentInChildren<RavenEquip>(true);
            // The pack is 3 wide and 2 high and the gear grid 5 wide and 1 high, the five slots
            // Job10 and Job11 rely on.
            Assert.Equal("3x2 5x1", pack.m_width + "x" + pack.m_height + " " + gear.m_width + "x" + gear.m_height);
            Assert.False(Part(raven.transform, "RF_Lantern").GetComponent<Light>().enabled);
            Assert.Equal(2f, raven.transform.localScale.x, 3);
            // Switching language must resolve the same tokens again, now to the Russian strings.
            Localization.instance.SetLanguage("Russian");
            Assert.Equal("Ворон", World.Text("$rf_raven"));
            Assert.Equal("Тотем Хугина", World.Text("$rf_hugin_totem"));
        }

        [Fact]
        public void Job03_Place()
        {
            World.Start();
            // Over water the raven settles with its pilot seat just above 30; once
            // StandIn.GroundHeight is 50, a raven dropped from 56 settles with the seat just above
            // 50.
            RavenMount sea = World.Place(new Vector3(0f, 2f, 4f));
            StandIn.StepSeconds(3f);
            Assert.InRange(Part(sea, "RF_SeatPilot").position.y, 30.2f, 30.45f);
            StandIn.GroundHeight = 50f;
            RavenMount land = World.Place(new Vector3(20f, 56f, 0f));
            StandIn.StepSeconds(5f);
            Assert.InRange(Part(land, "RF_SeatPilot").position.y, 50.2f, 50.45f);
            // The ZDO carries the stable hash of RF_Raven, and ZNetScene maps that ZDO back to
            // this very ZNetView.
            Assert.Equal("RF_Raven".GetStableHashCode(), World.Zdo(land).GetPrefab());
            Assert.Same(land.GetComponent<ZNetView>(), ZNetScene.instance.FindInstance(World.Zdo(land)));
            Assert.Empty(StandIn.Errors);
        }

        [Fact]
        public void Job04_Hover()
        {
            World.Start();
            RavenMount r = World.Place(new Vector3(0f, 2f, 4f));
            // The leather harness is fitted first so the upgrades line appears in the hover text.
            World.Use(r, World.Give("RF_HarnessLeather"));
            Hoverable h = P.GetHoverObject().GetComponent<Hoverable>();
            Assert.Equal("Raven", h.GetHoverName());
            string text = h.GetHoverText();
            Assert.Contains("Ride as pilot", text);
            Assert.Contains("Left Shift + E</b></color>] Open the pack", text);
            Assert.Contains("[<color=yellow><b>G</b></color>] Gear", text);
            Assert.Contains("Upgrades: Leather raven harness", text);
            // With the pilot seat taken by another player the prompt switches to passenger, and
            // with both seats taken it reports that they are full.
            Other(r, "rf_pilot");
            Assert.Contains("Ride as passenger", h.GetHoverText());
            Other(r, "rf_pass", 5f);
            Assert.Contains("Both seats are taken", h.GetHoverText());
            Assert.Empty(StandIn.Errors);
        }

        [Fact]
        public void Job05_Pilot()
        {
            World.Start();
            RavenMount r = World.Mount(new Vector3(0f, 2f, 4f));
            StandIn.Step();
            Assert.True(P.IsAttached());
            Assert.Equal(RavenMount.Seat.Pilot, r.LocalSeat);
            Assert.Same(r, RavenMount.Local);
            Assert.Equal(P.GetPlayerID(), World.Zdo(r).GetLong("rf_pilot"));
            Assert.True(World.Zdo(r).IsOwner());
            // The player must sit within 1 cm of the pilot seat part, and the raven must be stored
            // as the player's m_doodadController.
            Assert.True(Vector3.Distance(Part(r, "RF_SeatPilot").position, P.transform.position) < 0.01f);
            Assert.Same(r, World.Get(P, "m_doodadController"));
            Assert.Empty(StandIn.Errors);
        }

        [Fact]
        public void Job06_Fly()
        {
            // The altitude cap is lowered to 60 in the start action so the climb reaches it within
            // the test.
            World.Start(() => RavenFlightPlugin.MaxAltitude.Value = 60f);
            RavenMount r = Ride(new Vector3(0f, 2f, 4f));
            // Looking along +x with Forward, Jump and Run held, the raven must roll past -5
            // degrees within half a second; DeltaAngle turns an euler z of 350 into -10, which
            // passes.
            P.SetLookDir(Vector3.right);
            foreach (string b in new[] { "Forward", "Jump", "Run" }) ZInput.SetButton(b, true);
            StandIn.StepSeconds(0.5f);
            Assert.True(Mathf.DeltaAngle(0f, r.transform.eulerAngles.z) < -5f, "banks into the turn");
            StandIn.StepSeconds(3.5f);
            Vector3 at = r.transform.position;
            // At four seconds in, x beyond 40 means more than 10 m/s on average, y between 55 and
            // 60.01 shows the climb stopped at the cap of 60, and sprinting must have drained
            // stamina to between 40 and 70 percent.
            Assert.True(at.x > 40f, "flew where the camera looks at sprint speed: " + at);
            Assert.InRange(at.y, 55f, 60.01f);
            Assert.InRange(r.HudStamina01, 0.4f, 0.7f);
            foreach (string b in new[] { "Forward", "Jump", "Run" }) ZInput.SetButton(b, false);
            ZInput.SetButton("Crouch", true);
            // With only Crouch held for eight seconds the raven must sink until the seat is just
            // above 30 again, with the rider still attached.
            StandIn.StepSeconds(8f);
            Assert.InRange(Part(r, "RF_SeatPilot").position.y, 30.05f, 30.5f);
            ZInput.SetButton("Crouch", false);
            Assert.True(P.IsAttached());
            Assert.Empty(StandIn.Errors);
        }

        [Fact]
        public void Job07_Passenger()
        {
            World.Start();
            RavenMount r = World.Place(new Vector3(0f, 2f, 4f));
            // The pilot seat is taken first, so the local Use lands in the passenger seat.
            Other(r, "rf_pilot");
            World.Look(r);
            World.Press("Use");
            Assert.Equal(RavenMount.Seat.Passenger, r.LocalSeat);
            Assert.Equal(P.GetPlayerID(), World.Zdo(r).GetLong("rf_pass"));
            Vector3 before = r.transform.position;
            ZInput.SetButton("Forward", true);
            StandIn.StepSeconds(1.5f);
            // The two seat parts stay 1.1 apart to two decimals, the passenger stays within 5 cm
            // of its seat, and Forward held by the passenger must move the raven less than 1 cm
            // horizontally.
            Assert.Equal(1.1f, Vector3.Distance(Part(r, "RF_SeatPilot").position, Part(r, "RF_SeatPassenger").position), 2);
            Assert.True(Vector3.Distance(Part(r, "RF_SeatPassenger").position, P.transform.position) < 0.05f);
            Assert.True(Flat(r.transform.position - before) < 0.01f, "no steering");
            Assert.True(P.IsAttached());
            Assert.Empty(StandIn.Errors);
        }

        [Fact]
        public void Job08_LetGo()
        {
            World.Start();
            RavenMount r = Ride(new Vector3(0f, 2f, 4f));
            // Calling the game's AttachStop directly must leave the rider seated; letting go goes
            // through Use instead.
            P.AttachStop();
            Assert.True(P.IsAttached(), "the game's own stand-up is held off");
            ZInput.SetButton("Jump", true);
            StandIn.StepSeconds(2f);
            ZInput.SetButton("Jump", false);
            // After two seconds of climbing, Use is refused with the too-high message; one second
            // later the same press succeeds, sets the pilot field to 0 and leaves the player above
            // 38.
            World.Press("Use");
            Assert.True(P.IsAttached());
            Assert.Equal(World.Text("$rf_too_high"), World.LastMessage());
            StandIn.StepSeconds(1f);
            World.Press("Use");
            Assert.False(P.IsAttached());
            Assert.Null(RavenMount.Local);
            Assert.Equal(0L, World.Zdo(r).GetLong("rf_pilot"));
            Assert.True(P.transform.position.y > 38f);
            Assert.Empty(StandIn.Errors);
        }

        [Fact]
        public void Job09_Pack()
        {
            World.Start();
            RavenMount r = World.Place(new Vector3(0f, 2f, 4f));
            Alt(r);
            Assert.True(InventoryGui.IsVisible());
            // The inventory object is kept, so after the saddlebags upgrade this same Inventory
            // must have grown from 3x2 to 4x3 rather than been replaced.
            Inventory bag = ((Container)Shown()).GetInventory();
            Assert.Equal("$rf_bag 3x2", bag.GetName() + " " + bag.GetWidth() + "x" + bag.GetHeight());
            InventoryGui.instance.Hide();
            World.Use(r, World.Give("RF_Saddlebags"));
            Alt(r);
            Assert.Equal("4x3", bag.GetWidth() + "x" + bag.GetHeight());
            InventoryGui.instance.Hide();
            World.Look(r);
            World.Press("Use");
            // While riding, B must open that same pack without the player looking at the raven.
            World.Key(KeyCode.B);
            Assert.Same(bag, ((Container)Shown()).GetInventory());
            InventoryGui.instance.Hide();
            RefusedWhileOtherPilots(r, () => Alt(r));
        }

        [Fact]
        public void Job10_Gear()
        {
            World.Start();
            RavenMount r = World.Place(new Vector3(0f, 2f, 4f));
            World.Look(r);
            // Looking at the raven and pressing G opens its gear container.
            World.Key(KeyCode.G);
            Assert.True(InventoryGui.IsVisible());
            Assert.Same(World.Equip(r), Shown());
            // Slot icons are read from the grid's private elements; each of the five empty slots
            // must show its placeholder texture, and a disabled icon reads as null and fails the
            // match.
            var slots = ((IList)World.Get(World.Get(InventoryGui.instance, "m_containerGrid"), "m_elements")).Cast<InventoryGrid.Element>().ToList();
            Assert.Equal(new[] { "rf_harness.png", "rf_plumage.png", "rf_bags.png", "rf_lantern.png", "rf_totem.png" },
                slots.Select(s => s.m_icon.enabled ? s.m_icon.sprite.texture.name : null));
            InventoryGui.instance.Hide();
            RavenMount ridden = World.Mount(new Vector3(10f, 2f, 0f));
            // While riding, G must open the ridden raven's gear, not the first raven's.
            World.Key(KeyCode.G);
            Assert.Same(World.Equip(ridden), Shown());
            InventoryGui.instance.Hide();
            RefusedWhileOtherPilots(r, () => { World.Look(r); World.Key(KeyCode.G); });
        }

        [Fact]
        public void Job11_Fit()
        {
            World.Start();
            RavenMount r = World.Place(new Vector3(0f, 2f, 4f));
            Inventory gear = World.Equip(r).GetInventory();
            World.Use(r, World.Give("RF_HarnessLeather"));
            // The leather harness lands in slot 0.
            Assert.Equal("RF_HarnessLeather", Item(gear, 0));
            foreach (string up in new[] { "RF_HarnessSilver", "RF_PlumageSwamp", "RF_Saddlebags", "RF_RavenLantern", "RF_HuginTotem" })
                World.Use(r, World.Give(up));
            Assert.Equal("RF_HarnessSilver RF_PlumageSwamp RF_Saddlebags RF_RavenLantern RF_HuginTotem", string.Join(" ", Enumerable.Range(0, 5).Select(x => Item(gear, x))));
            Assert.Equal("RF_HarnessLeather", P.GetInventory().GetAllItems().Single().m_dropPrefab.name);
            // Fitting the totem records the fitter's id in rf_totem_owner, and the saddlebags give
            // 12 pack slots, 4 by 3.
            Assert.Equal(P.GetPlayerID(), World.Zdo(r).GetLong("rf_totem_owner"));
            Assert.Equal(12, Bag(r).GetWidth() * Bag(r).GetHeight());
            Light lantern = Part(r, "RF_Lantern").GetComponent<Light>();
            Assert.False(lantern.enabled);
            // Once mounted with the swamp plumage fitted, within 1.1 s the lantern light turns on
            // and the poison resistance effect is applied, and it must still be there four seconds
            // later.
            World.Press("Use");
            StandIn.StepSeconds(1.1f);
            Assert.True(lantern.enabled);
            Assert.True(P.GetSEMan().HaveStatusEffect("RF_SE_Poison".GetStableHashCode()));
            P.SetLookDir(Vector3.forward);
            ZInput.SetButton("Forward", true);
            StandIn.StepSeconds(4f);
            // With the silver harness fitted, forward flight reads between 23 and 23.8 on the HUD
            // speed, above the default cruise speed of 13 checked in Job01.
            Assert.InRange(r.HudSpeed, 23f, 23.8f);
            Assert.True(P.GetSEMan().HaveStatusEffect("RF_SE_Poison".GetStableHashCode()), "renewed every second");
            Assert.Empty(StandIn.Errors);
        }

        [Fact]
        public void Job12_Whistle()
        {
            World.Start();
            // The raven is placed 60 m away with the totem fitted, and the hover is cleared so the
            // player is not looking at it when calling.
            RavenMount r = World.Place(new Vector3(60f, 2f, 0f));
            World.Use(r, World.Give("RF_HuginTotem"));
            P.SetHover(null);
            StandIn.StepSeconds(4f);
            // The first H reports the raven flying, followed by a part in parentheses; a second H
            // while it is on its way gives the wait message.
            World.Key(KeyCode.H);
            Assert.StartsWith(World.Text("$rf_call_flying") + " (", World.LastMessage());
            World.Key(KeyCode.H);
            Assert.Equal(World.Text("$rf_call_wait"), World.LastMessage());
            // After twenty seconds the pilot seat must be within 4.5 m of the caller horizontally,
            // and rf_sum must be back to 0.
            StandIn.StepSeconds(20f);
            Vector3 seat = Part(r, "RF_SeatPilot").position;
            Assert.True(Flat(seat) < 4.5f, "came to the caller: " + seat);
            Assert.Equal(0L, World.Zdo(r).GetLong("rf_sum"));
            Assert.Empty(StandIn.Errors);
        }

        [Fact]
        public void Job13_Pins()
        {
            World.Start();
            // Only the raven with the totem gets a pin; the second raven has none, so Single
            // proves ravens without it are skipped.
            RavenMount r = World.Place(new Vector3(20f, 2f, 0f));
            World.Use(r, World.Give("RF_HuginTotem"));
            World.Place(new Vector3(-20f, 2f, 0f));
            StandIn.StepSeconds(5.1f);
            Minimap.PinData pin = Minimap.instance.Pins.Single();
            Assert.Equal("Raven", pin.m_name);
            Assert.True(Vector3.Distance(r.transform.position, pin.m_pos) < 0.5f);
            Assert.Equal("rf_pin_raven.png", pin.m_icon.texture.name);
            // Turning ShowMapPins off removes the pin within 5.1 s, and turning it back on
            // restores it.
            RavenFlightPlugin.ShowMapPins.Value = false;
            StandIn.StepSeconds(5.1f);
            Assert.Empty(Minimap.instance.Pins);
            RavenFlightPlugin.ShowMapPins.Value = true;
            StandIn.StepSeconds(5.1f);
            Assert.Single(Minimap.instance.Pins);
            // With the local player destroyed, the pin must be gone two frames later.
            Object.Destroy(P.gameObject);
            StandIn.Step(2);
            Assert.Empty(Minimap.instance.Pins);
            Assert.Empty(StandIn.Errors);
        }

        [Fact]
        public void Job14_Hud()
        {
            World.Start();
            RavenMount r = Ride(new Vector3(0f, 2f, 4f));
            StandIn.Step();
            // At rest the speed and height labels both read 0, the movement hint is shown and a
            // rect 320 wide is drawn.
            Assert.Contains(StandIn.Labels, l => l.StartsWith("Speed 0") && l.Contains("Height 0"));
            Assert.Contains(StandIn.Labels, l => l.Contains(World.Text("$rf_hint_move")));
            Assert.Contains(StandIn.Rects, x => x.width == 320f);
            // After 14.1 s of riding the misc hint is no longer shown to the pilot; with ShowHud
            // off, no label at all is drawn on the next frame.
            StandIn.StepSeconds(14.1f);
            Assert.DoesNotContain(StandIn.Labels, l => l.Contains(World.Text("$rf_hint_misc")));
            RavenFlightPlugin.ShowHud.Value = false;
            StandIn.Step();
            Assert.Empty(StandIn.Labels);
            RavenFlightPlugin.ShowHud.Value = true;
            // Dismounting, handing the pilot seat to another player and mounting again puts the
            // local player in the passenger seat, whose HUD shows the passenger label and the misc
            // hint but no speed; ShowHints off then drops the hint.
            World.Press("Use");
            Other(r, "rf_pilot");
            World.Look(r);
            World.Press("Use");
            Assert.Contains(StandIn.Labels, l => l == World.Text("$rf_hud_passenger"));
            Assert.Contains(StandIn.Labels, l => l.Contains(World.Text("$rf_hint_misc")));
            Assert.DoesNotContain(StandIn.Labels, l => l.Contains("Speed"));
            RavenFlightPlugin.ShowHints.Value = false;
            StandIn.Step();
            Assert.DoesNotContain(StandIn.Labels, l => l.Contains(World.Text("$rf_hint_misc")));
            Assert.Empty(StandIn.Errors);
        }

        [Fact]
        public void Job15_Camera()
        {
            World.Start();
            GameCamera cam = GameCamera.instance;
            Ride(new Vector3(0f, 2f, 4f));
            StandIn.Step();
            // While riding, the camera's max distance is 30 and its current distance 11, and it
            // sits 1.8 plus 3 above the player's position; scrolling out for five frames reaches
            // the 30 limit.
            Assert.Equal(30f, (float)World.Get(cam, "m_maxDistance"));
            Assert.Equal(11f, (float)World.Get(cam, "m_distance"));
            Assert.Equal(P.transform.position.y + 1.8f + 3f, cam.transform.position.y, 2);
            ZInput.SetMouseScroll(-1f);
            StandIn.Step(5);
            ZInput.SetMouseScroll(0f);
            Assert.Equal(30f, (float)World.Get(cam, "m_distance"));
            // After letting go, both distances fall to 6 and the extra 3 of height is gone.
            World.Press("Use");
            StandIn.Step();
            Assert.Equal(6f, (float)World.Get(cam, "m_maxDistance"));
            Assert.Equal(6f, (float)World.Get(cam, "m_distance"));
            Assert.Equal(P.transform.position.y + 1.8f, cam.transform.position.y, 2);
            Assert.Empty(StandIn.Errors);
        }

        [Fact]
        public void Job16_Remove()
        {
            World.Start();
            RavenMount r = World.Place(new Vector3(0f, 2f, 4f));
            StandIn.StepSeconds(3f);
            // Five feathers go into the pack and two upgrades are fitted before the raven is
            // removed through the player's RemovePiece; one step later it must be destroyed.
            Bag(r).AddItem(ObjectDB.instance.GetItemPrefab("Feathers"), 5);
            World.Use(r, World.Give("RF_HarnessLeather"));
            World.Use(r, World.Give("RF_HuginTotem"));
            ZDO zdo = World.Zdo(r);
            Vector3 seat = Part(r, "RF_SeatPilot").position;
            P.RemovePiece(r.gameObject);
            StandIn.Step();
            Assert.True(r == null);
            ItemDrop[] drops = Object.FindObjectsOfType<ItemDrop>();
            // Every item must drop within 1.2 m of where the pilot seat was, the feathers keep
            // their stack of 5, the wood drops add up to the 15 of the build cost, and the totem
            // owner field on the kept ZDO is cleared.
            foreach (string item in new[] { "Feathers", "RF_HarnessLeather", "RF_HuginTotem" })
                Assert.True(Vector3.Distance(drops.Single(d => d.m_itemData.m_dropPrefab.name == item).transform.position, seat) < 1.2f, item);
            Assert.Equal(5, drops.Single(d => d.m_itemData.m_dropPrefab.name == "Feathers").m_itemData.m_stack);
            Assert.Equal(15, drops.Where(d => d.m_itemData.m_dropPrefab.name == "Wood").Sum(d => d.m_itemData.m_stack));
            Assert.Equal(0L, zdo.GetLong("rf_totem_owner"));
            Assert.Empty(StandIn.Errors);
        }

        [Fact]
        public void Job17_OldRavens()
        {
            World.Start();
            ZDO zdo = ZDOMan.instance.CreateNewZDO(new Vector3(0f, 31f, 4f), "RF_Raven".GetStableHashCode());
            // 1 | 1 << 9 is 513, since the shift binds first; bit 0 must turn into the leather
            // harness in slot 0 and bit 9 into the totem in slot 4, with nothing else added.
            zdo.Set("rf_up", 1 | 1 << 9);
            GameObject go = ZNetScene.instance.CreateObject(zdo);
            StandIn.Step();
            Inventory gear = go.GetComponentInChildren<RavenEquip>(true).GetInventory();
            Assert.Equal("RF_HarnessLeather", Item(gear, 0));
            Assert.Equal("RF_HuginTotem", Item(gear, 4));
            Assert.Equal(2, gear.GetAllItems().Count);
            // The old field is zeroed once it has been converted, so after the harness is taken
            // out, respawning from the same ZDO must leave only the totem instead of adding the
            // harness again.
            Assert.Equal(0, zdo.GetInt("rf_up"));
            gear.RemoveItem(gear.GetItemAt(0, 0));
            Object.Destroy(go);
            StandIn.Step();
            gear = ZNetScene.instance.CreateObject(zdo).GetComponentInChildren<RavenEquip>(true).GetInventory();
            StandIn.Step();
            Assert.Equal("RF_HuginTotem", gear.GetAllItems().Single().m_dropPrefab.name);
            Assert.Empty(StandIn.Errors);
        }

        [Fact]
        public void Job18_Housekeeping()
        {
            World.Start();
            RavenMount gone = World.Place(new Vector3(10f, 2f, 0f));
            RavenMount idle = World.Place(new Vector3(-10f, 2f, 0f));
            // Both of gone's seats go to players that are then destroyed, while idle's pilot stays
            // alive; within 1.1 s gone's seats are cleared and idle's pilot is kept.
            Other(gone, "rf_pilot");
            Other(gone, "rf_pass");
            long stuck = Other(idle, "rf_pilot");
            foreach (Player p in Object.FindObjectsOfType<Player>().Where(p => p != P && p.GetPlayerID() != stuck))
                Object.Destroy(p.gameObject);
            StandIn.StepSeconds(1.1f);
            Assert.Equal(0L, World.Zdo(gone).GetLong("rf_pilot"));
            Assert.Equal(0L, World.Zdo(gone).GetLong("rf_pass"));
            Assert.Equal(stuck, World.Zdo(idle).GetLong("rf_pilot"));
            // Five more seconds must clear idle's pilot even though that player still exists.
            StandIn.StepSeconds(5f);
            Assert.Equal(0L, World.Zdo(idle).GetLong("rf_pilot"));
            RavenMount mine = World.Mount(new Vector3(0f, 2f, 4f));
            Assert.True(P.IsAttached());
            // Overwriting the local player's pilot seat with another id must unseat the local
            // player within four seconds and show the seat-lost message.
            World.Zdo(mine).Set("rf_pilot", stuck);
            StandIn.StepSeconds(4f);
            Assert.False(P.IsAttached());
            Assert.Equal(World.Text("$rf_seat_lost"), World.LastMessage());
            Assert.Empty(StandIn.Errors);
        }
    }
}
