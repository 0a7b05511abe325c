// Stand-in of the Unity engine (not Unity's code): the audio tick the player loop runs each frame.
// It plays the part of Unity's DSP thread: in blocks of 1024 stereo frames at 48 kHz it mixes each
// playing AudioSource, hands the block to OnAudioFilterRead of the components beside it, advances
// AudioSettings.dspTime, and drops the result (nothing is heard).
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class AudioEngine
    {
        static readonly object s_Gate = new object();
        static readonly HashSet<AudioSource> s_Sources = new HashSet<AudioSource>(ReferenceEqualityComparer.Instance);
        static readonly Dictionary<Type, MethodInfo> s_Filters = new Dictionary<Type, MethodInfo>();
        static double s_Pending;

        internal static void Register(AudioSource s) { lock (s_Gate) s_Sources.Add(s); }

        static MethodInfo Filter(Type t)
        {
            if (s_Filters.TryGetValue(t, out var m)) return m;
            for (var k = t; k != null && m == null && k != typeof(MonoBehaviour); k = k.BaseType)
                m = k.GetMethod("OnAudioFilterRead", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                                null, new[] { typeof(float[]), typeof(int) }, null);
            return s_Filters[t] = m;
        }

        // Called once per frame by the player loop with the frame's unscaled delta time.
        internal static void Tick(float deltaTime)
        {
            List<AudioSource> live;
            lock (s_Gate) { s_Sources.RemoveWhere(s => !s); live = new List<AudioSource>(s_Sources); }
            // Play On Awake: a source that has just become active and enabled starts its clip.
            foreach (var s in live)
            {
                bool act = s.isActiveAndEnabled;
                if (act && !s.m_WasActive && s.playOnAwake && s.clip && !s.isPlaying) s.Play();
                s.m_WasActive = act;
            }
            // Enough whole blocks to cover the time since the last tick (at most 5 s after a stall).
            const double blockSec = AudioSettings.BlockFrames / (double)AudioSettings.Rate;
            s_Pending = Math.Min(s_Pending + Math.Max(0f, deltaTime), 5.0);
            int blocks = (int)(s_Pending / blockSec);
            s_Pending -= blocks * blockSec;
            if (blocks == 0) return;

            var filters = new Dictionary<GameObject, List<(Component c, MethodInfo m)>>(ReferenceEqualityComparer.Instance);
            var groups = new Dictionary<GameObject, List<AudioSource>>(ReferenceEqualityComparer.Instance);
            for (int b = 0; b < blocks; b++)
            {
                groups.Clear();
                foreach (var s in live)
                {
                    if (!s || !s.isPlaying || !s.isActiveAndEnabled) continue;
                    var go = s.gameObject;
                    if (!groups.TryGetValue(go, out var list)) groups[go] = list = new List<AudioSource>();
                    list.Add(s);
                }
                foreach (var kv in groups)
                {
                    var data = new float[AudioSettings.BlockFrames * 2];
                    foreach (var s in kv.Value) s.Mix(data, AudioSettings.BlockFrames, AudioSettings.Rate);
                    if (!filters.TryGetValue(kv.Key, out var fl))
                    {
                        filters[kv.Key] = fl = new List<(Component, MethodInfo)>();
                        foreach (var c in kv.Key.GetComponents<Component>())
                            if (c && Filter(c.GetType()) is MethodInfo m) fl.Add((c, m));
                    }
                    var args = new object[] { data, 2 };
                    foreach (var (c, m) in fl)
                    {
                        if (!c || (c is Behaviour bh && !bh.enabled)) continue;
                        try { m.Invoke(c, args); }
                        catch (TargetInvocationException e) { Debug.LogError($"{c.GetType().Name}.OnAudioFilterRead: {e.InnerException}"); }
                    }
                }
                AudioSettings.dspTime += blockSec;
            }
        }
    }
}
