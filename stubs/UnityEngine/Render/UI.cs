// Stand-in for the Unity engine: the UnityEngine.UI namespace. src imports it (KaijuMenu.cs) but uses none of its types,
// so it holds only this marker, which makes the namespace exist.
namespace UnityEngine.UI
{
    internal static class NamespaceMarker { }
}
