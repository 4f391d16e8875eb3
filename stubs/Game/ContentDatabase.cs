// Stand-in for the game's code: the content database (units, factions, hotbar) and its asset loader.
using System.Collections.Generic;
using UnityEngine;

namespace Landfall.TABS
{
    /// <summary>
    /// The game's content. Instance() answers null until GameSetup.CreateContent has built it.
    /// </summary>
    public class ContentDatabase
    {
        internal static ContentDatabase instance;

        public Dictionary<DatabaseID, UnitBlueprint> m_unitBlueprints = new Dictionary<DatabaseID, UnitBlueprint>();
        public Dictionary<DatabaseID, Faction> m_factions = new Dictionary<DatabaseID, Faction>();
        public List<DatabaseID> m_defaultHotbarFactionIds = new List<DatabaseID>();
        public AssetLoader AssetLoader = new AssetLoader();

        public static ContentDatabase Instance()
        {
            return instance;
        }
    }

    /// <summary>Every loaded asset by its ID.</summary>
    public class AssetLoader
    {
        public Dictionary<DatabaseID, Object> m_nonStreamableAssets = new Dictionary<DatabaseID, Object>();
    }
}
