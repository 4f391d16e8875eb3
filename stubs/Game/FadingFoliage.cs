// Stand-in for the game's code: marks map foliage the game fades near the camera (the stand-in fades nothing).
using UnityEngine;

namespace Landfall.TABS
{
    public class FadingFoliage : MonoBehaviour
    {
    }
}
