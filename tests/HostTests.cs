/*
 * Tests that load the plug-in once into the example world and then check its log, its Harmony
 * patches, the pieces it builds and the hammer's contents. Loaded is a collection fixture shared
 * by every HostTests instance, so each test reads the same world and log. Output.Of captures
 * console text, and tests use it to re-fire game events and check that nothing repeats.
 */
using System;
using System.IO;
using System.Linq;
using DvergrBuild;
using Example;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

// The plug-in keeps static state and Harmony patches the whole process: one world, loaded once, serves
// every test, and no two tests run at once, since they read the console.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The example's world with the plug-in loaded by the example's own Load.</summary>
public sealed class Loaded
{
    /// <summary>
    /// Field initializers run before the constructor body, so the world exists by the time Load
    /// runs against it.
    /// </summary>
    public readonly World World = new World();
    public readonly string Log;

    /// <summary>
    /// Load's console output is captured here once, so tests assert on this string instead of
    /// loading again.
    /// </summary>
    public Loaded() => Log = Output.Of(Program.Load);
}

public static class Output
{
    /// <summary>What the action printed: the plug-in's log and what the game shows.</summary>
    public static string Of(Action action)
    {
        // The original writer is restored in finally, so a throwing action still leaves the
        // console usable for later tests; its exception propagates and the captured text is lost.
        var console = Console.Out;
        var printed = new StringWriter();
        Console.SetOut(printed);
        try { action(); }
        finally { Console.SetOut(console); }
        return printed.ToString();
    }
}

[CollectionDefinition("Host")]
public sealed class HostCollection : ICollectionFixture<Loaded> { }

[Collection("Host")]
public class HostTests
{
    private readonly Loaded _loaded;
    private World W => _loaded.World;

    public HostTests(Loaded loaded) => _loaded = loaded;

    /// <summary>
    /// Counts only prefixes and postfixes, summed over every method patched anywhere in the
    /// process, not just by this plug-in.
    /// </summary>
    private static int PatchCount() => Harmony.GetAllPatchedMethods()
        .Select(Harmony.GetPatchInfo).Sum(p => p.Prefixes.Count + p.Postfixes.Count);

    [Fact]
    public void Load_patches_the_game_and_logs_the_catalogue_size()
    {
        Assert.Contains("Dvergr Build 0.1.6 загружен, в каталоге 82 деталей.", _loaded.Log);
        Assert.Equal(6, PatchCount());
    }

    [Fact]
    public void Load_with_Enabled_false_in_the_config_file_patches_nothing()
    {
        // The fixture's patches are already applied, so the test compares against this baseline to
        // show the second plug-in adds none.
        var patches = PatchCount();
        Directory.CreateDirectory(Path.Combine("BepInEx", "config"));
        var file = Path.Combine("BepInEx", "config", "elralix.DvergrBuild.cfg");
        // The config file is written before the plug-in component is created, so the new instance
        // reads Enabled as false.
        File.WriteAllText(file, "[General]\n# Вкладка «Дверги» в молотке.\nEnabled = false\n");
        try
        {
            var log = Output.Of(() => new GameObject("BepInEx_Manager").AddComponent<Plugin>());
            Assert.False(Plugin.Enabled.Value);
            Assert.DoesNotContain("загружен", log);
            Assert.Equal(patches, PatchCount());
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public void Prepare_builds_the_catalogue_pieces_that_the_world_has()
    {
        var wall = W.WoodWall.GetComponent<Piece>();
        Assert.Equal(("Двергская деревянная стена", Plugin.DvergrTag, W.Forge), (wall.m_name, wall.m_usage, wall.m_craftingStation));
        Assert.Equal(new[] { (W.YggdrasilWood, 10, true), (W.Copper, 4, true) }, wall.m_resources.Select(r => (r.m_resItem, r.m_amount, r.m_recover)));
        Assert.Same(W.Pole.GetComponent<Piece>().m_placeEffect, wall.m_placeEffect);
        Assert.Equal("dvergrprops_wood_wall", wall.m_icon.name);

        var marble = W.Marble.GetComponent<Piece>();
        Assert.Same(W.Stonecutter, marble.m_craftingStation);
        Assert.Same(W.MarbleDonor.GetComponent<Piece>().m_placeEffect, marble.m_placeEffect);
        // Iron is not in the world: only that cost is dropped.
        Assert.Equal(new[] { W.YggdrasilWood }, W.StakeWall.GetComponent<Piece>().m_resources.Select(r => r.m_resItem));

        // Catalogued holds the three added pieces plus the pole, which the log counts among the
        // four prepared but not among the three lacking a building part.
        Assert.Equal(new[] { "blackmarble_2x2x1", "dvergrprops_wood_stakewall", "dvergrprops_wood_wall" }, Plugin.Added.OrderBy(n => n));
        Assert.Equal(Plugin.Added.Append("piece_dvergr_pole").OrderBy(n => n), Plugin.Catalogued.OrderBy(n => n));
        // No ZNetView, and no known cost: both skipped.
        Assert.Null(W.Banner.GetComponent<Piece>());
        Assert.Null(W.RuinWall.GetComponent<Piece>());
        Assert.Contains("подготовлено 4 деталей (из них 3 без строительной части в игре), значков рисуется 3, пропущено 78.", _loaded.Log);
        // Firing the vanilla-prefabs event again prints no preparation line, so preparation does
        // not run a second time.
        Assert.DoesNotContain("подготовлено", Output.Of(PrefabManager.InvokeOnVanillaPrefabsAvailable));
    }

    [Fact]
    public void Prepared_pieces_go_into_the_hammer_once()
    {
        var pieces = new[] { W.WoodWall, W.Pole, W.StakeWall, W.Marble };
        Assert.Equal(pieces, W.Hammer.m_pieces);
        Assert.Contains("в молоток добавлено 4 деталей (категория «Дверги»).", _loaded.Log);
        // A repeated registration event prints nothing and leaves the hammer's piece list
        // unchanged, which the next assertion confirms.
        Assert.Empty(Output.Of(PieceManager.InvokeOnPiecesRegistered));
        Assert.Equal(pieces, W.Hammer.m_pieces);
    }
}
