/*
 * Plans moving accepted stacks from a source grid into a destination grid without changing the
 * input lists. Source stacks are visited in row-then-column order. Each one first tops up
 * destination stacks with the same id and fingerprint, then fills free cells in row-major order.
 * The plan is rejected unless per-item totals are unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
namespace HearthSort.Core;
public sealed class Stock { public string Id; public string Fingerprint; public int Quantity; public int Limit; public int X,Y; public Stock Copy()=>(Stock)MemberwiseClone(); }
public sealed class MovePlan { public List<Stock> Source; public List<Stock> Destination; public int Moved; }
public static class Transfer {
 public static MovePlan Plan(IReadOnlyList<Stock> source,IReadOnlyList<Stock> destination,int width,int height,Func<string,bool> accepts,int stackBudget=8,Func<string,int>? destinationLimit=null) {
  // The grid may hold at most 1024 cells, and stackBudget limits how many source stacks may move
  // anything.
  Validate(source); Validate(destination); if(width is<1 or>256||height is<1 or>256||width*height>1024||stackBudget is<1 or>32)throw new InvalidDataException("Invalid transfer bounds.");
  var plan=new MovePlan{Source=source.Select(s=>s.Copy()).ToList(),Destination=destination.Select(s=>s.Copy()).ToList()}; var reserved=new HashSet<int>();
  // Destination stacks must lie inside the grid with one stack per cell, and their cells seed the
  // reserved set.
  foreach(var slot in plan.Destination){if(slot.X>=width||slot.Y>=height||!reserved.Add(slot.Y*width+slot.X))throw new InvalidDataException("Invalid destination slots.");}
  var remainingStacks=stackBudget;
  foreach(var item in plan.Source.OrderBy(s=>s.Y).ThenBy(s=>s.X).ToArray()){ if(!accepts(item.Id))continue; var before=item.Quantity;
   foreach(var slot in plan.Destination){ if(item.Quantity==0)break; if(slot.Id==item.Id&&slot.Fingerprint==item.Fingerprint){var limit=Math.Max(0,slot.Limit-slot.Quantity);var amount=Math.Min(item.Quantity,limit);slot.Quantity+=amount;item.Quantity-=amount;}}
   // For example, 50 items left with a destination limit of 20 fill three free cells with 20, 20
   // and 10. When the grid runs out of free cells, the rest stays in the source stack.
   for(int index=0;item.Quantity>0&&index<width*height;index++){ if(reserved.Contains(index))continue; var slot=item.Copy();slot.Limit=destinationLimit==null?item.Limit:destinationLimit(item.Id); if(slot.Limit is<1 or>65535)throw new InvalidDataException("Invalid destination stack limit."); slot.Quantity=Math.Min(item.Quantity,slot.Limit);slot.X=index%width;slot.Y=index/width;plan.Destination.Add(slot);reserved.Add(index);item.Quantity-=slot.Quantity;}
   // Only a source stack that moved something spends budget, and reaching zero stops the whole
   // plan.
   if(before!=item.Quantity){ plan.Moved=checked(plan.Moved+before-item.Quantity); if(--remainingStacks==0)break; }
  }
  plan.Source.RemoveAll(s=>s.Quantity==0);
  var original=Totals(source.Concat(destination));var after=Totals(plan.Source.Concat(plan.Destination));
  if(original.Count!=after.Count||original.Any(p=>!after.TryGetValue(p.Key,out var value)||value!=p.Value))throw new InvalidDataException("Transfer does not conserve inventory.");
  return plan;
 }
 /// <summary>
 /// Stacks with the same id but different fingerprints are counted separately.
 /// </summary>
 private static Dictionary<string,long> Totals(IEnumerable<Stock> items){var result=new Dictionary<string,long>(StringComparer.Ordinal);foreach(var item in items!){var key=item.Id+"\0"+item.Fingerprint;result.TryGetValue(key,out var q);result[key]=checked(q+item.Quantity);}return result;}
 private static void Validate(IEnumerable<Stock> items){foreach(var item in items!)if(item==null||string.IsNullOrEmpty(item.Id)||string.IsNullOrEmpty(item.Fingerprint)||item.Quantity<=0||item.Quantity>65535||item.Limit<=0||item.Limit>65535||item.X<0||item.Y<0)throw new InvalidDataException("Invalid item stack.");}
}
