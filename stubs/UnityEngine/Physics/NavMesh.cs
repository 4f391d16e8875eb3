// Stand-in for the Unity engine: the UnityEngine.AI namespace. src imports it and calls nothing in it, so it holds
// only the NavMesh class, empty.
namespace UnityEngine.AI
{
    public static class NavMesh
    {
    }
}
