/*
 * Plain data record for one craftable raven upgrade: prefab names, equipment slot, recipe cost and
 * station (workbench level 1 unless set), and the bonuses, bag size, resistances or features it
 * grants.
 */
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace RavenFlight
{
    internal sealed class UpgradeDef
    {
        public string Prefab;
        public string BasePrefab;
        public string Token;
        public string IconFile;
        public UpgradeSlot Slot;
        public RequirementConfig[] Cost;
        public string Station = "piece_workbench";
        public int StationLevel = 1;
        public float SpeedBonus;
        public float StaminaBonus;
        public bool WindProof;
        public RiderResist Resist;
        public int BagWidth;
        public int BagHeight;
        public bool Light;
        public bool Totem;
        public Color Tint = Color.white;
    }
}
