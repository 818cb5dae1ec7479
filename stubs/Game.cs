// Stand-in for the game's own classes, which can't be had here: the members that the plug-in
// calls, each with the plainest rule (available = enabled and known; removable when m_canBeRemoved;
// a destroyed piece drops its items; the ghost is a copy of the selected prefab). What a player would
// see is printed. Methods that the plug-in patches are kept out of line, so Harmony's patches are
// always the code that runs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Piece : MonoBehaviour
{
    [Flags]
    public enum UsageTagFlags { None = 0, Building = 1, Furniture = 2, Misc = 4 }

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount;
        public bool m_recover;
    }

    public string m_name = "";
    public string m_description = "";
    public int m_category;
    public UsageTagFlags m_usage;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    public bool m_canBeRemoved = true;
    public bool m_enabled = true;
    public EffectList m_placeEffect = new EffectList();
    public Sprite m_icon;
    internal bool m_placedByPlayer;

    public bool IsPlacedByPlayer() => m_placedByPlayer;
}

public class EffectList
{
    public GameObject[] m_effectPrefabs = new GameObject[0];
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public class SharedData
        {
            public string m_name = "";
            public PieceTable m_buildPieces;
        }

        public SharedData m_shared = new SharedData();
    }

    public ItemData m_itemData = new ItemData();
}

public class ZNetView : MonoBehaviour { }

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    private void Awake() => instance = this;

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(item => item.name == name);
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public List<Piece> m_availablePieces = new List<Piece>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAvailable(HashSet<string> knownRecipies, Player player)
    {
        m_availablePieces = m_pieces.Select(p => p.GetComponent<Piece>())
            .Where(p => p != null && p.m_enabled && knownRecipies.Contains(p.m_name)).ToList();
    }
}

public class ByUsagePieceList
{
    private readonly string m_title;
    private Piece.UsageTagFlags[] m_usageTags = { Piece.UsageTagFlags.Building, Piece.UsageTagFlags.Furniture, Piece.UsageTagFlags.Misc };
    private string[] m_usageTagDisplayNames = { "Постройки", "Мебель", "Прочее" };

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ByUsagePieceList(string title) => m_title = title;

    /// <summary>Shows the tabs that hold at least one available piece.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAvailableTags(PieceTable pieceTable)
    {
        var shown = m_usageTags.Select((tag, i) => pieceTable.m_availablePieces.Any(p => (p.m_usage & tag) != 0) ? m_usageTagDisplayNames[i] : null);
        Console.WriteLine("[игра] меню «" + m_title + "»: вкладки " + string.Join(", ", shown.Where(n => n != null)));
    }
}

public class Player : MonoBehaviour
{
    public enum RequirementMode { IsKnown }

    public static Player m_localPlayer;
    private HashSet<string> m_knownRecipes = new HashSet<string>();
    private Dictionary<string, int> m_knownStations = new Dictionary<string, int>();
    private HashSet<string> m_knownMaterial = new HashSet<string>();
    private GameObject m_placementGhost;
    private GameObject m_selectedPrefab;

    private void Awake() => m_localPlayer = this;

    public void LearnStation(CraftingStation station) => m_knownStations[station.m_name] = 1;

    public void LearnMaterial(ItemDrop item) => m_knownMaterial.Add(item.m_itemData.m_shared.m_name);

    /// <summary>Rebuilds the table's available pieces from what this player knows.</summary>
    public void UpdateAvailablePieces(PieceTable table) => table.UpdateAvailable(m_knownRecipes, this);

    /// <summary>IsKnown: the piece's station, if it has one, and every material are known.</summary>
    public bool HaveRequirements(Piece piece, RequirementMode mode) =>
        (piece.m_craftingStation == null || m_knownStations.ContainsKey(piece.m_craftingStation.m_name))
        && piece.m_resources.All(r => r.m_resItem == null || m_knownMaterial.Contains(r.m_resItem.m_itemData.m_shared.m_name));

    public void SetSelectedPiece(GameObject prefab) => m_selectedPrefab = prefab;

    public GameObject GetPlacementGhost() => m_placementGhost;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupPlacementGhost() => m_placementGhost = m_selectedPrefab == null ? null : Instantiate(m_selectedPrefab);

    /// <summary>A copy of the prefab that counts as placed by the player.</summary>
    public GameObject PlacePiece(GameObject prefab)
    {
        var placed = Instantiate(prefab);
        var piece = placed.GetComponent<Piece>();
        if (piece != null) piece.m_placedByPlayer = true;
        return placed;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckCanRemovePiece(Piece piece) => piece != null && piece.m_canBeRemoved;

    public void Message(MessageHud.MessageType type, string msg) => Console.WriteLine("[игра] сообщение (" + type + "): " + msg);
}

public static class MessageHud
{
    public enum MessageType { Center }
}

public class DropOnDestroyed : MonoBehaviour
{
    public string[] m_drops = new string[0];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroyed() => Console.WriteLine("[игра] " + name + " разрушен, выпало: " + string.Join(", ", m_drops));
}

public static class Utils
{
    /// <summary>The name without the "(Clone)" that Instantiate adds.</summary>
    public static string GetPrefabName(GameObject obj) =>
        obj.name.EndsWith("(Clone)", StringComparison.Ordinal) ? obj.name.Substring(0, obj.name.Length - "(Clone)".Length) : obj.name;
}
