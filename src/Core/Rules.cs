/*
 * Holds a per-chest acceptance list of item ids, each enabled or disabled, plus a distributor flag
 * that makes the chest accept nothing and refuse new entries. Every change bumps Revision with
 * overflow checking. The list round-trips through a versioned binary form encoded as Base64.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
namespace HearthSort.Core;
public sealed class Rules { public const int MaximumEntries=1024; public long Revision; public bool Distributor; public readonly SortedDictionary<string,bool> Items=new(StringComparer.Ordinal);
 public bool Accepts(string id)=>!Distributor&&Items.TryGetValue(id,out var v)&&v;
 public bool Teach(string id){ ValidateId(id); if(Distributor||Items.ContainsKey(id))return false; if(Items.Count>=MaximumEntries)throw new InvalidDataException("Acceptance list is full."); Items.Add(id,true); Revision=checked(Revision+1); return true; }
 public void Enable(string id,bool enabled){ if(!Items.ContainsKey(id))throw new InvalidDataException("Entry no longer exists."); Items[id]=enabled; Revision=checked(Revision+1); }
 public void Delete(string id){ if(Items.Remove(id))Revision=checked(Revision+1); }
 /// <summary>
 /// The layout is Int32 version 1, Int64 revision, Boolean distributor and Int32 count, then each
 /// id as a length-prefixed UTF-8 string followed by its Boolean. The ordinal sorted dictionary
 /// keeps the output order fixed.
 /// </summary>
 public string Encode(){ using var ms=new MemoryStream(); using var bw=new BinaryWriter(ms,Encoding.UTF8,true); bw.Write(1);bw.Write(Revision);bw.Write(Distributor);bw.Write(Items.Count); foreach(var item in Items){ValidateId(item.Key);bw.Write(item.Key);bw.Write(item.Value);} bw.Flush(); return Convert.ToBase64String(ms.ToArray()); }
 /// <summary>
 /// Null or empty text yields an empty list at revision 0. Anything else must match the layout
 /// exactly, with no duplicate ids and no trailing bytes.
 /// </summary>
 public static Rules Decode(string text){ var rules=new Rules(); if(string.IsNullOrEmpty(text))return rules; if(text.Length>400000)throw new InvalidDataException("Acceptance data too large."); using var ms=new MemoryStream(Convert.FromBase64String(text)); using var br=new BinaryReader(ms,Encoding.UTF8); if(br.ReadInt32()!=1)throw new InvalidDataException("Unsupported acceptance data version."); rules.Revision=br.ReadInt64();rules.Distributor=br.ReadBoolean();var count=br.ReadInt32(); if(rules.Revision<0||count<0||count>MaximumEntries)throw new InvalidDataException("Invalid acceptance data."); for(int i=0;i<count;i++){var id=br.ReadString();ValidateId(id);if(rules.Items.ContainsKey(id))throw new InvalidDataException("Duplicate acceptance entry.");rules.Items.Add(id,br.ReadBoolean());} if(ms.Position!=ms.Length)throw new InvalidDataException("Trailing acceptance data."); return rules; }
 private static void ValidateId(string id){ if(string.IsNullOrWhiteSpace(id)||id.Length>256||id.Any(char.IsControl))throw new InvalidDataException("Invalid item identity."); }
}
