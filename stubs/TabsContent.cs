// Stand-in for the host (TABS): plain replacement so the plug-in runs; not the real API.
// The built-in content: factions, units, campaigns and levels, gear items, the ice-arrow projectile, phrase tables.
using System;
using System.Collections.Generic;
using System.Linq;
using BC;
using Landfall.TABS;
using Landfall.TABS.Workshop;
using UnityEngine;

namespace Landfall.TABS
{
    internal static class TabsContent
    {
        // One row per faction: entity name, then units as NAME,native cost,m(elee)/r(anged)[+t transforms at half health][+h mounted],Chinese name.
        static readonly string[] Rows = {
            "TRIBAL|部落|CLUBBER,70,m,棍棒手|PROTECTOR,90,m,护卫者|SPEAR_THROWER,120,r,投矛手|BONE_MAGE,300,r,骨法师|CHIEFTAIN,400,m,酋长|MAMMOTH,2200,m,猛犸象",
            "FARMER|农夫|HALFLING,60,m,半身人|FARMER,80,m,农民|HAY_BALER,140,m,打草工|POTION_SELLER,180,r,药水商|HARVESTER,250,m,收割者|SCARECROW,750,r,稻草人",
            "MEDIEVAL|中世纪|PEASANT,60,m,农奴|SQUIRE,100,m,侍从|ARCHER,140,r,弓箭手|HEALER,180,r,治疗师|CAVALRY,450,mh,骑兵|KNIGHT,500,m,骑士|KING,600,m,国王|CATAPULT,1000,r,投石车",
            "ANCIENT|古代|SHIELD_BEARER,100,m,持盾兵|HOPLITE,180,m,重装步兵|SARISSA,200,m,长枪兵|SNAKE_ARCHER,300,r,蛇弓手|BALLISTA,900,r,弩炮|MINOTAUR,1100,m,牛头人|ZEUS,2000,r,宙斯",
            "VIKING|维京|HEADBUTTER,130,m,头槌手|ICE_ARCHER,220,r,冰霜弓手|BRAWLER,280,m,斗士|BERSERKER,400,m,狂战士|VALKYRIE,520,m,女武神|JARL,850,m,领主|LONGSHIP,1200,r,长船",
            "DYNASTY|王朝|MONK,250,m,武僧|SAMURAI,300,m,武士|FIREWORK_ARCHER,350,r,火箭弓手|NINJA,500,m,忍者|HWACHA,1100,r,火车|DRAGON,6500,r,巨龙",
            "RENAISSANCE|文艺复兴|PAINTER,90,m,画家|SPEARMAN,110,m,长矛兵|BALLOON,120,r,气球人|FENCER,150,m,击剑手|POACHER,160,r,偷猎者|TEACHER,190,r,教师|BALLOON_ARCHER,200,r,热气球弓箭手|MUSKETEER,240,r,火枪手|HALBERD,260,m,长戟兵|JOUSTER,700,m,马上长矛骑士|DA_VINCI_TANK,1600,r,达芬奇坦克",
            "PIRATE|海盗|FLINTLOCK,90,r,燧发枪手|BLUNDERBUSS,160,r,喇叭枪手|HARPOONER,340,r,鱼叉手|CAPTAIN,600,m,船长|CANNON,1150,r,加农炮",
            "SPOOKY|亡灵|SKELETON_WARRIOR,70,mt,骷髅战士|SKELETON_ARCHER,160,r,骷髅弓手|WITCH,420,r,女巫|BANSHEE,650,r,女妖|SKELETON_GIANT,1400,m,骷髅巨人|REAPER,3000,m,死神",
            "WILDWEST|西部|GUNSLINGER,200,r,枪手|DEADEYE,300,r,神枪手|QUICKDRAW,400,r,快枪手",
            "LEGACY|传奇|BOXER,150,m,拳击手|FLAG_BEARER,300,m,旗手|RAPTOR,700,m,迅猛龙|RAPTOR_RIDER,1300,m,迅猛龙骑手",
            "FANTASYGOOD|善|ELF_ARCHER,330,r,精灵弓手|PALADIN,900,m,圣骑士|ANGEL,2400,r,天使",
            "FANTASYEVIL|恶|DARK_PEASANT,100,m,黑暗农民|DARK_KNIGHT,600,m,黑暗骑士|VOID_MONARCH,4000,r,虚空君主",
            "SECRET|神秘|CHICKEN,50,m,小鸡|MUMMY,220,m,木乃伊|TREE_GIANT,5000,m,树巨人|SUPER_PEASANT,7000,m,超级农民",
        };
        // Other languages carry faction names only (same order as Rows); their other phrases fall back to English.
        static readonly Dictionary<Localizer.Language, string> FactionNames = new() {
            [Localizer.Language.LANG_FR] = "Tribal|Fermier|Médiéval|Antique|Viking|Dynastie|Renaissance|Pirate|Effrayant|Far West|Héritage|Bien|Mal|Secret",
            [Localizer.Language.LANG_IT] = "Tribale|Contadino|Medievale|Antico|Vichingo|Dinastia|Rinascimento|Pirata|Spettrale|Selvaggio West|Eredità|Bene|Male|Segreto",
            [Localizer.Language.LANG_DE] = "Stammes|Bauern|Mittelalter|Antike|Wikinger|Dynastie|Renaissance|Piraten|Gruselig|Wilder Westen|Vermächtnis|Gut|Böse|Geheim",
            [Localizer.Language.LANG_ES] = "Tribal|Granjero|Medieval|Antiguo|Vikingo|Dinastía|Renacimiento|Pirata|Espeluznante|Salvaje Oeste|Legado|Bien|Mal|Secreto",
            [Localizer.Language.LANG_PT_BR] = "Tribal|Fazendeiro|Medieval|Antigo|Viking|Dinastia|Renascimento|Pirata|Assustador|Velho Oeste|Legado|Bem|Mal|Secreto",
            [Localizer.Language.LANG_RU] = "Племя|Фермеры|Средневековье|Античность|Викинги|Династия|Ренессанс|Пираты|Жуть|Дикий Запад|Наследие|Добро|Зло|Секрет",
            [Localizer.Language.LANG_JA] = "部族|農民|中世|古代|バイキング|王朝|ルネサンス|海賊|ホラー|西部|レガシー|善|悪|シークレット" };
        // Host UI phrases: key, Chinese, English.
        static readonly string[] UiPhrases = { "CAMPAIGN|战役|Campaign", "START_BATTLE|开始战斗|Start battle", "OBJECTIVE_DEFEAT_ALL|击败所有敌人|Defeat all enemies",
            "MENU|菜单|Menu", "RESUME|继续游戏|Resume", "SETTINGS|设置|Settings", "BACK|返回|Back" };
        // Eight campaigns of six levels, enough for a run to reach stage 8; each budget about 13% above the last.
        static readonly int[] Budgets = { 200, 230, 260, 290, 330, 370, 420, 480, 540, 620, 700, 790, 900, 1000, 1200, 1300, 1500, 1700,
            1900, 2200, 2400, 2800, 3100, 3600, 4000, 4600, 5200, 5900, 6700, 7600, 8600, 9700, 11000, 12000, 14000, 16000,
            18000, 21000, 23000, 26000, 30000, 34000, 38000, 44000, 49000, 56000, 64000, 72000 };
        static readonly string[] Gear = { "WEAPON_MEDIEVAL_SHORTSWORD", "WEAPON_MEDIEVAL_KNIGHTSWORD", "WEAPON_ANCIENT_SHORTBOW", "WEAPON_MEDIEVAL_KINGSWORD", "WEAPON_MEDIEVAL_KNIGHTSHIELD",
            "WEAPON_MEDIEVAL_EXECUTIONER_AXE", "WEAPON_VIKING_JARL_AXE", "WEAPON_RENAISSANCE_CROSSBOW", "WEAPON_LEGACY_LEG_FLAG_RUN", "WEAPON_FARMER_SCYTHE", "WEAPON_LEGACY_LEG_BOXER",
            "WEAPON_LEGACY_LEG_SUPERBOXER_W", "PROP_MEDIEVAL_ARCHER_BELT", "PROP_ANCIENT_BELT001", "PROP_CRUSADER_KNIGHT_CHESTARMOR" };

        public static readonly List<Faction> Factions = new();
        public static readonly List<TABSCampaignAsset> Campaigns = new();
        public static readonly List<MapAsset> Maps = new();
        public static readonly Dictionary<string, string> Chinese = new(), English = new();
        static readonly List<DatabaseEntity> gearEntities = new();
        static GameObject[] items, projectiles;
        static int nextId = 1000;

        static TabsContent()
        {
            var all = new List<UnitBlueprint>();
            for (int f = 0; f < Rows.Length; f++)
            {
                var parts = Rows[f].Split('|');
                var faction = Asset<Faction>("FACTION_" + parts[0], 0); Phrase(faction.Entity.Name, parts[1], Title(parts[0]));
                faction.Units = parts.Skip(2).Select(u => Blueprint(parts[0], u.Split(','))).ToArray();
                all.AddRange(faction.Units); Factions.Add(faction);
                // One map per faction theme, numbered so the medieval one is 05_Lvl1_Medieval_VC.
                var map = ScriptableObject.CreateInstance<MapAsset>(); map.MapName = (f * 2 + 1).ToString("00") + "_Lvl1_" + Title(parts[0]).Replace(" ", "") + "_VC"; map.name = map.MapName; Maps.Add(map);
            }
            // Mod content: the plug-in reads base-game factions only.
            var mod = Asset<Faction>("FACTION_MODDED_VIKING", 7); mod.Units = new[] { Blueprint("MOD_VIKING", "AXEMAN,150,m,斧手".Split(',')) }; Factions.Add(mod);
            foreach (var p in UiPhrases) { var s = p.Split('|'); Phrase(s[0], s[1], s[2]); }
            // Levels rise in budget; the theme cycles through the factions and each level fills its budget from the theme first.
            for (int c = 0; c < Budgets.Length / 6; c++)
            {
                var levels = new List<TABSCampaignLevelAsset>();
                for (int i = c * 6; i < c * 6 + 6; i++)
                {
                    int theme = i % Rows.Length; var level = Asset<TABSCampaignLevelAsset>("LEVEL_" + Rows[theme].Split('|')[0] + "_" + (i + 1).ToString("00"), 0);
                    level.m_budget = Budgets[i]; level.MapAsset = Maps[theme]; level.RedUnits = new TABSCampaignLevelAsset.TABSLayoutUnit[0];
                    // Every enemy army is generated here: up to twelve units, own-theme units
                    // first and then the costliest that still fit the remaining budget. In the
                    // game, campaign levels are authored by hand with fixed enemy armies and
                    // layouts.
                    var blue = new List<UnitBlueprint>(); int left = level.m_budget;
                    while (blue.Count < 12)
                    {
                        var pick = Factions[theme].Units.Concat(all).Where(b => b.cost <= left).OrderByDescending(b => Factions[theme].Units.Contains(b)).ThenByDescending(b => b.cost).FirstOrDefault();
                        if (pick == null) break; blue.Add(pick); left -= (int)pick.cost;
                    }
                    level.BlueUnits = blue.Select((b, k) => new TABSCampaignLevelAsset.TABSLayoutUnit { m_unitBlueprint = b, m_position = new Vector3(8 + k / 4 * 3, 0, (k % 4 - 1.5f) * 3), Rotation = 270, CampaignUnit = true }).ToArray();
                    level.AllowedFactions = Factions.Take(Rows.Length).ToArray(); level.AllowedUnits = all.ToArray();
                    levels.Add(level);
                }
                var campaign = Asset<TABSCampaignAsset>("CAMPAIGN_" + (c + 1), 0); campaign.LevelsInCampaign = levels.ToArray(); Campaigns.Add(campaign);
            }
            foreach (var g in Gear) gearEntities.Add(new DatabaseEntity(g, 0, nextId++) { IconPath = "Icons/" + g });
            gearEntities.Add(new DatabaseEntity("WEAPON_MOD_SWORD", 7, nextId++) { IconPath = "Icons/WEAPON_MOD_SWORD" });
        }

        static string Title(string key) => string.Join(" ", key.Split('_').Select(w => w.Substring(0, 1) + w.Substring(1).ToLowerInvariant()));
        static void Phrase(string key, string zh, string en) { Chinese[key] = zh; English[key] = en; }
        static T Asset<T>(string name, int mod) where T : EntityAsset
        { var a = ScriptableObject.CreateInstance<T>(); a.name = name; a.Entity = new DatabaseEntity(name, mod, nextId++) { IconPath = "Icons/" + name }; return a; }

        static UnitBlueprint Blueprint(string faction, string[] spec)
        {
            var bp = Asset<UnitBlueprint>("UNIT_" + faction + "_" + spec[0], faction.StartsWith("MOD") ? 7 : 0);
            Phrase(bp.Entity.Name, spec[3], Title(spec[0]));
            bp.cost = int.Parse(spec[1]); bp.ranged = spec[2][0] == 'r'; bp.mounted = spec[2].Contains('h');
            // Ranged units trade health for reach; damage and health grow with cost.
            bp.health = bp.ranged ? 40 + bp.cost : 60 + bp.cost * 1.5f; bp.damage = (bp.ranged ? 8 : 10) + bp.cost * (bp.ranged ? .1f : .12f);
            if (spec[2].Contains('t'))
            {
                var next = Asset<UnitBlueprint>(bp.Entity.Name + "_REASSEMBLED", 0);
                next.cost = bp.cost; next.health = bp.health; next.damage = bp.damage * 1.5f; bp.transformInto = next;
            }
            return bp;
        }

        // Gear and projectile objects are prefabs: kept out of every scene, they survive loads and host resets.
        public static GameObject[] Items() => items ??= gearEntities.Select(e => Prefab(e.Name, go => go.AddComponent<CharacterItem>().Entity = e)).ToArray();
        public static GameObject[] Projectiles() => projectiles ??= new[] { Prefab("P_Arrow", go => { }), Prefab("P_IceArrow", go => {
            var hit = new GameObject("Hit"); hit.transform.SetParent(go.transform, false);
            hit.AddComponent<ProjectileHitAddEffect>().EffectPrefab = Prefab("E_IceArrow", e => e.AddComponent<Effect_IceArrow>()).GetComponent<Effect_IceArrow>(); }) };
        static GameObject Prefab(string name, Action<GameObject> fill) { var go = StandIn.Asset(new GameObject(name)); fill(go); return go; }

        static readonly Dictionary<string, Sprite> sprites = new();
        // A generated icon per path, cached so every caller gets the same sprite.
        public static Sprite Icon(string path)
        {
            // Icons here are flat single-colour 32 by 32 textures made on first request. The game
            // shows drawn icon artwork for its units, factions and gear.
            if (string.IsNullOrEmpty(path)) return null;
            if (!sprites.TryGetValue(path, out var s) || !s)
            {
                // A flat colour taken from the path, so different entities get different icons.
                var tex = new Texture2D(32, 32, TextureFormat.RGBA32, false) { name = path }; int h = path.Aggregate(17, (a, ch) => a * 31 + ch);
                tex.SetPixels32(Enumerable.Repeat(new Color32((byte)h, (byte)(h >> 8), (byte)(h >> 16), 255), 32 * 32).ToArray());
                sprites[path] = s = Sprite.Create(tex, new Rect(0, 0, 32, 32), new Vector2(.5f, .5f), 100f, 0u, SpriteMeshType.FullRect);
                s.name = path.Substring(path.LastIndexOf('/') + 1);
            }
            return s;
        }

        /// <summary>
        /// Only the phrases this stub creates exist: unit, faction and level names plus a few menu
        /// keys. The game ships full phrase tables for every language it offers.
        /// </summary>
        public static Dictionary<string, string> Table(Localizer.Language lang)
        {
            if (lang == Localizer.Language.LANG_ZH_CN) return Chinese;
            if (lang == Localizer.Language.LANG_EN_US) return English;
            var names = FactionNames[lang].Split('|');
            return Factions.Take(Rows.Length).Select((f, i) => (f.Entity.Name, names[i])).ToDictionary(x => x.Item1, x => x.Item2);
        }
    }
}

namespace DM
{
    public sealed class ContentDatabase
    {
        static ContentDatabase instance;
        public static ContentDatabase Instance() => instance ??= new ContentDatabase();
        public LandfallContentDatabase LandfallContentDatabase { get; } = new LandfallContentDatabase();
        public IEnumerable<GameObject> GetAllWeapons() => TabsContent.Items().Where(g => g.name.StartsWith("WEAPON_"));
        public IEnumerable<GameObject> GetAllCharacterProps() => TabsContent.Items().Where(g => g.name.StartsWith("PROP_"));
        public IEnumerable<MapAsset> GetAllMapAssetsOrdered() => TabsContent.Maps.OrderBy(m => m.MapName);
    }

    public sealed class LandfallContentDatabase
    {
        public IEnumerable<Faction> GetFactions() => TabsContent.Factions;
        public IEnumerable<TABSCampaignAsset> GetCampaigns() => TabsContent.Campaigns;
        public IEnumerable<GameObject> GetProjectiles() => TabsContent.Projectiles();
    }

    public static class CacheUtil
    {
        // The directly held sprite wins; otherwise the icon is produced from its path.
        public static void GetSpriteIconAsync(Sprite direct, string path, Action<Sprite> done) => done(direct ? direct : TabsContent.Icon(path));
    }
}

public static class Localizer
{
    public enum Language { LANG_EN_US, LANG_FR, LANG_IT, LANG_DE, LANG_ES, LANG_PT_BR, LANG_RU, LANG_JA, LANG_ZH_CN }
    public static Language m_locale = Language.LANG_EN_US;
    static readonly Dictionary<Language, Dictionary<string, string>> tables = new();
    public static Dictionary<string, string> GetLanguage(Language language)
    { if (!tables.TryGetValue(language, out var t)) tables[language] = t = TabsContent.Table(language); return t; }
    // A phrase missing from the current language falls back to the English one, then to its key.
    public static string GetSinglePhrase(string key) => key != null && (GetLanguage(m_locale).TryGetValue(key, out var s) || GetLanguage(Language.LANG_EN_US).TryGetValue(key, out s)) ? s : key;
}
