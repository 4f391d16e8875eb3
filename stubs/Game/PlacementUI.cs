// Stand-in for the game's code: the placement screen's unit panel.
using UnityEngine;

namespace Landfall.TABS
{
    public class PlacementUI : MonoBehaviour
    {
        /// <summary>The panel that lists the units of the chosen faction.</summary>
        public Transform unitLayoutGroup;
        /// <summary>The unit last drawn in the panel.</summary>
        public UnitBlueprint drawnUnit;

        /// <summary>Draws a unit's entry in the panel; called when the player highlights a unit.</summary>
        public void DrawFactionUnit(UnitBlueprint unit, bool highlighted)
        {
            drawnUnit = unit;
            unitLayoutGroup.gameObject.SetActive(true);
        }
    }
}
