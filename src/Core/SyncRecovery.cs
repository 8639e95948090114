/*
 * Timing and revision helpers for chest synchronization. Settling starts 8 seconds after commit
 * while fewer than 8 pairs are settling, and a close request expires at the deadline before
 * readiness or busy state is checked.
 */
using System;
using System.IO;
namespace HearthSort.Core;
public enum CloseRequestAction { Wait, Send, Expire }
public static class SyncRecovery { public const int MaximumSettlingPairs=8; public static bool ShouldSettle(float now,float committedAt,int settlingPairs)=>(now-committedAt)>=8f&&settlingPairs>=0&&settlingPairs<MaximumSettlingPairs;
 public static CloseRequestAction CloseRequest(float now,float deadline,bool settingsReady,bool busy)=>now>=deadline?CloseRequestAction.Expire:!settingsReady||busy?CloseRequestAction.Wait:CloseRequestAction.Send;
 /// <summary>
 /// The next revision follows the larger value seen, so (5,7) gives 8.
 /// </summary>
 public static uint NextRevision(uint authoritative,uint observed) { var current=Math.Max(authoritative,observed); if(current==uint.MaxValue) throw new InvalidDataException("Chest revision exhausted; synchronization needs investigation."); return current+1; } }
