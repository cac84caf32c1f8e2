// Stand-in for Unity's Time and its player loop. The engine's loop is replaced by PlayerLoop.RunFrame, which a
// host calls once per frame: it advances Time, calls Start once and then Update on every active, enabled
// MonoBehaviour (found by reflection, private or public, as Unity does), and then runs the continuations that
// code started inside the loop posted back to it (Unity returns awaits to its main thread the same way).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
    }

    public static class PlayerLoop
    {
        private static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_Methods = new Dictionary<(Type, string), MethodInfo>();
        private static readonly LoopContext s_Context = new LoopContext();

        internal static void Register(MonoBehaviour behaviour)
        {
            lock (s_Behaviours) s_Behaviours.Add(behaviour);
        }

        internal static void Unregister(MonoBehaviour behaviour)
        {
            lock (s_Behaviours) s_Behaviours.Remove(behaviour);
            Invoke(behaviour, "OnDestroy");
        }

        /// <summary>Runs one frame of deltaTime seconds.</summary>
        public static void RunFrame(float deltaTime = 1f / 60f)
        {
            Time.frameCount++;
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Graphics.DrawCalls.Clear();

            MonoBehaviour[] behaviours;
            lock (s_Behaviours) behaviours = s_Behaviours.ToArray();

            var previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(s_Context);
            try
            {
                foreach (var behaviour in behaviours)
                {
                    if (behaviour != null && behaviour.isActiveAndEnabled && !behaviour.m_Started)
                    {
                        behaviour.m_Started = true;
                        Invoke(behaviour, "Start");
                    }
                }

                foreach (var behaviour in behaviours)
                {
                    if (behaviour != null && behaviour.isActiveAndEnabled && behaviour.m_Started)
                        Invoke(behaviour, "Update");
                }

                s_Context.RunPending();
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        /// <summary>Runs frames until done() is true or maxFrames have run; returns whether done() became true.</summary>
        public static bool RunFramesUntil(Func<bool> done, int maxFrames, float deltaTime = 1f / 60f)
        {
            for (int i = 0; i < maxFrames && !done(); i++)
            {
                RunFrame(deltaTime);
                Thread.Sleep(1);
            }
            return done();
        }

        private static void Invoke(MonoBehaviour behaviour, string methodName)
        {
            MethodInfo method;
            var key = (behaviour.GetType(), methodName);
            lock (s_Methods)
            {
                if (!s_Methods.TryGetValue(key, out method))
                    s_Methods[key] = method = Find(behaviour.GetType(), methodName);
            }

            try
            {
                method?.Invoke(behaviour, null);
            }
            catch (TargetInvocationException e)
            {
                // Like Unity, an exception in one script is logged and the frame goes on.
                Debug.LogError(e.InnerException);
            }
        }

        private static MethodInfo Find(Type type, string methodName)
        {
            for (; type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                var method = type.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null)
                    return method;
            }
            return null;
        }

        /// <summary>Holds the continuations posted during frames until the loop runs them.</summary>
        private sealed class LoopContext : SynchronizationContext
        {
            private readonly ConcurrentQueue<(SendOrPostCallback, object)> pending = new ConcurrentQueue<(SendOrPostCallback, object)>();

            public override void Post(SendOrPostCallback d, object state) => pending.Enqueue((d, state));

            internal void RunPending()
            {
                // Only what was queued before this point runs now; what those post runs next frame.
                for (int n = pending.Count; n > 0 && pending.TryDequeue(out var item); n--)
                {
                    try
                    {
                        item.Item1(item.Item2);
                    }
                    catch (Exception e)
                    {
                        Debug.LogError(e);
                    }
                }
            }
        }
    }
}
