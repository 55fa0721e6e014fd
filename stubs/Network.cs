// Stand-in for the game's network layer, for one peer: packages, stored objects (ZDOs) with their
// owner, the world clock, routed calls and the scene of networked objects, whose area can unload
// and load again from its ZDOs. Only what the plug-in, the example and the tests call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public sealed class ZPackage
{
    private readonly MemoryStream stream = new();
    private readonly BinaryWriter writer;
    private readonly BinaryReader reader;

    public ZPackage() : this(Array.Empty<byte>()) { }

    public ZPackage(byte[] data)
    {
        stream.Write(data);
        stream.Position = 0;
        writer = new BinaryWriter(stream);
        reader = new BinaryReader(stream);
    }

    public byte[] GetArray() => stream.ToArray();

    public void Write(int v) => writer.Write(v);
    public void Write(long v) => writer.Write(v);
    public void Write(float v) => writer.Write(v);
    public void Write(byte v) => writer.Write(v);
    public void Write(bool v) => writer.Write(v);
    public void Write(string v) => writer.Write(v);
    public void Write(byte[] v) { writer.Write(v.Length); writer.Write(v); }
    public void Write(Vector3 v) { Write(v.x); Write(v.y); Write(v.z); }
    public void Write(Quaternion q) { Write(q.x); Write(q.y); Write(q.z); Write(q.w); }

    public int ReadInt() => reader.ReadInt32();
    public long ReadLong() => reader.ReadInt64();
    public float ReadFloat() => reader.ReadSingle();
    public byte ReadByte() => reader.ReadByte();
    public bool ReadBool() => reader.ReadBoolean();
    public string ReadString() => reader.ReadString();
    public byte[] ReadByteArray() => reader.ReadBytes(reader.ReadInt32());
    public Vector3 ReadVector3() => new(ReadFloat(), ReadFloat(), ReadFloat());
    public Quaternion ReadQuaternion() => new(ReadFloat(), ReadFloat(), ReadFloat(), ReadFloat());
}

public readonly record struct ZDOID(long UserID, uint ID);

public sealed class ZDO
{
    private readonly Dictionary<int, object> values = new();
    public ZDOID m_uid;
    internal long owner;
    internal int prefab;
    internal Vector3 position;
    internal Quaternion rotation;

    private T Get<T>(int hash, T defaultValue) => values.TryGetValue(hash, out var v) && v is T t ? t : defaultValue;

    public void Set(int hash, int value, bool okForNotOwner = false) => values[hash] = value;
    public void Set(int hash, long value) => values[hash] = value;
    public void Set(int hash, float value) => values[hash] = value;
    public void Set(int hash, byte[] value) => values[hash] = value;
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0) => Get(hash, defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => Get(hash, defaultValue);

    public long GetOwner() => owner;
    public bool IsOwner() => owner == ZDOMan.GetSessionID();
}

public sealed class ZDOMan
{
    public static ZDOMan instance;
    // This peer; a new one after each login.
    public long m_sessionID;
    private uint next;
    internal readonly Dictionary<ZDOID, ZDO> zdos = new();

    public static long GetSessionID() => instance.m_sessionID;

    public ZDO GetZDO(ZDOID id) => zdos.TryGetValue(id, out var zdo) ? zdo : null;

    internal ZDO CreateNewZDO(Transform at, int prefab)
    {
        var zdo = new ZDO { m_uid = new ZDOID(m_sessionID, ++next), owner = m_sessionID, prefab = prefab, position = at.position, rotation = at.rotation };
        zdos[zdo.m_uid] = zdo;
        return zdo;
    }
}

public sealed class ZNetView : MonoBehaviour
{
    // Set while the scene makes an object again from its stored ZDO.
    internal static ZDO m_initZDO;
    private ZDO zdo;

    private void Awake()
    {
        zdo = m_initZDO ?? ZDOMan.instance.CreateNewZDO(transform, Utils.GetPrefabName(gameObject).GetStableHashCode());
        ZNetScene.instance.m_instances[zdo] = this;
    }

    public bool IsValid() => zdo != null;
    public ZDO GetZDO() => zdo;
    public bool IsOwner() => zdo != null && zdo.IsOwner();
    internal void ResetZDO() => zdo = null;
}

public sealed class ZNet : MonoBehaviour
{
    public static ZNet instance;
    // The world clock in seconds: it runs with the frames, and the host can move it on alone.
    public double m_netTime = 2000;

    private void Awake() => instance = this;
    private void Update() => m_netTime += Time.deltaTime;

    public DateTime GetTime() => new((long)(m_netTime * TimeSpan.TicksPerSecond));
}

public sealed class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    private readonly Dictionary<string, Action<long, object[]>> handlers = new();

    public void Register<T, U>(string name, Action<long, T, U> f) => handlers[name] = (sender, a) => f(sender, (T)a[0], (U)a[1]);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => handlers[name] = (sender, a) => f(sender, (T)a[0], (U)a[1], (V)a[2]);

    // With no target the game sends to the server, which here is this peer.
    public void InvokeRoutedRPC(string name, params object[] args) => InvokeRoutedRPC(ZDOMan.GetSessionID(), name, args);

    // To this peer, or to everybody (0); a target that is no connected peer gets nothing.
    public void InvokeRoutedRPC(long target, string name, params object[] args)
    {
        var self = ZDOMan.GetSessionID();
        if (target != 0 && target != self || !handlers.TryGetValue(name, out var handler)) return;
        handler(self, args.Select(a => a is ZPackage p ? new ZPackage(p.GetArray()) : a).ToArray());
    }
}

public sealed class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public readonly List<GameObject> m_prefabs = new();
    internal readonly Dictionary<ZDO, ZNetView> m_instances = new();

    private void Awake() => instance = this;

    public GameObject GetPrefab(string name) => m_prefabs.Find(p => p.name == name);
    public GameObject GetPrefab(int hash) => m_prefabs.Find(p => p.name.GetStableHashCode() == hash);

    public GameObject FindInstance(ZDOID id)
    {
        var zdo = ZDOMan.instance.GetZDO(id);
        return zdo != null && m_instances.TryGetValue(zdo, out var view) ? view.gameObject : null;
    }

    // The object and its ZDO go.
    public void Destroy(GameObject go)
    {
        var view = go.GetComponent<ZNetView>();
        if (view && view.IsValid())
        {
            m_instances.Remove(view.GetZDO());
            ZDOMan.instance.zdos.Remove(view.GetZDO().m_uid);
            view.ResetZDO();
        }
        UnityEngine.Object.Destroy(go);
    }

    // The area goes out of reach: its objects go, but the local player, and their ZDOs stay.
    public void Unload()
    {
        foreach (var (zdo, view) in m_instances.ToArray())
        {
            if (view.gameObject == Player.m_localPlayer?.gameObject) continue;
            m_instances.Remove(zdo);
            view.ResetZDO();
            UnityEngine.Object.Destroy(view.gameObject);
        }
    }

    // The area comes back in reach: each stored ZDO gets its object again, and this peer takes over
    // what no connected peer owns.
    public void Load()
    {
        foreach (var zdo in ZDOMan.instance.zdos.Values.ToArray())
        {
            if (m_instances.ContainsKey(zdo)) continue;
            zdo.owner = ZDOMan.GetSessionID();
            ZNetView.m_initZDO = zdo;
            try { Instantiate(GetPrefab(zdo.prefab), zdo.position, zdo.rotation); }
            finally { ZNetView.m_initZDO = null; }
        }
    }
}
