/*
 * Moves items from a distributor chest into nearby chests whose rules accept them. The server
 * plans every move, and chest owners hand their inventories over and take them back. A client
 * queues a sort when a distributor closes, and Update sends the request once the chest is free.
 * The server turns it into a Job and advances it at most one step per 50 ms pump, pairing the
 * source with one target at a time in a Transaction: Prepare snapshots, stack limits, a plan, a
 * commit written by the server, then Apply resends until owners acknowledge. Owner-side leases,
 * the foreground transaction and background settling pairs together form the locks that IsLocked,
 * FilterIncoming and deferred damage consult.
 */
namespace HearthSort;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Core;

internal sealed class SortingNetwork {
  /// <summary>
  /// Request and reply pairs: Sort goes from client to server; Meta and Read exchange chest rules;
  /// Prepare/Ready, Limits/LimitsReady, Apply/Applied and Release run between the server and chest
  /// owners; Probe is the owner's periodic check-in; Hello/Settings fetch the range; Reply carries
  /// status text back to the player.
  /// </summary>
  private const string SortRpc = "HS_Sort_v1", MetaRpc = "HS_Meta_v1", ReadRpc = "HS_Read_v1", PrepareRpc = "HS_Prepare_v1", ReadyRpc = "HS_Ready_v1", ApplyRpc = "HS_Apply_v1", AppliedRpc = "HS_Applied_v1", ReleaseRpc = "HS_Release_v1", ReplyRpc = "HS_Reply_v1", HelloRpc = "HS_Hello_v1", SettingsRpc = "HS_Settings_v1", ProbeRpc = "HS_Probe_v1", LimitsRpc = "HS_Limits_v1", LimitsReadyRpc = "HS_LimitsReady_v1";
  /// <summary>
  /// Handlers are registered again whenever the routed RPC instance changes, so a new session gets
  /// its handlers without a restart.
  /// </summary>
  private ZRoutedRpc registered;
  private ZDOMan world;
  private Job active;
  private Transaction transaction;
  /// <summary>
  /// Shared counter for client sort nonces and server transaction tokens; it is pre-incremented, so
  /// the first value is 1, which satisfies the nonce &gt; 0 and token &gt; 0 checks in ReceiveSort
  /// and Prepare.
  /// </summary>
  private long serial;
  private readonly Queue<Job> jobs = new Queue<Job>();
  /// <summary>
  /// Sources with a queued or running job; an entry is removed only in FinishJob, which is what
  /// rejects a second request for the same distributor.
  /// </summary>
  private readonly HashSet<ZDOID> queued = new();
  /// <summary>
  /// Rules as last published by a chest's owner, stored with that owner so that a change of owner
  /// invalidates them in TryRules.
  /// </summary>
  private readonly Dictionary<ZDOID, Metadata> metadata = new();
  /// <summary>
  /// Chests this peer owned and handed to the server, keyed by chest; an entry lives until a
  /// matching Release arrives, and IsLocked treats it as a lock.
  /// </summary>
  private readonly Dictionary<ZDOID, LocalLease> local = new();
  /// <summary>
  /// Pending close requests as (chest, earliest send time, give-up time).
  /// </summary>
  private readonly List<(Container chest, float start, float expires)> requests = new();
  private readonly Dictionary<long, float> rate = new();
  private readonly Dictionary<ZDOID, string> status = new();
  private readonly List<(WearNTear piece, HitData hit)> deferredDamage = new();
  /// <summary>
  /// Committed pairs moved out of the foreground because they stalled. They are keyed by token,
  /// with a per-chest index and a round-robin order pumped one per Update.
  /// </summary>
  private readonly Dictionary<long, Transaction> settling = new();
  private readonly Dictionary<ZDOID, Transaction> settlingChests = new();
  private readonly Queue<long> settleOrder = new();
  /// <summary>
  /// Resolved by reflection; when it is null, Access refuses every chest that checks guard stones.
  /// </summary>
  private static readonly MethodInfo FindSector = AccessTools.Method(typeof(ZDOMan), "FindObjects", new Type[] { typeof(Vector2s), typeof(List<ZDO>), typeof(HashSet<ZoneSystem.SectorIndex>) });
  /// <summary>
  /// A wardRadius of -1 means the largest ward radius has not been measured for this world yet.
  /// </summary>
  private float wardRadius = -1f, nextPump, nextHello;
  /// <summary>
  /// Set only while ChangeOwner runs, so HoldServerOwner does not hold back this class's own owner
  /// changes.
  /// </summary>
  private bool settingsReceived, changingOwner;
  /// <summary>
  /// Client-side search radius for targets, replaced by the server's value (clamped to 5..50) once
  /// Settings arrives.
  /// </summary>
  internal float ServerRange = 20f;
  private sealed class Metadata { internal long Owner; internal string Rules; }
  private sealed class Job { internal long Peer, Nonce, Player; internal ZDOID Source; internal List<ZDOID> Targets; internal float Deadline, NextRead, RetryAt; internal int Index, Moved, Operations; internal bool Initialized, Matched, Busy, Full, Unknown, Retried, MetadataBlocked; internal HashSet<string> Remaining; internal readonly List<ZDOID> Deferred = new(); internal double WorkMs, MaximumTickMs; }
  private sealed class Prepared { internal ZDOID Id; internal long Owner, OriginalOwner; internal uint OwnerRevision, DataRevision, ObservedRevision; internal int Width, Height; internal byte[] Before, After; internal string Rules; internal StackLimits Limits; }
  private sealed class Transaction { internal long Token; internal Lease Guard; internal float Deadline, NextSend, NextWarning, CommittedAt; internal long Peer; internal ZDOID Source; internal int Moved; internal bool Failed, Conflicted; internal Snapshot SourceSnapshot, DestinationSnapshot; internal HashSet<int> RequestedLimits; internal float NextLimitsRequest; internal readonly Dictionary<ZDOID, Prepared> Chests = new(); }
  private sealed class LocalLease { internal long Token; internal Prepared Prepared; internal byte[] Expected; internal float NextAck, NextProbe, NextError; internal bool Installed; }
  private static long Self { get { return ZNet.GetUID(); } }
  /// <summary>
  /// Resolves to this peer's own UID when hosting, and to 0 when no server peer is known; Send
  /// drops messages addressed to 0.
  /// </summary>
  private static long Server { get { return ZNet.instance.IsServer() ? Self : (ZNet.instance.GetServerPeer()?.m_uid ?? 0L); } }
  /// <summary>
  /// A chest counts as locked while this peer holds a lease on it, while it is in the current
  /// transaction in any phase, or while it is settling in the background.
  /// </summary>
  internal bool IsLocked(ZDOID id) { return local.ContainsKey(id) || (transaction?.Chests.ContainsKey(id) ?? false) || settlingChests.ContainsKey(id); }
  internal bool IsLocallyLocked(ZDOID id) { return local.ContainsKey(id); }
  // Damage to a chest is staged until its ownership settles.
  internal void DeferDamage(WearNTear piece, HitData hit) { deferredDamage.Add((piece, hit)); }
  /// <summary>
  /// Only chests in a committed foreground pair or a settling pair are held. Preparing pairs are
  /// not held, so owners can still change before the commit.
  /// </summary>
  internal bool HoldServerOwner(ZDOID id) { return !changingOwner && ((transaction?.Guard.Phase == LeasePhase.Committed && transaction.Chests.ContainsKey(id)) || settlingChests.ContainsKey(id)); }
  private void ChangeOwner(ZDO z, long owner) { changingOwner = true; try { z.SetOwner(owner); } finally { changingOwner = false; } }
  /// <summary>
  /// Once a commit has been written or any pair is settling, drops incoming records for those
  /// chests so the server's committed copy is not overwritten while owners catch up. Removal
  /// entries are copied through unchanged.
  /// </summary>
  internal ZPackage FilterIncoming(ZPackage input) {
    if (transaction?.Guard.Phase != LeasePhase.Committed && settling.Count == 0) return input;
    // A new package is built from the raw array so the caller's package position is left alone.
    ZPackage p = new(input.GetArray()), f = new();
    int removals = p.ReadInt();
    f.Write(removals);
    for (int i = 0; i < removals; i++) f.Write(p.ReadZDOID());
    while (true) {
      ZDOID id = p.ReadZDOID();
      if (id.IsNone()) break;
      ushort prefabHash = p.ReadUShort();
      uint revision = p.ReadUInt();
      long oldOwner = p.ReadLong();
      Vector3 position = p.ReadVector3();
      ZPackage package = p.ReadPackage();
      // The record has already been read in full above, so skipping it here leaves the reader
      // aligned on the next record.
      if (transaction?.Guard.Phase == LeasePhase.Committed && transaction.Chests.ContainsKey(id)) continue;
      if (settlingChests.ContainsKey(id)) continue;
      f.Write(id);
      f.Write(prefabHash);
      f.Write(revision);
      f.Write(oldOwner);
      f.Write(position);
      f.Write(package);
    }
    // The terminator is rewritten and the position rewound so the filtered package reads like the
    // original.
    f.Write(ZDOID.None);
    f.SetPos(0);
    return f;
  }
  internal string Status(ZDOID id) { return status.TryGetValue(id, out string value) ? value : ""; }
  /// <summary>
  /// Every message starts with this header; Valid consumes it, so each handler must call Valid
  /// before reading its payload.
  /// </summary>
  private static ZPackage Packet() { ZPackage p = new(); p.Write(1); p.Write(ZNet.instance.GetWorldUID()); return p; }
  /// <summary>
  /// Rejects packages over about 2.2 MB, any other header version and packages from another world.
  /// </summary>
  private static bool Valid(ZPackage p) { return p.GetArray().Length <= 2_200_000 && p.ReadInt() == 1 && p.ReadLong() == ZNet.instance.GetWorldUID(); }
  private void Send(long peer, string rpc, ZPackage p) { if (peer != 0 && registered != null) registered.InvokeRoutedRPC(peer, rpc, p); }

  /// <summary>
  /// Runs on every peer: it keeps handlers registered, resets state when the world changes, and
  /// then does throttled work every 50 ms. The order is close requests, owner leases, server jobs
  /// and settling, then deferred damage.
  /// </summary>
  internal void Update() {
    if (!ZNet.instance || !ZRoutedRpc.instance || !ZDOMan.instance) return;
    if (registered != ZRoutedRpc.instance) {
      registered = ZRoutedRpc.instance;
      registered.Register<ZPackage>(SortRpc, ReceiveSort);
      registered.Register<ZPackage>(MetaRpc, ReceiveMetadata);
      registered.Register<ZPackage>(ReadRpc, ReadMetadata);
      registered.Register<ZPackage>(PrepareRpc, Prepare);
      registered.Register<ZPackage>(ReadyRpc, Ready);
      registered.Register<ZPackage>(ApplyRpc, Apply);
      registered.Register<ZPackage>(AppliedRpc, Applied);
      registered.Register<ZPackage>(ReleaseRpc, Release);
      registered.Register<ZPackage>(ReplyRpc, Reply);
      registered.Register<ZPackage>(HelloRpc, Hello);
      registered.Register<ZPackage>(SettingsRpc, Settings);
      registered.Register<ZPackage>(ProbeRpc, Probe);
      registered.Register<ZPackage>(LimitsRpc, ReadStackLimits);
      registered.Register<ZPackage>(LimitsReadyRpc, StackLimitsReady);
    }
    if (world != ZDOMan.instance) {
      // A new world instance invalidates every id and lease, so all queues, locks and cached
      // settings are dropped and the hello handshake restarts.
      world = ZDOMan.instance; jobs.Clear(); queued.Clear(); metadata.Clear(); local.Clear(); requests.Clear(); rate.Clear(); status.Clear(); deferredDamage.Clear(); transaction = null; active = null; settingsReceived = false; nextPump = 0f; nextHello = 0f; wardRadius = -1f; settling.Clear(); settlingChests.Clear(); settleOrder.Clear();
    }
    if (Time.unscaledTime < nextPump) return;
    nextPump = Time.unscaledTime + 0.05f;
    // The hello is repeated every 2 seconds until Settings arrives, which covers a server that was
    // not yet listening.
    if (!settingsReceived && Server != 0 && Time.unscaledTime >= nextHello) { nextHello = Time.unscaledTime + 2f; Send(Server, HelloRpc, Packet()); }
    // The list is walked backwards so RemoveAt does not skip the following entry.
    for (int i = requests.Count - 1; i >= 0; i--) {
      (Container chest, float start, float expires) = requests[i];
      if (Time.unscaledTime < start) continue;
      // Requests are dropped silently if the chest is gone, no longer accessible, or still open in
      // the inventory screen.
      if (!chest || !GameState.LocalAccess(chest) || Patches.Current(InventoryGui.instance) == chest) { requests.RemoveAt(i); continue; }
      // SyncRecovery decides, from the time, the expiry, whether settings arrived and whether the
      // chest is in use, whether to wait, expire or send.
      CloseRequestAction action = SyncRecovery.CloseRequest(Time.unscaledTime, expires, settingsReceived, GameState.InUse(chest));
      if (action == CloseRequestAction.Wait) continue;
      requests.RemoveAt(i);
      if (action == CloseRequestAction.Expire) {
        Plugin.Instance.Warn("Distributor close request expired: settings=" + settingsReceived + ", chest=" + GameState.Data(chest).m_uid);
        Plugin.Instance.Message("Sorting did not start because the chest was still busy or server settings were unavailable. Close it again to retry.");
        continue;
      }
      ZDO source = GameState.Data(chest);
      if (!GameState.Read(source).Distributor) continue;
      ZPackage p = Packet(); p.Write(source.m_uid); p.Write(++serial);
      // Targets are picked locally within ServerRange; the server filters them again against its
      // own range and access checks.
      List<ZDOID> targets = Plugin.Instance.Registry.Nearby(chest, ServerRange);
      p.Write(targets.Count);
      foreach (var target in targets) p.Write(target);
      Send(Server, SortRpc, p);
    }
    PumpLocal();
    // Settling pairs are served round-robin, one per pump. A pair that fails is logged and
    // re-queued; a pair that completes removes itself from settling and is not re-queued.
    if (ZNet.instance.IsServer()) { if (settleOrder.Count > 0) { long token = settleOrder.Dequeue(); if (settling.TryGetValue(token, out Transaction tx)) { try { PumpCommitted(tx); } catch (Exception e) { Plugin.Instance.Error("Background chest synchronization is retrying", e); } if (settling.ContainsKey(token)) settleOrder.Enqueue(token); } } PumpServer(); }
    // Deferred damage is applied only once the chest is unlocked and no longer held by the server
    // for another peer. Entries whose piece or container is gone are discarded.
    for (int i = deferredDamage.Count - 1; i >= 0; i--) {
      (WearNTear piece, HitData hit) = deferredDamage[i];
      var chest = piece ? piece.GetComponent<Container>() : null;
      if (!chest) { deferredDamage.RemoveAt(i); continue; }
      var data = GameState.Data(chest);
      if (data == null || IsLocked(data.m_uid) || (!data.IsOwner() && data.GetOwner() == Server)) continue;
      deferredDamage.RemoveAt(i);
      piece.Damage(hit);
    }
  }

  /// <summary>
  /// Reopening and closing the same chest replaces its pending request. A close at t=10 is first
  /// tried at 10.3 and gives up at 18.
  /// </summary>
  internal void Queue(Container chest) {
    if (!GameState.Supported(chest)) return;
    requests.RemoveAll(p => p.chest == chest);
    requests.Add((chest, Time.unscaledTime + 0.3f, Time.unscaledTime + 8f));
  }

  /// <summary>
  /// Sends the owner's encoded rules to the server and forces the chest's data there as well. Only
  /// the current owner publishes, and only once connected to a server.
  /// </summary>
  internal void Publish(ZDO z) {
    if (!GameState.Supported(z) || !z.IsOwner() || registered == null || Server == 0) return;
    ZPackage p = Packet(); p.Write(z.m_uid); p.Write(GameState.Encoded(z)); Send(Server, MetaRpc, p);
    ZDOMan.instance.ForceSendZDO(Server, z.m_uid);
  }

  private void Hello(long sender, ZPackage p) {
    // Only the server answers, and only peers that are still connected.
    if (!ZNet.instance.IsServer() || !Valid(p) || !ZNet.instance.IsConnected(sender)) return;
    ZPackage r = Packet(); r.Write(Plugin.Instance.Range.Value); Send(sender, SettingsRpc, r);
  }

  private void Settings(long sender, ZPackage p) {
    if (sender != Server || !Valid(p)) return;
    // An out-of-range value is clamped: a server range of 80 becomes 50, and 2 becomes 5.
    ServerRange = Mathf.Clamp(p.ReadSingle(), 5f, 50f); settingsReceived = true;
  }

  private void ReceiveMetadata(long sender, ZPackage p) {
    try {
      if (!ZNet.instance.IsServer() || !Valid(p)) return;
      ZDOID id = p.ReadZDOID(); string rules = p.ReadString();
      var z = world.GetZDO(id);
      // Metadata is accepted only from the chest's current owner.
      if (!GameState.Supported(z) || z.GetOwner() != sender) return;
      Rules decoded = Rules.Decode(rules);
      // A repeat from the same owner with a lower rules revision is ignored, so late packets
      // cannot roll back newer rules.
      if (metadata.TryGetValue(id, out var current) && current.Owner == sender && Rules.Decode(current.Rules).Revision > decoded.Revision) return;
      // The table is capped at 8,192 chests; a new chest evicts the first enumerated key instead
      // of growing the table.
      if (metadata.Count >= 8_192 && !metadata.ContainsKey(id)) metadata.Remove(metadata.Keys.First());
      metadata[id] = new Metadata { Owner = sender, Rules = rules };
    } catch (Exception e) { Plugin.Instance.Error("Rejected chest metadata", e); }
  }

  /// <summary>
  /// Owner-side answer to the server's metadata request; it republishes only chests this peer still
  /// owns.
  /// </summary>
  private void ReadMetadata(long sender, ZPackage p) { try { if (sender != Server || !Valid(p)) return; var z = world.GetZDO(p.ReadZDOID()); if (!GameState.Supported(z) || !z.IsOwner()) return; Publish(z); } catch (Exception e) { Plugin.Instance.Error("Chest metadata response", e); } }

  /// <summary>
  /// Uses the owner's published rules when they came from the current owner, choosing the higher
  /// revision between them and the rules encoded on the chest. For example, published 5 against
  /// stored 7 picks the stored rules. Without published rules it falls back to the chest's own data
  /// only if this peer owns it, nobody owns it or the owner is offline; otherwise it returns false
  /// and the caller must ask the owner.
  /// </summary>
  private bool TryRules(ZDO z, out Rules rules) {
    rules = null; if (!GameState.Supported(z)) return false; string fallback = GameState.Encoded(z);
    if (metadata.TryGetValue(z.m_uid, out var current) && current.Owner == z.GetOwner()) {
      var authority = Rules.Decode(current.Rules); var local = Rules.Decode(fallback);
      rules = authority.Revision >= local.Revision ? authority : local; return true;
    }
    if (z.IsOwner() || z.GetOwner() == 0 || !ZNet.instance.IsConnected(z.GetOwner())) { rules = Rules.Decode(fallback); return true; }
    return false;
  }

  /// <summary>
  /// Server-side admission for a sort request: it checks the header, rate, lock, queue capacity,
  /// player identity, distance and ward access, then filters targets. Each rejection after the rate
  /// check sends a status reply instead of failing silently.
  /// </summary>
  private void ReceiveSort(long sender, ZPackage p) {
    try {
      if (!ZNet.instance.IsServer() || !Valid(p) || !ZNet.instance.IsConnected(sender)) return;
      if (rate.TryGetValue(sender, out float blocked) && Time.unscaledTime < blocked) return;
      // The next allowed time is set before the payload is checked, so rejected requests also
      // count against the 0.25 s limit.
      rate[sender] = Time.unscaledTime + 0.25f;
      ZDOID source = p.ReadZDOID(); long nonce = p.ReadLong(); int count = p.ReadInt();
      // Accepts at most 256 targets and requires a positive nonce, matching the client counter
      // that starts at 1.
      if (nonce <= 0 || count < 0 || count > 256) return;
      if (IsLocked(source)) { SendStatus(sender, source, "This chest is still synchronizing. Other available chests can continue sorting."); return; }
      if (settling.Count >= 8) { SendStatus(sender, source, "Sorting is waiting for several chest owners to synchronize. Try again shortly."); return; }
      if (queued.Contains(source)) { SendStatus(sender, source, "This distributor already has a sorting job queued or synchronizing."); return; }
      if (jobs.Count >= 64) { SendStatus(sender, source, "The sorting queue is busy. Close the distributor again shortly."); return; }
      var from = world.GetZDO(source); long player = PlayerId(sender);
      // The requesting player must stand within 10 units of the source and have ward access to it.
      if (player == 0 || !GameState.Supported(from) || !NearPlayer(sender, from.GetPosition(), 10f) || !Access(from, player)) { SendStatus(sender, source, "Sorting was not started: chest access or player position could not be verified."); return; }
      List<ZDOID> targets = new(); HashSet<ZDOID> seen = new();
      for (int i = 0; i < count; i++) {
        ZDOID id = p.ReadZDOID(); var destination = world.GetZDO(id);
        // Targets must differ from the source, be unique, be supported, lie within the server's
        // range of the source and pass ward access for the same player.
        if (id != source && seen.Add(id) && GameState.Supported(destination) && (destination.GetPosition() - from.GetPosition()).sqrMagnitude <= Plugin.Instance.Range.Value * Plugin.Instance.Range.Value && Access(destination, player)) targets.Add(id);
      }
      // Each job gets a 30 second deadline, enforced in PumpServer.
      queued.Add(source); jobs.Enqueue(new Job { Peer = sender, Nonce = nonce, Player = player, Source = source, Targets = targets, Deadline = Time.unscaledTime + 30f });
    } catch (Exception e) { Plugin.Instance.Error("Rejected sort request", e); }
  }

  private long PlayerId(long peer) {
    // A locally hosted player has no remote peer entry.
    ZDOID character = peer == Self ? ZNet.instance.LocalPlayerCharacterID : ZNet.instance.GetPeer(peer)?.m_characterID ?? ZDOID.None;
    return world.GetZDO(character)?.GetLong(ZDOVars.s_playerID) ?? 0L;
  }
  private bool NearPlayer(long peer, Vector3 position, float distance) {
    ZDOID character = peer == Self ? ZNet.instance.LocalPlayerCharacterID : ZNet.instance.GetPeer(peer)?.m_characterID ?? ZDOID.None;
    var z = world.GetZDO(character);
    return z != null && (z.GetPosition() - position).sqrMagnitude <= distance * distance;
  }

  /// <summary>
  /// Ward check: a chest that does not check guard stones is open to anyone. Otherwise every
  /// enabled ward whose radius covers the chest horizontally is found, and the first one that lists
  /// the player as creator or permitted grants access. If covering wards exist but none lists the
  /// player, access is refused; if no ward covers the chest, access is granted.
  /// </summary>
  private bool Access(ZDO chest, long player) {
    var template = GameState.Template(chest);
    if (!GameState.Supported(chest)) return false;
    if (!template.m_checkGuardStone) return true;
    if (FindSector == null || !ZoneSystem.instance) return false;
    // The largest ward radius among all prefabs is measured once per world and reused as the
    // search margin.
    if (wardRadius < 0) {
      wardRadius = 0f;
      foreach (var prefab in ZNetScene.instance.m_prefabs) { var ward = prefab ? prefab.GetComponent<PrivateArea>() : null; if (ward) wardRadius = Mathf.Max(wardRadius, ward.m_radius); }
    }
    // A margin over 128 would span too many zones, so such a chest is refused outright.
    float radius = wardRadius; if (radius > 128f) return false; var position = chest.GetPosition();
    var min = ZoneSystem.GetZone(position - new Vector3(radius, 0f, radius)); var max = ZoneSystem.GetZone(position + new Vector3(radius, 0f, radius));
    List<ZDO> areas = new(); HashSet<ZoneSystem.SectorIndex> sectors = new();
    // Every zone touching the square chest position ± radius is scanned, collecting ward objects
    // into areas.
    for (int x = min.x; x <= max.x; x++) for (int y = min.y; y <= max.y; y++) FindSector.Invoke(world, new object[] { new Vector2s(x, y), areas, sectors });
    bool protectedArea = false;
    foreach (var area in areas) {
      var prefab = ZNetScene.instance.GetPrefab(area.GetPrefab()); var ward = prefab ? prefab.GetComponent<PrivateArea>() : null;
      if (!ward || !area.GetBool(ZDOVars.s_enabled)) continue;
      Vector3 delta = area.GetPosition() - position; delta.y = 0f; if (delta.sqrMagnitude >= ward.m_radius * ward.m_radius) continue;
      protectedArea = true;
      if (area.GetLong(ZDOVars.s_creator) == player) return true;
      int count = area.GetInt(ZDOVars.s_permitted);
      // A permitted count outside 0..1024 is treated as corrupt data and refuses access.
      if (count < 0 || count > 1024) return false;
      for (int i = 0; i < count; i++) if (area.GetLong("pu_id" + i) == player) return true;
    }
    return !protectedArea;
  }

  /// <summary>
  /// Performs one server step: it pumps the open transaction if there is one, otherwise it advances
  /// the active job to its next target and may call Begin. The job is captured before the step so
  /// its work time is still recorded after FinishJob clears active.
  /// </summary>
  private void PumpServer() {
    Job current = active ?? (jobs.Count > 0 ? jobs.Peek() : null);
    if (transaction == null && active == null && jobs.Count == 0) return;
    long started = Stopwatch.GetTimestamp();
    try {
    if (transaction != null) { PumpTransaction(); return; }
    if (active == null && jobs.Count > 0) active = jobs.Dequeue();
    if (active == null) return;
    if (settling.Count >= 8) { FinishJob("Sorting is waiting for several chest owners to synchronize. Try again shortly."); return; }
    var source = world.GetZDO(active.Source);
    // A job ends when its source disappears, its requester disconnects, its 30 s deadline passes
    // or it has run 128 batches. The last two cases are logged and reported as unknown data.
    if (!GameState.Supported(source) || !ZNet.instance.IsConnected(active.Peer) || Time.unscaledTime > active.Deadline || active.Operations >= 128) { if (Time.unscaledTime > active.Deadline || active.Operations >= 128) { active.Unknown = true; Plugin.Instance.Warn("Sorting job limit reached: source=" + active.Source + ", batches=" + active.Operations); } FinishJob(); return; }
    // Before the first pair, rules are needed for the source and every target. Missing ones are
    // requested from their owners at most once a second, and the job waits here until all of them
    // have arrived.
    if (!active.Initialized) {
      ZDOID[] requested = new[] { active.Source }.Concat(active.Targets).ToArray();
      bool complete = true;
      foreach (var id in requested) {
        var z = world.GetZDO(id);
        if (z != null && !TryRules(z, out _)) {
          complete = false;
          if (Time.unscaledTime >= active.NextRead) { ZPackage p = Packet(); p.Write(id); Send(z.GetOwner(), ReadRpc, p); }
        }
      }
      if (!complete) { active.Unknown = true; if (Time.unscaledTime >= active.NextRead) active.NextRead = Time.unscaledTime + 1f; return; }
      active.Unknown = false; active.Initialized = true;
    }
    if (!TryRules(source, out var sourceRules)) { active.Unknown = true; RequestMetadata(source); return; }
    if (settlingChests.ContainsKey(active.Source)) { active.Busy = true; FinishJob(); return; }
    if (!sourceRules.Distributor || source.GetInt(ZDOVars.s_inUse) != 0) { active.Busy = true; FinishJob(); return; }
    if (active.Remaining?.Count == 0) { active.Unknown = active.Full = active.Busy = false; FinishJob(); return; }
    // After the first pass, targets deferred because they were busy get one retry pass, starting a
    // second later; targets deferred during the retry pass are not added again.
    if (active.Index >= active.Targets.Count) { if (!active.Retried && active.Deferred.Count > 0) { active.Retried = true; active.Targets = active.Deferred.ToList(); active.Index = 0; active.Busy = false; active.RetryAt = Time.unscaledTime + 1f; } else { FinishJob(); return; } }
    if (Time.unscaledTime < active.RetryAt) return;
    var destination = world.GetZDO(active.Targets[active.Index]);
    if (!GameState.Supported(destination)) { active.Index++; return; }
    if (settlingChests.ContainsKey(destination.m_uid)) { DeferTarget(); active.Index++; return; }
    if (!TryRules(destination, out var destinationRules)) { active.Unknown = true; RequestMetadata(destination); DeferTarget(); active.Index++; return; }
    // Distributors and chests that accept nothing are skipped as destinations.
    if (destinationRules.Distributor || !destinationRules.Items.Any(p => p.Value)) { active.Index++; return; }
    // Once Remaining is known from a previous pair, a target that accepts none of the remaining
    // item ids is skipped.
    if (active.Remaining != null && !destinationRules.Items.Any(p => p.Value && active.Remaining.Contains(p.Key))) { active.Index++; return; }
    // Range and access are checked again here, since positions and wards may have changed after
    // the job was queued.
    if ((destination.GetPosition() - source.GetPosition()).sqrMagnitude > Plugin.Instance.Range.Value * Plugin.Instance.Range.Value || !Access(source, active.Player) || !Access(destination, active.Player)) { active.Index++; return; }
    Begin(source, destination);
    } catch (Exception e) { Plugin.Instance.Error("Sorting paused; inventory data preserved", e); if (transaction != null && transaction.Guard.Phase != LeasePhase.Committed) AbortTransaction(); else if (transaction == null) { if (active != null) active.Unknown = true; FinishJob(); } }
    finally { if (current != null) { double elapsed = (Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency; current.WorkMs += elapsed; current.MaximumTickMs = Math.Max(current.MaximumTickMs, elapsed); } }
  }
  /// <summary>
  /// Throttled to one metadata request per second per job, and shares NextRead with the initial
  /// rules gathering.
  /// </summary>
  private void RequestMetadata(ZDO z) { if (Time.unscaledTime < active.NextRead) return; active.NextRead = Time.unscaledTime + 1f; ZPackage p = Packet(); p.Write(z.m_uid); Send(z.GetOwner(), ReadRpc, p); }

  /// <summary>
  /// Opens a two-chest transaction with a 6 s prepare deadline. A chest with no owner or an offline
  /// owner is prepared by the server itself, which takes ownership first so its own Prepare handler
  /// accepts the chest.
  /// </summary>
  private void Begin(ZDO source, ZDO destination) {
    Transaction tx = new() { Token = ++serial, Deadline = Time.unscaledTime + 6f, Peer = active.Peer, Source = active.Source };
    foreach (var z in new[] { source, destination }) tx.Chests[z.m_uid] = new Prepared { Id = z.m_uid, OriginalOwner = z.GetOwner(), Owner = z.GetOwner() == 0 || !ZNet.instance.IsConnected(z.GetOwner()) ? Self : z.GetOwner() };
    tx.Guard = new Lease(tx.Token, tx.Chests.ToDictionary(p => p.Key.ToString(), p => p.Value.Owner));
    transaction = tx; active.Operations++;
    foreach (var entry in tx.Chests.Values) {
      var z = world.GetZDO(entry.Id);
      if (entry.Owner == Self && z.GetOwner() != Self) ChangeOwner(z, Self);
      ZPackage p = Packet(); p.Write(tx.Token); p.Write(entry.Id); Send(entry.Owner, PrepareRpc, p);
    }
  }
  /// <summary>
  /// Runs on the chest owner: it refuses chests that are not owned here, in use or unsupported,
  /// then records a lease and sends the server a snapshot of the current items and revisions. A
  /// client without the chest loaded refuses; only the server may prepare an unloaded chest from
  /// its stored data.
  /// </summary>
  private void Prepare(long sender, ZPackage p) {
    long token = 0L; ZDOID id = ZDOID.None;
    try {
      if (sender != Server || !Valid(p)) return;
      token = p.ReadLong(); id = p.ReadZDOID();
      var z = world.GetZDO(id);
      if (token <= 0 || !GameState.Supported(z) || !z.IsOwner()) { Reject(token, id); return; }
      // A repeated Prepare with the same token resends the same snapshot, while a different token
      // on a chest already leased is refused.
      if (local.TryGetValue(id, out var existing)) { if (existing.Token == token) SendPrepared(existing.Prepared, token); else Reject(token, id); return; }
      var chest = Plugin.Instance.Registry.Find(id);
      if (chest && !GameState.Supported(chest)) { Reject(token, id); return; }
      if ((chest && GameState.InUse(chest)) || z.GetInt(ZDOVars.s_inUse) != 0) { Reject(token, id); return; }
      if (!chest && !ZNet.instance.IsServer()) { Reject(token, id); return; }
      if (chest) GameState.Refresh(chest);
      var lease = new LocalLease { Token = token, NextProbe = Time.unscaledTime + 2f }; local.Add(id, lease);
      var template = GameState.Template(z);
      var prepared = new Prepared { Id = id, Owner = Self, OwnerRevision = z.OwnerRevision, DataRevision = z.DataRevision, Width = chest ? chest.GetInventory().GetWidth() : template.m_width, Height = chest ? chest.GetInventory().GetHeight() : template.m_height, Before = z.GetByteArray(ZDOVars.s_items), Rules = GameState.Encoded(z) };
      // A chest that has never saved items cannot be snapshotted; the catch removes the lease and
      // refuses.
      if (prepared.Before == null) throw new InvalidDataException("Chest has no saved inventory yet.");
      // The rules are decoded only to make sure they parse; a failure refuses the handoff.
      Rules.Decode(prepared.Rules); lease.Prepared = prepared;
      // The chest data is pushed to the server first, so the server's copy is current when the
      // Ready snapshot arrives.
      ZDOMan.instance.ForceSendZDO(Server, id);
      SendPrepared(prepared, token);
    } catch (Exception e) { local.Remove(id); Plugin.Instance.Error("Chest handoff refused", e); Reject(token, id); }
  }
  private void Reject(long token, ZDOID id) { ZPackage p = Packet(); p.Write(token); p.Write(id); p.Write(false); Send(Server, ReadyRpc, p); }
  private void SendPrepared(Prepared entry, long token) {
    ZPackage p = Packet(); p.Write(token); p.Write(entry.Id); p.Write(true); p.Write(entry.OwnerRevision); p.Write(entry.DataRevision); p.Write(entry.Width); p.Write(entry.Height); p.Write(entry.Before); p.Write(entry.Rules); Send(Server, ReadyRpc, p);
  }
  private void Ready(long sender, ZPackage p) {
    try {
      if (!ZNet.instance.IsServer() || !Valid(p)) return;
      long token = p.ReadLong(); ZDOID id = p.ReadZDOID(); bool ok = p.ReadBool(); var tx = transaction;
      // Replies must match the open token and come from the chest's expected owner. While
      // Preparing both outcomes count; after Ready only a refusal still counts; any other phase is
      // ignored.
      if (tx == null || tx.Token != token || !tx.Chests.TryGetValue(id, out var entry) || entry.Owner != sender || (tx.Guard.Phase != LeasePhase.Preparing && (ok || tx.Guard.Phase != LeasePhase.Ready))) return;
      if (!ok) { tx.Failed = true; return; }
      var z = world.GetZDO(id); uint owner = p.ReadUInt(), data = p.ReadUInt(); int width = p.ReadInt(), height = p.ReadInt(); byte[] before = p.ReadByteArray(); string rules = p.ReadString();
      // The snapshot is refused if the owner revision changed, the items exceed 1 MiB, or the grid
      // falls outside 1..256 per side or 1,024 slots. For example, 8×4 passes, while 40×30 = 1,200
      // slots fails.
      if (!GameState.Supported(z) || z.GetOwner() != sender || owner != z.OwnerRevision || before.Length > 1_048_576 || width < 1 || width > 256 || height < 1 || height > 256 || width * height > 1024) { tx.Failed = true; return; }
      Rules.Decode(rules);
      entry.OwnerRevision = owner; entry.DataRevision = data; entry.Width = width; entry.Height = height; entry.Before = before; entry.Rules = rules;
      tx.Guard.Prepare(token, id.ToString(), sender, z.GetOwner());
    } catch (Exception e) { if (transaction != null) transaction.Failed = true; Plugin.Instance.Error("Rejected handoff snapshot", e); }
  }
  private void PumpTransaction() {
    var tx = transaction;
    // A committed pair that SyncRecovery judges stalled is moved to background settling, and its
    // chests stay locked there. The server is freed for the next job, and this job ends with a
    // status telling the player to retry.
    if (tx.Guard.Phase == LeasePhase.Committed) { try { PumpCommitted(tx); } finally { if (transaction == tx && SyncRecovery.ShouldSettle(Time.unscaledTime, tx.CommittedAt, settling.Count)) { settling.Add(tx.Token, tx); foreach (var id in tx.Chests.Keys) settlingChests.Add(id, tx); settleOrder.Enqueue(tx.Token); transaction = null; active.Unknown = true; Plugin.Instance.Warn("Isolated a stalled committed pair: transaction=" + tx.Token + ", source=" + tx.Source); FinishJob("This chest is still synchronizing. Other available chests can continue sorting."); } } return; }
    PrepareCommit(tx);
  }

  /// <summary>
  /// Owner-side answer that reports per-item stack limits for the requested item hashes. It answers
  /// only for its current lease and token, and repeated ids in the request are treated as invalid.
  /// </summary>
  private void ReadStackLimits(long sender, ZPackage p) {
    long token = 0L; ZDOID id = ZDOID.None;
    try {
      if (sender != Server || !Valid(p)) return;
      token = p.ReadLong(); id = p.ReadZDOID(); int count = p.ReadInt();
      if (count < 0 || count > 1024 || !local.TryGetValue(id, out var lease) || lease.Token != token || lease.Prepared == null) return;
      HashSet<int> requested = new();
      for (int i = 0; i < count; i++) if (!requested.Add(p.ReadInt())) throw new InvalidDataException("Duplicate stack-limit query.");
      var z = world.GetZDO(id);
      if (z == null || !z.IsOwner()) { Reject(token, id); return; }
      var chest = Plugin.Instance.Registry.Find(id);
      StackLimits limits = GameState.CaptureStackLimits(chest, requested);
      ZPackage r = Packet(); r.Write(token); r.Write(id); r.Write(limits.Count);
      foreach (var pair in limits.Entries) { r.Write(pair.Key); r.Write(pair.Value); }
      Send(Server, LimitsReadyRpc, r);
    } catch (Exception e) { Plugin.Instance.Error("Prepared stack-limit query failed", e); Reject(token, id); }
  }

  /// <summary>
  /// Server side: the limits must match the open transaction in the Ready phase, come from the
  /// chest's owner, and cover exactly the requested item hashes. Otherwise the transaction fails.
  /// </summary>
  private void StackLimitsReady(long sender, ZPackage p) {
    try {
      if (!ZNet.instance.IsServer() || !Valid(p)) return;
      long token = p.ReadLong(); ZDOID id = p.ReadZDOID(); var tx = transaction;
      if (tx == null || tx.Token != token || tx.Guard.Phase != LeasePhase.Ready || tx.RequestedLimits == null || !tx.Chests.TryGetValue(id, out var entry) || entry.Owner != sender) return;
      int count = p.ReadInt();
      if (count != tx.RequestedLimits.Count) throw new InvalidDataException("Incomplete prepared stack limits.");
      StackLimits limits = new();
      for (int i = 0; i < count; i++) limits.Add(p.ReadInt(), p.ReadInt());
      if (!limits.Covers(tx.RequestedLimits)) throw new InvalidDataException("Unexpected prepared stack-limit identities.");
      entry.Limits = limits;
    } catch (Exception e) { if (transaction != null) transaction.Failed = true; Plugin.Instance.Error("Rejected prepared stack limits", e); }
  }

  /// <summary>
  /// Ends the pair once the guard allows release for connected owners. Until then it re-publishes
  /// any chest an owner reported as mismatched at a revision not below the server's. If the
  /// server's own copy no longer equals After, the pair is marked conflicted and its revision is
  /// not bumped. Warnings go out every 15 s and Apply is resent every second.
  /// </summary>
  private void PumpCommitted(Transaction tx) {
    if (tx.Guard.CanRelease(o => ZNet.instance.IsConnected(o))) { CompleteTransaction(tx); return; }
    // DataRevision is set just below the value chosen by SyncRecovery.NextRevision before the
    // marker is written, and the chest is then forced out again so owners receive the newer copy.
    foreach (var entry in tx.Chests.Values) { var z = world.GetZDO(entry.Id); if (z == null || entry.ObservedRevision < z.DataRevision) continue; if (!GameState.Same(z.GetByteArray(ZDOVars.s_items), entry.After)) { tx.Conflicted = true; continue; } uint next = SyncRecovery.NextRevision(z.DataRevision, entry.ObservedRevision); z.DataRevision = next - 1; z.Set("hearthsort.sync", tx.Token + ":" + next); world.ForceSendZDO(entry.Id); Plugin.Instance.Warn("Re-published committed chest revision: transaction=" + tx.Token + ", chest=" + entry.Id + ", revision=" + next); }
    if (Time.unscaledTime >= tx.NextWarning) { tx.NextWarning = Time.unscaledTime + 15f; Plugin.Instance.Warn("Sorting synchronization is still waiting: transaction=" + tx.Token + ", source=" + tx.Source + ", unexpected inventory change=" + tx.Conflicted + ", owners=" + string.Join(",", tx.Chests.Values.Select(e => e.Id + "/" + e.Owner + "/connected=" + ZNet.instance.IsConnected(e.Owner))) + ". Retrying owner acknowledgements without replaying the transfer."); SendStatus(tx.Peer, tx.Source, "Sorting is waiting for a chest owner's synchronization. The server is retrying; committed items are retained."); }
    if (Time.unscaledTime >= tx.NextSend) { tx.NextSend = Time.unscaledTime + 1f; foreach (var e in tx.Chests.Values) { world.ForceSendZDO(e.Id); ZPackage p = Packet(); p.Write(tx.Token); p.Write(e.Id); p.Write(e.After); Send(e.Owner, ApplyRpc, p); } }
  }
  /// <summary>
  /// Runs each step until the pair commits or aborts: it fails on refusal or after the 6 s
  /// deadline, waits for Ready, and revalidates owners, revisions, use and access. It then gathers
  /// stack limits for every item in the source, plans the move, and writes both chests as the
  /// server.
  /// </summary>
  private void PrepareCommit(Transaction tx) {
    if (tx.Failed || Time.unscaledTime > tx.Deadline) { Plugin.Instance.Warn("Chest prepare did not finish: transaction=" + tx.Token + ", phase=" + tx.Guard.Phase + ", rejected=" + tx.Failed); DeferTarget(); AbortTransaction(); return; }
    if (tx.Guard.Phase != LeasePhase.Ready) return;
    var from = tx.Chests[active.Source];
    var to = tx.Chests[active.Targets[active.Index]];
    // Any owner change, a newer data revision than the snapshot, or the chest being in use defers
    // the target for the retry pass and aborts.
    foreach (var entry in tx.Chests.Values) { var z = world.GetZDO(entry.Id); if (!GameState.Supported(z) || z.GetOwner() != entry.Owner || z.OwnerRevision != entry.OwnerRevision || z.DataRevision > entry.DataRevision || z.GetInt(ZDOVars.s_inUse) != 0 || !Access(z, active.Player)) { DeferTarget(); AbortTransaction(); return; } }
    var sourceRules = Rules.Decode(from.Rules); Rules destinationRules = Rules.Decode(to.Rules); if (!sourceRules.Distributor || destinationRules.Distributor) { AbortTransaction(); return; }
    // Snapshots are parsed once and cached on the transaction, since this method runs again on
    // every step while limits are awaited.
    var source = tx.SourceSnapshot ?? (tx.SourceSnapshot = Snapshot.Read(from.Before, from.Width, from.Height));
    var destination = tx.DestinationSnapshot ?? (tx.DestinationSnapshot = Snapshot.Read(to.Before, to.Width, to.Height));
    // The requested limits are the stable hashes of the source's item ids; both chests must answer
    // for the same set.
    tx.RequestedLimits ??= new HashSet<int>(source.Stock.Select(s => s.Id.GetStableHashCode()));
    if (from.Limits == null || to.Limits == null) {
      if (Time.unscaledTime >= tx.NextLimitsRequest) {
        tx.NextLimitsRequest = Time.unscaledTime + 1f;
        foreach (var entry in tx.Chests.Values) if (entry.Limits == null) {
          ZPackage r = Packet(); r.Write(tx.Token); r.Write(entry.Id); r.Write(tx.RequestedLimits.Count);
          foreach (int id in tx.RequestedLimits) r.Write(id);
          Send(entry.Owner, LimitsRpc, r);
        }
      }
      return;
    }
    // The limits are applied to both snapshots before planning; Remaining starts as every item id
    // in the source.
    source.ApplyStackLimits(from.Limits, tx.RequestedLimits); destination.ApplyStackLimits(to.Limits, tx.RequestedLimits);
    active.Remaining = new HashSet<string>(source.Stock.Select(s => s.Id), StringComparer.Ordinal);
    bool matching = source.Stock.Any(s => destinationRules.Accepts(s.Id));
    if (matching) active.Matched = true;
    var plan = Transfer.Plan(source.Stock, destination.Stock, to.Width, to.Height, destinationRules.Accepts, 8, id => to.Limits[id.GetStableHashCode()]);
    // When nothing moved but a match existed, the job is marked full. It is marked as blocked by
    // item data instead if a matching destination stack still had room for a remaining item.
    if (plan.Moved == 0) { if (matching) { active.Full = true; active.MetadataBlocked |= destination.Stock.Any(s => s.Quantity < s.Limit && active.Remaining.Contains(s.Id) && destinationRules.Accepts(s.Id)); } AbortTransaction(); return; }
    // Each snapshot takes in the other's items before encoding.
    source.Include(destination); destination.Include(source);
    from.After = source.Encode(plan.Source); to.After = destination.Encode(plan.Destination); tx.Moved = plan.Moved;
    try {
      // The guard commits only if each chest's current owner still matches the recorded owner. The
      // writes below set items, rules and the token on both chests as the server, keeping the data
      // revision no lower than the snapshot. If any write throws, the catch restores Before on
      // every chest, marks the job unknown and rethrows to PumpServer.
      if (!tx.Guard.Commit((id, owner) => tx.Chests.Values.Any(e => e.Id.ToString() == id && world.GetZDO(e.Id)?.GetOwner() == owner))) { AbortTransaction(); return; }
      foreach (var entry in tx.Chests.Values) {
        var z = world.GetZDO(entry.Id); ChangeOwner(z, Self); z.DataRevision = Math.Max(z.DataRevision, entry.DataRevision); z.Set(ZDOVars.s_items, entry.After); z.Set("hearthsort.rules.v1", entry.Rules); z.Set("hearthsort.lastTransfer", tx.Token.ToString()); world.ForceSendZDO(entry.Id);
      }
      // The target index is not advanced on success, so the next step plans another batch into the
      // same target until nothing more moves.
      active.Moved += plan.Moved; tx.NextSend = 0f; tx.CommittedAt = Time.unscaledTime; tx.NextWarning = Time.unscaledTime + 8f;
      active.Remaining = new HashSet<string>(plan.Source.Select(s => s.Id), StringComparer.Ordinal);
    } catch { foreach (var entry in tx.Chests.Values) { var z = world.GetZDO(entry.Id); if (z != null) { ChangeOwner(z, Self); z.Set(ZDOVars.s_items, entry.Before); world.ForceSendZDO(entry.Id); } entry.After = entry.Before; } tx.Moved = 0; active.Unknown = true; throw; }
  }

  /// <summary>
  /// Owner side: records the contents the server committed for this lease. New contents reset
  /// Installed, and NextAck = 0 makes PumpLocal acknowledge on its next pass.
  /// </summary>
  private void Apply(long sender, ZPackage p) {
    try {
      if (sender != Server || !Valid(p)) return;
      long token = p.ReadLong(); ZDOID id = p.ReadZDOID(); byte[] after = p.ReadByteArray();
      if (!local.TryGetValue(id, out var lease) || lease.Token != token || after.Length > 1_048_576) return;
      if (lease.Expected == null || !GameState.Same(lease.Expected, after)) { lease.Expected = after; lease.Installed = false; }
      lease.NextAck = 0f;
    } catch (Exception e) { Plugin.Instance.Error("Waiting for synchronized chest contents", e); }
  }
  /// <summary>
  /// Owner side, every pump. It probes the server every 2 s with its data revision and whether its
  /// copy matches Expected. Once the stored items equal Expected, it installs them into the loaded
  /// chest once and sends Applied at most once a second. Errors back off 2 s and are logged at most
  /// every 15 s.
  /// </summary>
  private void PumpLocal() {
    foreach (var pair in local.ToArray()) {
      var lease = pair.Value;
      try {
        if (Time.unscaledTime >= lease.NextProbe) {
          lease.NextProbe = Time.unscaledTime + 2f;
          var z = world.GetZDO(pair.Key);
          ZPackage p = Packet(); p.Write(lease.Token); p.Write(pair.Key); p.Write(z?.DataRevision ?? 0U); p.Write(z != null && lease.Expected != null && GameState.Same(z.GetByteArray(ZDOVars.s_items), lease.Expected)); Send(Server, ProbeRpc, p);
          // Without Expected the commit has not been seen, so the snapshot is resent in case the
          // Ready message was lost.
          if (lease.Expected == null && lease.Prepared != null) SendPrepared(lease.Prepared, lease.Token);
        }
        if (lease.Expected == null || Time.unscaledTime < lease.NextAck) continue;
        var target = world.GetZDO(pair.Key);
        if (target == null || !GameState.Same(target.GetByteArray(ZDOVars.s_items), lease.Expected)) continue;
        var chest = Plugin.Instance.Registry.Find(pair.Key); if (chest && !lease.Installed) GameState.Install(chest, lease.Expected); lease.Installed = true; lease.NextAck = Time.unscaledTime + 1f;
        ZPackage r = Packet(); r.Write(lease.Token); r.Write(pair.Key); Send(Server, AppliedRpc, r);
      } catch (Exception e) {
        lease.NextAck = Time.unscaledTime + 2f;
        if (Time.unscaledTime >= lease.NextError) { lease.NextError = Time.unscaledTime + 15f; Plugin.Instance.Error("Chest synchronization is retrying: transaction=" + lease.Token + ", chest=" + pair.Key, e); }
      }
    }
  }
  /// <summary>
  /// The acknowledgement is routed to the foreground transaction or a settling pair with the same
  /// token; unknown tokens are ignored.
  /// </summary>
  private void Applied(long sender, ZPackage p) { if (!ZNet.instance.IsServer() || !Valid(p)) return; long token = p.ReadLong(); ZDOID id = p.ReadZDOID(); Transaction tx; Transaction owner = transaction?.Token == token ? transaction : settling.TryGetValue(token, out tx) ? tx : null; if (owner == null) return; owner.Guard.Applied(token, id.ToString(), sender); }
  /// <summary>
  /// Hands each chest back to its original owner if connected, or to nobody, then releases the
  /// guard and unlocks the pair wherever it lives. A foreground pair that moved nothing advances
  /// the job to its next target.
  /// </summary>
  private void CompleteTransaction(Transaction tx) {
    foreach (var entry in tx.Chests.Values) { var z = world.GetZDO(entry.Id); if (z != null) { ChangeOwner(z, ZNet.instance.IsConnected(entry.OriginalOwner) ? entry.OriginalOwner : 0); world.ForceSendZDO(entry.Id); } }
    tx.Guard.Release(); bool foreground = transaction == tx; if (foreground) transaction = null; else { settling.Remove(tx.Token); foreach (var id in tx.Chests.Keys) settlingChests.Remove(id); }
    if (foreground && tx.Moved == 0) active.Index++; NotifyReleased(tx); if (!foreground) { Plugin.Instance.Warn("Background chest synchronization recovered: transaction=" + tx.Token + ", source=" + tx.Source); SendStatus(tx.Peer, tx.Source, "Chest synchronization finished. Close the distributor again to sort any remaining items."); }
  }
  /// <summary>
  /// Returns only chests the server took over for this pair, clears the transaction, and advances
  /// the job past the current target.
  /// </summary>
  private void AbortTransaction() {
    var tx = transaction; if (tx == null) return;
    tx.Guard.Abort();
    foreach (var entry in tx.Chests.Values) { var z = world.GetZDO(entry.Id); if (entry.Owner == Self && z != null && z.GetOwner() == Self && entry.OriginalOwner != Self) { ChangeOwner(z, ZNet.instance.IsConnected(entry.OriginalOwner) ? entry.OriginalOwner : 0); world.ForceSendZDO(entry.Id); } }
    transaction = null; if (active != null) active.Index++; NotifyReleased(tx);
  }
  private void NotifyReleased(Transaction tx) { foreach (var entry in tx.Chests.Values) { try { ZPackage p = Packet(); p.Write(tx.Token); p.Write(entry.Id); Send(entry.Owner, ReleaseRpc, p); } catch (Exception e) { Plugin.Instance.Error("Release notification deferred to the owner's recovery probe", e); } } }
  /// <summary>
  /// Marks the job busy and queues the current target for the single retry pass; during the retry
  /// pass nothing more is queued.
  /// </summary>
  private void DeferTarget() { active.Busy = true; ZDOID id = active.Targets[active.Index]; if (!active.Retried && !active.Deferred.Contains(id)) active.Deferred.Add(id); }
  /// <summary>
  /// Server side: a probe for a committed pair from the right owner resends Apply and the chest
  /// data. A mismatched copy also raises the recorded ObservedRevision that PumpCommitted compares.
  /// A probe for a token no longer known releases the owner's lease, which clears leases whose
  /// Release message was lost.
  /// </summary>
  private void Probe(long sender, ZPackage p) {
    if (!ZNet.instance.IsServer() || !Valid(p)) return;
    long token = p.ReadLong(); ZDOID id = p.ReadZDOID();
    Transaction owner = transaction?.Token == token ? transaction : settling.TryGetValue(token, out var settled) ? settled : null;
    if (owner != null && owner.Chests.TryGetValue(id, out var entry)) {
      if (entry.Owner != sender) return;
      if (owner.Guard.Phase != LeasePhase.Committed) return;
      uint observed = p.ReadUInt(); if (!p.ReadBool()) entry.ObservedRevision = Math.Max(entry.ObservedRevision, observed);
      ZPackage r = Packet(); r.Write(token); r.Write(id); r.Write(entry.After); Send(sender, ApplyRpc, r); world.ForceSendZDO(id);
    } else { ZPackage r = Packet(); r.Write(token); r.Write(id); Send(sender, ReleaseRpc, r); }
  }
  private void Release(long sender, ZPackage p) {
    if (sender != Server || !Valid(p)) return;
    long token = p.ReadLong(); ZDOID id = p.ReadZDOID();
    // The lease is removed only for the matching token, so a stale Release cannot end a newer
    // lease on the same chest.
    if (local.TryGetValue(id, out var lease) && lease.Token == token) local.Remove(id);
  }
  /// <summary>
  /// Ends the active job, frees its source for new requests and reports the result. The first flag
  /// that applies chooses the message, in the order unknown, busy, complete, no match, blocked by
  /// item data, full. A given reason replaces it, and a moved count is prefixed, for example
  /// "Sorted 12 items. ".
  /// </summary>
  private void FinishJob(string reason = null) {
    if (active == null) return;
    var job = active; queued.Remove(job.Source); active = null;
    string text = job.Unknown ? "Sorting paused because chest data was unavailable. Remaining items stayed in the distributor." : job.Busy ? "Some storage was busy or changing owners. Remaining items stayed in the distributor." : job.Remaining?.Count == 0 ? "Sorting complete." : !job.Matched ? "No nearby chest currently accepts these items." : job.MetadataBlocked ? "Some matching stacks have different item data and cannot be combined. Remaining items stayed in the distributor." : job.Full ? "Matching storage is full. Remaining items stayed in the distributor." : "Sorting complete. Items without an available matching chest stayed in the distributor.";
    if (reason != null) text = reason; if (job.Moved > 0) text = "Sorted " + job.Moved + " items. " + text;
    Plugin.Instance.Trace("Job " + job.Nonce + ": " + job.Moved + " items, " + job.Operations + " batches, " + job.WorkMs.ToString("F2") + " ms active work; largest sampled tick " + job.MaximumTickMs.ToString("F2") + " ms.");
    SendStatus(job.Peer, job.Source, text);
  }
  private void SendStatus(long peer, ZDOID id, string text) { ZPackage p = Packet(); p.Write(id); p.Write(text); Send(peer, ReplyRpc, p); }
  /// <summary>
  /// Client side: status text over 512 characters is ignored. At most 512 chests keep a status, and
  /// a new chest evicts the first enumerated key.
  /// </summary>
  private void Reply(long sender, ZPackage p) { if (sender != Server || !Valid(p)) return; ZDOID id = p.ReadZDOID(); string text = p.ReadString(); if (text.Length > 512) return; if (status.Count >= 512 && !status.ContainsKey(id)) status.Remove(status.Keys.First()); status[id] = text; Plugin.Instance.Message(text); }
  /// <summary>
  /// Destroying a chest fails a pair that has not committed yet; a committed pair is left to finish
  /// settling.
  /// </summary>
  internal void Destroyed(ZDO z) { if (z != null && (transaction?.Chests.ContainsKey(z.m_uid) ?? false) && transaction.Guard.Phase != LeasePhase.Committed) transaction.Failed = true; }
}
