using System.Collections.Generic;
using System.Linq;
namespace TabsTeamfightTactics.Next;
public static partial class GameDatabase {
 /// <summary>
 /// A random unit of one shop cost, null when that tier is empty. Units carrying one of the given
 /// traits (the last battle's, while HiddenRolls lasts) weigh three times as much, so the shop
 /// leans towards the board without closing off the rest of the tier.
 /// </summary>
 public static NativeUnit Draw(System.Random rng, int cost, IEnumerable<string> factions = null) {
  var pool = Units.Where(u => u.Cost == cost).ToList(); if (pool.Count == 0) return null;
  var keys = factions?.ToArray() ?? new string[0];
  var weights = pool.Select(u => keys.Any(u.HasFaction) ? 3 : 1).ToArray();
  int roll = rng.Next(weights.Sum());
  for (int i = 0; i < pool.Count; i++) { roll -= weights[i]; if (roll < 0) return pool[i]; }
  return pool[pool.Count - 1]; }
}
