// Stand-in for the game's code: the placement screen's bar of faction buttons.
using System.Collections.Generic;
using UnityEngine;

namespace Landfall.TABS
{
    public class PlacementFactionBar : MonoBehaviour
    {
        public List<FactionButton> factionButtons = new List<FactionButton>();

        /// <summary>Builds the bar: a button for each default hotbar faction of the database.</summary>
        public void Spawn()
        {
            foreach (FactionButton button in factionButtons)
                if (button != null) Destroy(button.gameObject);
            factionButtons.Clear();
            ContentDatabase db = ContentDatabase.Instance();
            if (db == null) return;
            foreach (DatabaseID id in db.m_defaultHotbarFactionIds)
            {
                Faction faction;
                if (db.m_factions.TryGetValue(id, out faction) && !IsFactionOnBar(faction)) AddFactionShard(faction);
            }
        }

        public void AddFactionShard(Faction faction)
        {
            var go = new GameObject(faction.name);
            go.transform.SetParent(transform, false);
            var button = go.AddComponent<FactionButton>();
            button.faction = faction;
            RegisterFactionButton(button);
        }

        public void RegisterFactionButton(FactionButton button)
        {
            factionButtons.Add(button);
        }

        /// <summary>Takes a button off the bar (the player removing a faction).</summary>
        public void UnregisterButton(FactionButton button)
        {
            factionButtons.Remove(button);
            if (button != null) Destroy(button.gameObject);
        }

        public bool IsFactionOnBar(Faction faction)
        {
            foreach (FactionButton button in factionButtons)
                if (button != null && button.GetFaction() == faction) return true;
            return false;
        }
    }

    /// <summary>One faction's button on the bar.</summary>
    public class FactionButton : MonoBehaviour
    {
        public Faction faction;

        public Faction GetFaction()
        {
            return faction;
        }
    }
}
