// Stand-in for the Unity engine: Animation and Animator, present as component types only (the mod looks for them
// and drives nothing through them).
namespace UnityEngine
{
    public sealed class Animation : Behaviour { }

    public class Animator : Behaviour { }
}
