// The example host: does the part of BepInEx (loading the plug-in), Jotunn (its two events) and the
// game (a small world and a player's calls) around the plug-in, and no more. What it prints is the
// plug-in's own log, what the stand-in game shows a player, and one line for the ghost's box and for
// each removal answer.
using System;
using DvergrBuild;
using Jotunn.Managers;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// The game's prefabs: the two stations, the two donors, three items, a few catalogue prefabs and
    /// the hammer with its build table. The rest of the catalogue is absent, as in a game without it.
    /// </summary>
    public sealed class World
    {
        public readonly CraftingStation Forge = Station("blackforge", "Чёрная кузня");
        public readonly CraftingStation Stonecutter = Station("piece_stonecutter", "Камнерез");
        public readonly ItemDrop YggdrasilWood = Item("YggdrasilWood", "Древесина Иггдрасиля");
        public readonly ItemDrop Copper = Item("Copper", "Медь");
        public readonly ItemDrop BlackMarble = Item("BlackMarble", "Чёрный мрамор");
        /// <summary>A catalogue prefab with its own Piece, a solid collider and an icon; also the forge donor.</summary>
        public readonly GameObject Pole = Prefab("piece_dvergr_pole", new Vector3(0, 1, 0), new Vector3(0.2f, 2, 0.2f));
        public readonly GameObject MarbleDonor = Prefab("blackmarble_1x1", new Vector3(0, 0.5f, 0), new Vector3(1, 1, 1));
        /// <summary>Catalogue prefabs with no Piece of their own.</summary>
        public readonly GameObject WoodWall = Prefab("dvergrprops_wood_wall", new Vector3(0, 2, 0), new Vector3(4, 4, 0.4f));
        public readonly GameObject Marble = Prefab("blackmarble_2x2x1", new Vector3(0, 0.5f, 0), new Vector3(2, 1, 2));
        /// <summary>Costs YggdrasilWood and Iron; this world has no Iron.</summary>
        public readonly GameObject StakeWall = Prefab("dvergrprops_wood_stakewall", new Vector3(0, 1, 0), new Vector3(2, 2, 0.3f));
        /// <summary>Costs only Grausten, which this world lacks.</summary>
        public readonly GameObject RuinWall = Prefab("Ashlands_Wall_2x2", new Vector3(0, 1, 0), new Vector3(2, 2, 0.5f));
        /// <summary>A catalogue prefab without a ZNetView.</summary>
        public readonly GameObject Banner = new GameObject("dvergrprops_banner");
        public readonly PieceTable Hammer = new GameObject("_HammerPieceTable").AddComponent<PieceTable>();

        public World()
        {
            var pole = Pole.AddComponent<Piece>();
            pole.m_placeEffect.m_effectPrefabs = new[] { new GameObject("vfx_place_wood") };
            pole.m_icon = new Sprite { name = "piece_dvergr_pole" };
            Pole.AddComponent<BoxCollider>().size = new Vector3(0.2f, 2, 0.2f);
            MarbleDonor.AddComponent<Piece>().m_placeEffect.m_effectPrefabs = new[] { new GameObject("vfx_place_stone") };

            // The wall is drawn at twice its size; its hidden broken-state mesh is no part of it.
            WoodWall.transform.localScale = new Vector3(2, 2, 2);
            var broken = new GameObject("broken");
            broken.AddComponent<Renderer>().bounds = new Bounds(new Vector3(0, 3, 0), new Vector3(8, 6, 2));
            broken.SetActive(false);
            broken.transform.SetParent(WoodWall.transform);
            WoodWall.AddComponent<DropOnDestroyed>().m_drops = new[] { "Wood:5", "CopperScrap:5" };

            var hammer = Item("Hammer", "Молоток");
            hammer.m_itemData.m_shared.m_buildPieces = Hammer;
            new GameObject("_GameMain").AddComponent<ObjectDB>().m_items.AddRange(new[]
                { hammer.gameObject, YggdrasilWood.gameObject, Copper.gameObject, BlackMarble.gameObject });
            PieceManager.Instance.AddPieceTable("Hammer", Hammer);
        }

        private static CraftingStation Station(string prefab, string name)
        {
            var station = new GameObject(prefab).AddComponent<CraftingStation>();
            station.m_name = name;
            return station;
        }

        private static ItemDrop Item(string prefab, string name)
        {
            var item = new GameObject(prefab).AddComponent<ItemDrop>();
            item.m_itemData.m_shared.m_name = name;
            return item;
        }

        private static GameObject Prefab(string name, Vector3 center, Vector3 size)
        {
            var prefab = new GameObject(name);
            prefab.AddComponent<ZNetView>();
            prefab.AddComponent<Renderer>().bounds = new Bounds(center, size);
            return prefab;
        }
    }

    public static class Program
    {
        /// <summary>
        /// BepInEx adds the plug-in to its manager object, which calls its Awake; then Jotunn says the
        /// game's prefabs are there and the pieces are registered.
        /// </summary>
        public static void Load()
        {
            new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            PrefabManager.InvokeOnVanillaPrefabsAvailable();
            PieceManager.InvokeOnPiecesRegistered();
        }

        public static void Main()
        {
            var world = new World();
            Load();
            // A second registration, as when Jotunn registers again.
            PieceManager.InvokeOnPiecesRegistered();

            // The game: a player opens the build menu before and after learning the forge and two materials.
            var player = new GameObject("Player").AddComponent<Player>();
            var menu = new ByUsagePieceList("Молоток");
            player.UpdateAvailablePieces(world.Hammer);
            menu.UpdateAvailableTags(world.Hammer);
            player.LearnStation(world.Forge);
            player.LearnMaterial(world.YggdrasilWood);
            player.LearnMaterial(world.Copper);
            player.UpdateAvailablePieces(world.Hammer);
            menu.UpdateAvailableTags(world.Hammer);

            player.SetSelectedPiece(world.WoodWall);
            player.SetupPlacementGhost();
            var box = player.GetPlacementGhost().GetComponent<BoxCollider>();
            Console.WriteLine("Призрак " + world.WoodWall.name + ": " + (box == null ? "без коллайдера" : "BoxCollider center " + box.center + ", size " + box.size));

            // A world copy, as found in a dvergr town, and a copy that the player placed.
            var ruin = UnityEngine.Object.Instantiate(world.WoodWall);
            var placed = player.PlacePiece(world.WoodWall);
            Console.WriteLine("Разобрать копию из мира: " + player.CheckCanRemovePiece(ruin.GetComponent<Piece>()));
            Console.WriteLine("Разобрать поставленную игроком: " + player.CheckCanRemovePiece(placed.GetComponent<Piece>()));
            placed.GetComponent<DropOnDestroyed>().OnDestroyed();
            ruin.GetComponent<DropOnDestroyed>().OnDestroyed();
        }
    }
}
