// Stand-in for Jotunn, the Valheim modding library (not served by any registry), written for this project from
// MidaVia's calls only: PrefabManager (the vanilla-prefabs-available event, cloning, GetPrefab), PieceManager
// (adds pieces to a piece table), SynchronizationManager (the local player's admin flag and its event),
// AssetUtils (loads an embedded bundle), RenderManager (a blank sprite), NetworkCompatibility, and
// ConfigurationManagerAttributes in the global namespace, where Jotunn keeps it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

public class ConfigurationManagerAttributes
{
    public bool? IsAdminOnly;
}

namespace Jotunn.Configs
{
    public static class PieceTables
    {
        public const string Hammer = "_HammerPieceTable";
    }

    public class RequirementConfig
    {
        public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = false)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }

        public string Item { get; }
        public int Amount { get; }
        public int AmountPerLevel { get; }
        public bool Recover { get; }
    }

    public class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string PieceTable { get; set; }
        public string Category { get; set; }
        public string CraftingStation { get; set; }
        public Sprite Icon { get; set; }
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    }
}

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        /// <summary>Applies the config to the prefab's Piece, resolving items and the station by prefab name.</summary>
        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
        {
            PiecePrefab = piecePrefab;
            Piece = piecePrefab.GetComponent<Piece>();
            PieceTable = pieceConfig.PieceTable;
            Piece.m_name = pieceConfig.Name;
            Piece.m_description = pieceConfig.Description;
            if (pieceConfig.Icon != null) Piece.m_icon = pieceConfig.Icon;
            if (pieceConfig.Category != null) Piece.m_category = PieceManager.Instance.AddPieceCategory(pieceConfig.Category);
            if (pieceConfig.CraftingStation != null)
                Piece.m_craftingStation = PrefabManager.Instance.GetPrefab(pieceConfig.CraftingStation)?.GetComponent<CraftingStation>();
            Piece.m_resources = pieceConfig.Requirements.Select(r => new Piece.Requirement
            {
                m_resItem = PrefabManager.Instance.GetPrefab(r.Item)?.GetComponent<ItemDrop>(),
                m_amount = r.Amount, m_amountPerLevel = r.AmountPerLevel, m_recover = r.Recover
            }).ToArray();
        }

        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public string PieceTable { get; }
    }
}

namespace Jotunn.Extensions
{
    /// <summary>The mod's files import this namespace; nothing in it is called.</summary>
    internal static class ExtensionsNamespace { }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }

    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }

        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
    }

    public static class AssetUtils
    {
        /// <summary>The embedded resource whose name ends with the bundle's name, loaded as a bundle; null where there is none.</summary>
        public static AssetBundle LoadAssetBundleFromResources(string bundleName, Assembly resourceAssembly)
        {
            string resource = resourceAssembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(bundleName, StringComparison.Ordinal));
            if (resource == null) return null;
            using var stream = resourceAssembly.GetManifestResourceStream(resource);
            return AssetBundle.LoadFromStream(stream);
        }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        public static event Action OnVanillaPrefabsAvailable;
        private readonly Dictionary<string, GameObject> _prefabs = new Dictionary<string, GameObject>();

        private PrefabManager() => ZNetScene.Awakened += scene =>
        {
            foreach (GameObject prefab in _prefabs.Values) scene.AddPrefab(prefab);
        };

        /// <summary>The host's part: the game has loaded its prefabs.</summary>
        internal static void VanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        /// <summary>A copy of the prefab that never comes alive in the scene, registered under its new name.</summary>
        public GameObject CreateClonedPrefab(string name, GameObject baseObject)
        {
            GameObject clone = Engine.Clone(baseObject, null, true);
            clone.name = name;
            AddPrefab(clone);
            return clone;
        }

        public void AddPrefab(GameObject prefab)
        {
            _prefabs[prefab.name] = prefab;
            ZNetScene.instance?.AddPrefab(prefab);
        }

        public GameObject GetPrefab(string name) => _prefabs.TryGetValue(name, out GameObject p) ? p : Catalogue.Find(name);
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();
        private readonly List<CustomPiece> _pieces = new List<CustomPiece>();
        private readonly Dictionary<string, Piece.PieceCategory> _categories = new Dictionary<string, Piece.PieceCategory>();

        public void AddPiece(CustomPiece customPiece)
        {
            _pieces.Add(customPiece);
            PrefabManager.Instance.AddPrefab(customPiece.PiecePrefab);
            GetPieceTable(customPiece.PieceTable).m_pieces.Add(customPiece.PiecePrefab);
        }

        public CustomPiece GetPiece(string name) => _pieces.FirstOrDefault(p => p.PiecePrefab.name == name);
        public PieceTable GetPieceTable(string name) => PrefabManager.Instance.GetPrefab(name)?.GetComponent<PieceTable>();

        /// <summary>A custom category gets the next number after the game's own.</summary>
        public Piece.PieceCategory AddPieceCategory(string name)
        {
            if (!_categories.TryGetValue(name, out Piece.PieceCategory category))
                _categories[name] = category = Piece.PieceCategory.Max + 1 + _categories.Count;
            return category;
        }

        public Piece.PieceCategory? GetPieceCategory(string name) => _categories.TryGetValue(name, out Piece.PieceCategory c) ? c : null;
    }

    public class SynchronizationManager
    {
        public static SynchronizationManager Instance { get; } = new SynchronizationManager();
        public static event Action OnAdminStatusChanged;
        public bool PlayerIsAdmin { get; private set; }

        /// <summary>What Jotunn learns from the server: whether the local player's host name is on its admin list.</summary>
        internal void SetPlayerIsAdmin(bool admin)
        {
            if (admin == PlayerIsAdmin) return;
            PlayerIsAdmin = admin;
            OnAdminStatusChanged?.Invoke();
        }
    }

    public class RenderManager
    {
        public static RenderManager Instance { get; } = new RenderManager();
        public static readonly Quaternion IsometricRotation = Quaternion.Euler(23f, 51f, 25.8f);

        /// <summary>A blank sprite named after the prefab; rendering needs a graphics device.</summary>
        public Sprite Render(GameObject target, Quaternion rotation)
        {
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) throw new InvalidOperationException("no graphics device to render on");
            return Sprite.Create(new Texture2D(128, 128) { name = target.name + "_icon" }, new Rect(0, 0, 128, 128), new Vector2(0.5f, 0.5f));
        }
    }
}
