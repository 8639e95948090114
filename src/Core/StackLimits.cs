/*
 * Maps prefab ids to per-stack quantity limits, with at most 1024 entries, each between 1 and
 * 65535. The indexer throws rather than supplying a limit for an unknown prefab.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
namespace HearthSort.Core;
public sealed class StackLimits { public const int MaximumTypes=1024, MaximumQuantity=65535; private readonly Dictionary<int,int> limits=new();
 public int Count=>limits.Count; public IEnumerable<KeyValuePair<int,int>> Entries=>limits.OrderBy(p=>p.Key);
 public int this[int prefab] { get { if(!limits.TryGetValue(prefab,out var value))throw new InvalidDataException("A prepared stack limit is missing."); return value; } }
 public void Add(int prefab,int limit){ if(limit is<1 or>MaximumQuantity||limits.Count>=MaximumTypes||limits.ContainsKey(prefab))throw new InvalidDataException("Invalid or duplicate prepared stack limit."); limits.Add(prefab,limit); }
 /// <summary>
 /// This is set equality: prefabs {1,1,2} checked against limits for 1 and 2 gives true, while a
 /// missing or extra prefab gives false.
 /// </summary>
 public bool Covers(IEnumerable<int> prefabs){ var values=new HashSet<int>(prefabs); return values.Count==limits.Count&&values.All(limits.ContainsKey); }
}
