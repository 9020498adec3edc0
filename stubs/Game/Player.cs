// Stand-in for the game: not the real code, written from the plug-in's callers.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public interface IDoodadController
{
    void OnUseStop(Player player);
    void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block);
    Component GetControlledComponent();
    Vector3 GetPosition();
    bool IsValid();
}

public static class ZInput
{
    private static readonly Dictionary<string, bool> s_held = new Dictionary<string, bool>();
    private static readonly Dictionary<string, int> s_pressed = new Dictionary<string, int>();
    private static float s_scroll;

    public static bool GetButton(string name) => (s_held.TryGetValue(name, out bool held) && held) || GetButtonDown(name);
    public static bool GetButtonDown(string name) => s_pressed.TryGetValue(name, out int frame) && frame == Time.frameCount;
    public static float GetMouseScrollWheel() => s_scroll;

    // stand-in control: held until released
    public static void SetButton(string name, bool held) => s_held[name] = held;

    // stand-in control: down and held during the next stepped frame only
    public static void PressButton(string name) => s_pressed[name] = Time.frameCount + 1;

    // stand-in control: the wheel delta read each frame until set again
    public static void SetMouseScroll(float delta) => s_scroll = delta;

    internal static void Reset()
    {
        s_held.Clear();
        s_pressed.Clear();
        s_scroll = 0f;
    }
}

public class HitData
{
    [Flags]
    public enum DamageType
    {
        Blunt = 1, Slash = 2, Pierce = 4, Chop = 8, Pickaxe = 16, Fire = 32, Frost = 64, Lightning = 128, Poison = 256, Spirit = 512
    }

    public enum DamageModifier
    {
        Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak
    }

    [Serializable]
    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    public float m_time;

    public int NameHash() => name.GetStableHashCode();
    public StatusEffect Clone() => (StatusEffect)MemberwiseClone();
}

public class SE_Stats : StatusEffect
{
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();
}

public class SEMan
{
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false)
    {
        foreach (StatusEffect se in m_statusEffects)
        {
            if (se.NameHash() == nameHash)
            {
                if (resetTime)
                {
                    se.m_time = 0f;
                }
                return se;
            }
        }
        StatusEffect prototype = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        if (prototype == null)
        {
            return null;
        }
        StatusEffect copy = prototype.Clone();
        copy.m_time = 0f;
        m_statusEffects.Add(copy);
        return copy;
    }

    public bool HaveStatusEffect(int nameHash) => m_statusEffects.Exists(se => se.NameHash() == nameHash);

    internal void Update(float dt)
    {
        for (int i = m_statusEffects.Count - 1; i >= 0; i--)
        {
            StatusEffect se = m_statusEffects[i];
            se.m_time += dt;
            if (se.m_ttl > 0f && se.m_time >= se.m_ttl)
            {
                m_statusEffects.RemoveAt(i);
            }
        }
    }
}

public class Character : MonoBehaviour
{
    protected ZNetView m_nview;
    protected readonly SEMan m_seman = new SEMan();
    /// <summary>
    /// Health is never lowered here, so IsDead always returns false in this stub. The game reduces
    /// health through damage.
    /// </summary>
    private float m_health = 100f;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    protected virtual void Update()
    {
        m_seman.Update(Time.deltaTime);
    }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == Player.m_localPlayer && MessageHud.instance != null)
        {
            MessageHud.instance.ShowMessage(type, msg, amount, icon);
        }
    }

    public SEMan GetSEMan() => m_seman;
    public bool IsDead() => m_health <= 0f;
}

public class Humanoid : Character
{
    protected Inventory m_inventory;
    private GameObject m_hovering;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
    }

    public Inventory GetInventory() => m_inventory;
    public GameObject GetHoverObject() => m_hovering != null && m_hovering.activeInHierarchy ? m_hovering : null;

    // stand-in control: what the player looks at
    public void SetHover(GameObject go) => m_hovering = go;

    public void Interact(GameObject go, bool hold, bool alt)
    {
        Interactable target = go != null ? go.GetComponentInParent<Interactable>() : null;
        if (target != null)
        {
            target.Interact(this, hold, alt);
        }
    }

    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        GameObject hover = GetHoverObject();
        Interactable target = hover != null ? hover.GetComponentInParent<Interactable>() : null;
        if (item != null && target != null)
        {
            target.UseItem(this, item);
        }
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    private static long s_spawned;

    private GameObject m_valkyrie;
    private IDoodadController m_doodadController;
    private bool m_attached;
    private Transform m_attachPoint;
    private string m_attachAnimation = "";
    private Vector3 m_detachOffset;
    private Vector3 m_lookDir = Vector3.forward;

    internal static void ResetStatics()
    {
        m_localPlayer = null;
        s_players.Clear();
        s_spawned = 0;
    }

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo != null && zdo.GetLong("playerID") == 0L)
        {
            zdo.Set("playerID", 1000L + ++s_spawned);
        }
    }

    private void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this)
        {
            m_localPlayer = null;
        }
    }

    public static Player GetPlayer(long playerID) => s_players.Find(p => p != null && p.GetPlayerID() == playerID);

    public long GetPlayerID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong("playerID") : 0L;

    public Vector3 GetLookDir() => m_lookDir;

    // stand-in control
    public void SetLookDir(Vector3 dir) => m_lookDir = dir.normalized;

    private bool TakeInput() => !InventoryGui.IsVisible();

    protected override void Update()
    {
        base.Update();
        if (m_doodadController != null && !m_doodadController.IsValid())
        {
            m_doodadController = null;
        }
        if (this != m_localPlayer)
        {
            return;
        }
        bool input = TakeInput();
        Vector3 move = Vector3.zero;
        if (input)
        {
            move.z = (ZInput.GetButton("Forward") ? 1f : 0f) - (ZInput.GetButton("Backward") ? 1f : 0f);
            move.x = (ZInput.GetButton("Right") ? 1f : 0f) - (ZInput.GetButton("Left") ? 1f : 0f);
        }
        SetControls(move, input && ZInput.GetButtonDown("Jump"), input && ZInput.GetButton("Crouch"), input && ZInput.GetButton("Run"), false);
        GameObject hover = GetHoverObject();
        if (input && hover != null && ZInput.GetButtonDown("Use"))
        {
            Interact(hover, false, ZInput.GetButton("AltPlace"));
        }
    }

    private void LateUpdate()
    {
        if (!m_attached)
        {
            return;
        }
        if (m_attachPoint == null)
        {
            AttachStop();
            return;
        }
        transform.position = m_attachPoint.position;
        transform.rotation = m_attachPoint.rotation;
    }

    public void SetControls(Vector3 moveDir, bool jump, bool crouch, bool run, bool autoRun)
    {
        // The player's own movement, jumping and crouching are not applied in this stub. Input
        // only reaches a doodad controller, or ends an attachment once it passes the 0.1 threshold
        // or jump is pressed.
        if (m_doodadController != null)
        {
            m_doodadController.ApplyControlls(moveDir, m_lookDir, run, autoRun, false);
        }
        else if (m_attached && (moveDir.magnitude > 0.1f || jump))
        {
            AttachStop();
        }
    }

    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip, string attachAnimation, Vector3 detachOffset, Transform cameraPos = null)
    {
        // colliderRoot, hideWeapons, isBed, onShip and cameraPos have no effect in this stub, and
        // attachAnimation is only stored, never played. The game uses these for collision,
        // weapons, animation and the camera, while here the transform is only snapped to
        // attachPoint.
        if (m_attached || attachPoint == null)
        {
            return;
        }
        m_attached = true;
        m_attachPoint = attachPoint;
        m_attachAnimation = attachAnimation;
        m_detachOffset = detachOffset;
        transform.position = attachPoint.position;
        transform.rotation = attachPoint.rotation;
    }

    public bool IsAttached() => m_attached;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AttachStop()
    {
        if (!m_attached)
        {
            return;
        }
        if (m_attachPoint != null)
        {
            transform.position = m_attachPoint.TransformPoint(m_detachOffset);
        }
        m_attached = false;
        m_attachPoint = null;
        m_attachAnimation = "";
    }

    public void StartDoodadControl(IDoodadController controller) => m_doodadController = controller;

    public void StopDoodadControl()
    {
        IDoodadController controller = m_doodadController;
        m_doodadController = null;
        if (controller != null && controller.IsValid())
        {
            controller.OnUseStop(this);
        }
    }

    // stand-in control: builds a piece of the hammer's table
    public GameObject PlacePiece(string prefabName, Vector3 pos, Quaternion rot)
    {
        GameObject hammer = ObjectDB.instance.GetItemPrefab("Hammer");
        PieceTable table = hammer != null ? hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces : null;
        GameObject prefab = table != null ? table.m_pieces.Find(p => p != null && p.name == prefabName) : null;
        return prefab != null ? Instantiate(prefab, pos, rot) : null;
    }

    // stand-in control: what the hammer's remove does
    public void RemovePiece(GameObject piece)
    {
        ZNetView view = piece.GetComponent<ZNetView>();
        if (view != null)
        {
            view.ClaimOwnership();
        }
        Piece p = piece.GetComponent<Piece>();
        if (p != null)
        {
            p.DropResources();
        }
        ZNetScene.instance.Destroy(piece);
    }
}

public class Valkyrie : MonoBehaviour
{
    private Transform m_attachPoint;
    private Vector3 m_attachOffset;
}
