using System;
using System.Collections.Generic;
using System.Linq;
namespace TabsTeamfightTactics.Next;
/// <summary>One owned card. The token names this card across saves, the board and the sales view, so it is unique per card.</summary>
public class CardStack { public string UnitId; public int Stars = 1, Count = 1; public string Token = Guid.NewGuid().ToString("N"); }
public class GearInstance { public string DefId; public string Token = Guid.NewGuid().ToString("N"); }
public class Offer { public string UnitId; public int Cost, Stars = 1; public bool Bought; }
public class Reward { public string Kind, Id, Label; public int Amount = 1, Stars = 1; }
public static class Inventory {
 public static List<string> Add(List<CardStack> roster, string id, int stars, ICollection<string> protectedTokens, Action onUpgrade) {
  roster.Add(new CardStack { UnitId = id, Stars = stars }); return Merge(roster, protectedTokens, onUpgrade); }
 /// <summary>
 /// Three unprotected cards of one unit and star become one a star higher, lowest stars first, and
 /// again while any triple is left, so three 2-stars made on the way merge too. The first card of
 /// the triple keeps its token and only changes Stars; the other two are removed and their tokens
 /// returned. Cards carrying gear (protected) never merge, so their gear keeps its holder.
 /// </summary>
 public static List<string> Merge(List<CardStack> roster, ICollection<string> protectedTokens, Action onUpgrade) { var consumed = new List<string>();
  for (;;) {
   var three = roster.Where(c => c.Stars < 5 && (protectedTokens == null || !protectedTokens.Contains(c.Token))).GroupBy(c => (c.UnitId, c.Stars))
    .OrderBy(g => g.Key.Stars).Select(g => g.Take(3).ToList()).FirstOrDefault(g => g.Count == 3);
   if (three == null) return consumed;
   three[0].Stars++;
   foreach (var c in three.Skip(1)) { roster.Remove(c); consumed.Add(c.Token); }
   onUpgrade?.Invoke();
  }
 }
}
public static class StarTierSelection {
 /// <summary>A unit re-placed from the battle snapshot keeps its tier; otherwise the chosen tier while it lasts, then the lowest left.</summary>
 public static int Resolve(int selected, int restored, Func<int, int> remaining) {
  if (restored > 0) return restored;
  if (selected > 0 && remaining(selected) > 0) return selected;
  for (int s = 1; s <= 5; s++) if (remaining(s) > 0) return s;
  return 0; }
}
public static class NativeNames {
 /// <summary>Entity names vary in case and separators between versions, so both sides are flattened before the containment test.</summary>
 public static bool Matches(string entityName, string wanted) { var w = UnitFactionRules.Normal(wanted); return w.Length > 0 && UnitFactionRules.Normal(entityName).Contains(w); }
}
