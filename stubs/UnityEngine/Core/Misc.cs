// Stand-in for the Unity engine: Debug (the engine's log, written to standard output), Resources, UnityException.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine("[Info   :   Unity] " + message); }

        public static void LogWarning(object message) { Console.WriteLine("[Warning:   Unity] " + message); }

        public static void LogError(object message) { Console.WriteLine("[Error  :   Unity] " + message); }

        public static void LogException(Exception exception) { Console.WriteLine("[Error  :   Unity] " + exception); }
    }

    public static class Resources
    {
        // Every loaded object of the type: inactive ones and those in no scene (ScriptableObjects, meshes...) too.
        public static Object[] FindObjectsOfTypeAll(Type type) { return Object.CollectAll(type); }

        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var all = Object.CollectAll(typeof(T));
            var arr = new T[all.Length];
            for (int i = 0; i < arr.Length; i++) arr[i] = (T)all[i];
            return arr;
        }
    }

    public class UnityException : Exception
    {
        public UnityException() { }
        public UnityException(string message) : base(message) { }
    }
}
