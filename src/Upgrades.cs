/*
 * Defines the catalog of raven upgrades and the text tables that name them. Each UpgradeDef in All
 * gives its prefab, the gear column it fits, its recipe and its effect. Find maps an item back to
 * its entry by drop prefab name, and LegacyBits maps the old bit flags to prefab names by each
 * entry's position in All. English and Russian are keyed by token without the $ sign and must keep
 * the same keys as the Token values and every $rf_ text used elsewhere.
 */
using System;
using System.Collections.Generic;
using Jotunn.Configs;

namespace RavenFlight
{
    /// <summary>The gear window's columns, in the order of the slot hint icons.</summary>
    public enum UpgradeSlot
    {
        Harness = 0,
        Plumage = 1,
        Bags = 2,
        Lantern = 3,
        Totem = 4
    }

    /// <summary>The protection a plumage gives its riders.</summary>
    public enum RiderResist
    {
        /// <summary>
        /// None is 0, the default value of any enum field, so an UpgradeDef that sets no Resist
        /// gives no protection.
        /// </summary>
        None = 0,
        Poison = 1,
        Frost = 2,
        Fire = 3
    }

    /// <summary>The upgrade catalog and every text the plug-in shows.</summary>
    internal static class Upgrades
    {
        /// <summary>
        /// The order of this array is part of the save format: LegacyBits gives entry i the bit 1
        /// &lt;&lt; i, so inserting or reordering entries changes which upgrade an old save's bits
        /// stand for, and new entries belong at the end. With ten entries the bits run from 1 to
        /// 512.
        /// </summary>
        public static readonly UpgradeDef[] All =
        {
            new UpgradeDef
            {
                // Prefab must be unique across All, since Find returns the first entry whose
                // Prefab equals the item's drop prefab name and LegacyBits maps one bit to one
                // prefab. Token is the key of the entry's name in both tables, and Token plus
                // _desc the key of its description. Cost takes name and amount pairs, so this
                // recipe needs 10 LeatherScraps and 4 DeerHide; SpeedBonus 0.2 is the 20% its
                // description states.
                Prefab = "RF_HarnessLeather", Slot = UpgradeSlot.Harness, Token = "rf_harness_leather", IconFile = "harness.png",
                BasePrefab = "SaddleLox", Cost = Cost("LeatherScraps", 10, "DeerHide", 4), SpeedBonus = 0.2f
            },
            new UpgradeDef
            {
                Prefab = "RF_HarnessBronze", Slot = UpgradeSlot.Harness, Token = "rf_harness_bronze", IconFile = "harness.png",
                BasePrefab = "SaddleLox", Station = "forge", Cost = Cost("Bronze", 6, "DeerHide", 4), SpeedBonus = 0.4f
            },
            new UpgradeDef
            {
                Prefab = "RF_HarnessIron", Slot = UpgradeSlot.Harness, Token = "rf_harness_iron", IconFile = "harness.png",
                BasePrefab = "SaddleLox", Station = "forge", StationLevel = 2, Cost = Cost("Iron", 8, "DeerHide", 4), SpeedBonus = 0.6f
            },
            new UpgradeDef
            {
                Prefab = "RF_HarnessSilver", Slot = UpgradeSlot.Harness, Token = "rf_harness_silver", IconFile = "harness.png",
                BasePrefab = "SaddleLox", Station = "forge", StationLevel = 3, Cost = Cost("Silver", 8, "WolfPelt", 4),
                SpeedBonus = 0.8f, WindProof = true
            },
            new UpgradeDef
            {
                Prefab = "RF_PlumageSwamp", Slot = UpgradeSlot.Plumage, Token = "rf_plumage_swamp", IconFile = "plumage_swamp.png",
                BasePrefab = "Feathers", StationLevel = 2, Cost = Cost("Feathers", 10, "Guck", 6),
                StaminaBonus = 0.25f, Resist = RiderResist.Poison
            },
            new UpgradeDef
            {
                Prefab = "RF_PlumageFrost", Slot = UpgradeSlot.Plumage, Token = "rf_plumage_frost", IconFile = "plumage_frost.png",
                BasePrefab = "Feathers", StationLevel = 3, Cost = Cost("Feathers", 10, "FreezeGland", 4),
                StaminaBonus = 0.5f, Resist = RiderResist.Frost
            },
            new UpgradeDef
            {
                Prefab = "RF_PlumageAsh", Slot = UpgradeSlot.Plumage, Token = "rf_plumage_ash", IconFile = "plumage_ash.png",
                BasePrefab = "Feathers", Station = "forge", StationLevel = 4, Cost = Cost("Feathers", 10, "SurtlingCore", 2),
                StaminaBonus = 0.75f, Resist = RiderResist.Fire
            },
            new UpgradeDef
            {
                Prefab = "RF_Saddlebags", Slot = UpgradeSlot.Bags, Token = "rf_saddlebags", IconFile = "bags.png",
                BasePrefab = "SaddleLox", StationLevel = 2, Cost = Cost("LeatherScraps", 12, "DeerHide", 6, "Resin", 4),
                BagWidth = RavenMount.BagBigWidth, BagHeight = RavenMount.BagBigHeight
            },
            new UpgradeDef
            {
                Prefab = "RF_RavenLantern", Slot = UpgradeSlot.Lantern, Token = "rf_raven_lantern", IconFile = "lantern.png",
                BasePrefab = "Lantern", Station = "forge", Cost = Cost("Bronze", 2, "Resin", 6), Light = true
            },
            new UpgradeDef
            {
                Prefab = "RF_HuginTotem", Slot = UpgradeSlot.Totem, Token = "rf_hugin_totem", IconFile = "totem.png",
                BasePrefab = "Feathers", StationLevel = 3, Cost = Cost("Feathers", 8, "TrophyDeer", 1), Totem = true
            }
        };

        /// <summary>The 1.0 format kept fitted upgrades as bits: bit 1 &lt;&lt; i is the i-th entry of All.</summary>
        public static readonly Dictionary<int, string> LegacyBits = BuildLegacyBits();

        /// <summary>The upgrade whose prefab the item was made from, or null.</summary>
        public static UpgradeDef Find(ItemDrop.ItemData item)
        {
            // A null item or one with no drop prefab gives null instead of throwing, so callers
            // can pass any slot content.
            if (item == null || item.m_dropPrefab == null) return null;
            string prefab = item.m_dropPrefab.name;
            // Array.Find returns the first match or null, so an item from any prefab outside the
            // catalog yields null; names are compared exactly and case-sensitively.
            return Array.Find(All, u => u.Prefab == prefab);
        }

        private static RequirementConfig[] Cost(params object[] pairs)
        {
            // Integer division drops an unpaired trailing argument: five arguments give two
            // requirements and the fifth is ignored.
            RequirementConfig[] cost = new RequirementConfig[pairs.Length / 2];
            for (int i = 0; i < cost.Length; i++)
                cost[i] = new RequirementConfig((string)pairs[2 * i], (int)pairs[2 * i + 1], 0, true);
            return cost;
        }

        /// <summary>
        /// Static fields are initialized in textual order, so this runs only because All is
        /// declared above LegacyBits; moved above it, All would still be null here.
        /// </summary>
        private static Dictionary<int, string> BuildLegacyBits()
        {
            Dictionary<int, string> bits = new Dictionary<int, string>();
            // Keys are powers of two by position: the leather harness is 1, the swamp plumage 16
            // and Hugin's totem 512, so a saved mask of 17 holds the keys 1 and 16. C# masks an
            // int shift count to five bits, so a 33rd entry would get 1 << 32, which is 1, and
            // overwrite the first entry's key.
            for (int i = 0; i < All.Length; i++) bits[1 << i] = All[i].Prefab;
            return bits;
        }

        /// <summary>
        /// Besides every Token in All and its _desc, this holds the texts for prompts, messages,
        /// the HUD and the status effects. Descriptions restate the numbers in All, such as
        /// SpeedBonus 0.4 as 40% faster and StaminaBonus 0.5 as +50%, and the saddlebags text
        /// states a 4 x 3 pack, which should agree with RavenMount.BagBigWidth and BagBigHeight;
        /// changing a value means changing both tables. The control hints name fixed keys such as E
        /// and Space.
        /// </summary>
        public static readonly Dictionary<string, string> English = new Dictionary<string, string>
        {
            { "rf_raven", "Raven" },
            { "rf_raven_desc", "A giant raven that carries a pilot and a passenger." },
            { "rf_bag", "Raven pack" },
            { "rf_equip", "Raven gear" },
            { "rf_ride_pilot", "Ride as pilot" },
            { "rf_ride_pass", "Ride as passenger" },
            { "rf_full", "Both seats are taken" },
            { "rf_dismount", "Let go" },
            { "rf_open_bag", "Open the pack" },
            { "rf_open_equip", "Gear" },
            { "rf_upgrades", "Upgrades" },
            { "rf_none", "none" },
            { "rf_busy", "Someone else is flying this raven" },
            { "rf_bag_busy", "Not while someone else is flying the raven" },
            { "rf_already_seated", "You are already seated" },
            { "rf_too_high", "Too high to let go safely - press again to let go anyway" },
            { "rf_seat_lost", "You lost your seat on the raven" },
            { "rf_pack_spill", "The pack got smaller - some items fell out" },
            { "rf_call_flying", "Your raven is on its way" },
            { "rf_call_busy", "Your raven is carrying someone" },
            { "rf_call_wait", "Wait a moment before whistling again" },
            { "rf_call_none", "No raven hears your whistle" },
            { "rf_hud_speed", "Speed" },
            { "rf_hud_alt", "Height" },
            { "rf_hud_passenger", "Passenger - the pilot steers" },
            { "rf_hint_move", "W / S - forward / brake, A / D - slide (turn with MouseSteering off), mouse - steer" },
            { "rf_hint_vert", "Space - climb, Ctrl - descend, Shift - sprint, look up or down - climb or dive" },
            { "rf_hint_misc", "E - let go" },
            { "rf_hint_bag", "pack" },
            { "rf_hint_equip", "gear" },
            { "rf_harness_leather", "Leather raven harness" },
            { "rf_harness_leather_desc", "Harness slot. The raven flies 20% faster." },
            { "rf_harness_bronze", "Bronze raven harness" },
            { "rf_harness_bronze_desc", "Harness slot. The raven flies 40% faster." },
            { "rf_harness_iron", "Iron raven harness" },
            { "rf_harness_iron_desc", "Harness slot. The raven flies 60% faster." },
            { "rf_harness_silver", "Silver raven harness" },
            { "rf_harness_silver_desc", "Harness slot. The raven flies 80% faster and the wind no longer pushes it." },
            { "rf_plumage_swamp", "Swamp plumage" },
            { "rf_plumage_swamp_desc", "Plumage slot. +25% raven stamina, riders resist poison." },
            { "rf_plumage_frost", "Frost plumage" },
            { "rf_plumage_frost_desc", "Plumage slot. +50% raven stamina, riders resist frost." },
            { "rf_plumage_ash", "Ash plumage" },
            { "rf_plumage_ash_desc", "Plumage slot. +75% raven stamina, riders resist fire." },
            { "rf_saddlebags", "Raven saddlebags" },
            { "rf_saddlebags_desc", "Bags slot. The raven's pack grows to 4 x 3." },
            { "rf_raven_lantern", "Raven lantern" },
            { "rf_raven_lantern_desc", "Lantern slot. Lights the way while someone is aboard." },
            { "rf_hugin_totem", "Hugin's totem" },
            { "rf_hugin_totem_desc", "Totem slot. Marks the raven as yours: whistle for it and see it on the map." },
            { "rf_se_poison", "Swamp plumage" },
            { "rf_se_poison_tip", "The raven's plumage shields you from poison." },
            { "rf_se_frost", "Frost plumage" },
            { "rf_se_frost_tip", "The raven's plumage shields you from frost." },
            { "rf_se_fire", "Ash plumage" },
            { "rf_se_fire_tip", "The raven's plumage shields you from fire." }
        };

        /// <summary>
        /// Mirrors English key for key, with the same percentages, pack size and key names in the
        /// texts, so any key or number changed in one table needs the same change here.
        /// </summary>
        public static readonly Dictionary<string, string> Russian = new Dictionary<string, string>
        {
            { "rf_raven", "Ворон" },
            { "rf_raven_desc", "Огромный ворон, который несёт пилота и пассажира." },
            { "rf_bag", "Сумка ворона" },
            { "rf_equip", "Снаряжение ворона" },
            { "rf_ride_pilot", "Лететь пилотом" },
            { "rf_ride_pass", "Лететь пассажиром" },
            { "rf_full", "Оба места заняты" },
            { "rf_dismount", "Отпустить" },
            { "rf_open_bag", "Открыть сумку" },
            { "rf_open_equip", "Снаряжение" },
            { "rf_upgrades", "Улучшения" },
            { "rf_none", "нет" },
            { "rf_busy", "Этим вороном управляет другой игрок" },
            { "rf_bag_busy", "Нельзя, пока вороном управляет другой игрок" },
            { "rf_already_seated", "Вы уже сидите" },
            { "rf_too_high", "Слишком высоко - нажмите ещё раз, чтобы всё равно отпустить" },
            { "rf_seat_lost", "Вы потеряли место на вороне" },
            { "rf_pack_spill", "Сумка стала меньше - часть вещей выпала" },
            { "rf_call_flying", "Ваш ворон летит к вам" },
            { "rf_call_busy", "Ваш ворон сейчас несёт кого-то" },
            { "rf_call_wait", "Подождите, прежде чем свистеть снова" },
            { "rf_call_none", "Ни один ворон не слышит свиста" },
            { "rf_hud_speed", "Скорость" },
            { "rf_hud_alt", "Высота" },
            { "rf_hud_passenger", "Пассажир - управляет пилот" },
            { "rf_hint_move", "W / S - вперёд / тормоз, A / D - в сторону (поворот при выключенном MouseSteering), мышь - руль" },
            { "rf_hint_vert", "Пробел - вверх, Ctrl - вниз, Shift - рывок, взгляд вверх или вниз - набор или снижение" },
            { "rf_hint_misc", "E - отпустить" },
            { "rf_hint_bag", "сумка" },
            { "rf_hint_equip", "снаряжение" },
            { "rf_harness_leather", "Кожаная упряжь ворона" },
            { "rf_harness_leather_desc", "Слот упряжи. Ворон летит на 20% быстрее." },
            { "rf_harness_bronze", "Бронзовая упряжь ворона" },
            { "rf_harness_bronze_desc", "Слот упряжи. Ворон летит на 40% быстрее." },
            { "rf_harness_iron", "Железная упряжь ворона" },
            { "rf_harness_iron_desc", "Слот упряжи. Ворон летит на 60% быстрее." },
            { "rf_harness_silver", "Серебряная упряжь ворона" },
            { "rf_harness_silver_desc", "Слот упряжи. Ворон летит на 80% быстрее, и ветер его больше не сносит." },
            { "rf_plumage_swamp", "Болотное оперение" },
            { "rf_plumage_swamp_desc", "Слот оперения. +25% выносливости ворона, всадники защищены от яда." },
            { "rf_plumage_frost", "Морозное оперение" },
            { "rf_plumage_frost_desc", "Слот оперения. +50% выносливости ворона, всадники защищены от холода." },
            { "rf_plumage_ash", "Пепельное оперение" },
            { "rf_plumage_ash_desc", "Слот оперения. +75% выносливости ворона, всадники защищены от огня." },
            { "rf_saddlebags", "Седельные сумки ворона" },
            { "rf_saddlebags_desc", "Слот сумок. Сумка ворона вырастает до 4 x 3." },
            { "rf_raven_lantern", "Фонарь ворона" },
            { "rf_raven_lantern_desc", "Слот фонаря. Светит, пока на вороне кто-то есть." },
            { "rf_hugin_totem", "Тотем Хугина" },
            { "rf_hugin_totem_desc", "Слот тотема. Ворон становится вашим: его можно позвать свистом и увидеть на карте." },
            { "rf_se_poison", "Болотное оперение" },
            { "rf_se_poison_tip", "Оперение ворона защищает вас от яда." },
            { "rf_se_frost", "Морозное оперение" },
            { "rf_se_frost_tip", "Оперение ворона защищает вас от холода." },
            { "rf_se_fire", "Пепельное оперение" },
            { "rf_se_fire_tip", "Оперение ворона защищает вас от огня." }
        };
    }
}
