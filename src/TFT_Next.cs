/*
 * Builds a static catalog of base-game units, factions and campaign levels from the game's content
 * database, and serves icons and localized names from it. Load fills Units, Factions and Levels
 * once; after that Ready is true and later calls return at once. Icons arrive through async
 * callbacks, so FactionIcons, each unit's Icon and GearIcons can fill after Load returns, and
 * TraitIcon and the icon callbacks retry class-icon lookups. ShopDraw picks a cost tier by weight
 * among tiers that hold at least one unit, then passes that tier to Draw.
 */
using System.Linq;
namespace TabsTeamfightTactics.Next;
// Native units come from the game's factions and campaign levels, not handwritten scenes.
public sealed class NativeUnit { public string Id, Name, Faction; public int Cost, NativeCost; public Landfall.TABS.UnitBlueprint Blueprint; public UnityEngine.Sprite Icon; string[] factionKeys, traitKeys;
 /// <summary>
 /// Until set, FactionKeys is a one-element array of Faction, and TraitKeys falls back to
 /// FactionKeys, so HasFaction still checks the primary faction on a unit built without keys.
 /// </summary>
 public string[] FactionKeys { get => factionKeys ?? new[] { Faction }; set => factionKeys = value; }
 public string[] TraitKeys { get => traitKeys ?? FactionKeys; set => traitKeys = value; }
 /// <summary>
 /// Load sets TraitKeys to faction keys plus class keys, so a class key also counts as a match
 /// here.
 /// </summary>
 public bool HasFaction(string key) => System.Array.IndexOf(TraitKeys, key) >= 0;
 public string[] ClassKeys = System.Array.Empty<string>(); }
public static partial class GameDatabase {
 public static readonly System.Collections.Generic.List<NativeUnit> Units = new(); public static readonly System.Collections.Generic.List<Landfall.TABS.Workshop.TABSCampaignLevelAsset> Levels = new(); public static readonly System.Collections.Generic.Dictionary<string, Landfall.TABS.Faction> Factions = new(); public static readonly System.Collections.Generic.Dictionary<string, UnityEngine.Sprite> FactionIcons = new(); static readonly System.Collections.Generic.Dictionary<string, UnityEngine.Sprite> GearIcons = new(); static readonly GearThumbnail[] GearThumbnails = { new("sword", new[] { "WEAPON_MEDIEVAL_SHORTSWORD", "WEAPON_MEDIEVAL_KNIGHTSWORD" }, "Shortsword", "KnightSword"), new("bow", new[] { "WEAPON_ANCIENT_SHORTBOW" }, "ShortBow", "Bow_Snake"), new("belt", new[] { "PROP_MEDIEVAL_ARCHER_BELT", "PROP_ANCIENT_BELT001" }, "CP_Medieval_Archer_Belt", "CP_Ancient_Belt001"), new("deathblade", new[] { "WEAPON_MEDIEVAL_KINGSWORD" }, "KingSword"), new("warmog", new[] { "WEAPON_MEDIEVAL_KNIGHTSHIELD", "WEAPON_MEDIEVAL_KNIGHTSHIELDNEW" }, "KnightShield", "KnightShieldNew"), new("giantslayer", new[] { "WEAPON_MEDIEVAL_EXECUTIONER_AXE", "WEAPON_VIKING_JARL_AXE" }, "Executioner_Axe", "Jarl_Axe"), new("rfc", new[] { "WEAPON_RENAISSANCE_CROSSBOW", "WEAPON_ANCIENT_SHORTBOW" }, "Crossbow", "ShortBow"), new("zeke", new[] { "WEAPON_LEGACY_LEG_FLAG_RUN" }, "Leg_Flag_Run", "Leg_Flag_Stay"), new("scythe", new[] { "WEAPON_FARMER_SCYTHE" }, "Scythe"), new("glove", new[] { "WEAPON_LEGACY_LEG_BOXER" }, "Leg_Boxer"), new("bloodthirster", new[] { "WEAPON_MEDIEVAL_KINGSWORD" }, "KingSword"), new("stoneplate", new[] { "PROP_CRUSADER_KNIGHT_CHESTARMOR" }, "CP_Crusader_Knight_ChestArmor"), new("dragonfist", new[] { "WEAPON_LEGACY_LEG_SUPERBOXER_W" }, "Leg_SuperBoxer_W") };
 // Prefer the shared UI atlas; fall back to a throttled search of loaded sprites.
 public static UnityEngine.Sprite CoinIcon { get {
   // The atlas is checked on every get, ahead of the cached sprite.
   var atlas = UiAssets.Get("ui_Money1"); if (atlas != null) return atlas;
   // Unity's bool conversion treats a destroyed sprite as missing. While no sprite is found, the
   // full scan below runs at most once per second of unscaled time.
   if (coinIcon || UnityEngine.Time.unscaledTime < nextCoinProbe) return coinIcon;
   nextCoinProbe = UnityEngine.Time.unscaledTime + 1;
   var all = UnityEngine.Resources.FindObjectsOfTypeAll<UnityEngine.Sprite>();
   // "Icon_Money1" is preferred; "UI_Money1" is tried only when no sprite has the first name.
   coinIcon = all.FirstOrDefault(s => s && s.name == "Icon_Money1") ?? all.FirstOrDefault(s => s && s.name == "UI_Money1");
   return coinIcon; } }
 static UnityEngine.Sprite coinIcon; static float nextCoinProbe;
 // Gear art lives in the shared atlas (gear_<id>); the per-id map is the fallback.
 public static UnityEngine.Sprite GearIcon(string id) { if (id == null) return null; id = id.Replace("radiant_", "");
  var atlas = UiAssets.Get("gear_" + id); if (atlas != null) return atlas;
  // GearIcons is filled by LoadGearIcons. A cached sprite that has since been destroyed returns
  // null.
  return GearIcons.TryGetValue(id, out var icon) && icon ? icon : null; }
 /// <summary>
 /// A class key with no live icon triggers a rescan of the units before the lookup.
 /// </summary>
 public static UnityEngine.Sprite TraitIcon(string key) { if (ClassRules.IsClass(key) && (!FactionIcons.TryGetValue(key, out var classIcon) || !classIcon)) RefreshClassIcons();
  return key != null && FactionIcons.TryGetValue(key, out var icon) ? icon : null; }
 /// <summary>
 /// Mod id 0 and id 42 give "0:42". Units and levels are deduplicated by this string.
 /// </summary>
 public static bool Ready => Units.Count > 0 && Levels.Count > 0; public static string Id(Landfall.TABS.DatabaseID id) => id.m_modID + ":" + id.m_ID;
 /// <summary>
 /// If the localizer returns an empty string or throws, the raw name is returned.
 /// </summary>
 public static string Local(string name) { try { var s = Localizer.GetSinglePhrase(name); return string.IsNullOrEmpty(s) ? name : s; } catch { return name; } }
 public static string FactionKey(string name) { var n = (name ?? "").ToUpperInvariant();
  // Markers are checked in array order and the first substring hit wins. "FACTION_MEDIEVAL" gives
  // "medieval", and a name containing both FARM and MEDIEVAL gives "farmer". A name with no marker
  // returns "", which Load uses to skip the faction.
  var markers = new[] { "TRIBAL", "FARM", "MEDIEVAL", "ANCIENT", "VIKING", "ASIA", "DYNASTY", "RENAISSANCE", "PIRATE", "HALLOWEEN", "SPOOKY", "WILDWEST", "WESTERN", "LEGACY", "FANTASYGOOD", "FANTASYEVIL", "SECRET" };
  // This array runs parallel to markers, so several markers share a key: ASIA and DYNASTY both
  // give "dynasty".
  var keys = new[] { "tribal", "farmer", "medieval", "ancient", "viking", "dynasty", "dynasty", "renaissance", "pirate", "spooky", "spooky", "wildwest", "wildwest", "legacy", "good", "evil", "secret" };
  for (var i = 0; i < markers.Length; i++) if (n.Contains(markers[i])) return keys[i]; return ""; }
 /// <summary>
 /// Class keys take their names from ClassCatalog, and known faction keys from the fixed names
 /// table. Any other key falls back to the stored game faction's localized name, or to the key
 /// itself.
 /// </summary>
 public static string FactionName(string key) { if (ClassRules.IsClass(key)) return UiText.Text(ClassCatalog.Name(key));
  var keys = new[] { "tribal", "farmer", "medieval", "ancient", "viking", "dynasty", "renaissance", "pirate", "spooky", "wildwest", "legacy", "good", "evil", "secret" };
  var names = new[] { "部落", "农夫", "中世纪", "古代", "维京", "王朝", "文艺复兴", "海盗", "亡灵", "西部", "传奇", "善", "恶", "神秘" };
  var i = System.Array.IndexOf(keys, key); if (i >= 0) return UiText.Text(names[i]);
  return Factions.TryGetValue(key, out var f) && f != null && f.Entity != null ? Local(f.Entity.Name) : key; }
 /// <summary>
 /// This re-localizes names in place. A unit without a blueprint entity keeps its current name.
 /// </summary>
 public static void RefreshLocalizedNames() { foreach (var u in Units) if (u.Blueprint != null && u.Blueprint.Entity != null) u.Name = Local(u.Blueprint.Entity.Name); }
 /// <summary>
 /// For each class key lacking a live icon, this borrows the loaded icon of the first unit that
 /// ClassCatalog marks as that class's icon source. Units whose icon has not arrived yet are still
 /// chosen but leave the key unset.
 /// </summary>
 static void RefreshClassIcons() { foreach (var key in ClassRules.Keys)
   if (!FactionIcons.TryGetValue(key, out var icon) || !icon) { var unit = Units.FirstOrDefault(u => u.Blueprint != null && u.Blueprint.Entity != null && ClassCatalog.IsIconSource(key, u.Blueprint.Entity.Name)); if (unit != null && unit.Icon) FactionIcons[key] = unit.Icon; } }
 /// <summary>
 /// FactionIcons is not cleared here, so icons from an earlier partial load survive.
 /// </summary>
 public static void Load() { if (Ready) return;
  var db = DM.ContentDatabase.Instance().LandfallContentDatabase; var seenUnits = new System.Collections.Generic.HashSet<string>();
  Units.Clear(); Factions.Clear(); Levels.Clear();
  foreach (var faction in db.GetFactions()) {
   // Mod content (m_modID above 0) is skipped.
   if (faction == null || faction.Entity == null || faction.Entity.GUID.m_modID > 0) continue;
   string key = FactionKey(faction.Entity.Name); if (key == "") continue;
   // The first faction per key is stored. Later factions with the same key still add their units
   // below.
   if (!Factions.ContainsKey(key)) { Factions[key] = faction;
    try { faction.Entity.GetSpriteIconAsync(s => FactionIcons[key] = s); } catch (System.Exception e) { MainPlugin.Log.LogDebug("Faction icon pending: " + e.Message); }
   }
   if (faction.Units != null) foreach (var bp in faction.Units) {
    // Zero-cost blueprints are skipped. seenUnits keeps each unit only under the first faction
    // that lists it.
    if (bp == null || bp.Entity == null || bp.GetUnitCost(true) == 0) continue;
    string id = Id(bp.Entity.GUID); if (!seenUnits.Add(id)) continue;
    // The cost is clamped to int.MaxValue before the cast so it cannot wrap. NativeCost keeps that
    // value, and Cost is converted by Rules.Price.
    var u = new NativeUnit { Id = id, Blueprint = bp, Name = Local(bp.Entity.Name), Faction = key, NativeCost = (int)System.Math.Min(int.MaxValue, bp.GetUnitCost(true)), Cost = Rules.Price((int)System.Math.Min(int.MaxValue, bp.GetUnitCost(true))) };
    u.FactionKeys = UnitFactionRules.Resolve(bp.Entity.Name, key);
    u.ClassKeys = ClassRules.Resolve(bp.Entity.Name);
    // Faction keys come first, then class keys, with duplicates dropped.
    u.TraitKeys = u.FactionKeys.Concat(u.ClassKeys).Distinct().ToArray(); Units.Add(u);
    // Each unit icon arrival retries class icons, since classes borrow unit icons.
    try { bp.Entity.GetSpriteIconAsync(s => { u.Icon = s; RefreshClassIcons(); }); } catch (System.Exception e) { MainPlugin.Log.LogDebug("Icon pending: " + e.Message); }
   }
  }
  // This call covers icons already delivered; later ones trigger the same call from their
  // callbacks.
  RefreshClassIcons(); var seenLevels = new System.Collections.Generic.HashSet<string>();
  foreach (var cam in db.GetCampaigns()) if (cam != null && cam.LevelsInCampaign != null)
   foreach (var l in cam.LevelsInCampaign) if (l != null && l.Entity != null && l.Entity.GUID.m_modID <= 0 && l.BlueUnits?.Length > 0 && seenLevels.Add(Id(l.Entity.GUID))) Levels.Add(l);
  // Levels are sorted by ascending budget; see Budget for levels without one.
  Levels.Sort((a, b) => Budget(a).CompareTo(Budget(b)));
  // A thumbnail failure is logged and does not abort Load.
  try { LoadGearIcons(); } catch (System.Exception e) { MainPlugin.Log.LogWarning("Native equipment thumbnails unavailable: " + e.Message); }
  MainPlugin.Log.LogInfo("Native database ready: " + Units.Count + " units, " + Levels.Count + " campaign encounters.");
 }
/// <summary>
/// Base-game weapons and props are gathered, and loaded sprites are snapshotted once and shared by
/// every spec.
/// </summary>
static void LoadGearIcons() { var cdb = DM.ContentDatabase.Instance(); var items = cdb.GetAllWeapons().Concat(cdb.GetAllCharacterProps()).Where(g => g).Select(g => g.GetComponent<Landfall.TABS.CharacterItem>()).Where(i => i && i.Entity != null && !(i.Entity.GUID.m_modID > 0)).ToArray(); var sprites = UnityEngine.Resources.FindObjectsOfTypeAll<UnityEngine.Sprite>(); foreach (var spec in GearThumbnails) LoadGearThumbnail(spec, items, sprites, 0); }
static void LoadGearThumbnail(GearThumbnail spec, Landfall.TABS.CharacterItem[] items, UnityEngine.Sprite[] sprites, int candidate) {
 // Once entity candidates run out, the spec's sprite names are searched in the snapshot. For
 // "rfc", that order is the crossbow entity, the shortbow entity, then sprite "Crossbow", then
 // "ShortBow".
 if (candidate >= spec.Entities.Length) { foreach (var name in spec.Sprites) { var sprite = sprites.FirstOrDefault(s => s && s.name == name); if (sprite) { GearIcons[spec.Id] = sprite; return; } } MainPlugin.Log.LogWarning("Native equipment thumbnail missing: " + spec.Id); return; }
 // Entity names match case-insensitively.
 var item = items.FirstOrDefault(i => string.Equals(i.Entity.Name, spec.Entities[candidate], System.StringComparison.OrdinalIgnoreCase));
 if (item == null) { LoadGearThumbnail(spec, items, sprites, candidate + 1); return; }
 // A direct sprite wins. With no path, the next candidate is tried.
 try { var direct = item.Entity.GetSpriteIcon(); if (direct) { GearIcons[spec.Id] = direct; return; } var path = item.Entity.GetSpriteIconPath(); if (string.IsNullOrEmpty(path)) { LoadGearThumbnail(spec, items, sprites, candidate + 1); return; }
  // An async miss advances to the next candidate from inside the callback.
  DM.CacheUtil.GetSpriteIconAsync(direct, path, sprite => { if (sprite) GearIcons[spec.Id] = sprite; else LoadGearThumbnail(spec, items, sprites, candidate + 1); }); }
 catch (System.Exception e) { MainPlugin.Log.LogDebug("Equipment icon pending: " + spec.Id + " " + e.Message); LoadGearThumbnail(spec, items, sprites, candidate + 1); }
}
 /// <summary>
 /// Id keys GearIcons; Entities are tried in order, and Sprites are fallback sprite names.
 /// </summary>
 sealed class GearThumbnail(string id, string[] entities, params string[] sprites) { public string Id = id; public string[] Entities = entities, Sprites = sprites; }
 /// <summary>
 /// A non-positive budget becomes 999999, so those levels sort last.
 /// </summary>
 public static int Budget(Landfall.TABS.Workshop.TABSCampaignLevelAsset l) => l.m_budget > 0 ? l.m_budget : 999999;
 public static NativeUnit Find(string id) => Units.FirstOrDefault(x => x.Id == id);
 /// <summary>
 /// Names are tried in the order given. The first name with any match returns its cheapest unit by
 /// NativeCost.
 /// </summary>
 public static NativeUnit Match(params string[] names) { foreach (var n in names) { var hit = Units.Where(x => NativeNames.Matches(x.Blueprint.Entity.Name, n)).OrderBy(x => x.NativeCost).FirstOrDefault(); if (hit != null) return hit; } return null; }
 /// <summary>
 /// This returns the first level in budget order on that map, or null.
 /// </summary>
 public static Landfall.TABS.Workshop.TABSCampaignLevelAsset Medieval() => Levels.FirstOrDefault(x => x.MapAsset && x.MapAsset.MapName == "05_Lvl1_Medieval_VC");
 /// <summary>
 /// The level is capped at 40, with +1 for the augment. Only tiers holding a unit at that Cost add
 /// weight, so with weights 0.5 and 0.3 on the only populated tiers, total is 0.8 and a roll of 0.6
 /// falls through tier 1 (0.1 left) and lands on tier 2.
 /// </summary>
 public static NativeUnit ShopDraw(System.Random rng, RunData run) { var tiers = new[] { 1, 2, 3, 4, 5, 6, 10, 20, 999 }; var w = Rules.ShopWeights(System.Math.Min(40, run.Level + (run.Augments.Contains("high_end_shopping") ? 1 : 0))); double total = 0; for (int i = 0; i < tiers.Length; i++) if (Units.Any(u => u.Cost == tiers[i])) total += w[i]; double roll = rng.NextDouble() * total;
  // LastFactions is passed only while HiddenRolls is positive.
  for (int i = 0; i < tiers.Length; i++) if (Units.Any(u => u.Cost == tiers[i])) { roll -= w[i]; if (roll <= 0) return Draw(rng, tiers[i], run.HiddenRolls > 0 ? run.LastFactions : null); }
  // This is reached when no tier holds units, or when rounding leaves the roll above zero.
  return Draw(rng, 1, null); }
}
/// <summary>
/// SelfHealInterval defaults to 2; every other number defaults to 0.
/// </summary>
public class GearDef { public string Id, Name, Description, RecipeA, RecipeB, Ability, Effect; public bool Component, Radiant; public float HealthFlat, DamagePercent, HastePercent, Lifesteal, HealPercent, MovePercent, RangePercent, HealthPercent, RangeFlat, TeamHealDamageRatio, TeamHealPercent, TeamHealInterval, AttackHastePerStack; public int ProcEvery; public float SelfHealInterval = 2; }
