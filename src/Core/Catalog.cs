/*
 * Turns a pipe-separated text catalog into Entry objects, one per line in the form prefab|name|F
 * or S|costs|drops. A bad line does not throw: it adds a readable message to a caller-supplied
 * list and is skipped. Parse splits the text into lines and fields, hands each cost and drop list
 * to TryCosts, and keeps only the first entry for each prefab name. CostCoversDrops compares an
 * entry's cost with its drops by weighting each item through ItemWorth. Default holds a full
 * catalog in the same format.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DvergrBuild.Core
{
    /// <summary>
    /// In the catalog's third field, F maps to BlackForge and S maps to Stonecutter; Parse rejects
    /// any other letter.
    /// </summary>
    public enum Station { BlackForge, Stonecutter }

    public static class Catalog
    {
        /// <summary>
        /// Each entry sits on its own line. The leading and trailing newlines produce empty lines,
        /// which Parse skips without error. Many lines leave the fifth field empty, which gives an
        /// entry with an empty Drops list.
        /// </summary>
        public const string Default =
            "\ndvergrprops_wood_wall|Двергская деревянная стена|F|YggdrasilWood:10,Copper:4|Wood:5,CopperScrap:5\npiece_dvergr_wood_wall|Двергская стена с ригелем|F|YggdrasilWood:20,Copper:10|\npiece_dvergr_wood_door|Двергские ворота|F|YggdrasilWood:8,Copper:8|\ndvergrprops_wood_beam|Двергская балка 6 м|F|YggdrasilWood:6,Copper:2|Wood:1\ndvergrprops_wood_pole|Двергский столб 4 м|F|YggdrasilWood:4,Copper:2|Wood:1,CopperScrap:1\npiece_dvergr_pole|Двергский столб 2 м|F|YggdrasilWood:4,Copper:2|\ndvergrprops_wood_stake|Двергский кол|F|YggdrasilWood:2|Wood:1\ndvergrprops_wood_stakewall|Двергский частокол|F|YggdrasilWood:8,Iron:4|Wood:5\ndvergrprops_wood_floor|Двергский пол 2×2|F|YggdrasilWood:2|\ndvergrprops_wood_stair|Двергская лестница|F|YggdrasilWood:4|\ndvergrtown_stair_corner_wood_left|Двергская угловая лестница|F|YggdrasilWood:5,Copper:2|Wood:3,CopperScrap:3\ndvergrtown_wood_crane|Двергский кран|F|YggdrasilWood:20,Copper:6,Chain:4|Wood:4,CopperScrap:4,Chain:4\ndvergrprops_bed|Двергская кровать (декор)|F|YggdrasilWood:6,Copper:4|Wood:4,CopperScrap:4\ndvergrprops_table|Двергский стол|F|YggdrasilWood:4,Copper:3|Wood:3,CopperScrap:3\ndvergrprops_chair|Двергский стул (декор)|F|YggdrasilWood:2,Copper:3|Wood:3,CopperScrap:3\ndvergrprops_stool|Двергский табурет (декор)|F|YggdrasilWood:2,Copper:3|Wood:3,CopperScrap:3\ndvergrprops_shelf|Двергская полка|F|YggdrasilWood:4,Copper:3|Wood:3,CopperScrap:3\ndvergrprops_banner|Двергский флаг|F|JuteBlue:2|JuteBlue:2\ndvergrprops_curtain|Двергская занавесь|F|JuteBlue:2|JuteBlue:2\ndvergrprops_hooknchain|Двергский крюк на цепи|F|Copper:2,Chain:2|CopperScrap:2,Chain:2\ndvergrprops_lantern|Двергский настенный фонарь|F|Copper:2,SurtlingCore:2|CopperScrap:2,SurtlingCore:2\ndvergrprops_lantern_standing|Двергский малый фонарь|F|Copper:2,SurtlingCore:2|CopperScrap:2,SurtlingCore:2\nblackmarble_2x2x1|Чёрный мрамор 2×2×1|S|BlackMarble:4|\nblackmarble_2x2_enforced|Чёрный мрамор укреплённый 2×2×2|S|BlackMarble:8,Copper:2|\nblackmarble_base_2|Широкий постамент из чёрного мрамора|S|BlackMarble:8|\nblackmarble_column_3|Высокая колонна из чёрного мрамора 8 м|S|BlackMarble:12|\nblackmarble_creep_4x1x1|Чёрный мрамор с плющом 1×4×1|S|BlackMarble:6|\nblackmarble_creep_4x2x1|Чёрный мрамор с плющом 2×4×1|S|BlackMarble:10|\nblackmarble_creep_slope_inverted_1x1x2|Карниз с плющом 1×2|S|BlackMarble:2|\nblackmarble_creep_slope_inverted_2x2x1|Карниз с плющом 2×2|S|BlackMarble:4|\nblackmarble_creep_stair|Ступени с плющом|S|BlackMarble:4|\nblackmarble_floor_large|Пол из чёрного мрамора 8×8|S|BlackMarble:64|\nblackmarble_head01|Бронзовая голова 1|S|Bronze:2|\nblackmarble_head02|Бронзовая голова 2|S|Bronze:2|\nblackmarble_head_big01|Большая мраморная голова 1|S|BlackMarble:8|\nblackmarble_head_big02|Большая мраморная голова 2|S|BlackMarble:8|\nblackmarble_out_2|Широкий карниз из чёрного мрамора|S|BlackMarble:8|\nblackmarble_slope_1x2|Откос из чёрного мрамора|S|BlackMarble:2|\nblackmarble_slope_inverted_1x2|Обратный откос из чёрного мрамора|S|BlackMarble:2|\nblackmarble_stair_corner|Угловые ступени из чёрного мрамора, правые|S|BlackMarble:4|\nblackmarble_stair_corner_left|Угловые ступени из чёрного мрамора, левые|S|BlackMarble:4|\nblackmarble_tile_floor_1x1|Плитка пола из чёрного мрамора 1×1|S|BlackMarble:1|\nblackmarble_tile_floor_2x2|Плитка пола из чёрного мрамора 2×2|S|BlackMarble:2|\nblackmarble_tile_wall_1x1|Плитка стены из чёрного мрамора 1×1|S|BlackMarble:1|\nblackmarble_tile_wall_2x2|Плитка стены из чёрного мрамора 2×2|S|BlackMarble:2|\nblackmarble_tile_wall_2x4|Плитка стены из чёрного мрамора 2×4|S|BlackMarble:4|\nAshlands_Wall_2x2|Стена руин 2×2|S|Grausten:6|\nAshlands_Wall_2x2_top|Стена руин 2×2, верх|S|Grausten:6|\nAshlands_Wall_2x2_edge|Стена руин 2×2, край|S|Grausten:6|\nAshlands_Wall_2x2_edge_top|Стена руин 2×2, край, верх|S|Grausten:6|\nAshlands_Wall_2x2_edge2|Стена руин 2×2, край 2|S|Grausten:6|\nAshlands_Wall_2x2_edge2_top|Стена руин 2×2, край 2, верх|S|Grausten:6|\nAshlands_Wall_2x2_cornerL|Стена руин 2×2, угол левый|S|Grausten:6|\nAshlands_Wall_2x2_cornerL_top|Стена руин 2×2, угол левый, верх|S|Grausten:6|\nAshlands_Wall_2x2_cornerR|Стена руин 2×2, угол правый|S|Grausten:6|\nAshlands_Wall_2x2_cornerR_top|Стена руин 2×2, угол правый, верх|S|Grausten:6|\nAshlands_WallBlock_base|Блок руин 2×2×1|S|Grausten:6|\nAshlands_WallBlock_1x2x2|Блок руин 1×2×2|S|Grausten:6|\nAshlands_Ruins_Wall_Top_wHole|Верх стены руин с проёмом|S|Grausten:12|\nAshlands_Arch1|Арка руин|S|Grausten:8|\nAshlands_Arch2|Большая арка руин|S|Grausten:10|\nAshlands_Ruins_twist_ArchBig|Витая арка руин|S|Grausten:6|Grausten:3\nAshlands_Ruins_twist_PillarBase|Витая колонна руин|S|Grausten:5|Grausten:3\nAshlands_Ruins_twist_PillarBaseSmall|Малая витая колонна руин|S|Grausten:2|Grausten:2\nAshlands_Pillar4|Колонна руин 4 м|S|Grausten:5|Grausten:3\nAshlands_Pillar4_tip|Колонна руин с навершием 6 м|S|Grausten:6|\nAshlands_Pillar4_tip2|Колонна руин с навершием 6 м, вариант 2|S|Grausten:6|\nAshlands_Pillar4_tip3|Колонна руин с навершием 10 м|S|Grausten:8|\nAshlands_PillarBase3_double|Двойное основание колонны|S|Grausten:3|Grausten:3\nAshlands_Boss_Pillar|Огромная колонна руин 8 м|S|Grausten:20|Grausten:8\nAshlands_Floor|Плита пола руин 2×2|S|Grausten:4|\nAshlands_Fortress_Floor|Плита пола крепости 2×2|S|Grausten:4|Stone:3\nAshlands_Ruins_Floor_1point5x1point5|Плита пола руин 1,5×1,5|S|Grausten:2|Grausten:2\nAshlands_Ruins_Floor_3x3|Плита пола руин 3×3|S|Grausten:4|Grausten:2\nAshlands_Ruins_Floor_6x6|Плита пола руин 6×6|S|Grausten:12|Grausten:4\nAshlands_Ruins_TopStone|Камень-навершие руин|S|Grausten:2|Grausten:2\nAshland_Stair|Широкие ступени руин|S|Grausten:10|Stone:5\nAshlands_StairsBroad|Широкая лестница руин|S|Grausten:10|\nAshland_Steepstair|Крутые ступени руин|S|Grausten:5|Grausten:4\nAshlands_Ramp|Пандус руин|S|Grausten:8|\nAshlands_Ruins_Ramp|Пандус руин с обломками|S|Grausten:8|Grausten:4\nAshlands_Ruins_Ramp_Upsidedown|Обратный пандус руин|S|Grausten:8|Grausten:4\n";

        /// <summary>
        /// Returns accepted entries in input order and adds one message to errors for each rejected
        /// line, so errors must be a list whenever a bad line can occur. A null text is read as
        /// empty and yields an empty list with no messages.
        /// </summary>
        public static List<Entry> Parse(string text, List<string> errors)
        {
            var list = new List<Entry>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // Splitting only on LF still handles CRLF text, because the Trim below removes each
            // line's trailing CR.
            foreach (string raw in (text ?? "").Split('\n'))
            {
                string line = raw.Trim();
                // Blank lines and lines starting with # count as comments and add no error
                // message.
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                string[] f = line.Split('|');
                // Requires at least four fields, a non-empty prefab and name, and a station that
                // is exactly F or S after trimming. Any fields after the fifth are ignored.
                if (f.Length < 4 || f[0].Trim() == "" || f[1].Trim() == ""
                    || (f[2].Trim() != "F" && f[2].Trim() != "S"))
                {
                    errors.Add("строка «" + line + "» не разобрана (нужно префаб|название|F или S|стоимость|добыча)");
                    continue;
                }
                // Prefab, name and station are trimmed here. Costs and drops are filled by
                // TryCosts below, into the lists Entry creates up front.
                var e = new Entry { Prefab = f[0].Trim(), Name = f[1].Trim(), Station = f[2].Trim() == "F" ? Station.BlackForge : Station.Stonecutter };
                // Costs must parse and must not be empty; drops must parse but may be empty or
                // missing. For example, 'x|Name|S|Grausten:6|' gives one cost of 6 and no drops,
                // while 'x|Name|S||Stone:1' is rejected because it has no cost.
                if (!TryCosts(f[3], e.Costs) || e.Costs.Count == 0 || !TryCosts(f.Length > 4 ? f[4] : "", e.Drops))
                {
                    errors.Add("строка «" + line + "»: стоимость или добыча не разобраны (нужно Предмет:число,…)");
                    continue;
                }
                // Prefab names are compared ordinally, so names that differ only in case are
                // separate entries. The first occurrence is kept, and each later one is reported
                // and skipped.
                if (!seen.Add(e.Prefab)) { errors.Add("префаб " + e.Prefab + " повторяется"); continue; }
                list.Add(e);
            }
            return list;
        }

        /// <summary>
        /// Adds one Cost for each comma-separated Item:amount pair and returns false at the first
        /// bad pair. Pairs added before the failure stay in into, so the caller must discard the
        /// target list on false. Empty text, and empty pieces between commas, add nothing and
        /// succeed.
        /// </summary>
        private static bool TryCosts(string text, List<Cost> into)
        {
            foreach (string part in text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] kv = part.Trim().Split(':');
                // Rejects a missing or extra colon, an empty item name, a value that does not
                // parse as an invariant-culture int, and any amount below 1. For example,
                // 'Copper:0', 'Copper' and 'Copper:2:3' all fail.
                if (kv.Length != 2 || kv[0].Trim() == "" || !int.TryParse(kv[1].Trim(), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out int n) || n < 1) return false;
                into.Add(new Cost { Item = kv[0].Trim(), Amount = n });
            }
            return true;
        }

        /// <summary>
        /// Returns true when the weighted cost is at least the weighted drops. Example with the
        /// wood wall line: the cost is 10 YggdrasilWood at 1 plus 4 Copper at 1, giving 14. The
        /// drops are 5 Wood at 0.25 plus 5 CopperScrap at 1, giving 6.25, so the result is true.
        /// </summary>
        public static bool CostCoversDrops(Entry e)
        {
            double cost = e.Costs.Sum(c => ItemWorth(c.Item) * c.Amount);
            double drop = e.Drops.Sum(d => ItemWorth(d.Item) * d.Amount);
            return cost >= drop;
        }

        /// <summary>
        /// Gives a fixed weight for each item name, matched case-sensitively. Any name not listed
        /// gets the default weight of 1, the same as most listed materials.
        /// </summary>
        internal static double ItemWorth(string item)
        {
            switch (item)
            {
                case "Wood": return 0.25;
                case "Stone": return 0.25;
                case "CopperScrap": return 1; case "Copper": return 1; case "Chain": return 3;
                case "SurtlingCore": return 3; case "JuteBlue": return 3; case "YggdrasilWood": return 1;
                case "Grausten": return 1; case "BlackMarble": return 1; case "Iron": return 3; case "Bronze": return 2;
                default: return 1;
            }
        }
    }
}
