// Stand-in for the Unity engine: AnimationCurve, a data holder for keys (time, value) kept in time order.
using System.Collections.Generic;

namespace UnityEngine
{
    public class AnimationCurve
    {
        struct Key { public float time, value; }

        readonly List<Key> keys = new List<Key>();

        /// <summary>Adds a key and returns its index; -1 when a key already sits at that time.</summary>
        public int AddKey(float time, float value)
        {
            int at = 0;
            while (at < keys.Count && keys[at].time < time) at++;
            if (at < keys.Count && keys[at].time == time) return -1;
            keys.Insert(at, new Key { time = time, value = value });
            return at;
        }
    }
}
