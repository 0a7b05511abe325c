using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using VTuber.Runtime;
using VTuber.Audio;

namespace VTuber.Avatar
{
    /// <summary>Plays the clips attached to animator AudioSources, driven by the tree's audio events.
    ///
    /// Each AudioSource found on the avatar, or named by a state's audio event by object path, is
    /// muted in place and given a twin under this object; the twin is what plays, which keeps the
    /// original untouched.
    ///
    /// Clips are loaded when they are about to play and unloaded again once they have been idle
    /// for a while.</summary>
    public class AvatarAudio : MonoBehaviour
    {
        public FxAnimator fx;
        public float volume = 1f;

        AudioBus bus;
        readonly Dictionary<AudioSource, Speaker> speakers = new Dictionary<AudioSource, Speaker>();
        readonly Dictionary<string, AudioSource> byPath = new Dictionary<string, AudioSource>();
        readonly Dictionary<VTuber.Runtime.VTAnimatorData.AudioOp, int> roundRobin = new Dictionary<VTuber.Runtime.VTAnimatorData.AudioOp, int>();
        readonly Dictionary<VTuber.Runtime.VTAnimatorData.AudioOp, int> lastRandom = new Dictionary<VTuber.Runtime.VTAnimatorData.AudioOp, int>();

        // Every clip this avatar plays, with when it was last wanted.  Clips idle for longer than
        // UnloadAfter seconds are unloaded; the play coroutine waits until a clip is loaded again.
        readonly Dictionary<AudioClip, float> clips = new Dictionary<AudioClip, float>();
        const float UnloadAfter = 8f;
        float nextSweep;
        /// <summary>
        /// Set once per process from the environment; only "1" turns on the per-clip unload and
        /// switch-on logs.
        /// </summary>
        static readonly bool debug = System.Environment.GetEnvironmentVariable("VTL_AUDIO_DEBUG") == "1";

        /// <summary>One relayed source.  `origClip` holds the original's clip, which is cleared on
        /// the original so it cannot sound itself; `wasActive` is how a switch-on is noticed.</summary>
        class Speaker { public AudioSource orig, play; public AudioClip origClip; public bool wasActive; public float baseVolume = 1; }

        public void Bind(AudioBus bus)
        {
            this.bus = bus;
            foreach (var orig in GetComponentsInChildren<AudioSource>(true))
                Get(orig);
            // Everything the tree points at, even clips on sources not yet relayed.
            if (fx && fx.data)
                foreach (var layers in new[] { fx.data.layers, fx.data.actionLayers })
                    foreach (var l in layers) foreach (var st in l.states)
                        if (st.audio != null) foreach (var op in st.audio) foreach (var c in op.clips) Track(c);
            // Bind runs after every tracked clip is known, so anything loaded up front is released
            // here and reloaded by Want just before it plays.
            var unloaded = 0;
            foreach (var c in clips.Keys)
                if (c.loadState == AudioDataLoadState.Loaded && c.UnloadAudioData()) unloaded++;
            Debug.Log($"[AvatarAudio] {clips.Count} clips, {unloaded} unloaded until they play");
        }

        /// <summary>
        /// Negative infinity marks a clip as never wanted, so the first sweep treats it as idle for
        /// longer than UnloadAfter.
        /// </summary>
        void Track(AudioClip c) { if (c && !clips.ContainsKey(c)) clips[c] = float.NegativeInfinity; }

        /// <summary>
        /// Refreshes the last-wanted time even when the clip is already loaded, which is what keeps
        /// a frequently used clip out of the sweep.
        /// </summary>
        void Want(AudioClip c)
        {
            if (!c) return;
            Track(c);
            clips[c] = Time.unscaledTime;
            if (c.loadState == AudioDataLoadState.Unloaded || c.loadState == AudioDataLoadState.Failed)
                c.LoadAudioData();
        }

        IEnumerator WaitLoaded(AudioClip c)
        {
            Want(c);
            // Waits at most about five seconds of unscaled time; a clip still loading after that,
            // or one whose load failed, falls through and is played anyway.
            for (float t = 0; c && c.loadState == AudioDataLoadState.Loading && t < 5f; t += Time.unscaledDeltaTime) yield return null;
        }

        /// <summary>
        /// Clips playing on a twin are never dropped and get their time refreshed, so a long
        /// looping clip is only unloaded UnloadAfter seconds after it stops.
        /// </summary>
        void Sweep()
        {
            var keep = new HashSet<AudioClip>();
            foreach (var sp in speakers.Values)
                if (sp.play && sp.play.isPlaying && sp.play.clip) keep.Add(sp.play.clip);
            // Clips to drop are collected first because unloading while iterating `clips` is kept
            // apart from the dictionary walk.
            List<AudioClip> drop = null;
            foreach (var kv in clips)
                if (!keep.Contains(kv.Key) && kv.Key && kv.Key.loadState == AudioDataLoadState.Loaded
                    && Time.unscaledTime - kv.Value > UnloadAfter)
                    (drop ??= new List<AudioClip>()).Add(kv.Key);
            foreach (var c in keep) clips[c] = Time.unscaledTime;
            if (drop == null) return;
            foreach (var c in drop) { c.UnloadAudioData(); if (debug) Debug.Log($"[AvatarAudio] unloaded {c.name}"); }
        }

        Speaker Get(AudioSource orig)
        {
            if (!orig) return null;
            if (speakers.TryGetValue(orig, out var sp)) return sp;
            // The twin sits under this object with spatialBlend 0, so it always plays as 2D sound
            // whatever the original's placement.
            var go = new GameObject("Speaker " + orig.name);
            go.transform.SetParent(transform, false);
            var play = go.AddComponent<AudioSource>();
            play.playOnAwake = false;
            play.spatialBlend = 0f;
            if (bus != null) go.AddComponent<AudioBusTap>().bus = bus;
            // Muting and clearing the clip both stop the original from sounding; the cleared clip
            // lives on in origClip.
            orig.mute = true;
            sp = new Speaker { orig = orig, play = play, wasActive = orig.isActiveAndEnabled, origClip = orig.clip };
            Track(orig.clip);
            orig.clip = null;                                     // the twin plays it instead
            speakers[orig] = sp;
            return sp;
        }

        Speaker Source(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            if (!byPath.TryGetValue(path, out var orig) || !orig)
            {
                var t = transform.Find(path);
                // Falls back to the first AudioSource whose object name matches the last path
                // segment, searching inactive objects too.
                if (!t) { var leaf = path.Substring(path.LastIndexOf('/') + 1);
                    foreach (var s in GetComponentsInChildren<AudioSource>(true)) if (s.name == leaf) { t = s.transform; break; } }
                orig = t ? t.GetComponent<AudioSource>() : null;
                // A new AudioSource is added so the op still has a twin to play through even where
                // the avatar had none.
                if (!orig && t) orig = t.gameObject.AddComponent<AudioSource>();   // the named object carries no AudioSource
                if (!orig) { Debug.LogWarning($"[AvatarAudio] no AudioSource at {path}"); return null; }
                byPath[path] = orig;
            }
            return Get(orig);
        }

        void LateUpdate()
        {
            foreach (var sp in speakers.Values)
            {
                if (!sp.orig) continue;
                // Anything that assigns a clip to the original again, such as the animator, is
                // taken over here each frame before it can play on the muted source.
                if (sp.orig.clip) { sp.origClip = sp.orig.clip; Track(sp.origClip); sp.orig.clip = null; }   // a clip was set back on the original
                var active = sp.orig.isActiveAndEnabled;
                // Mirrors play-on-awake: only the frame the original goes from inactive to active
                // starts the twin.
                if (active && !sp.wasActive && sp.orig.playOnAwake && sp.origClip && !sp.play.isPlaying)
                {
                    Copy(sp.orig, sp);
                    Want(sp.play.clip);
                    sp.play.Play();
                    if (debug) Debug.Log($"[AvatarAudio] {sp.orig.name} switched on: {sp.play.clip.name}");
                }
                if (!active && sp.play.isPlaying) sp.play.Stop();
                sp.wasActive = active;
                // Reapplied every frame so a change to the volume field takes effect on everything
                // already playing.
                sp.play.volume = sp.baseVolume * volume;
            }
            // Sweeps every two seconds of unscaled time rather than every frame.
            if (Time.unscaledTime >= nextSweep) { nextSweep = Time.unscaledTime + 2f; Sweep(); }
        }

        void Copy(AudioSource from, Speaker sp)
        {
            sp.play.clip = sp.origClip;
            sp.baseVolume = from.volume;
            sp.play.volume = from.volume * volume;
            sp.play.pitch = from.pitch;
            sp.play.loop = from.loop;
        }

        public void OnStateEnter(VTuber.Runtime.VTAnimatorData.State st)
        {
            if (st.audio == null) return;
            foreach (var op in st.audio)
            {
                var sp = Source(op.path);
                if (sp == null) continue;
                if (op.stopOnEnter) sp.play.Stop();
                if (op.playOnEnter) StartCoroutine(Play(op, sp));
            }
        }

        public void OnStateExit(VTuber.Runtime.VTAnimatorData.State st)
        {
            if (st.audio == null) return;
            foreach (var op in st.audio)
            {
                var sp = Source(op.path);
                if (sp == null) continue;
                if (op.stopOnExit) sp.play.Stop();
                if (op.playOnExit) StartCoroutine(Play(op, sp));
            }
        }

        /// <summary>0 = always, 1 = only when nothing is playing, 2 = never.</summary>
        static bool Apply(int setting, AudioSource s) => setting == 0 || (setting == 1 && !s.isPlaying);

        IEnumerator Play(VTuber.Runtime.VTAnimatorData.AudioOp op, Speaker sp)
        {
            if (op.delay > 0) yield return new WaitForSeconds(op.delay);
            // The extra frame lets the state's own object toggles take effect before the original
            // is checked for being active.
            yield return null;
            // Give the original up to a second to switch on.
            for (float waited = 0; sp.orig && !sp.orig.isActiveAndEnabled && waited < 1f; waited += Time.unscaledDeltaTime) yield return null;
            if (!sp.orig || !sp.orig.isActiveAndEnabled) { Debug.LogWarning($"[AvatarAudio] {op.path} stayed switched off; not playing"); yield break; }
            var s = sp.play;

            // With clipsApply 1 and the twin busy, the current clip is kept and only the other
            // settings below may change.
            if (op.clips.Length > 0 && Apply(op.clipsApply, s)) s.clip = Pick(op);
            else if (!s.clip) s.clip = sp.origClip;                 // no clips listed: use the source's own
            // A zero range means unset; treat it as 1.
            var vol = op.volume == Vector2.zero ? Vector2.one : op.volume;
            var pitch = op.pitch == Vector2.zero ? Vector2.one : op.pitch;
            // Op volume scales the original's own volume; e.g. a range of 0.5..0.5 on a source at
            // 0.8 gives a base of 0.4.
            if (Apply(op.volumeApply, s)) { sp.baseVolume = Random.Range(vol.x, vol.y) * sp.orig.volume; s.volume = sp.baseVolume * volume; }
            if (Apply(op.pitchApply, s)) s.pitch = Random.Range(pitch.x, pitch.y);
            if (Apply(op.loopApply, s)) s.loop = op.loop;

            if (s.clip)
            {
                yield return WaitLoaded(s.clip);
                // The twin or its clip can go away during the load wait.
                if (!s || !s.clip) yield break;
                s.Play();
                Debug.Log($"[AvatarAudio] {op.path}: {s.clip.name} ({s.clip.length:0}s{(s.loop ? ", loop" : "")})");
            }
        }

        AudioClip Pick(VTuber.Runtime.VTAnimatorData.AudioOp op)
        {
            int n = op.clips.Length;
            int i;
            switch ((VTuber.Runtime.VTAnimatorData.PlayOrder)op.order)
            {
                case VTuber.Runtime.VTAnimatorData.PlayOrder.Random:
                    i = Random.Range(0, n); break;
                case VTuber.Runtime.VTAnimatorData.PlayOrder.RandomNoRepeat:
                    // With no pick yet, a random "last" keeps the first pick even over all clips.
                    if (!lastRandom.TryGetValue(op, out var l)) l = Random.Range(0, n);
                    // Adding 1..n-1 to the last index mod n never repeats it; e.g. n = 3, last =
                    // 2, offset 1 or 2 gives 0 or 1.
                    i = n < 2 ? 0 : (l + Random.Range(1, n)) % n;
                    lastRandom[op] = i; break;
                case VTuber.Runtime.VTAnimatorData.PlayOrder.Parameter:
                    var want = fx ? fx.FindByBase(op.param) ?? op.param : null;
                    // The parameter value is rounded and clamped to the clip list, so out-of-range
                    // values pick the first or last clip.
                    i = Mathf.Clamp(Mathf.RoundToInt(fx ? fx.Get(want) : 0f), 0, n - 1); break;
                default:
                    roundRobin.TryGetValue(op, out i);
                    // The stored index is kept mod n, and i is reduced again in case the list got
                    // shorter since the last pick.
                    roundRobin[op] = (i + 1) % n; i %= n; break;
            }
            return op.clips[i];
        }

        public void StopAll()
        {
            foreach (var sp in speakers.Values) if (sp.play) sp.play.Stop();
        }
    }
}
