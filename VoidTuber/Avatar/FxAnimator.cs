/*
 * Runs a baked animator controller every frame and also serves as the avatar's parameter store.
 * Bind resets the parameters to the built-ins and the definitions, loads saved values, and enters
 * each layer's entry state. Each Update then writes the lip-sync level into "Voice" and steps
 * every FX layer's state machine. Entering a state can run drivers that write parameters
 * mid-evaluation. Blend-tree clip weights are summed with crossfades and passed to the face, and
 * the action layers are stepped to choose one body clip for ActiveBody. Set is the main write
 * path: it clamps by type, raises events, and schedules a delayed save to a per-avatar JSON file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using VTuber.Integrations;
using VTuber.Runtime;

namespace VTuber.Avatar
{
    /// <summary>
    /// Runs the avatar's baked FX controller (<see cref="VTAnimatorData"/>) each
    /// frame: evaluates every layer's state machine, runs transition conditions and
    /// on-enter drivers, and writes the resulting blendshape weights to
    /// <see cref="FaceDriver.SetFxWeights"/>. Parameters can also be written from
    /// outside via <see cref="Set"/>.
    /// The same instance doubles as the avatar's parameter store.
    /// </summary>
    public class FxAnimator : MonoBehaviour
    {
        public VTAnimatorData data;
        public FaceDriver face;
        /// <summary>
        /// When assigned, Update copies its Level, clamped to 0..1, straight into Params["Voice"],
        /// bypassing Set, so no change events fire for it.
        /// </summary>
        public VTuber.Audio.LipSync lipSync;
        /// <summary>
        /// Receives OnStateExit and OnStateEnter for every state change in both the FX layers and
        /// the action layers.
        /// </summary>
        public AvatarAudio audio;
        // Writes that must not be reported as the local user's own expression change.
        public void SetRemote(string name, float value) { fromRemote = true;  try { Set(name, value); } finally { fromRemote = false; } }
        /// <summary>
        /// Restores the previous inDriver value instead of clearing it, so a call made during a
        /// driver run leaves the flag set afterwards.
        /// </summary>
        public void SetFromAvatar(string name, float value) { var was = inDriver; inDriver = true; try { Set(name, value); } finally { inDriver = was; } }
        bool inDriver, fromRemote;
        /// <summary>Savedness is per avatar — two avatars can both have a param named
        /// "Pose" with different meanings, and must not share a file.</summary>
        public string avatarKey;

        /// <summary>
        /// Holds the built-ins, every defined parameter, and any name written through Set or by
        /// clip parameter accumulation, including names with no definition, which are never
        /// clamped.
        /// </summary>
        public readonly Dictionary<string, float> Params = new Dictionary<string, float>();
        /// <summary>
        /// Only names found here are clamped by type, persisted, or reported through
        /// UserParamChanged.
        /// </summary>
        readonly Dictionary<string, VTAnimatorData.Param> defs = new Dictionary<string, VTAnimatorData.Param>();
        readonly Dictionary<int, float> weights = new Dictionary<int, float>();   // per-layer accumulator
        /// <summary>
        /// Rebuilt on every Evaluate and sent to the face as (layer, clip, weight) triples; Dump
        /// also reads it.
        /// </summary>
        readonly List<(int layer, int clip, float weight)> output = new List<(int, int, float)>();
        /// <summary>
        /// Index-parallel to data.layers and data.actionLayers respectively; both arrays are
        /// rebuilt in Bind.
        /// </summary>
        LayerState[] states = new LayerState[0], actionStates = new LayerState[0];
        readonly Dictionary<int, float> bodyWeights = new Dictionary<int, float>();
        /// <summary>
        /// One entry per FX layer, where -1 means use layer.weight; a Layer Control state in
        /// OnEnter replaces it with a fixed goal.
        /// </summary>
        float[] fxWeightOverride = new float[0];
        float actionWeight;
        /// <summary>
        /// Reset to 0 at the start of each Evaluate; OnEnter stops running drivers after 2000 per
        /// frame, which bounds driver-to-transition chains.
        /// </summary>
        int driverBudget;       // driver runs per frame, capped
        /// <summary>
        /// Each change to a saved parameter pushes saveAt one unscaled second ahead, so a burst of
        /// changes is written once, a second after the last one.
        /// </summary>
        bool dirtySave;
        float saveAt;

        /// <summary>
        /// cur is the active state, prev is the state fading out (-1 for none), fade is cur's
        /// weight from 0 to 1, fadeDur is the crossfade length in seconds, and enteredAt is the
        /// scaled time of entry, used for exit times and ActiveBody's time.
        /// </summary>
        class LayerState { public int cur = -1, prev = -1; public float fadeDur, fade = 1, enteredAt; }

        /// <summary>
        /// Bind writes these after the definitions, so a defined parameter with the same name
        /// starts at the built-in value; Set can still change them later.
        /// </summary>
        public static readonly Dictionary<string, float> BuiltIns = new Dictionary<string, float>
        {
            // VRChat's built-in parameters with their defaults for a local, standing user.
            { "IsLocal", 1 }, { "Grounded", 1 }, { "Upright", 1 }, { "AvatarVersion", 3 },
            { "TrackingType", 3 }, { "VRMode", 0 }, { "MuteSelf", 0 }, { "InStation", 0 },
            { "Seated", 0 }, { "AFK", 0 }, { "IsOnFriendsList", 1 },
            { "GestureLeft", 0 }, { "GestureRight", 0 },
            { "GestureLeftWeight", 0 }, { "GestureRightWeight", 0 },
            { "Viseme", 0 }, { "Voice", 0 },
            { "VelocityX", 0 }, { "VelocityY", 0 }, { "VelocityZ", 0 }, { "AngularY", 0 },
            { "ScaleModified", 0 }, { "ScaleFactor", 1 }, { "ScaleFactorInverse", 1 },
            { "EyeHeightAsMeters", 1.6f }, { "IsAnimatorEnabled", 1 },
        };

        /// <summary>
        /// Fires only for effective changes made through Set; direct Params writes (Voice,
        /// clip-driven parameters, loaded saves) never raise it.
        /// </summary>
        public event Action<string, float> ParamChanged;
        /// <summary>An expression parameter changed by the user — not by a driver
        /// or a remote write.</summary>
        public event Action<string, float, VTAnimatorData.ParamType> UserParamChanged;

        /// <summary>
        /// An avatar that has only action layers does not count as having data.
        /// </summary>
        public bool HasData => data && (data.layers.Length > 0 || data.menus.Length > 0);

        /// <summary>The body motion of the top active action layer, for the body
        /// animator to play as an override (emotes, sits, locomotion). time is how
        /// long that state has been active.</summary>
        public (AnimationClip clip, float time, bool loop) ActiveBody { get; private set; }

        /// <summary>
        /// The order is required: flush the pending save before avatarKey changes, then write
        /// definitions followed by built-ins, then load saved values before entering states, so
        /// entry transitions see the saved values.
        /// </summary>
        public void Bind(VTAnimatorData d, FaceDriver f, string key)
        {
            // A change still waiting to be saved goes to the previous avatar's file first.
            if (dirtySave) SaveNow();
            // Clearing baseByName makes FindByBase rebuild its lookup from the new parameter
            // names.
            data = d; face = f; avatarKey = key; Params.Clear(); defs.Clear(); baseByName = null;
            foreach (var b in BuiltIns) Params[b.Key] = b.Value;
            if (!data) return;
            foreach (var p in data.parameters) { defs[p.name] = p; Params[p.name] = p.defaultValue; }
            foreach (var b in BuiltIns) Params[b.Key] = b.Value;   // built-ins win
            // Saved values go straight into Params, without clamping or events.
            LoadSaved();
            actionWeight = 0;
            fxWeightOverride = data.layers.Select(_ => -1f).ToArray();
            states = data.layers.Select(_ => new LayerState()).ToArray();
            // Entering with duration 0 gives fade 1 and no previous state, and the entry state's
            // drivers run here, so they can change parameters before the first Evaluate.
            for (int i = 0; i < data.layers.Length; i++) Enter(data.layers, states, i, Entry(data.layers[i]), 0);
            var acts = data.actionLayers ?? new VTAnimatorData.Layer[0];
            actionStates = acts.Select(_ => new LayerState()).ToArray();
            // A null actionLayers array is treated as empty.
            for (int i = 0; i < acts.Length; i++) Enter(acts, actionStates, i, Entry(acts[i]), 0);
            // An immediate evaluation with dt 0 produces weights at once without advancing any
            // crossfade.
            Evaluate(0f);
            // Replaces entries of data.bodyClips and motion lengths in place on the bound data; it
            // runs after the first Evaluate.
            ApplyProxyOverrides();
            // Writes the debug dump two seconds after binding, through MonoBehaviour.Invoke.
            Invoke(nameof(Dump), 2f);
            if (data.bodyClips != null && data.bodyClips.Length > 0)
            {
                var cs = data.bodyClips;
                Debug.Log($"[FX] body clips: {cs.Length}, null {cs.Count(c => !c)}, empty {cs.Count(c => c && c.empty)}, length>0 {cs.Count(c => c && c.length > 0.01f)}, humanMotion {cs.Count(c => c && c.humanMotion)}; e.g. " +
                    string.Join(", ", cs.Where(c => c).Take(6).Select(c => $"{c.name}={c.length:0.00}s{(c.empty ? " EMPTY" : "")}")));
            }
            Debug.Log($"[FX] {data.layers.Length} layers ({data.layers.Count(l => l.faceTracking)} face-tracking skipped), {data.parameters.Length} params, {data.menus.Length} menus");
        }

        /// <summary>The expressions menu flattened to clickable controls, with full
        /// paths ("Fun/Custom/Wave") like the in-game menu shows them.</summary>
        public List<(string path, VTAnimatorData.Control c)> AllControls()
        {
            // A depth-first walk from menu 0. For example, if menu 0 has SubMenu "Fun" pointing to
            // menu 1 and menu 1 holds "Wave", the result contains "Fun/Wave"; submenu entries
            // themselves are not listed.
            var list = new List<(string, VTAnimatorData.Control)>();
            if (!data || data.menus.Length == 0) return list;
            var seen = new HashSet<int>();
            void Walk(int mi, string prefix)
            {
                // Skips out-of-range indices, and seen skips menus already visited, so cyclic
                // menus terminate and a menu reached twice is listed only under its first path.
                if (mi < 0 || mi >= data.menus.Length || !seen.Add(mi)) return;
                foreach (var c in data.menus[mi].controls)
                {
                    var path = prefix + Plain(c.name);
                    if (c.type == VTAnimatorData.ControlType.SubMenu) Walk(c.subMenu, path + "/");
                    else list.Add((path, c));
                }
            }
            Walk(0, "");
            return list;
        }

        /// <summary>
        /// Removes anything inside angle brackets, turns tabs into spaces and trims; null becomes
        /// "". For example, "&lt;b&gt;Wave&lt;/b&gt;\t" becomes "Wave".
        /// </summary>
        public static string Plain(string s) => System.Text.RegularExpressions.Regex.Replace(s ?? "", "<[^>]*>", "").Replace("\t", " ").Trim();
        /// <summary>Exact path first, then the last path segment or the control's
        /// name ("Wave" resolves inside /Fun/Custom too).</summary>
        public VTAnimatorData.Control FindControl(string path) =>
            AllControls().Where(x => string.Equals(x.path, path?.Trim(), StringComparison.OrdinalIgnoreCase)).Select(x => x.c).FirstOrDefault()
            ?? AllControls().Where(x => x.path.EndsWith("/" + path?.Trim(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(x.c.name, path?.Trim(), StringComparison.OrdinalIgnoreCase)).Select(x => x.c).FirstOrDefault();

        /// <summary>
        /// A control whose value is 0 never reads as on, and the comparison allows a tolerance of
        /// 0.001.
        /// </summary>
        public bool ControlOn(VTAnimatorData.Control c) => c != null && !string.IsNullOrEmpty(c.param) && c.value != 0 && Mathf.Abs(Get(c.param) - c.value) < 0.001f;

        /// <summary>
        /// mode is "on", "off" or "toggle"; for a non-radial control, any other string behaves like
        /// off.
        /// </summary>
        public void SetControl(VTAnimatorData.Control c, string mode, float amount = 1f)
        {
            if (c == null) return;
            if (c.type == VTAnimatorData.ControlType.RadialPuppet)
            {
                // Only the first sub-parameter is written: "off" writes 0, "on" writes 1, and any
                // other mode writes amount. A radial control without sub-parameters does nothing.
                if (c.subParams.Length > 0) Set(c.subParams[0], mode == "off" ? 0 : mode == "on" ? 1 : amount);
                return;
            }
            if (string.IsNullOrEmpty(c.param)) return;
            var on = mode == "on" || (mode == "toggle" && !ControlOn(c));
            // Turning a control off writes 0, not the parameter's default.
            Set(c.param, on ? c.value : 0);
        }

        /// <summary>
        /// Built lazily from the Params keys and reset only in Bind, so names first added later by
        /// Set are missing until the next Bind.
        /// </summary>
        Dictionary<string, string> baseByName;
        /// <summary>The avatar's actual parameter name for a sync base name; the bare
        /// name wins when it exists, otherwise the shortest name with that base.</summary>
        public string FindByBase(string baseName)
        {
            if (Has(baseName)) return baseName;
            if (baseByName == null)
            {
                baseByName = new Dictionary<string, string>();
                foreach (var k in Params.Keys)
                {
                    var b = VrcOscTrackers.Base(k);
                    // For keys sharing one base, the shorter name is kept; for example, one of
                    // length 6 beats one of length 9, and on equal length the first enumerated key
                    // stays.
                    if (!baseByName.TryGetValue(b, out var cur) || k.Length < cur.Length) baseByName[b] = k;
                }
            }
            return baseByName.TryGetValue(baseName, out var n) ? n : null;
        }

        /// <summary>
        /// Missing or empty names read as 0, so conditions on unknown parameters see 0.
        /// </summary>
        public float Get(string name) => !string.IsNullOrEmpty(name) && Params.TryGetValue(name, out var v) ? v : 0;
        public bool Has(string name) => !string.IsNullOrEmpty(name) && Params.ContainsKey(name);
        /// <summary>
        /// A null name maps to "" because a Dictionary cannot take a null key.
        /// </summary>
        public VTAnimatorData.Param Def(string name) => defs.TryGetValue(name ?? "", out var d) ? d : null;

        /// <summary>Write a parameter.
        /// Clamped to its type: Int0-255/Float ±1/Bools 0-1.</summary>
        public void Set(string name, float value)
        {
            if (string.IsNullOrEmpty(name)) return;
            if (defs.TryGetValue(name, out var d))
            {
                var t = d.type;
                // Int values are rounded and then clamped; for example, 3.6 becomes 4, -2 becomes
                // 0 and 300 becomes 255.
                if (t == VTAnimatorData.ParamType.Int) value = Mathf.Clamp(Mathf.Round(value), 0, 255);
                else if (t == VTAnimatorData.ParamType.Bool || t == VTAnimatorData.ParamType.Trigger)
                    value = value > 0.5f ? 1 : 0;
                else value = Mathf.Clamp(value, -1, 1); // floats
            }
            // Returns before logging, events or save scheduling when the value is approximately
            // unchanged; a name not yet present always gets written.
            if (Params.TryGetValue(name, out var prev) && Mathf.Approximately(prev, value)) return;
            Params[name] = value;
            // Only the first 40 effective changes per instance are logged, each with its three
            // nearest callers.
            if (logChanges-- > 0) Debug.Log($"[FX] {name} {prev} → {value}  via {string.Join(" < ", StackTraceUtility.ExtractStackTrace().Split('\n').Skip(1).Take(3).Select(l => l.Split('(')[0].Trim()))}");
            ParamChanged?.Invoke(name, value);
            // Driver writes, remote writes and undefined or non-expression parameters are never
            // reported as user changes.
            if (!inDriver && !fromRemote && d != null && d.expression) UserParamChanged?.Invoke(name, value, d.type);
            if (d != null && d.saved)
            {
                dirtySave = true;
                saveAt = Time.unscaledTime + 1f;
            }
        }

        /// <summary>Set every expression parameter back to its default (menu → Reset).</summary>
        public void ResetToDefaults()
        {
            // Goes through Set, so clamping, events and save scheduling all apply; because
            // inDriver is not set, expression parameters raise UserParamChanged.
            if (!data) return;
            foreach (var p in data.parameters) Set(p.name, p.defaultValue);
        }

        static string SaveDir => System.IO.Path.Combine(VTuber.App.Settings.Dir, "avatar-params");
        /// <summary>
        /// Invalid file-name characters in avatarKey become '_', and a null key uses "avatar.json".
        /// </summary>
        string SaveFile => System.IO.Path.Combine(SaveDir, new string((avatarKey ?? "avatar").Select(c => System.IO.Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()) + ".json");

        /// <summary>
        /// Stored as parallel lists because JsonUtility cannot serialize dictionaries.
        /// </summary>
        [Serializable] class Saved { public List<string> names = new List<string>(); public List<float> values = new List<float>(); }

        void LoadSaved()
        {
            try
            {
                if (!System.IO.File.Exists(SaveFile)) return;
                var s = JsonUtility.FromJson<Saved>(System.IO.File.ReadAllText(SaveFile));
                // Pairs entries up to the shorter list, and applies only names that are still
                // defined and marked saved; a read or parse error is logged and leaves the
                // defaults.
                for (int i = 0; i < Mathf.Min(s.names.Count, s.values.Count); i++)
                    if (defs.TryGetValue(s.names[i], out var d) && d.saved) Params[s.names[i]] = s.values[i];
            }
            catch (Exception e) { Debug.LogWarning("[FX] saved params: " + e.Message); }
        }

        void SaveNow()
        {
            // The flag is cleared before writing, so a failed write is only logged and is not
            // retried until the next saved change.
            dirtySave = false;
            try
            {
                var s = new Saved();
                // Writes the current value of every saved definition, not only the ones that
                // changed.
                foreach (var d in defs.Values) if (d.saved) { s.names.Add(d.name); s.values.Add(Get(d.name)); }
                System.IO.Directory.CreateDirectory(SaveDir);
                System.IO.File.WriteAllText(SaveFile, JsonUtility.ToJson(s, true));
            }
            catch (Exception e) { Debug.LogWarning("[FX] save: " + e.Message); }
        }

        // ---------- evaluation ----------

        bool CondsTrue(VTAnimatorData.Cond[] conds)
        {
            // All conditions must hold, and an empty array is true; for example, Greater with
            // threshold 0.5 fails at exactly 0.5.
            foreach (var c in conds)
            {
                var v = Get(c.param); bool ok;
                switch (c.mode)
                {
                    case VTAnimatorData.CondMode.If: ok = v > 0.5f; break;
                    case VTAnimatorData.CondMode.IfNot: ok = v <= 0.5f; break;
                    case VTAnimatorData.CondMode.Greater: ok = v > c.threshold; break;
                    case VTAnimatorData.CondMode.Less: ok = v < c.threshold; break;
                    case VTAnimatorData.CondMode.Equals: ok = Mathf.Abs(v - c.threshold) < 0.001f; break;
                    case VTAnimatorData.CondMode.NotEqual: ok = Mathf.Abs(v - c.threshold) >= 0.001f; break;
                    // An unrecognised mode does not block the transition.
                    default: ok = true; break;
                }
                if (!ok) return false;
            }
            return true;
        }

        /// <summary>First satisfied entry transition from the layer's Entry state.</summary>
        int Entry(VTAnimatorData.Layer l)
        {
            foreach (var t in l.entryTransitions)
                if ((t.dest >= 0 || t.destMachine >= 0) && CondsTrue(t.conds)) return Dest(l, t);
            // defaultState may be out of range, in which case Enter ignores it and the layer stays
            // without a state.
            return l.defaultState;
        }

        /// <summary>Destination of a transition. A transition into a sub-machine is
        /// resolved through that machine's entry transitions (nested up to 8 deep),
        /// falling back to its default state.</summary>
        int Dest(VTAnimatorData.Layer l, VTAnimatorData.Transition t, int depth = 0)
        {
            // The recursion stops once depth exceeds 8 and returns t.dest, which may be -1;
            // callers handle -1.
            if (t.destMachine < 0 || l.machines == null || t.destMachine >= l.machines.Length || depth > 8) return t.dest;
            var m = l.machines[t.destMachine];
            foreach (var e in m.entry)
                if (CondsTrue(e.conds)) return e.destMachine < 0 ? e.dest : Dest(l, e, depth + 1);
            // With no matching entry, the machine's default state is used, then the transition's
            // own dest.
            return m.defaultState >= 0 ? m.defaultState : t.dest;
        }

        void Enter(VTAnimatorData.Layer[] layers, LayerState[] sts, int li, int state, float duration)
        {
            var sk = sts[li];
            // An invalid target is ignored entirely: the state stays the same and no drivers or
            // audio hooks run.
            if (state < 0 || state >= layers[li].states.Length) return;
            if (sk.cur >= 0 && sk.cur < layers[li].states.Length && audio) audio.OnStateExit(layers[li].states[sk.cur]);
            // prev is kept only for a crossfade. For example, with duration 0.25 the fade starts
            // at 0 and Evaluate raises it to 1 over 0.25 s; when there was no current state, fade
            // is 1 at once.
            sk.prev = duration > 0 ? sk.cur : -1; sk.cur = state; sk.fadeDur = duration;
            sk.fade = duration > 0 && sk.prev >= 0 ? 0 : 1;
            sk.enteredAt = Time.time;
            // Drivers run before the audio enter hook, so parameter writes from the state are
            // visible to anything that reads them afterwards.
            OnEnter(layers[li].states[state]);
            if (audio) audio.OnStateEnter(layers[li].states[state]);
        }

        /// <summary>
        /// An invalid motion gives length 0, so exit-time transitions on that state fire after the
        /// 0.02 s floor.
        /// </summary>
        float MotionLength(int mi) => mi >= 0 && mi < data.motions.Length ? data.motions[mi].length : 0;

        void Step(VTAnimatorData.Layer[] layers, LayerState[] sts, int li)
        {
            var l = layers[li];
            var sk = sts[li];
            // A layer with no state first tries its entry; if it still has none, the layer is
            // skipped this frame.
            if (sk.cur < 0) { Enter(layers, sts, li, Entry(l), 0); if (sk.cur < 0) return; }
            float age = Time.time - sk.enteredAt;
            // AnyState transitions are checked before the current state's own transitions; the
            // first one that fires ends the step.
            foreach (var t in l.anyTransitions)
            {
                // A transition into a sub-state machine has no state of its own; Dest resolves it.
                if ((t.dest < 0 && t.destMachine < 0) || !CondsTrue(t.conds)) continue;
                // a conditionless AnyState transition without exit time would fire every frame
                if (t.conds.Length == 0 && !t.hasExitTime) continue;
                int d = Dest(l, t);
                if (d < 0) continue;
                // A different target fires at once, while re-entering the same state needs
                // canTransitionToSelf and an age of at least max(0.1 s, duration), which limits
                // restarts.
                if (d != sk.cur || (t.canTransitionToSelf && age >= Mathf.Max(0.1f, t.duration)))
                { Enter(layers, sts, li, d, t.duration); return; }
            }
            var st = l.states[sk.cur];
            float len = MotionLength(st.motion);
            foreach (var t in st.transitions)
            {
                if (t.conds.Length == 0 && !t.hasExitTime) continue;
                // Exit time is normalized to the motion's length; for example, 0.75 on a 2 s clip
                // waits 1.5 s.
                if (t.hasExitTime && age < Mathf.Max(0.02f, t.exitTime * len)) continue;
                if (!CondsTrue(t.conds)) continue;
                // A transition with no destination (an exit) goes back through the layer's entry
                // transitions.
                int d = t.dest >= 0 || t.destMachine >= 0 ? Dest(l, t) : Entry(l);
                // A transition leading back to the current state is ignored, and the search
                // continues with the next one.
                if (d != sk.cur) { Enter(layers, sts, li, d, t.duration); return; }
            }
        }

        void OnEnter(VTAnimatorData.State st)
        {
            // Sets actionWeight when the state's playable layer is 0.
            if (st.playableLayer == 0) actionWeight = st.playableGoal;
            // Layer Control: override an FX layer's blend weight.
            if (st.layerControlPlayable == 1 && st.layerControlIndex >= 0 && st.layerControlIndex < fxWeightOverride.Length)
                fxWeightOverride[st.layerControlIndex] = st.layerControlGoal;
            if (st.drivers == null || st.drivers.Length == 0) return;
            // Local-only drivers are skipped when IsLocal is below 0.5; it defaults to 1.
            if (st.driversLocalOnly && Get("IsLocal") < 0.5f) return;
            if (++driverBudget > 2000) return;
            // The finally sets inDriver back to false rather than to its earlier value.
            inDriver = true;
            try
            {
                foreach (var d in st.drivers)
                {
                    var def = Def(d.name);
                    switch (d.type)
                    {
                        case 0: Set(d.name, d.value); break;                     // set
                        // Add reads the current value, and Set then clamps the sum to the
                        // parameter's type.
                        case 1: Set(d.name, Get(d.name) + d.value); break;       // add
                        case 2:                                                   // random
                            // Bool is 1 with probability chance; Int uses +1 because the integer
                            // Random.Range excludes its upper bound, so a range of 0..3 yields 0,
                            // 1, 2 or 3.
                            if (def != null && def.type == VTAnimatorData.ParamType.Bool) Set(d.name, UnityEngine.Random.value < d.chance ? 1 : 0);
                            else if (def != null && def.type == VTAnimatorData.ParamType.Int) Set(d.name, UnityEngine.Random.Range((int)d.valueMin, (int)d.valueMax + 1));
                            else Set(d.name, UnityEngine.Random.Range(d.valueMin, d.valueMax));
                            break;
                        case 3:                                                   // copy
                            {
                                float v = Get(d.source);
                                // Remaps the source range onto the destination range; for example,
                                // source 0..1 and destination 0..255 turn 0.25 into 63.75, which
                                // an Int parameter rounds to 64. A zero-width source range copies
                                // the raw value.
                                if (d.convertRange && Mathf.Abs(d.sourceMax - d.sourceMin) > 1e-6f)
                                    v = Mathf.Lerp(d.destMin, d.destMax, Mathf.InverseLerp(d.sourceMin, d.sourceMax, v));
                                Set(d.name, v);
                            }
                            break;
                    }
                }
            }
            finally { inDriver = false; }
        }

        void AddMotion(int mi, float w, string timeParam)
        {
            // Weights under 0.0005 are dropped, which prunes negligible branches of deep trees.
            if (w < 0.0005f || mi < 0 || mi >= data.motions.Length) return;
            var m = data.motions[mi];
            switch (m.type)
            {
                case VTAnimatorData.MotionType.Clip:
                    // Clip-driven parameter values accumulate weighted in aapAcc, and Evaluate
                    // writes them to Params after all layers.
                    if (m.aapNames != null)
                        for (int i = 0; i < m.aapNames.Length; i++)
                            aapAcc[m.aapNames[i]] = (aapAcc.TryGetValue(m.aapNames[i], out var p) ? p : 0) + w * m.aapValues[i];
                    // with a time parameter, crossfade between the clip's start and end
                    if (!string.IsNullOrEmpty(timeParam) && m.clipStart >= 0)
                    {
                        float t = Mathf.Clamp01(Get(timeParam));
                        // For example, t = 0.3 with w = 1 gives clipStart 0.7 and clip 0.3.
                        Acc(m.clipStart, w * (1f - t)); Acc(m.clip, w * t);
                    }
                    else Acc(m.clip, w);
                    break;
                case VTAnimatorData.MotionType.Direct:
                    for (int i = 0; i < m.children.Length; i++)
                        AddMotion(m.children[i], w * Get(i < m.directParams.Length ? m.directParams[i] : ""), timeParam);
                    break;
                case VTAnimatorData.MotionType.Blend1D: Blend1D(m, w, timeParam); break;
                case VTAnimatorData.MotionType.Blend2D: Blend2D(m, w, timeParam); break;
            }
        }

        void Blend1D(VTAnimatorData.Motion m, float w, string timeParam)
        {
            int n = m.children.Length;
            if (n == 0) return;
            float x = Get(m.paramX);
            // Children are sorted by threshold on every call, so the thresholds need no particular
            // stored order.
            var idx = Enumerable.Range(0, n).OrderBy(i => m.thresholds[i]).ToArray();
            // x below the lowest threshold or above the highest gives full weight to that end
            // child.
            if (x <= m.thresholds[idx[0]]) { AddMotion(m.children[idx[0]], w, timeParam); return; }
            if (x >= m.thresholds[idx[n - 1]]) { AddMotion(m.children[idx[n - 1]], w, timeParam); return; }
            for (int i = 0; i < n - 1; i++)
            {
                float lo = m.thresholds[idx[i]], hi = m.thresholds[idx[i + 1]];
                if (x < lo || x > hi) continue;
                // For example, thresholds 0 and 1 with x = 0.25 give 0.75 and 0.25; equal
                // thresholds put all the weight on the lower child.
                float t = hi - lo < 1e-6f ? 0 : (x - lo) / (hi - lo);
                AddMotion(m.children[idx[i]], w * (1 - t), timeParam);
                AddMotion(m.children[idx[i + 1]], w * t, timeParam);
                return;
            }
        }

        void Blend2D(VTAnimatorData.Motion m, float w, string timeParam)
        {
            int n = m.children.Length;
            if (n == 0) return;
            var p = new Vector2(Get(m.paramX), Get(m.paramY));
            // Inverse-cube distance weighting; a child sitting exactly on the
            // blend point takes the whole weight.
            {
                const float eps = 0.0001f;
                var influence = new float[n];
                float total = 0;
                for (int i = 0; i < n; i++)
                {
                    float dist = Vector2.Distance(p, m.positions[i]);
                    // The exact hit returns before any child has been added, because children are
                    // only added in the second loop.
                    if (dist < eps) { AddMotion(m.children[i], w, timeParam); return; }
                    // For example, children at distances 1 and 2 get influences of 1 and 0.125,
                    // which normalize to about 0.889 and 0.111.
                    influence[i] = 1f / (dist * dist * dist);
                    total += influence[i];
                }
                for (int i = 0; i < n; i++) AddMotion(m.children[i], w * (influence[i] / total), timeParam);
            }
        }

        void Acc(int clip, float w)
        {
            // Negative clip ids and weights that are zero or below are dropped.
            if (clip < 0 || w <= 0) return;
            weights[clip] = weights.TryGetValue(clip, out var v) ? v + w : w;
        }

        /// <summary>
        /// Cleared on every Evaluate; a parameter that no motion touched this frame keeps its last
        /// value in Params.
        /// </summary>
        readonly Dictionary<string, float> aapAcc = new Dictionary<string, float>();

        void Evaluate(float dt)
        {
            output.Clear(); aapAcc.Clear(); driverBudget = 0;
            if (!data) return;
            for (int li = 0; li < data.layers.Length; li++)
            {
                var layer = data.layers[li];
                // A Layer Control override of 0 or more replaces the baked layer weight.
                var weight = li < fxWeightOverride.Length && fxWeightOverride[li] >= 0 ? fxWeightOverride[li] : layer.weight;
                // face-tracking layers are skipped
                if (layer.faceTracking || layer.states.Length == 0) continue;
                Step(data.layers, states, li);
                if (weight <= 0) continue;        // still stepped: conditions must see Gesture ticks
                var sk = states[li];
                // Fade only advances here, so a layer at zero weight keeps its crossfade where it
                // was. For example, dt 0.016 with fadeDur 0.2 adds 0.08 per frame.
                if (sk.fade < 1f) sk.fade = sk.fadeDur <= 0 ? 1f : Mathf.Min(1f, sk.fade + dt / sk.fadeDur);
                weights.Clear();
                if (sk.cur >= 0) AddMotion(layer.states[sk.cur].motion, sk.fade, layer.states[sk.cur].timeParam);
                if (sk.prev >= 0 && sk.fade < 1f) AddMotion(layer.states[sk.prev].motion, 1 - sk.fade, layer.states[sk.prev].timeParam);
                // The final output weight is the clip weight times the layer weight.
                foreach (var kv in weights) output.Add((li, kv.Key, kv.Value * weight));
            }
            if (face) face.SetFxWeights(output);
            EvaluateAction();
            // Written after every layer has stepped, so transition conditions evaluated this frame
            // saw the previous frame's clip-driven values.
            foreach (var kv in aapAcc) Params[kv.Key] = kv.Value;
        }

        // ---------- VRChat built-in emotes → Gesture Manager animations ----------

        static readonly Dictionary<string, string> ProxyOverrides = new Dictionary<string, string>
        {
            { "proxy_stand_wave",  "[EMOTE 1] Wave" },
            { "proxy_stand_clap",  "[EMOTE 2] Clap" },
            { "proxy_stand_point", "[EMOTE 3] Point" },
            { "proxy_stand_cheer", "[EMOTE 4] Cheer" },
            { "proxy_dance",       "[EMOTE 5] Dance" },
            { "proxy_backflip",    "[EMOTE 6] BackFlip" },
            { "proxy_die",         "[EMOTE 7] Die" },
            { "proxy_stand_sadkick","[EMOTE 8] Sad" },
            { "proxy_seated_laugh","[EMOTE 1] Laugh" },
            { "proxy_seated_point","[EMOTE 2] Point" },
            { "proxy_seated_raise_hand", "[EMOTE 3] Raise Hand" },
            { "proxy_seated_drum", "[EMOTE 4] Drum" },
            { "proxy_seated_clap", "[EMOTE 5] Clap" },
            { "proxy_seated_shake_fist", "[EMOTE 6] Angry Fist" },
            { "proxy_seated_disbelief", "[EMOTE 7] Disbelief" },
            { "proxy_seated_disapprove", "[EMOTE 8] Disapprove" },
        };

        /// <summary>Swap body clips for our emote proxies. Runs once at Bind.</summary>
        void ApplyProxyOverrides()
        {
            // Matches on the exact clip name, and keeps the original clip when the named resource
            // is missing.
            if (data.bodyClips == null) return;
            int n = 0;
            for (int i = 0; i < data.bodyClips.Length; i++)
            {
                var c = data.bodyClips[i];
                if (!c) continue;
                if (!ProxyOverrides.TryGetValue(c.name, out var proxy)) continue;
                var p = Resources.Load<AnimationClip>("GestureManager/Emotes/" + proxy);
                if (!p) continue;
                data.bodyClips[i] = p;
                // keep the motion's length in step with the swapped clip
                foreach (var m in data.motions) if (m.bodyClip == i) m.length = p.length;
                n++;
            }
            if (n > 0) Debug.Log($"[FX] {n} VRChat built-in emotes mapped to Gesture Manager animations");
        }

        void AddBody(int mi, float w)
        {
            if (w < 0.0005f || mi < 0 || mi >= data.motions.Length) return;
            var m = data.motions[mi];
            if (m.bodyClip >= 0)
            { bodyWeights[m.bodyClip] = (bodyWeights.TryGetValue(m.bodyClip, out var v) ? v : 0) + w; return; }
            if (m.type == VTAnimatorData.MotionType.Blend1D && m.children.Length > 0)
            {
                // nearest-threshold child only — the body animator plays one clip
                float x = Get(m.paramX);
                int nearest = 0;
                for (int i = 1; i < m.children.Length; i++)
                    if (Mathf.Abs(m.thresholds[i] - x) < Mathf.Abs(m.thresholds[nearest] - x)) nearest = i;
                AddBody(m.children[nearest], w);
                return;
            }
            if (m.type == VTAnimatorData.MotionType.Direct)
            {
                for (int i = 0; i < m.children.Length; i++)
                    AddBody(m.children[i], w * Get(i < m.directParams.Length ? m.directParams[i] : ""));
                return;
            }
            // Other blend types are split evenly, so four children get w/4 each; a motion with no
            // children adds nothing.
            foreach (var c in m.children) AddBody(c, w / Mathf.Max(1, m.children.Length));
        }

        /// <summary>
        /// A null clip counts as idle.
        /// </summary>
        static bool IsIdleClip(AnimationClip c) => !c || c.name.IndexOf("stand_still", StringComparison.OrdinalIgnoreCase) >= 0
            || c.name.IndexOf("standstill", StringComparison.OrdinalIgnoreCase) >= 0
            || c.name.StartsWith("proxy_idle", StringComparison.OrdinalIgnoreCase);

        /// <summary>Surfaces the heaviest non-idle body clip of the highest active
        /// action layer (with its time) for the body animator to play as an
        /// override. ActiveBody.clip = null → idle.</summary>
        void EvaluateAction()
        {
            var layers = data.actionLayers;
            ActiveBody = (null, 0f, false);
            if (layers == null || layers.Length == 0 || data.bodyClips == null) return;
            // Each layer is stepped in order, and a later qualifying layer overwrites ActiveBody,
            // so the last one wins.
            for (int li = 0; li < layers.Length; li++)
            {
                Step(layers, actionStates, li);
                var sk = actionStates[li];
                if (sk.cur < 0 || sk.cur == layers[li].defaultState) continue;   // default/idle state: no override
                var st = layers[li].states[sk.cur];
                // Wait and Restore states give no override.
                if (st.name.StartsWith("Wait", StringComparison.OrdinalIgnoreCase) || st.name.IndexOf("Restore", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                bodyWeights.Clear(); AddBody(st.motion, 1);
                int best = -1; float bw = 0;
                // The strict comparison keeps the first clip on ties, and only positive weights
                // can win.
                foreach (var kv in bodyWeights) if (kv.Value > bw) { bw = kv.Value; best = kv.Key; }
                if (best < 0 || best >= data.bodyClips.Length) continue;
                var clip = data.bodyClips[best];
                if (IsIdleClip(clip)) continue;
                // time is the scaled time since the state was entered.
                ActiveBody = (clip, Time.time - sk.enteredAt, ((Motion)clip).isLooping);
            }
        }

        void Update()
        {
            if (!data) return;
            // A direct write, so "Voice" changes never raise ParamChanged.
            if (lipSync) Params["Voice"] = Mathf.Clamp01(lipSync.Level);
            Evaluate(Time.deltaTime);
            // Uses unscaled time, matching how Set schedules saveAt.
            if (dirtySave && Time.unscaledTime >= saveAt) SaveNow();
        }

        /// <summary>
        /// Flushes any pending save, and passes null so the face drops this animator's weights.
        /// </summary>
        void OnDestroy() { if (dirtySave) SaveNow(); if (face) face.SetFxWeights(null); }

        /// <summary>Debug dump of the evaluated controller to fx.txt in the cache
        /// folder: per-layer clip weights, the menu, action layers with their
        /// states/transitions, and every parameter's value.</summary>
        public void Dump()
        {
            if (!data) return;
            // Without a face, clips are printed as "#id".
            var clipNames = face ? face.Clips.ToDictionary(c => c.id, c => c.name) : new Dictionary<int, string>();
            var sb = new System.Text.StringBuilder();
            for (int li = 0; li < data.layers.Length; li++)
            {
                var layer = data.layers[li];
                var sk = states[li];
                sb.AppendLine($"[{li}] {layer.name}  w={layer.weight}{(layer.faceTracking ? " (face tracking, skipped)" : "")}  state={(sk.cur >= 0 ? layer.states[sk.cur].name : "-")}");
                // output reflects the most recent Evaluate.
                foreach (var o in output.Where(o => o.layer == li)) sb.AppendLine($"      {o.weight:0.00}  {(clipNames.TryGetValue(o.clip, out var n) ? n : "#" + o.clip)}");
            }
            sb.AppendLine().AppendLine("MENU");
            foreach (var (path, c) in AllControls()) sb.AppendLine($"  {path}  [{c.type}] {c.param}={c.value} {string.Join(",", c.subParams)}");
            sb.AppendLine().AppendLine("ACTION LAYERS");
            var acts = data.actionLayers ?? new VTAnimatorData.Layer[0];
            // Any transition without a dest, including transitions into sub-machines, prints as
            // EXIT.
            string Tr(VTAnimatorData.Layer owner, VTAnimatorData.Transition t) => (t.dest >= 0 ? owner.states[t.dest].name : "EXIT") + " if " + string.Join(" & ", t.conds.Select(c => $"{c.param} {c.mode} {c.threshold}")) + (t.hasExitTime ? $" exit@{t.exitTime}" : "");
            for (int li = 0; li < acts.Length; li++)
            {
                var layer = acts[li];
                var sk = actionStates[li];
                sb.AppendLine($"[{li}] {layer.name}  state={(sk.cur >= 0 ? layer.states[sk.cur].name : "-")}  ({layer.states.Length} states)  default={layer.defaultState}");
                foreach (var t in layer.entryTransitions) sb.AppendLine("     entry → " + Tr(layer, t));
                foreach (var t in layer.anyTransitions) sb.AppendLine("     any → " + Tr(layer, t));
                for (int si = 0; si < layer.states.Length; si++)
                {
                    var st = layer.states[si];
                    var m = st.motion >= 0 ? data.motions[st.motion] : null;
                    var body = m != null && m.bodyClip >= 0 && data.bodyClips[m.bodyClip] ? data.bodyClips[m.bodyClip].name + $" {data.bodyClips[m.bodyClip].length:0.00}s" : m != null ? m.type.ToString() : "-";
                    sb.AppendLine($"   ({si}) {st.name}  motion={body}  len={(m != null ? m.length : 0):0.00}" +
                        (st.playableLayer >= 0 ? $"  PLAYABLE[{st.playableLayer}]={st.playableGoal}" : "") +
                        (st.drivers.Length > 0 ? "  drivers: " + string.Join(", ", st.drivers.Select(d => new[]{"set","add","rand","copy"}[Mathf.Clamp(d.type,0,3)] + " " + d.name + " " + (d.type == 3 ? d.source : d.value.ToString()))) + (st.driversLocalOnly ? " (local)" : "") : ""));
                    foreach (var t in st.transitions) sb.AppendLine("        → " + Tr(layer, t));
                }
            }
            sb.AppendLine().AppendLine("PARAMS");
            foreach (var p in data.parameters.OrderBy(p => p.name)) sb.AppendLine($"  {p.name} = {Get(p.name)} (default {p.defaultValue}{(p.saved ? ", saved" : "")})");
            var dir = Product.CacheDir; System.IO.Directory.CreateDirectory(dir);
            // Overwrites fx.txt in the cache folder on every call.
            System.IO.File.WriteAllText(System.IO.Path.Combine(dir, "fx.txt"), sb.ToString());
        }
        /// <summary>
        /// Counts down in Set and is not reset by Bind, so later avatars on the same instance log
        /// nothing once it runs out.
        /// </summary>
        int logChanges = 40;
    }
}
