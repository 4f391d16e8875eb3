// Stand-in for the Unity engine: the frame driver. Not an engine type; exists only in this stand-in so the host
// program can run frames and load scenes (Engine.Frame, Engine.LoadScene), and so the other parts of the stand-in
// hook into the frame (FixedStepDone for physics, Rendering for cameras and renderers).
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Engine
    {
        static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        static readonly List<MonoBehaviour> s_startQueue = new List<MonoBehaviour>();
        static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        static readonly List<KeyValuePair<Object, double>> s_destroyQueue = new List<KeyValuePair<Object, double>>();
        internal static long s_passStamp;
        static long s_fixedSteps;

        // After each fixed step's FixedUpdate calls, with the fixed step length (physics integrates here).
        public static event Action<float> FixedStepDone;

        // Once a frame after LateUpdate, where the engine would render (cameras and renderers send their messages).
        public static event Action Rendering;

        internal static void Register(MonoBehaviour mb) { s_behaviours.Add(mb); }

        internal static void QueueStart(MonoBehaviour mb) { s_startQueue.Add(mb); }

        internal static void AddCoroutine(Coroutine co) { s_coroutines.Add(co); }

        internal static void QueueDestroy(Object obj, float delay)
        {
            s_destroyQueue.Add(new KeyValuePair<Object, double>(obj, Time.s_time + Math.Max(0f, delay)));
        }

        // Sends a message by name (one argument or none) to the MonoBehaviours on a GameObject, as the engine
        // sends collision and rendering messages; enabledOnly skips disabled and inactive ones.
        public static bool SendMessage(GameObject go, string methodName, object arg = null, bool enabledOnly = false)
        {
            if (go == null) return false;
            return Messages.Send(go, methodName, arg, enabledOnly);
        }

        // Advances one frame by realStep seconds of real time: fixed steps as the scaled time needs them
        // (FixedUpdate, FixedStepDone, WaitForFixedUpdate), Start for new behaviours, Update, coroutines, LateUpdate,
        // Rendering, OnGUI, end-of-frame coroutines, then the destroys that are due.
        public static void Frame(float realStep)
        {
            if (float.IsNaN(realStep) || realStep < 0f) realStep = 0f;
            Time.s_frameCount++;
            Time.s_realtime += realStep;
            double unscaledBefore = Time.s_unscaledTime, timeBefore = Time.s_time;
            Time.s_unscaledDeltaTime = realStep;
            Time.s_unscaledTime += realStep;
            Time.s_deltaTime = Math.Min(realStep, Time.s_maximumDeltaTime) * Time.timeScale;
            Time.s_time += Time.s_deltaTime;

            RunStarts();

            while (Time.s_fixedTime + Time.fixedDeltaTime <= Time.s_time + 1e-7)
            {
                float step = Time.fixedDeltaTime;
                Time.s_fixedTime += step;
                double span = Time.s_time - timeBefore;
                Time.s_fixedUnscaledTime = span > 0 ? unscaledBefore + (Time.s_fixedTime - timeBefore) / span * realStep : Time.s_unscaledTime;
                Time.s_inFixedStep = true;
                try
                {
                    s_fixedSteps++;
                    RunStarts();
                    CallAll(m => m.FixedUpdate);
                    Raise(FixedStepDone, step);
                    RunCoroutines(Coroutine.Wait.Fixed);
                }
                finally { Time.s_inFixedStep = false; }
            }

            RunStarts();
            CallAll(m => m.Update);
            RunCoroutines(Coroutine.Wait.NextFrame);
            CallAll(m => m.LateUpdate);
            Raise(Rendering);
            CallAll(m => m.OnGUI);
            RunCoroutines(Coroutine.Wait.EndOfFrame);
            RunDestroys();

            s_behaviours.RemoveAll(b => b.m_destroyed);
            s_coroutines.RemoveAll(c => c.m_done);
        }

        static void Raise(Action a)
        {
            if (a == null) return;
            try { a(); } catch (Exception e) { Debug.LogException(e); }
        }

        static void Raise(Action<float> a, float v)
        {
            if (a == null) return;
            try { a(v); } catch (Exception e) { Debug.LogException(e); }
        }

        static void RunStarts()
        {
            while (s_startQueue.Count > 0)
            {
                var batch = s_startQueue.ToArray();
                s_startQueue.Clear();
                foreach (var mb in batch)
                {
                    if (mb.m_destroyed || mb.m_started || !mb.m_enableSent) continue;
                    mb.m_started = true;
                    var r = Messages.Call(mb, mb.Msg.Start) as System.Collections.IEnumerator;
                    if (r != null && !mb.m_destroyed && mb.gameObject.activeInHierarchy) mb.StartCoroutine(r);
                }
            }
        }

        static void CallAll(Func<Messages, System.Reflection.MethodInfo> which)
        {
            s_passStamp++;
            int n = s_behaviours.Count;
            for (int i = 0; i < n; i++)
            {
                var mb = s_behaviours[i];
                if (mb.m_destroyed || !mb.m_started || !mb.m_enableSent) continue;
                var mi = which(mb.Msg);
                if (mi != null) Messages.Call(mb, mi);
            }
        }

        static void RunCoroutines(Coroutine.Wait pass)
        {
            long stamp = ++s_passStamp;
            int n = s_coroutines.Count;
            for (int i = 0; i < n; i++)
            {
                var co = s_coroutines[i];
                if (co.Ready(pass, stamp)) co.Step();
            }
        }

        static void RunDestroys()
        {
            for (int guard = 0; guard < 100 && s_destroyQueue.Count > 0; guard++)
            {
                var due = new List<Object>();
                s_destroyQueue.RemoveAll(p =>
                {
                    if (p.Key.m_destroyed) return true;
                    if (p.Value > Time.s_time) return false;
                    due.Add(p.Key);
                    return true;
                });
                if (due.Count == 0) break;
                foreach (var o in due) o.DestroyNow();
            }
        }

        // Loads a scene in Single mode: every object not kept by DontDestroyOnLoad is destroyed, sceneUnloaded is
        // raised for the old scene, populate (if given) builds the new scene's objects, then sceneLoaded is raised.
        public static void LoadScene(string name, Action populate = null)
        {
            var old = SceneManager.GetActiveScene();
            var roots = new List<GameObject>();
            foreach (var go in GameObject.s_all.Values)
                if (!go.m_destroyed && go.m_transform.m_parent == null && !go.m_dontDestroyOnLoad) roots.Add(go);
            foreach (var go in roots) go.DestroyNow();
            SceneManager.SetActive(name);
            SceneManager.RaiseUnloaded(old);
            if (populate != null)
            {
                try { populate(); } catch (Exception e) { Debug.LogException(e); }
            }
            SceneManager.RaiseLoaded(SceneManager.GetActiveScene(), LoadSceneMode.Single);
        }
    }
}
