// Stand-in for the game's code: the game's phase (placement or battle) and the switch between them.
using UnityEngine;

namespace Landfall.TABS.GameState
{
    public enum GameStateEnum
    {
        Placement,
        Battle
    }

    public class GameStateManager : MonoBehaviour
    {
        public GameStateEnum GameState { get; private set; }

        private void Awake()
        {
            ServiceLocator.RegisterService(this);
        }

        /// <summary>Starts the battle: every unit on the field starts to fight.</summary>
        public void EnterBattleState()
        {
            GameState = GameStateEnum.Battle;
            foreach (Unit unit in FindObjectsOfType<Unit>())
                if (unit.GetComponent<Soldier>() == null) unit.gameObject.AddComponent<Soldier>();
        }

        /// <summary>Back to placement: the units stop fighting.</summary>
        public void EnterPlacementState()
        {
            GameState = GameStateEnum.Placement;
            foreach (Soldier soldier in FindObjectsOfType<Soldier>())
                Destroy(soldier);
        }
    }
}
