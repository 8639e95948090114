/*
 * Rewrites serialized item records. Normalize accepts format 109 or 110 and returns a copy,
 * clearing the lowest bit of the last byte for 109. Place re-encodes a record at a new grid
 * position with a new quantity.
 */
using System.IO;
namespace HearthSort.Core;
public static class ItemRecord {
 public const int OutputVersion=110;
 public static bool Supports(int version)=>version is 109 or OutputVersion;
 public static byte[] Normalize(byte[] record,int version) { if(!Supports(version)) throw new InvalidDataException($"Unsupported chest inventory format {version}; supported formats are 109 and 110. Contents were preserved."); if(record==null||record.Length<9) throw new InvalidDataException("Invalid item record."); var result=(byte[])record.Clone(); if(version==109) result[^1]&=unchecked((byte)~1); return result; }
 /// <summary>
 /// The leading Int32 and the byte after the position are copied as they are, and the old position
 /// is replaced. A stored quantity appears only when flag bit 8 is set, so quantity 1 drops it.
 /// Everything after flag 4's optional UInt16 is copied unchanged.
 /// </summary>
 public static byte[] Place(byte[] record,int quantity,int x,int y) { if(record==null||record.Length<9||quantity<1||quantity>65535||x<0||x>255||y<0||y>255) throw new InvalidDataException("Invalid item record placement."); using var ms=new MemoryStream(record,false); using var br=new BinaryReader(ms); using var output=new MemoryStream(); using var bw=new BinaryWriter(output); bw.Write(br.ReadInt32()); br.ReadByte();br.ReadByte(); bw.Write((byte)x);bw.Write((byte)y);bw.Write(br.ReadByte()); var flags=br.ReadByte(); bw.Write((byte)((flags&~8)|(quantity==1?0:8))); if((flags&4)!=0) bw.Write(br.ReadUInt16()); if((flags&8)!=0) br.ReadUInt16(); if(quantity!=1) bw.Write((ushort)quantity); bw.Write(br.ReadBytes(checked((int)(ms.Length-ms.Position)))); bw.Flush(); return output.ToArray(); }
}
