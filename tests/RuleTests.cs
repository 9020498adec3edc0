/*
 * Tests drive the raven mount through button presses, timed steps, item fits and direct writes to
 * its networked fields, then check positions, seats, pack contents, fields and the messages shown.
 * Each test begins with World.Start, and most then place or mount a raven near the origin at
 * height 31. StandIn.StepSeconds advances time, and each test ends by checking that StandIn.Errors
 * is empty. The private helpers below turn held buttons and short waits into numbers the asserts
 * can compare: extreme heights, sideways drift over 2 s, flat distance, the pilot seat and how
 * often a message was shown.
 */
using System.Linq;
using RavenFlight;
using UnityEngine;
using Xunit;

namespace RavenFlight.Tests
{
    /// <summary>The rules the jobs rest on, one group per test, played through the game's own inputs.</summary>
    public class RuleTests
    {
        [Fact]
        public void SprintDrainsStaminaAndLocksUntilAQuarterIsBack()
        {
            // Stamina numbers traced: 1 s of boosting at 12 per second leaves 88, so 0.88. The 100
            // points run out after about 8.33 s. At 8/s, 2.8 s of refill gives roughly 0.22 to
            // 0.24, which is still under the 25 lock. Another 0.3 s adds 2.4 and passes it.
            World.Start();
            RavenMount r = World.Mount(new Vector3(0f, 31f, 4f));
            ZInput.SetButton("Run", true);
            StandIn.StepSeconds(1f);
            Assert.False(r.HudBoosting); // Run alone, not flying forward: no drain
            Assert.Equal(1f, r.HudStamina01);
            // Forward is needed along with Run, because the first second showed that Run alone
            // neither boosts nor drains.
            ZInput.SetButton("Forward", true);
            StandIn.StepSeconds(1f);
            Assert.True(r.HudBoosting);
            Assert.InRange(r.HudStamina01, 0.87f, 0.89f); // BoostDrain 12 of 100 per second
            StandIn.StepSeconds(7.5f); // empty after 8.3 s
            Assert.False(r.HudBoosting);
            Assert.True((bool)World.Get(r, "_exhausted"));
            StandIn.StepSeconds(2.8f); // Run still held: refills at 8/s but stays locked below 25
            Assert.False(r.HudBoosting);
            Assert.InRange(r.HudStamina01, 0.2f, 0.25f);
            StandIn.StepSeconds(0.3f);
            Assert.True(r.HudBoosting);
            Assert.Empty(StandIn.Errors);
        }

        [Fact]
        public void NeverAboveTheCeilingNorBelowGroundOrSea()
        {
            // Extreme records the highest or lowest height over 300 steps. The climb is checked on
            // the raven, and the descents on the player's own position.
            Player me = World.Start();
            RavenFlightPlugin.MaxAltitude.Value = 60f;
            RavenMount r = World.Mount(new Vector3(0f, 31f, 4f));
            Assert.InRange(Extreme(r, "Jump", true), 59.9f, 60f); // the raven itself never above
            StandIn.GroundHeight = 45f;
            Assert.InRange(Extreme(me, "Crouch", false), 45.09f, 45.2f); // the seat above the ground + 0.1
            StandIn.GroundHeight = 0f;
            // With the ground lowered to 0, the sea becomes the lower limit, so the seat stops at
            // 30 plus the same 0.1.
            Assert.InRange(Extreme(me, "Crouch", false), 30.09f, 30.2f); // and above the sea + 0.1
            Assert.Empty(StandIn.Errors);
        }

        [Fact]
        public void WindPushesOnlyAbove10mAndNotThroughTheSilverHarness()
        {
            World.Start();
            EnvMan.instance.SetWind(Vector3.right, 1f);
            RavenMount r = World.Place(new Vector3(0f, 31f, 4f));
            // The silver harness is fitted before mounting with Use. Jump is then held for 7 s to
            // climb well above the 10 m line.
            World.Use(r, World.Give("RF_HarnessSilver"));
            World.Press("Use");
            Hold("Jump", 7f);
            StandIn.StepSeconds(1f);
            Assert.True(r.HudHeight > 50f);
            Assert.Equal(0f, Drift(r), 3); // windproof
            World.Equip(r).GetInventory().RemoveAll(); // the harness taken off
            // Drift measures 2 s, so 3 m/s gives about 6 m sideways.
            Assert.InRange(Drift(r), 5.5f, 6.5f); // WindDrift 3 m/s at full wind
            EnvMan.instance.SetWind(-Vector3.forward, 1f); // a headwind takes its 3 m/s off the cruise
            ZInput.SetButton("Forward", true);
            // The 3 s lead-in lets the speed settle before the one-second distance is taken. About
            // 10 m in that second is the cruise less the 3 m/s headwind.
            StandIn.StepSeconds(3f);
            float z = r.transform.position.z;
            StandIn.StepSeconds(1f);
            ZInput.SetButton("Forward", false);
            Assert.InRange(r.transform.position.z - z, 9.5f, 10.5f);
            // The raven descends step by step to 7.4 m, then coasts for a second to end between 4
            // and 6 m. That is below the 10 m line, so the drift measured there is zero.
            ZInput.SetButton("Crouch", true);
            while (r.HudHeight > 7.4f) StandIn.Step();
            ZInput.SetButton("Crouch", false);
            StandIn.StepSeconds(1f);
            Assert.InRange(r.HudHeight, 4f, 6f);
            Assert.Equal(0f, Drift(r), 3);
            Assert.Empty(StandIn.Errors);
        }

        [Fact]
        public void OwnSeatCountsAsFreeAndThePassengerClaimGoesThroughTheOwner()
        {
            Player me = World.Start();
            long id = me.GetPlayerID();
            RavenMount r = World.Place(new Vector3(0f, 31f, 4f));
            ZDO z = World.Zdo(r);
            // Own player ID written as pilot before mounting. The Use press still seats this
            // player as pilot, so a claim matching the local player counts as free.
            z.Set("rf_pilot", id); // a stale pilot claim of my own
            World.Look(r);
            World.Press("Use");
            Assert.Equal(RavenMount.Seat.Pilot, r.LocalSeat);
            World.Press("Use");
            z.Set("rf_pass", id); // as if I sat behind: stepping into the pilot seat frees it
            World.Press("Use");
            Assert.Equal(RavenMount.Seat.Pilot, r.LocalSeat);
            Assert.Equal(0L, z.GetLong("rf_pass"));
            World.Press("Use");
            long pilot = GameHost.SpawnPlayer(new Vector3(5f, 0f, 0f), false).GetPlayerID();
            z.Set("rf_pilot", pilot);
            // The passenger claim made below goes through the owner peer. While another session
            // owns the raven, the claim is not granted and rf_pass stays 0 after 3.5 s.
            z.SetOwner(77L); // another peer owns the raven: this one ignores the claim
            World.Press("Use");
            Assert.Equal(RavenMount.Seat.Passenger, r.LocalSeat);
            StandIn.StepSeconds(3.5f);
            Assert.Equal(0L, z.GetLong("rf_pass"));
            z.Set("rf_pass", GameHost.SpawnPlayer(new Vector3(6f, 0f, 0f), false).GetPlayerID());
            z.SetOwner(ZDOMan.GetSessionID()); // owner again, but the seat is taken: re-sends refused
            // Re-send timeline: at 5.5 s after the press the seat is still held. By 6.5 s the
            // fifth-second re-send has been refused, the seat is dropped, the player is detached
            // and seat-lost is shown.
            StandIn.StepSeconds(2f);
            Assert.Equal(RavenMount.Seat.Passenger, r.LocalSeat); // re-sent after 3, 4 and 5 s
            Assert.NotEqual(id, z.GetLong("rf_pass"));
            StandIn.StepSeconds(1f);
            Assert.Equal(RavenMount.Seat.None, r.LocalSeat);
            Assert.False(me.IsAttached());
            Assert.Equal(World.Text("$rf_seat_lost"), World.LastMessage());
            z.Set("rf_pass", 0L);
            z.Set("rf_pilot", pilot);
            z.SetOwner(77L);
            // The session owns the raven again at 4.5 s. The re-send at 5 s is then granted and
            // rf_pass becomes this player.
            World.Press("Use"); // claimed again; the owner is back for the third re-send
            StandIn.StepSeconds(4.5f);
            z.SetOwner(ZDOMan.GetSessionID());
            StandIn.StepSeconds(2f);
            Assert.Equal(id, z.GetLong("rf_pass"));
            Assert.Equal(RavenMount.Seat.Passenger, r.LocalSeat);
            Assert.Empty(StandIn.Errors);
        }

        [Fact]
        public void AboveTheSafeHeightOnlyASecondPressWithin2_5sLetsGo()
        {
            Player me = World.Start();
            RavenMount r = World.Mount(new Vector3(0f, 31f, 4f));
            // Holding Jump for 1.5 s lifts the raven above 6 m, over the safe dismount height.
            Hold("Jump", 1.5f);
            StandIn.StepSeconds(1f);
            Assert.True(r.HudHeight > 6f);
            World.Press("Use");
            StandIn.StepSeconds(2.6f);
            // The first warning was shown at the first press. Because 2.6 s is past the 2.5 s
            // window, this press only warns again and counts as a new first press.
            World.Press("Use"); // a second press after 2.5 s warns again
            Assert.True(me.IsAttached());
            Assert.Equal(2, Said("$rf_too_high"));
            // This third press falls within 2.5 s of the second, so the player lets go.
            World.Press("Use");
            Assert.False(me.IsAttached());
            // Five seconds let the empty raven come down below the safe height. The next mount and
            // one press therefore dismount without a third warning.
            StandIn.StepSeconds(5f); // the empty raven settles on the sea
            World.Press("Use");
            Assert.True(me.IsAttached());
            World.Press("Use"); // below SafeDismountHeight one press lets go
            Assert.False(me.IsAttached());
            Assert.Equal(2, Said("$rf_too_high"));
            Assert.Empty(StandIn.Errors);
        }

        [Fact]
        public void ShrinkingThePackReslotsOrSpillsAtTheSeat()
        {
            World.Start();
            RavenMount r = World.Place(new Vector3(0f, 31f, 4f));
            Inventory pack = ((Container)World.Get(r, "_bag")).GetInventory();
            Inventory gear = World.Equip(r).GetInventory();
            ItemDrop.ItemData bags = World.Give("RF_Saddlebags"), more = World.Give("RF_Saddlebags");
            World.Use(r, bags);
            // Wood at column 3 and Resin at row 2 both lie outside the 3x2 grid. They must be
            // moved into free cells when the bags come off.
            Put(pack, "Wood", 3, 0);
            Put(pack, "Resin", 0, 2);
            gear.RemoveAll(); // saddlebags taken off: 4x3 back to 3x2
            Assert.Equal(3, pack.GetWidth());
            Assert.Equal(2, pack.GetHeight());
            // Both items end up inside the smaller grid, and no ItemDrop appears, so nothing was
            // spilled while free cells remained.
            Assert.Equal(2, pack.GetAllItems().Count(i => i.m_gridPos.x < 3 && i.m_gridPos.y < 2));
            Assert.Empty(Object.FindObjectsOfType<ItemDrop>());
            World.Use(r, more);
            string[] names = { "Wood", "Resin", "LeatherScraps", "DeerHide", "Bronze", "Iron" };
            pack.RemoveAll();
            // i % 3 and i / 3 fill columns 0–2 of rows 0–1 with stacks of 50. This leaves no free
            // cell in the 3x2 part.
            for (int i = 0; i < 6; i++) Put(pack, names[i], i % 3, i / 3, 50); // the 3x2 part full
            Put(pack, "Silver", 3, 1);
            Put(pack, "WolfPelt", 1, 2);
            // Removing the bags shrinks the grid again. The six stacks stay, and Silver and
            // WolfPelt have no place, so they fall out as world drops.
            gear.RemoveAll();
            Assert.Equal(6, pack.GetAllItems().Count);
            ItemDrop[] drops = Object.FindObjectsOfType<ItemDrop>();
            Assert.Equal(new[] { "Silver", "WolfPelt" }, drops.Select(d => d.m_itemData.m_dropPrefab.name).OrderBy(n => n));
            // Spilled items are placed within 1 m of the pilot seat, not at the raven's centre.
            Assert.All(drops, d => Assert.True(Vector3.Distance(d.transform.position, Seat(r).position) < 1f));
            Assert.Equal(World.Text("$rf_pack_spill"), World.LastMessage());
            Assert.Empty(StandIn.Errors);
        }

        [Fact]
        public void ASecondSaddlebagsFittedOverTheFirstKeepsThePackWhole()
        {
            World.Start();
            RavenMount r = World.Place(new Vector3(0f, 31f, 4f));
            Inventory pack = ((Container)World.Get(r, "_bag")).GetInventory();
            World.Use(r, World.Give("RF_Saddlebags"));
            // i % 4 and i / 4 fill all twelve cells of the 4x3 grid with Wood.
            for (int i = 0; i < 12; i++) Put(pack, "Wood", i % 4, i / 4);
            // Fitting the same saddlebags again leaves the size unchanged. All 12 items must stay
            // and nothing drops.
            World.Use(r, World.Give("RF_Saddlebags"));
            Assert.Equal(12, pack.GetAllItems().Count);
            Assert.Empty(Object.FindObjectsOfType<ItemDrop>());
            Assert.Empty(StandIn.Errors);
        }

        [Fact]
        public void WhistleAnswersWaitBusyNoneAndBringsTheRaven()
        {
            Player me = World.Start();
            StandIn.GroundHeight = 35f; // the caller stands on land
            me.transform.position = new Vector3(0f, 35f, 0f);
            // No raven has a totem yet, so the first call answers none. It also starts the 3 s
            // wait that the call at 2.9 s runs into.
            RavenNet.RequestCall(me);
            Assert.Equal(World.Text("$rf_call_none"), World.LastMessage()); // no totem raven
            StandIn.StepSeconds(2.9f);
            RavenNet.RequestCall(me);
            Assert.Equal(World.Text("$rf_call_wait"), World.LastMessage()); // again within 3 s
            RavenMount r = World.Place(new Vector3(0f, 36f, 200f));
            World.Use(r, World.Give("RF_HuginTotem"));
            RavenFlightPlugin.CallMaxDistance.Value = 150f;
            // The 0.1 s step makes 3 s since the last call, so the wait is over and the distance
            // check can answer.
            StandIn.StepSeconds(0.1f);
            RavenNet.RequestCall(me);
            Assert.Equal(World.Text("$rf_call_none"), World.LastMessage()); // beyond CallMaxDistance
            // With the limit at 0, the raven 200 m away is answered further down, so 0 sets no
            // distance limit.
            RavenFlightPlugin.CallMaxDistance.Value = 0f;
            ZDO z = World.Zdo(r);
            // A pilot claim on the raven makes the call busy. Each following call waits another 3
            // s to clear the call wait.
            z.Set("rf_pilot", GameHost.SpawnPlayer(new Vector3(0f, 0f, 190f), false).GetPlayerID());
            StandIn.StepSeconds(3f);
            RavenNet.RequestCall(me);
            Assert.Equal(World.Text("$rf_call_busy"), World.LastMessage());
            z.Set("rf_pilot", 0L);
            StandIn.StepSeconds(3f);
            RavenNet.RequestCall(me);
            Assert.StartsWith(World.Text("$rf_call_flying"), World.LastMessage());
            // The raven starts 200 m away. Answering the call first moves it to 70 m flat from the
            // caller, then it flies in.
            Assert.Equal(70f, Flat(r.transform.position - me.transform.position), 2); // brought near first
            // The 1000-step cap keeps the loop finite if rf_sum never clears. The assert after it
            // then fails instead of hanging.
            for (int i = 0; i < 1000 && z.GetLong("rf_sum") != 0; i++) StandIn.Step();
            Assert.Equal(0L, z.GetLong("rf_sum")); // the summon ends there
            Assert.True(Flat(Seat(r).position - me.transform.position) < 4f);
            Assert.Empty(StandIn.Errors);
        }

        [Fact]
        public void WhistleIsAnsweredOnAServerWithNoLocalPlayer()
        {
            // No local player exists here, so the call arrives as the RF_Call routed RPC with the
            // caller's position and ID. It is handled by the session that owns the raven.
            Player caller = World.Start(local: false);
            RavenMount r = World.Place(new Vector3(0f, 31f, 50f));
            World.Use(r, World.Give("RF_HuginTotem"));
            // The totem owner is written directly because the totem was fitted by the server
            // session, not by the caller.
            World.Zdo(r).Set("rf_totem_owner", caller.GetPlayerID()); // marked by the caller's own client
            StandIn.StepSeconds(2f);
            ZRoutedRpc.instance.InvokeRoutedRPC(ZDOMan.GetSessionID(), "RF_Call", caller.transform.position, caller.GetPlayerID());
            Assert.Equal(caller.GetPlayerID(), World.Zdo(r).GetLong("rf_sum"));
            Assert.Empty(StandIn.Errors);
        }

        [Fact]
        public void TheTotemMarksWhoFittedItAndKeepsTheMarkWhenLoadedAgain()
        {
            Player me = World.Start();
            RavenMount r = World.Place(new Vector3(0f, 31f, 4f));
            ZDO z = World.Zdo(r);
            World.Use(r, World.Give("RF_HuginTotem"));
            z.Set("rf_totem_owner", 4242L); // fitted by another player
            // The raven object is destroyed and recreated from the same networked data. This
            // checks that loading the object does not overwrite a totem owner already stored.
            Object.Destroy(r.gameObject);
            StandIn.Step();
            r = ZNetScene.instance.CreateObject(z).GetComponent<RavenMount>(); // loaded again here
            StandIn.Step();
            Assert.Equal(4242L, z.GetLong("rf_totem_owner"));
            World.Use(r, World.Give("RF_HuginTotem")); // my own totem over theirs
            Assert.Equal(me.GetPlayerID(), z.GetLong("rf_totem_owner"));
            Assert.Empty(StandIn.Errors);
        }

        [Fact]
        public void SummonDeadlineIs180sFromTheCall()
        {
            Player me = World.Start();
            RavenMount a = World.Place(new Vector3(0f, 31f, 100f)), b = World.Place(new Vector3(-60f, 31f, 0f));
            World.Use(a, World.Give("RF_HuginTotem"));
            ZDO za = World.Zdo(a), zb = World.Zdo(b);
            // Ages are written in ticks, 1e7 per second, behind the current time; a negative age
            // lies in the future. Each pass checks the value the previous pass left after 1.1 s:
            // 181 s old is cleared, 61 s ahead is cleared, and 30 s old is kept.
            foreach (double age in new[] { 181.0, -61.0, 30.0 })
            {
                Assert.Equal(0L, zb.GetLong("rf_sum")); // too old or too far ahead: cleared
                zb.Set("rf_sum", 4242L); // written by another owner for a caller not loaded here
                zb.Set("rf_sum_t", System.DateTime.UtcNow.Ticks - (long)(age * 1e7));
                StandIn.StepSeconds(1.1f);
            }
            RavenNet.RequestCall(me);
            // Moving the caller 20000 m away keeps raven a from arriving, so only the 180 s
            // deadline can end its summon.
            me.transform.position = new Vector3(0f, 0f, 20000f); // out of reach within 180 s
            StandIn.StepSeconds(148f);
            Assert.Equal(4242L, zb.GetLong("rf_sum")); // 30 s old: only the 150 s left
            // Raven b's entry was 30 s old at the last write plus 1.1 s and 148 s, about 179.1 s.
            // The extra 2.5 s takes it past 180.
            StandIn.StepSeconds(2.5f);
            Assert.Equal(0L, zb.GetLong("rf_sum"));
            // Raven a was called just before the 148 s wait, so at about 179.5 s the summon still
            // holds. It is cleared by 180.5 s.
            StandIn.StepSeconds(29f);
            Assert.Equal(me.GetPlayerID(), za.GetLong("rf_sum"));
            StandIn.StepSeconds(1f);
            Assert.Equal(0L, za.GetLong("rf_sum"));
            Vector3 at = a.transform.position;
            StandIn.StepSeconds(1f);
            Assert.True(Flat(a.transform.position - at) < 0.01f); // no longer flying to the caller
            Assert.Empty(StandIn.Errors);
        }

        [Fact]
        public void LegacyUpgradeBitsMoveOnlyOnce()
        {
            World.Start();
            ZDO z = ZDOMan.instance.CreateNewZDO(new Vector3(0f, 31f, 10f), RavenFlightPlugin.RavenPrefabName.GetStableHashCode());
            // Bit 0 and bit 7, value 129, are the stored upgrades that loading turns into two
            // fitted items.
            z.Set("rf_up", 1 | 1 << 7); // 1.0: leather harness and saddlebags
            GameObject raven = ZNetScene.instance.CreateObject(z);
            StandIn.Step();
            Inventory gear = World.Equip(raven.GetComponent<RavenMount>()).GetInventory();
            Assert.Equal(2, gear.GetAllItems().Count);
            // rf_up is reset to 0 after the move. Otherwise the next load would fit the removed
            // harness again.
            Assert.Equal(0, z.GetInt("rf_up"));
            gear.RemoveItem(gear.GetItemAt(0, 0)); // the harness taken off
            Object.Destroy(raven);
            raven = ZNetScene.instance.CreateObject(z); // loaded again
            StandIn.Step();
            gear = World.Equip(raven.GetComponent<RavenMount>()).GetInventory();
            Assert.Equal(new[] { "RF_Saddlebags" }, gear.GetAllItems().Select(i => i.m_dropPrefab.name));
            Assert.Empty(StandIn.Errors);
        }

        private static float Extreme(Component c, string button, bool top)
        {
            // The starting value is far outside any height, so the first step always replaces it
            // with the real position.
            float y = top ? -1e4f : 1e4f;
            ZInput.SetButton(button, true);
            for (int i = 0; i < 300; i++)
            {
                StandIn.Step();
                y = top ? Mathf.Max(y, c.transform.position.y) : Mathf.Min(y, c.transform.position.y);
            }
            ZInput.SetButton(button, false);
            return y;
        }

        private static void Hold(string button, float seconds)
        {
            ZInput.SetButton(button, true);
            StandIn.StepSeconds(seconds);
            ZInput.SetButton(button, false);
        }

        private static float Drift(RavenMount r)
        {
            // Only x is compared, because the wind in the wind test blows along +x and no movement
            // button is held.
            float x = r.transform.position.x;
            StandIn.StepSeconds(2f);
            return r.transform.position.x - x;
        }

        private static float Flat(Vector3 v) => new Vector3(v.x, 0f, v.z).magnitude;

        /// <summary>
        /// Inactive children are searched too. First throws if no child is named RF_SeatPilot.
        /// </summary>
        private static Transform Seat(RavenMount r) => r.GetComponentsInChildren<Transform>(true).First(t => t.name == "RF_SeatPilot");

        /// <summary>
        /// Counts every shown message equal to the localized token, so repeated warnings are
        /// counted separately.
        /// </summary>
        private static int Said(string token) => MessageHud.instance.Shown.Count(s => s == World.Text(token));

        /// <summary>
        /// Adds n of the item's prefab data at the given grid cell.
        /// </summary>
        private static void Put(Inventory inv, string item, int x, int y, int n = 1) =>
            inv.AddItem(ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>().m_itemData, n, x, y);
    }
}
