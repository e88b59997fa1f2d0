// Stand-in for the game's networking (ZDOID, ZDO, ZDOMan, ZPackage, ZNet, ZRoutedRpc, ZNetView, ZNetScene): a single-player world where this machine is the server.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;

public static partial class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int h1 = 5381, h2 = h1;
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                h1 = ((h1 << 5) + h1) ^ str[i];
                if (i == str.Length - 1 || str[i + 1] == '\0') break;
                h2 = ((h2 << 5) + h2) ^ str[i + 1];
            }
            return h1 + h2 * 1566083941;
        }
    }
}

public partial struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public long UserID { get; private set; }
    public uint ID { get; private set; }
    public bool IsNone() => UserID == 0L && ID == 0u;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    /// <summary>The two parts mixed, so that ids made one after another give unrelated hashes.</summary>
    public override int GetHashCode()
    {
        ulong h = unchecked((ulong)UserID * 0x9E3779B97F4A7C15UL ^ ID);
        h = unchecked((h ^ h >> 33) * 0xFF51AFD7ED558CCDUL);
        return (int)(h ^ h >> 33);
    }
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public partial class ZDO
{
    public enum ObjectType : sbyte { Default, Prioritized, Solid, Terrain }

    public ZDOID m_uid;
    private int m_prefab;
    private long m_owner;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private bool m_valid = true;
    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    private readonly Dictionary<int, Vector3> m_vecs = new Dictionary<int, Vector3>();
    private readonly Dictionary<int, Quaternion> m_quats = new Dictionary<int, Quaternion>();
    private readonly Dictionary<int, byte[]> m_bytes = new Dictionary<int, byte[]>();
    private readonly Dictionary<int, ZDOID> m_ids = new Dictionary<int, ZDOID>();

    public ZDO(ZDOID uid, Vector3 position) { m_uid = uid; m_position = position; }

    public bool Persistent { get; set; }
    public bool Distant { get; set; }
    public ObjectType Type { get; set; }
    public uint DataRevision { get; set; }

    public bool IsValid() => m_valid;
    internal void Invalidate() => m_valid = false;
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) => m_position = pos;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) => m_rotation = rot;
    internal Vector2s GetSector() => ZoneSystem.GetZone(m_position);
    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();

    private void Changed() => DataRevision++;

    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Quaternion value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, byte[] value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, ZDOID value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, float value) { m_floats[hash] = value; Changed(); }
    public void Set(int hash, int value) { m_ints[hash] = value; Changed(); }
    public void Set(int hash, long value) { m_longs[hash] = value; Changed(); }
    public void Set(int hash, bool value) => Set(hash, value ? 1 : 0);
    public void Set(int hash, string value) { m_strings[hash] = value ?? ""; Changed(); }
    public void Set(int hash, Vector3 value) { m_vecs[hash] = value; Changed(); }
    public void Set(int hash, Quaternion value) { m_quats[hash] = value; Changed(); }
    public void Set(int hash, byte[] value) { m_bytes[hash] = value; Changed(); }
    public void Set(int hash, ZDOID value) { m_ids[hash] = value; Changed(); }

    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) => GetQuaternion(name.GetStableHashCode(), defaultValue);
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => GetByteArray(name.GetStableHashCode(), defaultValue);
    public ZDOID GetZDOID(string name) => GetZDOID(name.GetStableHashCode());
    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out float v) ? v : defaultValue;
    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out int v) ? v : defaultValue;
    public long GetLong(int hash, long defaultValue = 0L) => m_longs.TryGetValue(hash, out long v) ? v : defaultValue;
    public bool GetBool(int hash, bool defaultValue = false) => m_ints.TryGetValue(hash, out int v) ? v != 0 : defaultValue;
    public string GetString(int hash, string defaultValue = "") => m_strings.TryGetValue(hash, out string v) ? v : defaultValue;
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => m_vecs.TryGetValue(hash, out Vector3 v) ? v : defaultValue;
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) => m_quats.TryGetValue(hash, out Quaternion v) ? v : defaultValue;
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => m_bytes.TryGetValue(hash, out byte[] v) ? v : defaultValue;
    public ZDOID GetZDOID(int hash) => m_ids.TryGetValue(hash, out ZDOID v) ? v : ZDOID.None;

    public override string ToString() => "ZDO " + m_uid + " prefab " + m_prefab;
}

/// <summary>Hashed ZDO keys the code reads by name.</summary>
public static partial class ZDOVars
{
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_user = "user".GetStableHashCode();
}

public partial struct Vector2i : IEquatable<Vector2i>
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public bool Equals(Vector2i o) => x == o.x && y == o.y;
    public override bool Equals(object obj) => obj is Vector2i o && Equals(o);
    public override int GetHashCode() => x * 73856093 ^ y * 19349663;
    public static bool operator ==(Vector2i a, Vector2i b) => a.Equals(b);
    public static bool operator !=(Vector2i a, Vector2i b) => !a.Equals(b);
    public override string ToString() => "(" + x + ", " + y + ")";
}

public partial struct SimulationDistance
{
    public int m_area;
    public int m_distantArea;
    public bool m_includeDistant;
    public SimulationDistance(int area, int distantArea, bool includeDistant) { m_area = area; m_distantArea = distantArea; m_includeDistant = includeDistant; }
}

public partial class ZDOMan
{
    public static ZDOMan instance;
    private readonly long m_sessionID;
    private uint m_nextUid = 1;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    public ZDOMan(long sessionID) { m_sessionID = sessionID; instance = this; }

    public static long GetSessionID() => instance != null ? instance.m_sessionID : 0L;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var uid = new ZDOID(m_sessionID, m_nextUid++);
        while (m_objectsByID.ContainsKey(uid)) uid = new ZDOID(m_sessionID, m_nextUid++);
        var zdo = new ZDO(uid, position);
        zdo.SetOwner(m_sessionID);
        zdo.SetPrefab(prefabHash);
        m_objectsByID[uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => id.IsNone() ? null : (m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null);

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !zdo.IsValid()) return;
        m_objectsByID.Remove(zdo.m_uid);
        zdo.Invalidate();
    }

    internal IEnumerable<ZDO> AllZDOs() => m_objectsByID.Values.ToArray();

    public void FindSectorObjects(Vector2s sector, SimulationDistance distance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
    {
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            Vector2s s = zdo.GetSector();
            int d = Math.Max(Math.Abs(s.x - sector.x), Math.Abs(s.y - sector.y));
            if (zdo.Distant && distance.m_includeDistant)
            {
                if (d <= distance.m_area + distance.m_distantArea) (distantSectorObjects ?? sectorObjects).Add(zdo);
            }
            else if (d <= distance.m_area) sectorObjects.Add(zdo);
        }
    }

    public void Shutdown() { if (instance == this) instance = null; }
}

public partial class ZPackage
{
    private MemoryStream m_stream = new MemoryStream();
    private BinaryWriter m_writer;
    private BinaryReader m_reader;

    public ZPackage() { m_writer = new BinaryWriter(m_stream); m_reader = new BinaryReader(m_stream); }
    public ZPackage(byte[] data) : this() { m_writer.Write(data); m_stream.Position = 0; }
    public ZPackage(string base64) : this(Convert.FromBase64String(base64)) { }

    public void Write(int data) => m_writer.Write(data);
    public void Write(uint data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(ulong data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(double data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(byte data) => m_writer.Write(data);
    public void Write(sbyte data) => m_writer.Write(data);
    public void Write(char data) => m_writer.Write(data);
    public void Write(short data) => m_writer.Write(data);
    public void Write(ushort data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? "");
    public void Write(byte[] data) { m_writer.Write(data.Length); m_writer.Write(data); }
    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); }
    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }
    public void Write(Vector2i v) { m_writer.Write(v.x); m_writer.Write(v.y); }
    public void Write(Quaternion q) { m_writer.Write(q.x); m_writer.Write(q.y); m_writer.Write(q.z); m_writer.Write(q.w); }
    public void Write(ZPackage pkg) => Write(pkg.GetArray());

    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public ulong ReadULong() => m_reader.ReadUInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public bool ReadBool() => m_reader.ReadBoolean();
    public byte ReadByte() => m_reader.ReadByte();
    public sbyte ReadSByte() => m_reader.ReadSByte();
    public char ReadChar() => m_reader.ReadChar();
    public short ReadShort() => m_reader.ReadInt16();
    public ushort ReadUShort() => m_reader.ReadUInt16();
    public string ReadString() => m_reader.ReadString();
    public byte[] ReadByteArray() => m_reader.ReadBytes(m_reader.ReadInt32());
    public ZDOID ReadZDOID() => new ZDOID(m_reader.ReadInt64(), m_reader.ReadUInt32());
    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    public Vector2i ReadVector2i() => new Vector2i(m_reader.ReadInt32(), m_reader.ReadInt32());
    public Quaternion ReadQuaternion() => new Quaternion(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());

    public byte[] GetArray() => m_stream.ToArray();
    public string GetBase64() => Convert.ToBase64String(GetArray());
    public int Size() => (int)m_stream.Length;
    public int GetPos() => (int)m_stream.Position;
    public void SetPos(int pos) => m_stream.Position = pos;
    public void Clear() { m_stream.SetLength(0); m_stream.Position = 0; }

    /// <summary>Writes RPC arguments as the routed calls carry them.</summary>
    internal static void AddParameters(ZPackage pkg, object[] parameters)
    {
        foreach (object p in parameters ?? new object[0])
        {
            switch (p)
            {
                case int v: pkg.Write(v); break;
                case uint v: pkg.Write(v); break;
                case long v: pkg.Write(v); break;
                case ulong v: pkg.Write(v); break;
                case float v: pkg.Write(v); break;
                case double v: pkg.Write(v); break;
                case bool v: pkg.Write(v); break;
                case byte v: pkg.Write(v); break;
                case sbyte v: pkg.Write(v); break;
                case char v: pkg.Write(v); break;
                case short v: pkg.Write(v); break;
                case ushort v: pkg.Write(v); break;
                case string v: pkg.Write(v); break;
                case byte[] v: pkg.Write(v); break;
                case ZDOID v: pkg.Write(v); break;
                case Vector3 v: pkg.Write(v); break;
                case Vector2i v: pkg.Write(v); break;
                case Quaternion v: pkg.Write(v); break;
                case ZPackage v: pkg.Write(v); break;
                case HitData v: { var hp = new ZPackage(); v.Serialize(hp); pkg.Write(hp); break; }
                case null: throw new ArgumentNullException(nameof(parameters), "RPC parameter is null");
                default: throw new ArgumentException("Unsupported RPC parameter type " + p.GetType());
            }
        }
    }

    /// <summary>Reads RPC arguments back by the handler's parameter types.</summary>
    internal static object[] ReadParameters(ZPackage pkg, Type[] types)
    {
        var result = new object[types.Length];
        for (int i = 0; i < types.Length; i++)
        {
            Type t = types[i];
            if (t == typeof(int)) result[i] = pkg.ReadInt();
            else if (t == typeof(uint)) result[i] = pkg.ReadUInt();
            else if (t == typeof(long)) result[i] = pkg.ReadLong();
            else if (t == typeof(ulong)) result[i] = pkg.ReadULong();
            else if (t == typeof(float)) result[i] = pkg.ReadSingle();
            else if (t == typeof(double)) result[i] = pkg.ReadDouble();
            else if (t == typeof(bool)) result[i] = pkg.ReadBool();
            else if (t == typeof(byte)) result[i] = pkg.ReadByte();
            else if (t == typeof(sbyte)) result[i] = pkg.ReadSByte();
            else if (t == typeof(char)) result[i] = pkg.ReadChar();
            else if (t == typeof(short)) result[i] = pkg.ReadShort();
            else if (t == typeof(ushort)) result[i] = pkg.ReadUShort();
            else if (t == typeof(string)) result[i] = pkg.ReadString();
            else if (t == typeof(byte[])) result[i] = pkg.ReadByteArray();
            else if (t == typeof(ZDOID)) result[i] = pkg.ReadZDOID();
            else if (t == typeof(Vector3)) result[i] = pkg.ReadVector3();
            else if (t == typeof(Vector2i)) result[i] = pkg.ReadVector2i();
            else if (t == typeof(Quaternion)) result[i] = pkg.ReadQuaternion();
            else if (t == typeof(ZPackage)) result[i] = pkg.ReadPackage();
            else if (t == typeof(HitData)) { var hit = new HitData(); hit.Deserialize(pkg.ReadPackage()); result[i] = hit; }
            else throw new ArgumentException("Unsupported RPC parameter type " + t);
        }
        return result;
    }
}

public partial class ZNetPeer
{
    public long m_uid;
    public string m_playerName = "";
    public ZDOID m_characterID;
    public Vector3 m_refPos;
    public ZNetPeer(long uid) { m_uid = uid; }
}

public partial class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private static long s_uid;
    /// <summary>A new world's clock starts in the morning of day 1 (a day lasts EnvMan's 1800 s).</summary>
    private double m_netTime = 1.3 * 1800;
    private bool m_isServer = true;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    private void Awake()
    {
        instance = this;
        if (s_uid == 0L) s_uid = Math.Abs(BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0)) | 1L;
        if (ZDOMan.instance == null) new ZDOMan(s_uid);
        if (ZRoutedRpc.instance == null) new ZRoutedRpc(m_isServer);
    }

    private void Update() => m_netTime += Time.deltaTime;

    private void OnDestroy()
    {
        if (instance != this) return;
        ZDOMan.instance?.Shutdown();
        ZRoutedRpc.instance = null;
        instance = null;
    }

    public static long GetUID() => ZDOMan.instance != null ? ZDOMan.GetSessionID() : s_uid;
    public bool IsServer() => m_isServer;
    /// <summary>
    /// Always false in this stub, unlike the game, which returns true when running as a dedicated
    /// server.
    /// </summary>
    public bool IsDedicated() => false;
    public ZNetPeer GetServerPeer() => null;
    public List<ZNetPeer> GetPeers() => m_peers;
    public double GetTimeSeconds() => m_netTime;
    public int GetPeerConnections() => m_peers.Count;
    public void GetNetStats(out float localQuality, out float remoteQuality, out int ping, out float outByteSec, out float inByteSec)
    {
        localQuality = 1f; remoteQuality = 1f; ping = 0; outByteSec = 0f; inByteSec = 0f;
    }
    public DateTime GetTime() => new DateTime(2000, 1, 1).AddSeconds(m_netTime);
    public void SetNetTime(double time) => m_netTime = time;
}

public partial class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    private readonly bool m_server;
    private readonly Dictionary<int, RoutedMethod> m_functions = new Dictionary<int, RoutedMethod>();

    private sealed class RoutedMethod
    {
        public Delegate Handler;
        public Type[] Types;
        public void Invoke(long sender, ZPackage pkg)
        {
            object[] args = ZPackage.ReadParameters(pkg, Types);
            var all = new object[args.Length + 1];
            all[0] = sender;
            Array.Copy(args, 0, all, 1, args.Length);
            try { Handler.DynamicInvoke(all); }
            catch (TargetInvocationException ex) { throw ex.InnerException ?? ex; }
        }
    }

    public ZRoutedRpc(bool server) { m_server = server; instance = this; }

    private void Add(string name, Delegate handler, params Type[] types)
    {
        int hash = name.GetStableHashCode();
        if (m_functions.ContainsKey(hash)) { ZLog.LogWarning("RPC name conflict: " + name); return; }
        m_functions[hash] = new RoutedMethod { Handler = handler, Types = types };
    }

    public void Register(string name, Action<long> f) => Add(name, f);
    public void Register<T>(string name, Action<long, T> f) => Add(name, f, typeof(T));
    public void Register<T, U>(string name, Action<long, T, U> f) => Add(name, f, typeof(T), typeof(U));
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => Add(name, f, typeof(T), typeof(U), typeof(V));
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => Add(name, f, typeof(T), typeof(U), typeof(V), typeof(B));
    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    public void InvokeRoutedRPC(string methodName, params object[] parameters) => InvokeRoutedRPC(ZNet.GetUID(), methodName, parameters);
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) => InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        // Single player: every target (this peer, the server or everybody) is this machine.
        long self = ZNet.GetUID();
        // A call aimed at any other peer id is silently dropped here, unlike the game, which
        // routes it over the network to that peer.
        if (targetPeerID != Everybody && targetPeerID != self) return;
        var pkg = new ZPackage();
        ZPackage.AddParameters(pkg, parameters);
        pkg.SetPos(0);
        HandleRoutedRPC(self, targetZDO, methodName.GetStableHashCode(), pkg);
    }

    private void HandleRoutedRPC(long sender, ZDOID targetZDO, int method, ZPackage parameters)
    {
        if (targetZDO.IsNone())
        {
            if (m_functions.TryGetValue(method, out RoutedMethod f)) f.Invoke(sender, parameters);
            return;
        }
        ZDO zdo = ZDOMan.instance?.GetZDO(targetZDO);
        if (zdo == null || ZNetScene.instance == null) return;
        ZNetView view = ZNetScene.instance.FindInstance(zdo);
        if (view != null) view.HandleRoutedRPC(sender, method, parameters);
    }
}

public partial class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;
    internal static ZDO s_initZDO;

    public bool m_persistent;
    public bool m_distant;
    public ZDO.ObjectType m_type;
    public bool m_syncInitialScale;
    private ZDO m_zdo;
    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();
    private readonly Dictionary<int, Type[]> m_types = new Dictionary<int, Type[]>();

    private void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        if (s_initZDO != null)
        {
            m_zdo = s_initZDO;
            s_initZDO = null;
            transform.position = m_zdo.GetPosition();
            transform.rotation = m_zdo.GetRotation();
        }
        else
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, GetPrefabName().GetStableHashCode());
            m_zdo.Persistent = m_persistent;
            m_zdo.Distant = m_distant;
            m_zdo.Type = m_type;
            m_zdo.SetRotation(transform.rotation);
        }
        ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    private void OnDestroy() { }

    public string GetPrefabName() => Utils.GetPrefabName(gameObject);
    public ZDO GetZDO() => m_zdo;
    internal void ResetZDO() => m_zdo = null;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ClaimOwnership() { if (IsValid() && !IsOwner()) m_zdo.SetOwner(ZDOMan.GetSessionID()); }
    public void Destroy() => ZNetScene.instance.Destroy(gameObject);

    private void Add(string name, Delegate f, params Type[] types)
    {
        int hash = name.GetStableHashCode();
        m_functions[hash] = f;
        m_types[hash] = types;
    }
    public void Register(string name, Action<long> f) => Add(name, f);
    public void Register<T>(string name, Action<long, T> f) => Add(name, f, typeof(T));
    public void Register<T, U>(string name, Action<long, T, U> f) => Add(name, f, typeof(T), typeof(U));
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => Add(name, f, typeof(T), typeof(U), typeof(V));
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => Add(name, f, typeof(T), typeof(U), typeof(V), typeof(B));
    public void Unregister(string name) { int hash = name.GetStableHashCode(); m_functions.Remove(hash); m_types.Remove(hash); }

    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (!IsValid()) return;
        ZRoutedRpc.instance?.InvokeRoutedRPC(targetID, m_zdo.m_uid, method, parameters);
    }
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (!IsValid()) return;
        ZRoutedRpc.instance?.InvokeRoutedRPC(m_zdo.GetOwner(), m_zdo.m_uid, method, parameters);
    }

    internal void HandleRoutedRPC(long sender, int method, ZPackage parameters)
    {
        if (!m_functions.TryGetValue(method, out Delegate f)) return;
        object[] args = ZPackage.ReadParameters(parameters, m_types[method]);
        var all = new object[args.Length + 1];
        all[0] = sender;
        Array.Copy(args, 0, all, 1, args.Length);
        try { f.DynamicInvoke(all); }
        catch (TargetInvocationException ex) { throw ex.InnerException ?? ex; }
    }
}

public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    private readonly List<ZDO> m_tempCurrentObjects = new List<ZDO>();
    private readonly List<ZDO> m_tempCurrentDistantObjects = new List<ZDO>();

    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs) AddPrefab(prefab);
        foreach (GameObject prefab in m_nonNetViewPrefabs) AddPrefab(prefab);
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    internal void AddPrefab(GameObject prefab)
    {
        if (prefab == null) return;
        m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash)
    {
        if (m_namedPrefabs.TryGetValue(hash, out GameObject prefab) && prefab != null) return prefab;
        // Prefabs added to the lists after Awake are picked up on first lookup.
        prefab = m_prefabs.Concat(m_nonNetViewPrefabs).FirstOrDefault(p => p != null && p.name.GetStableHashCode() == hash);
        if (prefab != null) m_namedPrefabs[hash] = prefab;
        return prefab;
    }

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) ? view : null;
    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(id);
        ZNetView view = FindInstance(zdo);
        return view != null ? view.gameObject : null;
    }

    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            view.ResetZDO();
            m_instances.Remove(zdo);
            if (zdo.IsOwner()) ZDOMan.instance?.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }

    private void Update()
    {
        if (ZDOMan.instance == null) return;
        m_tempCurrentObjects.Clear();
        m_tempCurrentDistantObjects.Clear();
        // Every ZDO is sorted into the near or distant list regardless of where it is, so all of
        // them get instances, unlike the game, which only keeps objects in the zone sectors around
        // the reference position.
        foreach (ZDO zdo in ZDOMan.instance.AllZDOs())
            (zdo.Distant ? m_tempCurrentDistantObjects : m_tempCurrentObjects).Add(zdo);
        CreateObjects(m_tempCurrentObjects, m_tempCurrentDistantObjects);
        RemoveObjects(m_tempCurrentObjects, m_tempCurrentDistantObjects);
    }

    private void CreateObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        foreach (ZDO zdo in currentNearObjects.Concat(currentDistantObjects))
            if (!m_instances.ContainsKey(zdo) && GetPrefab(zdo.GetPrefab()) != null) CreateObject(zdo);
    }

    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        ZNetView.s_initZDO = zdo;
        GameObject go = UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        ZNetView.s_initZDO = null;
        return go;
    }

    private void RemoveObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        var keep = new HashSet<ZDO>(currentNearObjects);
        keep.UnionWith(currentDistantObjects);
        var remove = new List<ZDO>();
        foreach (KeyValuePair<ZDO, ZNetView> entry in m_instances)
        {
            ZNetView view = entry.Value;
            // A view destroyed behind the scene's back leaves a dead entry; reading it fails here as in the game.
            if (!view || view.GetZDO() == null) throw new NullReferenceException("ZNetView without ZDO in ZNetScene instances: " + view.name);
            if (!keep.Contains(entry.Key) || !entry.Key.IsValid()) remove.Add(entry.Key);
        }
        foreach (ZDO zdo in remove)
        {
            ZNetView view = m_instances[zdo];
            m_instances.Remove(zdo);
            view.ResetZDO();
            UnityEngine.Object.Destroy(view.gameObject);
        }
    }

    public void Shutdown()
    {
        foreach (ZNetView view in m_instances.Values)
            if (view) { view.ResetZDO(); UnityEngine.Object.Destroy(view.gameObject); }
        m_instances.Clear();
        enabled = false;
    }
}
