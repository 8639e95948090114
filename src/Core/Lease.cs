/*
 * Tracks a two-phase transfer across several chests, each bound to an expected owner id. Prepare
 * must arrive from every owner while Preparing, which moves the lease to Ready. Commit then
 * rechecks all chests, and Applied records each owner's confirmation. Release is allowed once
 * every chest is applied or its owner is disconnected, and Abort is refused after commit.
 */
using System;
using System.Collections.Generic;
namespace HearthSort.Core;
public enum LeasePhase { Preparing, Ready, Committed, Released, Aborted }
public sealed class Lease {
 public readonly long Token; private readonly Dictionary<string,long> owners; public LeasePhase Phase {get;private set;}
 private readonly HashSet<string> prepared=new(),applied=new();
 public Lease(long token,IDictionary<string,long> expectedOwners){ if(token<=0||expectedOwners.Count==0) throw new ArgumentException("Invalid lease."); Token=token; owners=new(expectedOwners); }
 /// <summary>
 /// Prepared is a set, so a repeated Prepare for the same chest does not count twice toward Ready.
 /// </summary>
 public bool Prepare(long token,string chest,long sender,long currentOwner){ if(token!=Token||Phase!=LeasePhase.Preparing||!owners.TryGetValue(chest,out var owner)||sender!=owner||currentOwner!=owner)return false; prepared.Add(chest); if(prepared.Count==owners.Count)Phase=LeasePhase.Ready; return true; }
 public bool Commit(Func<string,long,bool> stillPrepared){ if(Phase!=LeasePhase.Ready||!Every(stillPrepared)) return false; Phase=LeasePhase.Committed; return true; }
 public bool Applied(long token,string chest,long sender){ if(token!=Token||Phase!=LeasePhase.Committed||!owners.TryGetValue(chest,out var owner)||sender!=owner)return false; applied.Add(chest); return true; }
 /// <summary>
 /// A chest whose owner is no longer connected does not block release, even without an Applied
 /// call.
 /// </summary>
 public bool CanRelease(Func<long,bool> connected){ if(Phase!=LeasePhase.Committed)return false; foreach(var x in owners)if(!applied.Contains(x.Key)&&connected(x.Value))return false; return true; }
 public void Release(){ if(Phase!=LeasePhase.Committed) throw new InvalidOperationException(); Phase=LeasePhase.Released; }
 public void Abort(){ if(Phase==LeasePhase.Committed||Phase==LeasePhase.Released) throw new InvalidOperationException("Committed transfers must finish synchronization."); Phase=LeasePhase.Aborted; }
 private bool Every(Func<string,long,bool> predicate){ foreach(var x in owners)if(!predicate(x.Key,x.Value))return false; return true; }
}
