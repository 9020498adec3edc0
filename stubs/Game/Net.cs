// Stand-in for the game: not the real code, written from the plug-in's callers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>
    /// The hashes this stub makes differ from the game's string hashes. Prefab and name hashes
    /// computed here only match other hashes made by this same method.
    /// </summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str)
            {
                hash = (hash ^ c) * 16777619;
            }
            return (int)hash;
        }
    }
}

public struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    /// <summary>
    /// Always true in this stub. In the game, only the hosting instance reports itself as the
    /// server.
    /// </summary>
    public bool IsServer()
    {
        return true;
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public long UserID;
    public uint ID;

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
}

public class ZDO
{
    public ZDOID m_uid;
    private readonly Dictionary<string, object> m_data = new Dictionary<string, object>();
    private int m_prefab;
    private long m_owner;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;

    public uint DataRevision { get; private set; }

    private T Get<T>(string name, T defaultValue) => m_data.TryGetValue(name, out object v) && v is T t ? t : defaultValue;

    private void Put(string name, object value)
    {
        m_data[name] = value;
        DataRevision++;
    }

    public long GetLong(string name, long defaultValue = 0L) => Get(name, defaultValue);
    public int GetInt(string name, int defaultValue = 0) => Get(name, defaultValue);
    public string GetString(string name, string defaultValue = "") => Get(name, defaultValue);
    public void Set(string name, long value) => Put(name, value);
    public void Set(string name, int value) => Put(name, value);
    public void Set(string name, string value) => Put(name, value);
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) => m_position = pos;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) => m_rotation = rot;
    public long GetOwner() => m_owner;
    public void SetOwner(long owner) => m_owner = owner;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
}

public class ZDOMan
{
    public static ZDOMan instance;
    private static long s_sessionID;
    private readonly Dictionary<ZDOID, ZDO> m_objects = new Dictionary<ZDOID, ZDO>();
    private readonly List<ZDO> m_ordered = new List<ZDO>();
    private uint m_nextUid = 1;

    public ZDOMan(long sessionID)
    {
        s_sessionID = sessionID;
    }

    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDO zdo = new ZDO { m_uid = new ZDOID(s_sessionID, m_nextUid++) };
        zdo.SetPosition(position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(s_sessionID);
        m_objects[zdo.m_uid] = zdo;
        m_ordered.Add(zdo);
        return zdo;
    }

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo != null && m_objects.Remove(zdo.m_uid))
        {
            m_ordered.Remove(zdo);
        }
    }

    public ZDO GetZDO(ZDOID id) => m_objects.TryGetValue(id, out ZDO zdo) ? zdo : null;

    // Scans a batch of 64 ZDOs per call, like the game's sweep over sectors; true when done.
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        int end = Math.Min(index + 64, m_ordered.Count);
        for (; index < end; index++)
        {
            if (m_ordered[index].GetPrefab() == hash)
            {
                zdos.Add(m_ordered[index]);
            }
        }
        return index >= m_ordered.Count;
    }
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    private readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();

    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;
    public void Register<T1, T2>(string name, Action<long, T1, T2> f) => m_functions[name] = f;

    // One peer: every target is in this process, so the call is delivered at once.
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        Deliver(m_functions, methodName, GetServerPeerID(), parameters);
    }

    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        ZDO zdo = ZDOMan.instance.GetZDO(targetZDO);
        ZNetView view = zdo != null && ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
        if (view != null)
        {
            view.HandleRPC(methodName, parameters);
        }
    }

    private long GetServerPeerID() => ZDOMan.GetSessionID();

    // Arguments must match the handler's types exactly, as the game's serialisation demands;
    // packages arrive as fresh copies read from their start.
    internal static void Deliver(Dictionary<string, Delegate> functions, string method, long sender, object[] args)
    {
        if (!functions.TryGetValue(method, out Delegate f))
        {
            return;
        }
        ParameterInfo[] ps = f.GetType().GetMethod("Invoke").GetParameters();
        if (ps.Length != args.Length + 1)
        {
            throw new ArgumentException("RPC " + method + " expects " + (ps.Length - 1) + " arguments, got " + args.Length);
        }
        object[] call = new object[ps.Length];
        call[0] = sender;
        for (int i = 0; i < args.Length; i++)
        {
            object a = args[i] is ZPackage pkg ? new ZPackage(pkg.GetArray()) : args[i];
            if (a == null || a.GetType() != ps[i + 1].ParameterType)
            {
                throw new ArgumentException("RPC " + method + " argument " + i + " is " + a?.GetType().Name + ", expected " + ps[i + 1].ParameterType.Name);
            }
            call[i + 1] = a;
        }
        f.DynamicInvoke(call);
    }
}

public class ZNetView : MonoBehaviour
{
    public bool m_persistent;
    private ZDO m_zdo;
    private readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();

    private void Awake()
    {
        if (ZDOMan.instance == null || ZNetScene.instance == null)
        {
            return;
        }
        m_zdo = ZNetScene.s_bindZDO;
        ZNetScene.s_bindZDO = null;
        if (m_zdo == null)
        {
            string prefab = gameObject.name;
            int cut = prefab.IndexOf("(Clone)", StringComparison.Ordinal);
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, (cut >= 0 ? prefab.Substring(0, cut) : prefab).GetStableHashCode());
            m_zdo.SetRotation(transform.rotation);
        }
        ZNetScene.instance.m_instances[m_zdo] = this;
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null)
        {
            ZNetScene.instance.m_instances.Remove(m_zdo);
        }
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public void ResetZDO() => m_zdo = null;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();

    public void ClaimOwnership()
    {
        if (m_zdo != null)
        {
            m_zdo.SetOwner(ZDOMan.GetSessionID());
        }
    }

    public void Register<T1, T2>(string name, Action<long, T1, T2> f) => m_functions[name] = f;

    // The owner is in this process, so the call reaches this view's handler directly.
    public void InvokeRPC(string method, params object[] parameters) => HandleRPC(method, parameters);

    internal void HandleRPC(string method, object[] parameters)
    {
        if (m_zdo != null)
        {
            ZRoutedRpc.Deliver(m_functions, method, ZDOMan.GetSessionID(), parameters);
        }
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    internal static ZDO s_bindZDO;
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    internal readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    // stand-in control
    public void AddPrefab(GameObject prefab)
    {
        m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject go) ? go : null;
    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) ? view : null;

    // stand-in control: instantiates the ZDO's prefab bound to that existing ZDO
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null)
        {
            return null;
        }
        s_bindZDO = zdo;
        try
        {
            return Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        }
        finally
        {
            s_bindZDO = null;
        }
    }

    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            m_instances.Remove(zdo);
            view.ResetZDO();
            ZDOMan.instance.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }
}

public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() : this(new byte[0])
    {
    }

    public ZPackage(string base64) : this(Convert.FromBase64String(base64))
    {
    }

    public ZPackage(byte[] data)
    {
        m_stream = new MemoryStream();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public byte[] GetArray() => m_stream.ToArray();
    public string GetBase64() => Convert.ToBase64String(GetArray());
    public void Write(int v) => m_writer.Write(v);
    public void Write(float v) => m_writer.Write(v);
    public void Write(string v) => m_writer.Write(v ?? "");

    public void Write(Vector3 v)
    {
        Write(v.x);
        Write(v.y);
        Write(v.z);
    }

    public void Write(Vector2i v)
    {
        Write(v.x);
        Write(v.y);
    }

    public int ReadInt() => m_reader.ReadInt32();
    public float ReadSingle() => m_reader.ReadSingle();
    public string ReadString() => m_reader.ReadString();
    public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
    public Vector2i ReadVector2i() => new Vector2i(ReadInt(), ReadInt());
}

public class ZSyncTransform : MonoBehaviour
{
    public bool m_syncPosition = true;
    public bool m_syncRotation = true;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    private void FixedUpdate() => Sync();
    private void LateUpdate() => Sync();

    // The owner writes its transform into the ZDO; another peer's copy follows the ZDO.
    private void Sync()
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        ZDO zdo = m_nview.GetZDO();
        bool owner = zdo.IsOwner();
        if (m_syncPosition)
        {
            if (owner) zdo.SetPosition(transform.position);
            else transform.position = zdo.GetPosition();
        }
        if (m_syncRotation)
        {
            if (owner) zdo.SetRotation(transform.rotation);
            else transform.rotation = zdo.GetRotation();
        }
    }
}
