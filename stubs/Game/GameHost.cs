// Stand-in for the game: not the real code, written from the plug-in's callers.
using System.Reflection;
using UnityEngine;

// stand-in control: starts the game's world as the plug-in finds it, and spawns players
public static class GameHost
{
    private static readonly string[] Items =
    {
        "Wood", "Resin", "LeatherScraps", "DeerHide", "Bronze", "Iron", "Silver", "WolfPelt", "Feathers", "Guck",
        "FreezeGland", "SurtlingCore", "TrophyDeer", "SaddleLox", "Lantern", "Hammer"
    };

    private static Transform s_holder;

    public static void Start()
    {
        StandIn.Reset();
        Player.ResetStatics();
        ZInput.Reset();
        ZNetScene.s_bindZDO = null;
        ZDOMan.instance = new ZDOMan(1 + new System.Random().Next(1, int.MaxValue));
        ZRoutedRpc.instance = new ZRoutedRpc();
        Localization.instance = new Localization();

        GameObject main = new GameObject("_GameMain");
        ZNet.instance = main.AddComponent<ZNet>();
        ZNetScene.instance = main.AddComponent<ZNetScene>();
        ObjectDB.instance = main.AddComponent<ObjectDB>();
        InventoryGui.instance = main.AddComponent<InventoryGui>();
        Minimap.instance = main.AddComponent<Minimap>();
        MessageHud.instance = main.AddComponent<MessageHud>();
        EnvMan.instance = main.AddComponent<EnvMan>();
        GameCamera.instance = new GameObject("_GameCamera").AddComponent<GameCamera>();

        GameObject holder = new GameObject("_VanillaPrefabs");
        holder.SetActive(false);
        s_holder = holder.transform;

        PieceTable table = Prefab("_HammerPieceTable").AddComponent<PieceTable>();
        foreach (string name in Items)
        {
            GameObject item = Prefab(name);
            item.AddComponent<ZNetView>();
            ItemDrop drop = item.AddComponent<ItemDrop>();
            ItemDrop.SharedData shared = drop.m_itemData.m_shared;
            shared.m_name = "$item_" + name.ToLowerInvariant();
            shared.m_maxStackSize = name == "SaddleLox" || name == "Lantern" || name == "Hammer" ? 1 : 50;
            // Every item weighs 1 here, while Valheim gives its items differing weights.
            shared.m_weight = 1f;
            Texture2D texture = new Texture2D(1, 1) { name = name };
            shared.m_icons = new[] { Sprite.Create(texture, new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f)) };
            shared.m_buildPieces = name == "Hammer" ? table : null;
            drop.m_itemData.m_dropPrefab = item;
            ObjectDB.instance.m_items.Add(item);
        }
        Station("piece_workbench", "$piece_workbench");
        Station("forge", "$piece_forge");

        GameObject valkyrie = Prefab("Valkyrie");
        valkyrie.AddComponent<ZNetView>();
        valkyrie.AddComponent<ZSyncTransform>();
        valkyrie.AddComponent<AudioSource>();
        Valkyrie component = valkyrie.AddComponent<Valkyrie>();
        Transform attach = new GameObject("attach").transform;
        attach.SetParent(valkyrie.transform, false);
        attach.localPosition = new Vector3(0f, 1.2f, 0.4f);
        SetField(component, "m_attachPoint", attach);
        SetField(component, "m_attachOffset", new Vector3(0f, 0.8f, -0.3f));
        GameObject body = new GameObject("body");
        body.transform.SetParent(valkyrie.transform, false);
        body.AddComponent<SkinnedMeshRenderer>().bounds = new Bounds(new Vector3(0f, 1.6f, 0f), new Vector3(1.6f, 1.6f, 3f));

        GameObject player = Prefab("Player");
        player.AddComponent<ZNetView>();
        SetField(player.AddComponent<Player>(), "m_valkyrie", valkyrie);

        Jotunn.Main.ResetStandIn();
    }

    public static void AnnounceVanillaPrefabs()
    {
        Jotunn.Managers.PrefabManager.InvokeVanillaPrefabsAvailable();
    }

    public static Player SpawnPlayer(Vector3 position, bool local = true)
    {
        Player player = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), position, Quaternion.identity).GetComponent<Player>();
        if (local)
        {
            Player.m_localPlayer = player;
        }
        return player;
    }

    // An inactive prefab under the holder, registered in ZNetScene.
    private static GameObject Prefab(string name)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(s_holder, false);
        ZNetScene.instance.AddPrefab(go);
        return go;
    }

    private static void Station(string name, string token)
    {
        GameObject station = Prefab(name);
        station.AddComponent<ZNetView>();
        station.AddComponent<CraftingStation>().m_name = token;
    }

    private static void SetField(object target, string field, object value)
    {
        target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
    }
}
