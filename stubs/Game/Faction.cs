// Stand-in for the game's code: a faction, a named list of unit blueprints.
using UnityEngine;

namespace Landfall.TABS
{
    public class Faction : ScriptableObject
    {
        public DatabaseEntity Entity = new DatabaseEntity();
        public UnitBlueprint[] Units = new UnitBlueprint[0];
    }
}
