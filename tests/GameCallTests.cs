/*
 * Drives the patched game methods through the same calls the game makes, on the world shared by
 * the "Host" collection. The tests cover the build-menu tab, learning catalogue pieces once their
 * station and materials are known, logging the available count, ghost colliders, refusing to
 * dismantle world copies and suppressing drops from player-placed pieces. Printed output is
 * checked through Output.Of. The tests share one world, so changes made here to its prefabs stay
 * for later tests.
 */
using System.Collections.Generic;
using System.Linq;
using DvergrBuild;
using Example;
using HarmonyLib;
using UnityEngine;
using Xunit;

/// <summary>The game's calls into the patched methods, on the loaded world.</summary>
[Collection("Host")]
public class GameCallTests
{
    private readonly World W;

    public GameCallTests(Loaded loaded) => W = loaded.World;

    private static (float, float, float) Of(Vector3 v) => (v.x, v.y, v.z);

    [Fact]
    public void Each_build_menu_gets_one_Dvergr_tab()
    {
        // The tab arrays are private, so Harmony's field-ref accessors read them. The check runs
        // on two separate menus to show that each constructor adds the "Дверги" tag exactly once,
        // at the end, even after the second registration.
        var tags = AccessTools.FieldRefAccess<ByUsagePieceList, Piece.UsageTagFlags[]>("m_usageTags");
        var names = AccessTools.FieldRefAccess<ByUsagePieceList, string[]>("m_usageTagDisplayNames");
        foreach (var menu in new[] { new ByUsagePieceList("Молоток"), new ByUsagePieceList("Молоток") })
        {
            Assert.Equal(4, tags(menu).Length);
            Assert.Equal((Plugin.DvergrTag, "Дверги"), (tags(menu).Last(), names(menu).Last()));
            Assert.Single(tags(menu), Plugin.DvergrTag);
            Assert.Equal(4, names(menu).Length);
        }
    }

    [Fact]
    public void Pieces_whose_station_and_materials_are_known_are_learned_quietly()
    {
        var player = new GameObject("Player").AddComponent<Player>();
        // With nothing known, four catalogue pieces each log why they are not learned. A second
        // call logs no reasons at all, so each reason is reported only once.
        var why = Output.Of(() => player.UpdateAvailablePieces(W.Hammer));
        Assert.Equal(4, why.Split('\n').Count(l => l.Contains("не изучена")));
        Assert.Empty(W.Hammer.m_availablePieces);
        Assert.DoesNotContain("не изучена", Output.Of(() => player.UpdateAvailablePieces(W.Hammer)));

        player.LearnStation(W.Forge);
        player.LearnMaterial(W.YggdrasilWood);
        player.LearnMaterial(W.Copper);
        // After learning the forge, Yggdrasil wood and copper, three pieces are learned. That
        // includes the stake wall, which also costs Iron, an item this world lacks. The learned
        // recipes are added to the player's private known set, so the stub's own filter lists them
        // as available.
        var log = Output.Of(() => player.UpdateAvailablePieces(W.Hammer));
        Assert.Equal("[Info   :Dvergr Build] Дверги: изучено деталей 3.", log.Trim());
        var learned = new[] { W.WoodWall, W.Pole, W.StakeWall }.Select(p => p.GetComponent<Piece>());
        Assert.Equal(learned, W.Hammer.m_availablePieces);
        Assert.Equal(learned.Select(p => p.m_name).OrderBy(n => n),
            AccessTools.FieldRefAccess<Player, HashSet<string>>("m_knownRecipes")(player).OrderBy(n => n));
    }

    [Fact]
    public void The_count_of_available_pieces_is_logged_when_it_changes()
    {
        var player = new GameObject("Player").AddComponent<Player>();
        player.LearnStation(W.Forge);
        player.LearnStation(W.Stonecutter);
        foreach (var item in new[] { W.YggdrasilWood, W.Copper, W.BlackMarble }) player.LearnMaterial(item);
        var menu = new ByUsagePieceList("Молоток");
        // Priming the menu with an empty table records a count of zero. The next call then reports
        // four, and an unchanged count is not logged again.
        Output.Of(() => menu.UpdateAvailableTags(new GameObject("empty").AddComponent<PieceTable>()));

        player.UpdateAvailablePieces(W.Hammer);
        Assert.Contains("в таблице _HammerPieceTable наших деталей 4, доступных игроку 4, всего доступно 4.",
            Output.Of(() => menu.UpdateAvailableTags(W.Hammer)));
        Assert.DoesNotContain("наших деталей", Output.Of(() => menu.UpdateAvailableTags(W.Hammer)));
    }

    [Fact]
    public void A_catalogue_ghost_without_a_solid_convex_collider_gets_a_box_over_its_enabled_renderers()
    {
        var player = new GameObject("Player").AddComponent<Player>();
        BoxCollider[] Boxes(GameObject prefab)
        {
            player.SetSelectedPiece(prefab);
            player.SetupPlacementGhost();
            return player.GetPlacementGhost().GetComponentsInChildren<BoxCollider>();
        }

        // Bounds 4 × 4 × 0.4 around (0, 2, 0) at scale 2; the hidden broken mesh is left out.
        var box = Assert.Single(Boxes(W.WoodWall));
        // The renderer is 4 × 4 × 0.4 around (0, 2, 0) in world space. Dividing by the prefab's
        // scale of 2 gives a local centre of (0, 1, 0) and a size of (2, 2, 0.2).
        Assert.Equal((0f, 1f, 0f), Of(box.center));
        Assert.Equal((2f, 2f, 0.2f), Of(box.size));
        // A solid collider of its own, and a piece not in the catalogue: no box added.
        Assert.Equal(W.Pole.GetComponent<BoxCollider>().size, Assert.Single(Boxes(W.Pole)).size);
        // The marble donor has no collider, so its empty result shows that pieces outside the
        // catalogue get no box.
        Assert.Empty(Boxes(W.MarbleDonor));
        // A mesh collider that is not convex does not count as solid.
        W.StakeWall.AddComponent<MeshCollider>();
        Assert.Single(Boxes(W.StakeWall));
    }

    [Fact]
    public void World_copies_of_pieces_given_their_Piece_here_cannot_be_removed()
    {
        var player = new GameObject("Player").AddComponent<Player>();
        // The wood wall has no Piece in World, so this copy finds one only because the plug-in
        // added it to the prefab during loading. The copy is not marked as placed by the player,
        // so it counts as part of the world.
        var ruin = UnityEngine.Object.Instantiate(W.WoodWall).GetComponent<Piece>();
        var shown = Output.Of(() => Assert.False(player.CheckCanRemovePiece(ruin)));
        Assert.Contains("сообщение (Center): Это часть древней постройки — разобрать нельзя.", shown);

        // Removal stays allowed for a player-placed catalogue piece and for a copy of the pole,
        // whose own Piece is kept. Setting m_canBeRemoved to false on the pole still refuses
        // removal.
        Assert.True(player.CheckCanRemovePiece(player.PlacePiece(W.WoodWall).GetComponent<Piece>()));
        var pole = UnityEngine.Object.Instantiate(W.Pole).GetComponent<Piece>();
        Assert.True(player.CheckCanRemovePiece(pole));
        pole.m_canBeRemoved = false;
        Assert.False(player.CheckCanRemovePiece(pole));
    }

    [Fact]
    public void Player_placed_catalogue_pieces_drop_nothing_and_world_copies_drop_as_usual()
    {
        var player = new GameObject("Player").AddComponent<Player>();
        var placed = player.PlacePiece(W.WoodWall).GetComponent<DropOnDestroyed>();
        // The player-placed wall prints nothing at all when destroyed. The world copy prints its
        // usual drop line.
        Assert.Empty(Output.Of(placed.OnDestroyed));
        var ruin = UnityEngine.Object.Instantiate(W.WoodWall).GetComponent<DropOnDestroyed>();
        Assert.Contains("разрушен, выпало: Wood:5, CopperScrap:5", Output.Of(ruin.OnDestroyed));
    }
}
