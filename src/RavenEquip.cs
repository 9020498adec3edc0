using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RavenFlight
{
    /// <summary>
    /// The raven's gear window: one column per UpgradeSlot. Its items stand in the raven's ZDO under
    /// a key of their own, apart from the pack's; only the owner writes them, and a copy whose ZDO
    /// holds other items reloads them.
    /// </summary>
    public class RavenEquip : Container
    {
        private const string ZItems = "rf_equip";

        // Container keeps its inventory private; the gear window's goes there so the game shows it.
        private static readonly FieldInfo InventoryField = AccessTools.Field(typeof(Container), "m_inventory");

        /// <summary>Raised after the items load and after every change.</summary>
        public event Action Changed;

        /// <summary>The items are loaded.</summary>
        public bool Ready { get; private set; }

        private ZNetView _nview;
        private Inventory _items;
        private string _data;
        private bool _loading;
        private bool _fitting;

        private void Awake()
        {
            _nview = GetComponentInParent<ZNetView>();
            _items = new Inventory(m_name, null, m_width, m_height);
            if (InventoryField != null) InventoryField.SetValue(this, _items);
            _items.m_onChanged += OnItemsChanged;
            Load();
        }

        private void Update()
        {
            Load();
        }

        private void Load()
        {
            ZDO zdo = _nview != null && _nview.IsValid() ? _nview.GetZDO() : null;
            if (zdo == null) return;
            string data = zdo.GetString(ZItems, string.Empty);
            if (Ready && data == _data) return;
            _data = data;
            _loading = true;
            try
            {
                if (data.Length > 0) _items.Load(new ZPackage(data));
                else _items.RemoveAll();
            }
            finally
            {
                _loading = false;
            }
            Ready = true;
            Changed?.Invoke();
        }

        private void OnItemsChanged()
        {
            if (_loading) return;
            if (_nview != null && _nview.IsValid() && _nview.IsOwner())
            {
                ZPackage pkg = new ZPackage();
                _items.Save(pkg);
                _data = pkg.GetBase64();
                _nview.GetZDO().Set(ZItems, _data);
            }
            if (!_fitting) Changed?.Invoke();
        }

        /// <summary>The upgrade in the slot's column, or null when it is empty or holds something else.</summary>
        internal UpgradeDef Get(UpgradeSlot slot)
        {
            UpgradeDef upgrade = _items != null ? Upgrades.Find(_items.GetItemAt((int)slot, 0)) : null;
            return upgrade != null && upgrade.Slot == slot ? upgrade : null;
        }

        /// <summary>
        /// Moves one of the item from the player's inventory into its slot. An upgrade already there
        /// goes back to the player, or is dropped at the raven when there is no room.
        /// </summary>
        internal void Fit(Player player, ItemDrop.ItemData item, UpgradeDef upgrade)
        {
            if (!Ready || player == null || item == null || upgrade == null) return;
            _nview.ClaimOwnership();
            int column = (int)upgrade.Slot;
            player.GetInventory().RemoveItem(item, 1);
            ItemDrop.ItemData old = _items.GetItemAt(column, 0);
            // The slot is not seen empty while the items swap: Changed is raised once, after.
            _fitting = true;
            try
            {
                if (old != null)
                {
                    _items.RemoveItem(old);
                    if (!player.GetInventory().AddItem(old))
                        ItemDrop.DropItem(old, old.m_stack, transform.position + Vector3.up * 0.5f, Quaternion.identity);
                }
                _items.AddItem(item, 1, column, 0);
            }
            finally
            {
                _fitting = false;
            }
            // A totem fitted over another marks the raven anew, for its fitter.
            if (old != null && upgrade.Totem) _nview.GetZDO().Set(RavenNet.ZTotemOwner, 0L);
            Changed?.Invoke();
        }

        /// <summary>A new item of the upgrade prefab into its slot, when the slot is free (the 1.0 migration).</summary>
        public void Insert(string prefab)
        {
            UpgradeDef upgrade = Array.Find(Upgrades.All, u => u.Prefab == prefab);
            GameObject itemPrefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop drop = itemPrefab != null ? itemPrefab.GetComponent<ItemDrop>() : null;
            if (!Ready || upgrade == null || drop == null || _items.GetItemAt((int)upgrade.Slot, 0) != null) return;
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = itemPrefab;
            _items.AddItem(item, 1, (int)upgrade.Slot, 0);
        }

        /// <summary>Shows this window in the game's inventory window.</summary>
        public void Open(Player player)
        {
            if (!Ready || player == null || InventoryGui.instance == null) return;
            _nview.ClaimOwnership();
            InventoryGui.instance.Show(this);
        }

        /// <summary>Drops every fitted item at the point and empties the window.</summary>
        public void DropAll(Vector3 at)
        {
            if (_items == null) return;
            foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(_items.GetAllItems()))
                ItemDrop.DropItem(item, item.m_stack, at, Quaternion.identity);
            _items.RemoveAll();
        }
    }
}
