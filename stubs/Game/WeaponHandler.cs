// Stand-in for the game's code: the weapons a unit holds.
using UnityEngine;

namespace Landfall.TABS
{
    public class WeaponHandler : MonoBehaviour
    {
        public Weapon rightWeapon;
        public Weapon leftWeapon;
    }

    /// <summary>A held weapon: how hard, how far and how often it strikes.</summary>
    public class Weapon : MonoBehaviour
    {
        public float damage;
        public float reach;
        public float cooldown;
    }
}
