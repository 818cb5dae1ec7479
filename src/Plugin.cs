/*
 * Adds catalog prefabs to the hammer's build menu under their own tab. Awake parses the catalog
 * and, when the plugin is enabled, applies the Harmony patches and subscribes to two Jotunn
 * events. When vanilla prefabs become available, Prepare gives each valid prefab a configured
 * Piece and records it in Prepared, Catalogued and Added. When pieces are registered, AddToHammer
 * makes sure Prepare has run and appends the prepared prefabs to the hammer's table. The nested
 * patches then add the tab, mark reachable pieces as known, log availability, give placement
 * ghosts a collider, block removal of unplaced world copies, and stop DropOnDestroyed drops for
 * player-built copies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using DvergrBuild.Core;
using Jotunn.Managers;
using Jotunn.Utils;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace DvergrBuild
{
    /// <summary>
    /// The plugin depends on Jotunn, and the network attribute tells Jotunn not to enforce that
    /// connecting peers run this plugin or a matching version.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.NotEnforced, VersionStrictness.None)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "elralix.DvergrBuild";
        public const string Name = "Dvergr Build";
        public const string Version = "0.1.6";
        /// <summary>
        /// Display name of the added build-menu tab. DvergrCategory appends it to the menu's name
        /// list, and AddToHammer uses it in its log line.
        /// </summary>
        private const string CategoryName = "Дверги";

        /// <summary>
        /// Assigned in Awake. The static handlers and patches all log through it, so they rely on
        /// Awake having run first.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;

        /// <summary>
        /// Read only once, in Awake. When it is false, nothing is patched or subscribed, so a
        /// changed value takes effect only on the next load.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;

        // пользовательская категория
        internal const Piece.UsageTagFlags DvergrTag = (Piece.UsageTagFlags)(1 << 30);

        /// <summary>
        /// Prefab names that Prepare accepted. The patches use this set to recognise catalog pieces
        /// by prefab name.
        /// </summary>
        internal static readonly HashSet<string> Catalogued = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// The part of Catalogued whose prefabs had no Piece until Prepare added one. NoRuinRemoval
        /// uses it to protect copies of those prefabs that already exist in the world.
        /// </summary>
        internal static readonly HashSet<string> Added = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Parsed catalog, replaced in Awake and read only by Prepare.
        /// </summary>
        private static List<Entry> _entries = new List<Entry>();
        /// <summary>
        /// Prefabs that Prepare fully configured, in catalog order. AddToHammer and LearnQuietly
        /// iterate over this list.
        /// </summary>
        private static readonly List<GameObject> Prepared = new List<GameObject>();
        /// <summary>
        /// Makes Prepare run its body only once, whichever of the two event handlers calls it
        /// first.
        /// </summary>
        private static bool _ready;

        private void Awake()
        {
            Log = Logger;
            // The description becomes the config entry's help text. The value is read only once, a
            // few lines below.
            Enabled = Config.Bind("General", "Enabled", true, "Вкладка «Дверги» в молотке.");

            var notes = new List<string>();
            // Parse trims each line of this verbatim literal and skips its empty first and last
            // lines. Any rejected lines come back in notes.
            _entries = Catalog.Parse(
@"
dvergrprops_wood_wall|Двергская деревянная стена|F|YggdrasilWood:10,Copper:4|Wood:5,CopperScrap:5
piece_dvergr_wood_wall|Двергская стена с ригелем|F|YggdrasilWood:20,Copper:10|
piece_dvergr_wood_door|Двергские ворота|F|YggdrasilWood:8,Copper:8|
dvergrprops_wood_beam|Двергская балка 6 м|F|YggdrasilWood:6,Copper:2|Wood:1
dvergrprops_wood_pole|Двергский столб 4 м|F|YggdrasilWood:4,Copper:2|Wood:1,CopperScrap:1
piece_dvergr_pole|Двергский столб 2 м|F|YggdrasilWood:4,Copper:2|
dvergrprops_wood_stake|Двергский кол|F|YggdrasilWood:2|Wood:1
dvergrprops_wood_stakewall|Двергский частокол|F|YggdrasilWood:8,Iron:4|Wood:5
dvergrprops_wood_floor|Двергский пол 2×2|F|YggdrasilWood:2|
dvergrprops_wood_stair|Двергская лестница|F|YggdrasilWood:4|
dvergrtown_stair_corner_wood_left|Двергская угловая лестница|F|YggdrasilWood:5,Copper:2|Wood:3,CopperScrap:3
dvergrtown_wood_crane|Двергский кран|F|YggdrasilWood:20,Copper:6,Chain:4|Wood:4,CopperScrap:4,Chain:4
dvergrprops_bed|Двергская кровать (декор)|F|YggdrasilWood:6,Copper:4|Wood:4,CopperScrap:4
dvergrprops_table|Двергский стол|F|YggdrasilWood:4,Copper:3|Wood:3,CopperScrap:3
dvergrprops_chair|Двергский стул (декор)|F|YggdrasilWood:2,Copper:3|Wood:3,CopperScrap:3
dvergrprops_stool|Двергский табурет (декор)|F|YggdrasilWood:2,Copper:3|Wood:3,CopperScrap:3
dvergrprops_shelf|Двергская полка|F|YggdrasilWood:4,Copper:3|Wood:3,CopperScrap:3
dvergrprops_banner|Двергский флаг|F|JuteBlue:2|JuteBlue:2
dvergrprops_curtain|Двергская занавесь|F|JuteBlue:2|JuteBlue:2
dvergrprops_hooknchain|Двергский крюк на цепи|F|Copper:2,Chain:2|CopperScrap:2,Chain:2
dvergrprops_lantern|Двергский настенный фонарь|F|Copper:2,SurtlingCore:2|CopperScrap:2,SurtlingCore:2
dvergrprops_lantern_standing|Двергский малый фонарь|F|Copper:2,SurtlingCore:2|CopperScrap:2,SurtlingCore:2
blackmarble_2x2x1|Чёрный мрамор 2×2×1|S|BlackMarble:4|
blackmarble_2x2_enforced|Чёрный мрамор укреплённый 2×2×2|S|BlackMarble:8,Copper:2|
blackmarble_base_2|Широкий постамент из чёрного мрамора|S|BlackMarble:8|
blackmarble_column_3|Высокая колонна из чёрного мрамора 8 м|S|BlackMarble:12|
blackmarble_creep_4x1x1|Чёрный мрамор с плющом 1×4×1|S|BlackMarble:6|
blackmarble_creep_4x2x1|Чёрный мрамор с плющом 2×4×1|S|BlackMarble:10|
blackmarble_creep_slope_inverted_1x1x2|Карниз с плющом 1×2|S|BlackMarble:2|
blackmarble_creep_slope_inverted_2x2x1|Карниз с плющом 2×2|S|BlackMarble:4|
blackmarble_creep_stair|Ступени с плющом|S|BlackMarble:4|
blackmarble_floor_large|Пол из чёрного мрамора 8×8|S|BlackMarble:64|
blackmarble_head01|Бронзовая голова 1|S|Bronze:2|
blackmarble_head02|Бронзовая голова 2|S|Bronze:2|
blackmarble_head_big01|Большая мраморная голова 1|S|BlackMarble:8|
blackmarble_head_big02|Большая мраморная голова 2|S|BlackMarble:8|
blackmarble_out_2|Широкий карниз из чёрного мрамора|S|BlackMarble:8|
blackmarble_slope_1x2|Откос из чёрного мрамора|S|BlackMarble:2|
blackmarble_slope_inverted_1x2|Обратный откос из чёрного мрамора|S|BlackMarble:2|
blackmarble_stair_corner|Угловые ступени из чёрного мрамора, правые|S|BlackMarble:4|
blackmarble_stair_corner_left|Угловые ступени из чёрного мрамора, левые|S|BlackMarble:4|
blackmarble_tile_floor_1x1|Плитка пола из чёрного мрамора 1×1|S|BlackMarble:1|
blackmarble_tile_floor_2x2|Плитка пола из чёрного мрамора 2×2|S|BlackMarble:2|
blackmarble_tile_wall_1x1|Плитка стены из чёрного мрамора 1×1|S|BlackMarble:1|
blackmarble_tile_wall_2x2|Плитка стены из чёрного мрамора 2×2|S|BlackMarble:2|
blackmarble_tile_wall_2x4|Плитка стены из чёрного мрамора 2×4|S|BlackMarble:4|
Ashlands_Wall_2x2|Стена руин 2×2|S|Grausten:6|
Ashlands_Wall_2x2_top|Стена руин 2×2, верх|S|Grausten:6|
Ashlands_Wall_2x2_edge|Стена руин 2×2, край|S|Grausten:6|
Ashlands_Wall_2x2_edge_top|Стена руин 2×2, край, верх|S|Grausten:6|
Ashlands_Wall_2x2_edge2|Стена руин 2×2, край 2|S|Grausten:6|
Ashlands_Wall_2x2_edge2_top|Стена руин 2×2, край 2, верх|S|Grausten:6|
Ashlands_Wall_2x2_cornerL|Стена руин 2×2, угол левый|S|Grausten:6|
Ashlands_Wall_2x2_cornerL_top|Стена руин 2×2, угол левый, верх|S|Grausten:6|
Ashlands_Wall_2x2_cornerR|Стена руин 2×2, угол правый|S|Grausten:6|
Ashlands_Wall_2x2_cornerR_top|Стена руин 2×2, угол правый, верх|S|Grausten:6|
Ashlands_WallBlock_base|Блок руин 2×2×1|S|Grausten:6|
Ashlands_WallBlock_1x2x2|Блок руин 1×2×2|S|Grausten:6|
Ashlands_Ruins_Wall_Top_wHole|Верх стены руин с проёмом|S|Grausten:12|
Ashlands_Arch1|Арка руин|S|Grausten:8|
Ashlands_Arch2|Большая арка руин|S|Grausten:10|
Ashlands_Ruins_twist_ArchBig|Витая арка руин|S|Grausten:6|Grausten:3
Ashlands_Ruins_twist_PillarBase|Витая колонна руин|S|Grausten:5|Grausten:3
Ashlands_Ruins_twist_PillarBaseSmall|Малая витая колонна руин|S|Grausten:2|Grausten:2
Ashlands_Pillar4|Колонна руин 4 м|S|Grausten:5|Grausten:3
Ashlands_Pillar4_tip|Колонна руин с навершием 6 м|S|Grausten:6|
Ashlands_Pillar4_tip2|Колонна руин с навершием 6 м, вариант 2|S|Grausten:6|
Ashlands_Pillar4_tip3|Колонна руин с навершием 10 м|S|Grausten:8|
Ashlands_PillarBase3_double|Двойное основание колонны|S|Grausten:3|Grausten:3
Ashlands_Boss_Pillar|Огромная колонна руин 8 м|S|Grausten:20|Grausten:8
Ashlands_Floor|Плита пола руин 2×2|S|Grausten:4|
Ashlands_Fortress_Floor|Плита пола крепости 2×2|S|Grausten:4|Stone:3
Ashlands_Ruins_Floor_1point5x1point5|Плита пола руин 1,5×1,5|S|Grausten:2|Grausten:2
Ashlands_Ruins_Floor_3x3|Плита пола руин 3×3|S|Grausten:4|Grausten:2
Ashlands_Ruins_Floor_6x6|Плита пола руин 6×6|S|Grausten:12|Grausten:4
Ashlands_Ruins_TopStone|Камень-навершие руин|S|Grausten:2|Grausten:2
Ashland_Stair|Широкие ступени руин|S|Grausten:10|Stone:5
Ashlands_StairsBroad|Широкая лестница руин|S|Grausten:10|
Ashland_Steepstair|Крутые ступени руин|S|Grausten:5|Grausten:4
Ashlands_Ramp|Пандус руин|S|Grausten:8|
Ashlands_Ruins_Ramp|Пандус руин с обломками|S|Grausten:8|Grausten:4
Ashlands_Ruins_Ramp_Upsidedown|Обратный пандус руин|S|Grausten:8|Grausten:4
", notes);

            // Parse problems are logged as warnings even when the plugin is disabled.
            notes.ForEach(n => Log.LogWarning("Дверги: каталог — " + n));

            // When disabled, the catalog is parsed but no prefab is changed and nothing is
            // patched.
            if (!Enabled.Value) return;

            // PatchAll applies every HarmonyPatch class nested in this plugin: the tab, learning,
            // logging, ghost, removal and drop patches.
            new Harmony(Guid).PatchAll();
            // Prepare needs vanilla prefabs to look up stations, items and donors. AddToHammer
            // needs the hammer's table, and it calls Prepare itself in case this event has not
            // fired yet.
            PrefabManager.OnVanillaPrefabsAvailable += Prepare;
            PieceManager.OnPiecesRegistered += AddToHammer;
            Log.LogInfo(Name + " " + Version + " загружен, в каталоге " + _entries.Count + " деталей.");
        }

        /// <summary>
        /// For each entry, the prefab is skipped when it is absent or has no ZNetView. Requirements
        /// are built from the cost items that exist, and an entry left with none is skipped. Each
        /// remaining prefab gets a Piece, added if absent, with DvergrTag, the entry's station and
        /// recoverable resources. It also gets the donor's place effect when it has none of its
        /// own.
        /// </summary>
        private static void Prepare()
        {
            if (_ready) return;
            _ready = true;

            // These are looked up once and any of them may be null. A null station leaves pieces
            // with no crafting station, and a null donor gives them no borrowed effect.
            var forge = PrefabManager.Cache.GetPrefab<CraftingStation>("blackforge");
            var stonecutter = PrefabManager.Cache.GetPrefab<CraftingStation>("piece_stonecutter");
            var donor = PrefabManager.Cache.GetPrefab<Piece>("piece_dvergr_pole");
            var stoneDonor = PrefabManager.Cache.GetPrefab<Piece>("blackmarble_1x1");

            var missing = 0;
            var iconsQueued = 0;
            foreach (var e in _entries)
            {
                var prefab = PrefabManager.Cache.GetPrefab<GameObject>(e.Prefab);
                // Both cases count as missing, produce a warning, and leave the prefab unprepared.
                if (prefab == null || prefab.GetComponent<ZNetView>() == null)
                {
                    missing++;
                    Log.LogWarning("Дверги: префаба " + e.Prefab + " нет в игре — пропущен.");
                    continue;
                }

                var resources = new List<Piece.Requirement>();
                foreach (var c in e.Costs)
                {
                    // Unknown items are skipped with a warning, so a piece can end up with fewer
                    // requirements than its catalog line lists.
                    var item = PrefabManager.Cache.GetPrefab<ItemDrop>(c.Item);
                    if (item == null)
                    {
                        Log.LogWarning("Дверги: предмета " + c.Item + " нет в игре (" + e.Prefab + ").");
                        continue;
                    }
                    // m_recover = true — при сносе ресурсы возвращаются.
                    resources.Add(new Piece.Requirement { m_resItem = item, m_amount = c.Amount, m_recover = true });
                }
                // No known cost item is left, so the entry counts as missing and gets no Piece
                // changes.
                if (resources.Count == 0) { missing++; continue; }

                // У двергского декора строительной части в ассетах нет — даём компонент.
                var piece = prefab.GetComponent<Piece>();
                if (piece == null)
                {
                    piece = prefab.AddComponent<Piece>();
                    // Recorded so that NoRuinRemoval can recognise world copies of these prefabs
                    // later.
                    Added.Add(e.Prefab);
                }
                // Forge entries borrow from the wooden pole and stone entries from the marble
                // block. Either donor may be null.
                var donorFor = e.Station == Station.BlackForge ? donor : stoneDonor;

                // These fields are set on the prefab's own component, so every instance spawned
                // later carries them. The description is cleared, and the tab is chosen by the
                // usage tag, not the category.
                piece.m_name = e.Name;
                piece.m_description = "";
                piece.m_category = 0;
                piece.m_usage = DvergrTag;
                piece.m_craftingStation = e.Station == Station.BlackForge ? forge : stonecutter;
                piece.m_resources = resources.ToArray();
                piece.m_canBeRemoved = true;
                piece.m_enabled = true;
                // Своего эффекта установки нет — берём у донора.
                if (donorFor != null &&
                    (piece.m_placeEffect == null ||
                     piece.m_placeEffect.m_effectPrefabs == null ||
                     piece.m_placeEffect.m_effectPrefabs.Length == 0))
                {
                    // The donor's effect list is assigned by reference, so the piece and the donor
                    // share one EffectList object.
                    piece.m_placeEffect = donorFor.m_placeEffect;
                }

                // The sprite arrives later through the callback, so the icon stays empty until the
                // render finishes.
                if (piece.m_icon == null)
                {
                    // Counted only for the summary log. A piece that already has an icon keeps it
                    // and queues no render.
                    iconsQueued++;
                    // Значка нет — рисуем его по префабу.
                    RenderManager.Instance.EnqueueRender(prefab, sprite => piece.m_icon = sprite);
                }

                // Only prefabs that reached this point are recognised by the patches or added to
                // the hammer.
                Catalogued.Add(e.Prefab);
                Prepared.Add(prefab);
            }

            Log.LogInfo("Дверги: подготовлено " + Prepared.Count +
                        " деталей (из них " + Added.Count + " без строительной части в игре), " +
                        "значков рисуется " + iconsQueued + ", пропущено " + missing + ".");
        }

        /// <summary>
        /// Adds each prepared prefab to the hammer's table only if the table does not already list
        /// it, so a repeated event adds no duplicates.
        /// </summary>
        private static void AddToHammer()
        {
            Prepare();

            // When PieceManager returns no table, falls back to the build table on the hammer item
            // in ObjectDB. If neither lookup finds one, nothing is added and a warning is logged.
            var table = PieceManager.Instance.GetPieceTable("Hammer");
            if (table == null) table = ObjectDB.instance?.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces;
            if (table == null)
            {
                Log.LogWarning("Дверги: таблица молотка не найдена.");
                return;
            }

            var added = 0;
            // Each prepared prefab is checked against the table's current list before it is added,
            // and the logged count includes only new additions.
            foreach (var prefab in Prepared.Where(p => !table.m_pieces.Contains(p)))
            {
                table.m_pieces.Add(prefab);
                added++;
            }
            if (added > 0) Log.LogInfo("Дверги: в молоток добавлено " + added + " деталей (категория «" + CategoryName + "»).");
        }

        // Новая вкладка в меню строительства: тег и название дописываются в конец списков.
        [HarmonyPatch(typeof(ByUsagePieceList), MethodType.Constructor, new[] { typeof(string) })]
        private static class DvergrCategory
        {
            // Harmony field references to the menu list's private tag and name arrays. Postfix
            // assigns new, longer arrays to these fields instead of resizing the old ones.
            private static readonly AccessTools.FieldRef<ByUsagePieceList, Piece.UsageTagFlags[]> Tags =
                AccessTools.FieldRefAccess<ByUsagePieceList, Piece.UsageTagFlags[]>("m_usageTags");
            private static readonly AccessTools.FieldRef<ByUsagePieceList, string[]> Names =
                AccessTools.FieldRefAccess<ByUsagePieceList, string[]>("m_usageTagDisplayNames");

            // Appends the tag and the tab name as one step each, so both arrays stay the same
            // length and the new name sits at the same index as the new tag. If the tag is already
            // present, nothing changes.
            private static void Postfix(ByUsagePieceList __instance)
            {
                if (Tags(__instance).Contains(DvergrTag)) return;
                Tags(__instance) = Tags(__instance).Concat(new[] { DvergrTag }).ToArray();
                Names(__instance) = Names(__instance).Concat(new[] { CategoryName }).ToArray();
                Log.LogInfo("Дверги: категория добавлена в меню строительства (всего категорий " + Tags(__instance).Length + ").");
            }
        }

        // Детали каталога становятся известными без сообщения, как только игрок
        // проходит проверку требований в режиме IsKnown.
        [HarmonyPatch(typeof(PieceTable), "UpdateAvailable")]
        private static class LearnQuietly
        {
            /// <summary>
            /// Harmony field references into Player's private known-stations and known-materials
            /// collections. Only the diagnostic branch below reads them, and Known is not used.
            /// </summary>
            private static readonly AccessTools.FieldRef<Player, HashSet<string>> Known =
                AccessTools.FieldRefAccess<Player, HashSet<string>>("m_knownRecipes");
            private static readonly AccessTools.FieldRef<Player, Dictionary<string, int>> Stations =
                AccessTools.FieldRefAccess<Player, Dictionary<string, int>>("m_knownStations");
            private static readonly AccessTools.FieldRef<Player, HashSet<string>> Materials =
                AccessTools.FieldRefAccess<Player, HashSet<string>>("m_knownMaterial");
            /// <summary>
            /// _calls counts invocations for the diagnostic log. _explained limits that diagnostic
            /// to a single output while the plugin is loaded.
            /// </summary>
            private static int _calls;
            private static bool _explained;

            /// <summary>
            /// Names are added straight to the known set that UpdateAvailable receives, keyed by
            /// the display name Prepare assigned. Two catalog entries with the same name therefore
            /// share one known entry. The check repeats on every call, so a piece is added on the
            /// first call where its IsKnown requirement check passes.
            /// </summary>
            private static void Prefix(HashSet<string> knownRecipies, Player player)
            {
                if (player == null || knownRecipies == null) return;
                // Nothing has been prepared yet, for example when Prepare has not run or every
                // entry was skipped.
                if (Prepared.Count == 0) return;

                var learned = 0;
                foreach (var prefab in Prepared)
                {
                    var piece = prefab.GetComponent<Piece>();
                    if (piece != null && !knownRecipies.Contains(piece.m_name) && player.HaveRequirements(piece, Player.RequirementMode.IsKnown))
                    {
                        knownRecipies.Add(piece.m_name);
                        learned++;
                    }
                }
                _calls++;
                if (learned > 0)
                {
                    Log.LogInfo("Дверги: изучено деталей " + learned + ".");
                }
                else if (!_explained && Prepared.Count(p => !knownRecipies.Contains(p.GetComponent<Piece>().m_name)) > 0)
                {
                    _explained = true;
                    foreach (var prefab in Prepared.Where(p => !knownRecipies.Contains(p.GetComponent<Piece>().m_name)).Take(4))
                    {
                        var piece = prefab.GetComponent<Piece>();
                        var station = piece.m_craftingStation != null ? piece.m_craftingStation.m_name : "нет";
                        // The station counts as known when the piece has none, or when the
                        // player's known-stations keys contain its station name.
                        var stationOk = piece.m_craftingStation == null || Stations(player).ContainsKey(station);
                        // Lists requirement items whose shared name is not among the player's
                        // known materials, written as prefab name with the shared name in
                        // parentheses.
                        var missing = string.Join(",", piece.m_resources
                            .Where(r => r.m_resItem != null && !Materials(player).Contains(r.m_resItem.m_itemData.m_shared.m_name))
                            .Select(r => r.m_resItem.name + "(" + r.m_resItem.m_itemData.m_shared.m_name + ")"));
                        // The list of known stations is cut to its first 12 keys, so the line
                        // stays short.
                        Log.LogInfo(
                            "Дверги: " + prefab.name + " не изучена — enabled=" + piece.m_enabled +
                            ", станция " + station + " известна=" + stationOk + ", неизвестные материалы [" + missing + "]; " +
                            "известных станций " + Stations(player).Count + ": " +
                            string.Join(",", Stations(player).Keys.Take(12)) + "; вызов №" + _calls + ".");
                    }
                }
            }
        }

        // Журнал: сколько наших деталей в таблице и сколько из них доступно игроку.
        [HarmonyPatch(typeof(ByUsagePieceList), "UpdateAvailableTags")]
        private static class CountAvailable
        {
            /// <summary>
            /// Starts at -1 so the first call always logs. After that, a line is logged only when
            /// the count of our available pieces changes.
            /// </summary>
            private static int _last = -1;
            private static void Postfix(PieceTable pieceTable)
            {
                // Available pieces are recognised by the DvergrTag bit, and table entries by
                // prefab name in Catalogued. The counts differ while the player cannot yet use
                // some catalog pieces.
                var ourAvailable = pieceTable.m_availablePieces.Count(p => p != null && (p.m_usage & DvergrTag) != 0);
                var ourInTable = pieceTable.m_pieces.Count(p => p != null && Catalogued.Contains(p.name));
                if (ourAvailable != _last)
                {
                    _last = ourAvailable;
                    Log.LogInfo("Дверги: в таблице " + pieceTable.name + " наших деталей " + ourInTable + ", доступных игроку " + ourAvailable + ", всего доступно " + pieceTable.m_availablePieces.Count + ".");
                }
            }
        }

        // Строительный призрак без сплошного выпуклого коллайдера получает один BoxCollider
        // по общему объёму видимых рендереров.
        [HarmonyPatch(typeof(Player), "SetupPlacementGhost")]
        private static class GhostCollider
        {
            /// <summary>
            /// Harmony field reference to the player's private placement-ghost object.
            /// </summary>
            private static readonly AccessTools.FieldRef<Player, GameObject> Ghost =
                AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");

            /// <summary>
            /// Does nothing for ghosts outside the catalog, or for ghosts that already have an
            /// enabled, non-trigger collider that is not a concave MeshCollider.
            /// </summary>
            private static void Postfix(Player __instance)
            {
                var ghost = Ghost(__instance);
                if (ghost == null || !Catalogued.Contains(Utils.GetPrefabName(ghost))) return;
                // Сплошной выпуклый коллайдер уже есть — ничего не меняем.
                if (ghost.GetComponentsInChildren<Collider>().Any(c =>
                    c.enabled && !c.isTrigger && (!(c is MeshCollider m) || m.convex))) return;

                // Only enabled renderers on active objects count, so hidden parts do not enlarge
                // the box. With no such renderer, no collider is added.
                var renderers = ghost.GetComponentsInChildren<Renderer>().Where(r => r.enabled && r.gameObject.activeInHierarchy).ToArray();
                if (renderers.Length == 0) return;

                // Starts from the first renderer's world-space, axis-aligned bounds and grows them
                // to cover every other renderer.
                var bounds = renderers[0].bounds;
                foreach (var r in renderers.Skip(1)) bounds.Encapsulate(r.bounds);

                // The box centre is converted into the ghost's local space. The size is divided by
                // the ghost's world scale, with each axis clamped to at least 0.001 so it never
                // divides by zero. Example: bounds 4 m wide on a ghost scaled 2 give a local size
                // of 2, which the scale turns back into 4 m.
                var box = ghost.AddComponent<BoxCollider>();
                box.center = ghost.transform.InverseTransformPoint(bounds.center);
                var scale = ghost.transform.lossyScale;
                box.size = new Vector3(
                    bounds.size.x / Mathf.Max(0.001f, scale.x),
                    bounds.size.y / Mathf.Max(0.001f, scale.y),
                    bounds.size.z / Mathf.Max(0.001f, scale.z));
            }
        }

        // Детали, которым строительная часть дана нами и которые поставил не игрок, —
        // часть древней постройки: разобрать их нельзя.
        [HarmonyPatch(typeof(Player), "CheckCanRemovePiece")]
        private static class NoRuinRemoval
        {
            /// <summary>
            /// Refuses removal, shows a centred message, and sets __result to false while skipping
            /// the original method. This applies only to pieces not placed by a player whose prefab
            /// got its Piece from Prepare. Player-placed pieces and all other pieces go through the
            /// normal check.
            /// </summary>
            private static bool Prefix(Piece piece, ref bool __result)
            {
                if (piece == null || piece.IsPlacedByPlayer() || !Added.Contains(Utils.GetPrefabName(piece.gameObject))) return true;
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "Это часть древней постройки — разобрать нельзя.");
                __result = false;
                return false;
            }
        }

        // Поставленные игроком детали каталога не дают дропа от DropOnDestroyed.
        [HarmonyPatch(typeof(DropOnDestroyed), "OnDestroyed")]
        private static class NoDoubleDrop
        {
            /// <summary>
            /// Returning false skips DropOnDestroyed for player-placed catalog pieces. Copies not
            /// placed by a player, and pieces outside the catalog, keep their normal drops.
            /// </summary>
            private static bool Prefix(DropOnDestroyed __instance)
            {
                var piece = __instance.GetComponent<Piece>();
                return piece == null || !piece.IsPlacedByPlayer() || !Catalogued.Contains(Utils.GetPrefabName(__instance.gameObject));
            }
        }
    }
}
