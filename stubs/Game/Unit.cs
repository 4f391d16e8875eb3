// Stand-in for the game's code: a unit on the battlefield and the side it fights for.
using UnityEngine;

namespace Landfall.TABS
{
    public enum Team
    {
        Red,
        Blue
    }

    /// <summary>
    /// Sits on the unit's root object; its body parts (hip, torso, head rigidbodies with colliders) and
    /// weapon are children. Built by UnitBlueprint.Spawn.
    /// </summary>
    public class Unit : MonoBehaviour
    {
        public DataHandler data;
        public UnitBlueprint unitBlueprint;
        public Team Team;
    }
}
