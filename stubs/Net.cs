// Stand-in for the game's world data and networking (ZDO, ZPackage, ZNet, ZRoutedRpc, ZDOMan,
// ZNetView, ZNetScene, ZoneSystem), written from HearthSort's calls. The world runs in one process:
// this machine is the server and its only peer, so an RPC to this machine runs at once and an RPC
// to any other id reaches nobody.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A fixed hash of the string (32-bit FNV-1a), the same in every run.</summary>
    public static int GetStableHashCode(this string text)
    {
        // These numbers differ from the game's own GetStableHashCode, so key and prefab hashes
        // here do not match the game's.
        unchecked { uint hash = 2166136261; foreach (char c in text) hash = (hash ^ c) * 16777619; return (int)hash; }
    }
}

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public struct Vector2s
{
    public short x, y;
    public Vector2s(int x, int y) { this.x = (short)x; this.y = (short)y; }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public long UserID { get; }
    public uint ID { get; }
    public bool IsNone() => UserID == 0 && ID == 0;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object other) => other is ZDOID id && Equals(id);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public static class ZDOVars
{
    public static readonly int s_items = "items".GetStableHashCode(), s_inUse = "InUse".GetStableHashCode(),
        s_playerID = "playerID".GetStableHashCode(), s_enabled = "enabled".GetStableHashCode(),
        s_creator = "creator".GetStableHashCode(), s_permitted = "permitted".GetStableHashCode();
}

public sealed class ZDO
{
    private readonly Dictionary<int, object> values = new();
    private int prefab;
    private long owner;
    private Vector3 position;
    internal bool valid = true;
    public ZDOID m_uid;
    internal ZDO(ZDOID id, int prefab, Vector3 position) { m_uid = id; this.prefab = prefab; this.position = position; }
    /// <summary>Raised by SetOwner.</summary>
    public uint OwnerRevision { get; internal set; }
    /// <summary>Raised by one by every Set that changes a value.</summary>
    public uint DataRevision { get; set; }
    public int GetPrefab() => prefab;
    public Vector3 GetPosition() => position;
    public void SetPosition(Vector3 value) => position = value;
    public long GetOwner() => owner;
    public bool IsOwner() => owner == ZNet.GetUID();
    public bool IsValid() => valid;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetOwner(long uid) { if (owner == uid) return; owner = uid; OwnerRevision++; }

    private void Store(int hash, object value)
    {
        if (values.TryGetValue(hash, out var old) && (Equals(old, value) || old is byte[] a && value is byte[] b && a.SequenceEqual(b))) return;
        values[hash] = value; DataRevision++;
    }
    private T Get<T>(int hash, T fallback) => values.TryGetValue(hash, out var value) && value is T t ? t : fallback;
    public void Set(string name, string value) => Store(name.GetStableHashCode(), value);
    public void Set(int hash, int value) => Store(hash, value);
    public void Set(int hash, long value) => Store(hash, value);
    public void Set(int hash, bool value) => Store(hash, value);
    public void Set(int hash, byte[] value) => Store(hash, value);
    public string GetString(string name, string fallback = "") => Get(name.GetStableHashCode(), fallback);
    public int GetInt(int hash, int fallback = 0) => Get(hash, fallback);
    public long GetLong(int hash, long fallback = 0) => Get(hash, fallback);
    public long GetLong(string name, long fallback = 0) => Get(name.GetStableHashCode(), fallback);
    public bool GetBool(int hash, bool fallback = false) => Get(hash, fallback);
    public byte[] GetByteArray(int hash) => Get<byte[]>(hash, null);

    /// <summary>
    /// Reads the values a peer sends: prefab, count, then for each a key hash, a type (0 int, 1 long,
    /// 2 float, 3 bool, 4 string, 5 byte array) and the value.
    /// </summary>
    internal void Load(ZPackage data)
    {
        prefab = data.ReadInt();
        for (int i = data.ReadInt(); i > 0; i--)
        {
            int hash = data.ReadInt();
            values[hash] = data.ReadByte() switch
            {
                0 => data.ReadInt(), 1 => data.ReadLong(), 2 => data.ReadSingle(),
                3 => data.ReadBool(), 4 => (object)data.ReadString(), _ => data.ReadByteArray(),
            };
        }
    }
}

/// <summary>Little-endian writes and reads; GetArray gives the bytes written.</summary>
public sealed class ZPackage
{
    private readonly MemoryStream stream = new();
    private readonly BinaryWriter writer;
    private readonly BinaryReader reader;
    public ZPackage() { writer = new BinaryWriter(stream); reader = new BinaryReader(stream); }
    public ZPackage(byte[] data) : this() { writer.Write(data); stream.Position = 0; }
    public byte[] GetArray() => stream.ToArray();
    public int GetPos() => (int)stream.Position;
    public void SetPos(int pos) => stream.Position = pos;
    public void Write(int value) => writer.Write(value);
    public void Write(uint value) => writer.Write(value);
    public void Write(long value) => writer.Write(value);
    public void Write(ushort value) => writer.Write(value);
    public void Write(byte value) => writer.Write(value);
    public void Write(float value) => writer.Write(value);
    public void Write(bool value) => writer.Write(value);
    public void Write(string value) => writer.Write(value);
    public void Write(byte[] value) { writer.Write(value.Length); writer.Write(value); }
    public void Write(ZDOID id) { writer.Write(id.UserID); writer.Write(id.ID); }
    public void Write(Vector3 v) { writer.Write(v.x); writer.Write(v.y); writer.Write(v.z); }
    public void Write(ZPackage package) => Write(package.GetArray());
    public int ReadInt() => reader.ReadInt32();
    public uint ReadUInt() => reader.ReadUInt32();
    public long ReadLong() => reader.ReadInt64();
    public ushort ReadUShort() => reader.ReadUInt16();
    public byte ReadByte() => reader.ReadByte();
    public float ReadSingle() => reader.ReadSingle();
    public bool ReadBool() => reader.ReadBoolean();
    public string ReadString() => reader.ReadString();
    public byte[] ReadByteArray() => reader.ReadBytes(reader.ReadInt32());
    public ZDOID ReadZDOID() => new(reader.ReadInt64(), reader.ReadUInt32());
    public Vector3 ReadVector3() => new(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    public ZPackage ReadPackage() => new(ReadByteArray());
}

public sealed class ZNetPeer { public long m_uid; public ZDOID m_characterID; }

public sealed class ZNet
{
    private static long worlds;
    private readonly long worldUID = ++worlds;
    public static ZNet instance { get; internal set; }
    public static implicit operator bool(ZNet net) => net != null;
    /// <summary>
    /// A fixed id in this stub; the game uses a session id chosen at random when the network
    /// starts.
    /// </summary>
    public static long GetUID() => 1_000_001;
    public long GetWorldUID() => worldUID;
    /// <summary>
    /// Always true here, unlike the game, where a client returns false.
    /// </summary>
    public bool IsServer() => true;
    /// <summary>Only this machine is connected: the world has no other peer.</summary>
    public bool IsConnected(long uid) => uid == GetUID();
    public ZNetPeer GetServerPeer() => null;
    public ZNetPeer GetPeer(long uid) => null;
    public ZDOID LocalPlayerCharacterID => Player.m_localPlayer ? Player.m_localPlayer.GetComponent<ZNetView>().GetZDO().m_uid : ZDOID.None;

    /// <summary>Calls a registered handler as a wire would: each package is handed on as a new one over its bytes.</summary>
    internal static void Deliver(Delegate handler, object[] parameters)
    {
        // Each handler gets this machine's id as sender; in the game it is the peer that sent the
        // call.
        try { handler.DynamicInvoke(new object[] { GetUID() }.Concat(parameters.Select(p => p is ZPackage package ? new ZPackage(package.GetArray()) : p)).ToArray()); }
        catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
    }
}

public sealed class ZRoutedRpc
{
    private readonly Dictionary<string, Delegate> functions = new();
    public static ZRoutedRpc instance { get; internal set; }
    public static implicit operator bool(ZRoutedRpc rpc) => rpc != null;
    public void Register<T>(string name, Action<long, T> f) => functions[name] = f;
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        // Runs a handler only when the target is this machine; the game's router also runs a call
        // aimed at everybody on the sending machine, and forwards calls for other peers over the
        // network.
        if (targetPeerID == ZNet.GetUID() && functions.TryGetValue(methodName, out var f)) ZNet.Deliver(f, parameters);
    }
}

public sealed class ZDOMan
{
    private readonly Dictionary<ZDOID, ZDO> objects = new();
    private uint nextID;
    public static ZDOMan instance { get; internal set; }
    public static implicit operator bool(ZDOMan man) => man != null;
    public ZDO CreateNewZDO(Vector3 position, int prefab) { var id = new ZDOID(ZNet.GetUID(), ++nextID); var z = objects[id] = new ZDO(id, prefab, position); z.SetOwner(ZNet.GetUID()); return z; }
    public ZDO GetZDO(ZDOID id) => objects.TryGetValue(id, out var z) ? z : null;
    public void DestroyZDO(ZDO z) => HandleDestroyedZDO(z.m_uid);
    /// <summary>There is no other peer to send to.</summary>
    public void ForceSendZDO(long peerID, ZDOID id) { }
    public void ForceSendZDO(ZDOID id) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HandleDestroyedZDO(ZDOID uid) { if (objects.TryGetValue(uid, out var z)) { z.valid = false; objects.Remove(uid); } }

    /// <summary>Adds the ZDOs of one 64 m zone, once per zone.</summary>
    public void FindObjects(Vector2s sector, List<ZDO> objects, HashSet<ZoneSystem.SectorIndex> sectors)
    {
        if (!sectors.Add(new ZoneSystem.SectorIndex(sector.x, sector.y))) return;
        objects.AddRange(this.objects.Values.Where(z => ZoneSystem.GetZone(z.GetPosition()) is var zone && zone.x == sector.x && zone.y == sector.y));
    }

    /// <summary>
    /// World data from a peer: removed ids, then entries (id, owner revision, data revision, owner,
    /// position, values) up to ZDOID.None; an entry is applied only when it is newer than the local copy.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_ZDOData(long sender, ZPackage pkg)
    {
        for (int i = pkg.ReadInt(); i > 0; i--) HandleDestroyedZDO(pkg.ReadZDOID());
        for (var id = pkg.ReadZDOID(); !id.IsNone(); id = pkg.ReadZDOID())
        {
            ushort ownerRevision = pkg.ReadUShort(); uint dataRevision = pkg.ReadUInt(); long owner = pkg.ReadLong(); Vector3 position = pkg.ReadVector3(); ZPackage data = pkg.ReadPackage();
            var z = GetZDO(id);
            if (z != null && dataRevision <= z.DataRevision) continue;
            z ??= objects[id] = new ZDO(id, 0, position);
            z.Load(data); z.SetPosition(position); z.SetOwner(owner); z.OwnerRevision = ownerRevision; z.DataRevision = dataRevision;
        }
    }
}

public sealed class ZNetView : MonoBehaviour
{
    internal static ZDO s_initZDO;
    private ZDO m_zdo;
    private Dictionary<string, Delegate> m_functions;
    /// <summary>Takes the ZDO that the host made for this object, at that ZDO's position.</summary>
    private void Awake() { m_zdo = s_initZDO; s_initZDO = null; m_functions = new(); transform.position = m_zdo.GetPosition(); }
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo.IsOwner();
    public void Register(string name, Action<long> f) => m_functions[name] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;
    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(m_zdo.GetOwner(), method, parameters);
    public void InvokeRPC(long target, string method, params object[] parameters)
    {
        if (target == ZNet.GetUID() && m_functions.TryGetValue(method, out var f)) ZNet.Deliver(f, parameters);
    }
}

public sealed class ZNetScene
{
    public static ZNetScene instance { get; internal set; }
    public static implicit operator bool(ZNetScene scene) => scene != null;
    public List<GameObject> m_prefabs = new();
    public GameObject GetPrefab(int hash) => m_prefabs.FirstOrDefault(p => p.name.GetStableHashCode() == hash);
    public void Destroy(GameObject go) { if (go.GetComponent<ZNetView>() is { } view) ZDOMan.instance.DestroyZDO(view.GetZDO()); UnityEngine.Object.Destroy(go); }
}

/// <summary>
/// GetZone in this stub puts zone edges at multiples of 64 m; the game shifts them by half a zone,
/// so its zone (0, 0) is centred on the world origin.
/// </summary>
public sealed class ZoneSystem
{
    public struct SectorIndex { public int x, y; public SectorIndex(int x, int y) { this.x = x; this.y = y; } }
    public static ZoneSystem instance { get; internal set; }
    public static implicit operator bool(ZoneSystem zones) => zones != null;
    /// <summary>Zones are 64 m squares.</summary>
    public static Vector2i GetZone(Vector3 point) => new((int)Math.Floor(point.x / 64), (int)Math.Floor(point.z / 64));
}
