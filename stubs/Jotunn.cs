// Stand-in for Jotunn, the modding library, which can't be had here: its prefab cache finds live
// objects by name and type, its two events are raised by the host, GetPieceTable knows the tables
// that the host registered, and the render queue hands back a blank placeholder sprite at once.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced }

    public enum VersionStrictness { None }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibility : Attribute
    {
        public NetworkCompatibility(CompatibilityLevel enforce, VersionStrictness strictness) { }
    }
}

namespace Jotunn.Managers
{
    public static class PrefabManager
    {
        public static event Action OnVanillaPrefabsAvailable;

        /// <summary>Called by the host once the game's prefabs exist.</summary>
        public static void InvokeOnVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        public static class Cache
        {
            /// <summary>The live object of that name: the GameObject itself, or its component of type T.</summary>
            public static T GetPrefab<T>(string name) where T : UnityEngine.Object =>
                GameObject.Live.Where(o => o.name == name)
                    .Select(o => typeof(T) == typeof(GameObject) ? o as T : o.GetComponent(typeof(T)) as T)
                    .FirstOrDefault(found => found != null);
        }
    }

    public sealed class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();
        public static event Action OnPiecesRegistered;
        private readonly Dictionary<string, PieceTable> _tables = new Dictionary<string, PieceTable>();

        /// <summary>Called by the host once the pieces are registered.</summary>
        public static void InvokeOnPiecesRegistered() => OnPiecesRegistered?.Invoke();

        /// <summary>Called by the host for each build table it has.</summary>
        public void AddPieceTable(string name, PieceTable table) => _tables[name] = table;

        public PieceTable GetPieceTable(string name) => _tables.TryGetValue(name, out var table) ? table : null;
    }

    public sealed class RenderManager
    {
        public static RenderManager Instance { get; } = new RenderManager();

        /// <summary>Nothing is drawn here: the callback gets a blank sprite named after the prefab.</summary>
        public void EnqueueRender(GameObject target, Action<Sprite> callback) => callback(new Sprite { name = target.name });
    }
}
