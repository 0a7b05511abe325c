using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using VTuber.Runtime;
using VTuber.Tracking;

namespace VTuber.Avatar
{
    /// <summary>
    /// Drives the face from <see cref="TrackingHub"/>: expressions → blendshapes, head/eyebones → look.
    /// </summary>
    [DefaultExecutionOrder(500)]
    public class FaceDriver : MonoBehaviour
    {
        public VTAvatar info;
        public Animator animator;
        public AvatarPose pose;

        [Range(0f, 1f)]
        public float smoothing = 0.35f;
        public float headWeight = 1f;
        public float eyeRangeDeg = 18f;

        /// <summary>Close the eyes automatically when no blink is being tracked.</summary>
        public bool autoBlink = true;

        /// <summary>
        /// Mirror mode. The avatar faces the performer, so every left/right signal (head yaw & roll,
        /// eye gaze, <c>Left</c>/<c>Right</c> expressions) is swapped. Pitch and all symmetric face
        /// expressions are unaffected.
        /// </summary>
        public bool mirror = true;

        /// <summary>Expression weights set by hand, applied on top of tracking (never mirrored).</summary>
        public readonly Dictionary<string, float> Overrides = new(StringComparer.OrdinalIgnoreCase);

        private const float ShapeDeadZone = 0.015f;
        private const float ShapeEpsilon = 0.002f;

        private static readonly bool testNoShapes = Environment.GetEnvironmentVariable("VTL_TEST_NOSHAPES") == "1";

        private struct Target
        {
            public SkinnedMeshRenderer smr;
            public int index;
        }

        private readonly Dictionary<string, List<Target>> shapes = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Resolved target per canonical expression name. Empty = unmapped. Cached so
        /// Accumulate stays allocation-free (it runs every frame for every live expression).</summary>
        private sealed class Resolved { public Target[] shapes; public VTExpressionClips.Clip clip; }
        private readonly Dictionary<string, Resolved> resolved = new(StringComparer.OrdinalIgnoreCase);

        private readonly Dictionary<(SkinnedMeshRenderer smr, int index), float> current = new();
        private readonly Dictionary<(SkinnedMeshRenderer smr, int index), float> goal = new();
        public IReadOnlyList<VTExpressionClips.Clip> Clips { get; private set; } = Array.Empty<VTExpressionClips.Clip>();
        private readonly Dictionary<string, VTExpressionClips.Clip> clipsByKey = new();
        private readonly Dictionary<VTExpressionClips.Clip, float> clipGoal = new();
        private readonly Dictionary<VTExpressionClips.Clip, float> clipCurrent = new();
        private readonly Dictionary<Transform, (Quaternion rot, Vector3 pos, Vector3 scale)> clipRest = new();
        private readonly Dictionary<Transform, bool> activeRest = new();
        private readonly Dictionary<Renderer, Material[]> materialRest = new();

        /// <summary>VRC FX clips, keyed by clip id; their weights arrive through SetFxWeights.</summary>
        private readonly Dictionary<int, VTExpressionClips.Clip> clipsById = new();
        private readonly Dictionary<VTExpressionClips.Clip, float> fxCurrent = new();

        /// <summary>
        /// FX layers in declared order (VRC applies layers in order, top to bottom), each weighted.
        /// </summary>
        private readonly List<(int layer, VTExpressionClips.Clip clip, float w)> fxOrdered = new();

        /// <summary>
        /// FX-weighted shape values. These sit on top of the tracked blendshapes, not through `current`.
        /// </summary>
        private readonly Dictionary<(SkinnedMeshRenderer smr, int index), float> fxShapes = new();
        private readonly Dictionary<(SkinnedMeshRenderer smr, int index), (float sum, float contrib)> layerShapes = new();

        private readonly HashSet<Transform> faceBones = new();
        private readonly HashSet<(SkinnedMeshRenderer smr, int index)> faceShapes = new();

        private Quaternion headSmoothed = Quaternion.identity;
        private readonly Dictionary<(SkinnedMeshRenderer smr, int index), float> written = new();
        private float blinkT = -1f;
        private float nextBlink;

        /// <summary>Eye-closed and blink blendshapes (and the bones their clips move) belong to the face
        /// driver; FX layers leave them alone.</summary>
        private void ComputeFaceOwned()
        {
            faceBones.Clear();
            faceShapes.Clear();
            foreach (string c in new[] { "EyeClosedLeft", "EyeClosedRight", BlinkShape(), "Blink_L", "Blink_R",
                                         "eyeBlinkLeft", "eyeBlinkRight" })
            {
                var r = Resolve(c);
                // Owned eyelid shapes come from tracked shapes, blink clips' blendshapes and the
                // avatar's named eyelid shapes.
                foreach (var t in r.shapes) faceShapes.Add((t.smr, t.index));
                if (r.clip == null) continue;
                foreach (var b in r.clip.bindings)
                {
                    // Bones moved by blink clips are owned too, except pure activation bindings.
                    if (b.transform && b.kind != VTExpressionClips.Kind.Active) faceBones.Add(b.transform);
                    if (b.kind == VTExpressionClips.Kind.BlendShape && b.renderer && b.renderer.sharedMesh)
                    {
                        int idx = b.renderer.sharedMesh.GetBlendShapeIndex(b.blendShape);
                        if (idx >= 0) faceShapes.Add((b.renderer, idx));
                    }
                }
            }
            // eyelid meshes with named blendshapes
            if (info && info.eyelidMesh && info.eyelidMesh.sharedMesh && info.eyelidBlendShapes != null)
                foreach (var n in info.eyelidBlendShapes)
                {
                    int idx = string.IsNullOrEmpty(n) ? -1 : info.eyelidMesh.sharedMesh.GetBlendShapeIndex(n);
                    if (idx >= 0) faceShapes.Add((info.eyelidMesh, idx));
                }
            Debug.Log($"[Face] eyelids owned by the face driver: {faceBones.Count} bones, {faceShapes.Count} shapes");
        }

        /// <summary>Set this frame's VRC FX clip weights (layer, clip id, weight).</summary>
        public void SetFxWeights(List<(int layer, int clip, float w)> weights)
        {
            fxCurrent.Clear();
            fxOrdered.Clear();
            // Null clears all FX weights.
            if (weights == null) return;
            foreach (var (layer, id, v) in weights)
            {
                if (clipsById.TryGetValue(id, out var clip))
                {
                    fxOrdered.Add((layer, clip, v));
                    // A clip listed in several layers keeps its largest weight for the transform
                    // pass; the per-layer order lives in fxOrdered.
                    fxCurrent[clip] = fxCurrent.TryGetValue(clip, out float e) ? Mathf.Max(e, v) : v;
                }
            }
        }

        /// <summary>Deduplicated write (0–1): touching an unchanged shape would dirty the whole mesh
        /// every frame. The test switch mutes writing entirely.</summary>
        private void WriteShape((SkinnedMeshRenderer smr, int index) k, float v)
        {
            if (!k.smr || testNoShapes) return;
            // Zero tiny residual weights under the dead zone.
            if (v < ShapeDeadZone) v = 0f;
            // Skips writes within the epsilon of the last value, except that a step down to
            // exactly zero is always written, so a shape never stays stuck just above zero.
            if (written.TryGetValue(k, out float old) && Mathf.Abs(old - v) < ShapeEpsilon
                && (v != 0f || old == 0f)) return;
            written[k] = v;
            // The stored weight is 0–1; Unity's blendshape weights run 0–100.
            k.smr.SetBlendShapeWeight(k.index, v * 100f);
        }

        public IEnumerable<string> ShapeNames => shapes.Keys;

        /// <summary>Debug/helper meshes that ship on model copies.</summary>
        private static bool IsHelperMesh(SkinnedMeshRenderer smr) =>
            smr.name.IndexOf("debug", StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// Lowercase letters + digits only — what survives across naming conventions
        /// (`mouthSmileLeft` ≡ `mouth_smile_left`).
        /// </summary>
        public static string NormalizeName(string n)
        {
            var sb = new System.Text.StringBuilder(n.Length);
            foreach (char c in n)
                if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
            string s = sb.ToString();
            // A leading "ft" vendor prefix is dropped, unless too little of the name would remain.
            return s.StartsWith("ft") && s.Length > 4 ? s.Substring(2) : s;
        }

        public void Bind(VTAvatar avatar, Animator anim)
        {
            info = avatar;
            animator = anim;
            shapes.Clear();
            resolved.Clear();
            current.Clear();
            goal.Clear();
            clipsByKey.Clear();
            clipGoal.Clear();
            clipCurrent.Clear();
            clipRest.Clear();
            activeRest.Clear();
            materialRest.Clear();
            clipsById.Clear();
            fxCurrent.Clear();

            foreach (var smr in avatar.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                var mesh = smr.sharedMesh;
                if (!mesh || IsHelperMesh(smr)) continue;
                for (int i = 0; i < mesh.blendShapeCount; i++)
                {
                    string n = mesh.GetBlendShapeName(i);
                    if (!shapes.TryGetValue(n, out var list)) shapes[n] = list = new List<Target>();
                    list.Add(new Target { smr = smr, index = i });
                }
            }

            // Menu/gesture clips: drive what the model's own system animator would (see VTExpressionClips)
            var driven = avatar.GetComponent<VTExpressionClips>();
            // Clips are copied with helper-mesh blendshape bindings removed; a clip left with no
            // bindings is dropped entirely.
            Clips = (driven ? driven.clips : System.Array.Empty<VTExpressionClips.Clip>())
                .Select(c => new VTExpressionClips.Clip
                {
                    name = c.name, source = c.source, id = c.id,
                    bindings = c.bindings.Where(b => b.kind != VTExpressionClips.Kind.BlendShape
                                                     || (b.renderer && !IsHelperMesh(b.renderer))).ToArray(),
                })
                .Where(c => c.bindings.Length > 0)
                .ToArray();
            foreach (var c in Clips)
            {
                clipsById[c.id] = c;
                // Material slots: capture every slot a clip touches as the model's own material, so
                // switching back off restores it
                foreach (var b in c.bindings)
                    if (b.kind == VTExpressionClips.Kind.Material
                        && b.materialRenderer && !materialRest.ContainsKey(b.materialRenderer))
                        materialRest[b.materialRenderer] = b.materialRenderer.sharedMaterials;
                // Clips named "…@start" take no part in name lookups or rest snapshots
                if (c.name.EndsWith("@start")) continue;
                string key = NormalizeName(c.name);
                // Duplicate names: the first clip is kept, unless a later FT_-prefixed clip replaces
                // an unprefixed one.
                if (!clipsByKey.TryGetValue(key, out var prev) || (c.name.StartsWith("FT_") && !prev.name.StartsWith("FT_")))
                    clipsByKey[key] = c;
                // Rest pose = the state the clip is meant to be layered over
                foreach (var b in c.bindings)
                {
                    // Rest is captured from the first clip that touches a transform, at bind time,
                    // before any clip has been applied.
                    if (b.transform && !clipRest.ContainsKey(b.transform) && b.kind != VTExpressionClips.Kind.Active)
                        clipRest[b.transform] = (b.transform.localRotation, b.transform.localPosition, b.transform.localScale);
                    if (b.kind == VTExpressionClips.Kind.Active && b.transform && !activeRest.ContainsKey(b.transform))
                        activeRest[b.transform] = b.transform.gameObject.activeSelf;
                }
            }
            if (anim && anim.isHuman)
            {
                head = anim.GetBoneTransform(HumanBodyBones.Head);
                neck = anim.GetBoneTransform(HumanBodyBones.Neck);
            }
            leftEye = avatar.leftEye ? avatar.leftEye : (anim ? anim.GetBoneTransform(HumanBodyBones.LeftEye) : null);
            rightEye = avatar.rightEye ? avatar.rightEye : (anim ? anim.GetBoneTransform(HumanBodyBones.RightEye) : null);
            // Eye rest rotations are captured at bind time; DriveEyes resets to them every frame.
            if (leftEye) leftEyeRest = leftEye.localRotation;
            if (rightEye) rightEyeRest = rightEye.localRotation;
            Debug.Log($"[Face] {shapes.Count} blendshape names, {Clips.Count} clips; " +
                      $"head={(head ? head.name : "-")} eyes={(leftEye ? "yes" : "no")}");
            // Must run after the clips and shape table are built, since it resolves names through
            // both.
            ComputeFaceOwned();
            DumpDebug();
        }

        /// <summary>What this avatar actually exposes, written to the cache directory.</summary>
        private void DumpDebug()
        {
            try
            {
                string dir = Product.CacheDir;
                Directory.CreateDirectory(dir);
                File.WriteAllLines(Path.Combine(dir, "blendshapes.txt"),
                    shapes.Select(kv => kv.Key + "\t" + string.Join(",", kv.Value.Select(t => t.smr.name).Distinct())));
                File.WriteAllLines(Path.Combine(dir, "clips.txt"),
                    Clips.Select(c => $"{c.name}\t{c.source}\t{c.bindings.Length} bindings\t{string.Join(",", c.bindings.Select(b => b.kind).Distinct())}"));
            }
            catch { }
        }

        public bool HasShape(string name) => shapes.ContainsKey(name);

        /// <summary>Canonical name → concrete target, cached.</summary>
        private Resolved Resolve(string name)
        {
            if (resolved.TryGetValue(name, out var r)) return r;
            r = new Resolved();
            // Only names present on this avatar are kept; each can exist on several meshes, and
            // every one is driven.
            r.shapes = ExpressionMap.Resolve(name, HasShape).SelectMany(n => shapes[n]).ToArray();
            // No shapes: fall back to a clip matched by any of the name's alternatives.
            if (r.shapes.Length == 0)
                foreach (string a in ExpressionMap.Alternatives(name))
                    if (clipsByKey.TryGetValue(NormalizeName(a), out r.clip)) break;
            // Misses are cached too, so an unmapped name costs one lookup and one log line, not
            // one per frame.
            resolved[name] = r;
            if (r.clip != null) Debug.Log($"[Face] '{name}' → clip '{r.clip.name}' ({r.clip.bindings.Length} bindings)");
            else if (r.shapes.Length == 0) Debug.Log($"[Face] '{name}' → nothing on this avatar");
            return r;
        }

        private void Accumulate(string name, float w)
        {
            // Only tracked names are mirrored; hand overrides pass through after mirrorNow is
            // cleared.
            if (mirrorNow) name = MirrorName(name);
            var r = Resolve(name);
            foreach (var t in r.shapes)
            {
                var k = (t.smr, t.index);
                // Several names can resolve to the same shape; the strongest weight wins instead
                // of summing past 1.
                goal[k] = goal.TryGetValue(k, out float g) ? Mathf.Max(g, w) : w;
            }
            if (r.clip != null) clipGoal[r.clip] = clipGoal.TryGetValue(r.clip, out float old) ? Mathf.Max(old, w) : w;
        }

        /// <summary>Swap Left↔Right in the name, so each side keeps its own shape even where left and
        /// right shapes are not mirror-identical.</summary>
        private static string MirrorName(string n)
        {
            if (n.EndsWith("Left", StringComparison.OrdinalIgnoreCase)) return n.Substring(0, n.Length - 4) + "Right";
            if (n.EndsWith("Right", StringComparison.OrdinalIgnoreCase)) return n.Substring(0, n.Length - 5) + "Left";
            if (n.EndsWith("_L")) return n.Substring(0, n.Length - 2) + "_R";
            if (n.EndsWith("_R")) return n.Substring(0, n.Length - 2) + "_L";
            return n; // center shapes are unchanged by mirroring
        }

        private void LateUpdate()
        {
            if (!info) return;
            var hub = TrackingHub.Instance;

            goal.Clear();
            // Every shape eased before starts at goal 0, so an expression tracking stops sending
            // fades out instead of holding its last weight.
            foreach (var key in current.Keys) goal[key] = 0f;
            clipGoal.Clear();
            // Clips are reset the same way so a released toggle eases back to zero rather than
            // sticking.
            foreach (var c in clipCurrent.Keys) clipGoal[c] = 0f;

            bool sawBlink = false;
            mirrorNow = mirror;
            if (hub)
            {
                foreach (var kv in hub.Expressions)
                {
                    Accumulate(kv.Key, kv.Value);
                    // Any tracked blink or eye-closed signal, at any weight, turns automatic
                    // blinking off for the frame.
                    if (kv.Key.IndexOf("blink", StringComparison.OrdinalIgnoreCase) >= 0
                        || kv.Key.IndexOf("EyeClosed", StringComparison.OrdinalIgnoreCase) >= 0) sawBlink = true;
                }
            }
            mirrorNow = false; // the override below is user-POV as typed
            foreach (var kv in Overrides) Accumulate(kv.Key, kv.Value);

            if (autoBlink && !sawBlink)
            {
                float b = AutoBlink();
                // With no blink shape on the avatar, both eye-closed expressions are driven
                // instead, which may resolve to clips.
                if (HasBlinkShape()) Accumulate(BlinkShape(), b);
                else { Accumulate("EyeClosedLeft", b); Accumulate("EyeClosedRight", b); }
            }

            // Frame-rate independent easing: smoothing is the fraction left after one 30 fps
            // frame; at 0.35 and 60 fps k is 1 - 0.35^0.5, about 0.41, and zero smoothing snaps to
            // the goal.
            float k = smoothing <= 0f ? 1f : 1f - Mathf.Pow(smoothing, Time.deltaTime * 30f);
            foreach (var c in clipGoal)
            {
                clipCurrent.TryGetValue(c.Key, out float old);
                clipCurrent[c.Key] = Mathf.Lerp(old, c.Value, k);
            }

            // Clip-driven shapes join the tracking goal, weighted by the clip's current weight.
            foreach (var x in clipCurrent)
            {
                // Clips faded nearly to zero are skipped so they add no near-zero goals.
                if (x.Value < 0.001f) continue;
                foreach (var b in x.Key.bindings)
                    if (b.kind == VTExpressionClips.Kind.BlendShape && b.renderer && b.renderer.sharedMesh)
                    {
                        int idx = b.renderer.sharedMesh.GetBlendShapeIndex(b.blendShape);
                        if (idx >= 0)
                        {
                            var ck = (b.renderer, idx);
                            // Clip blendshape values are on Unity's 0–100 scale; a clip at half
                            // weight setting 80 contributes 0.4.
                            float w = x.Value * b.value / 100f;
                            goal[ck] = goal.TryGetValue(ck, out float g) ? Mathf.Max(g, w) : w;
                        }
                    }
            }
            // The goal is copied to a list first because current gets written while goal is read.
            foreach (var kv in goal.ToList()) // ease everything, so released expressions fade out
            {
                current.TryGetValue(kv.Key, out float old);
                current[kv.Key] = Mathf.Lerp(old, kv.Value, k);
            }
            // FX layers in order: each layer's weighted shape values cross-fade over what the layers
            // before it wrote. Eyelid shapes stay with tracking.
            fxShapes.Clear();
            for (int i = 0; i < fxOrdered.Count;)
            {
                int layer = fxOrdered[i].layer;
                layerShapes.Clear();
                while (i < fxOrdered.Count && fxOrdered[i].layer == layer)
                {
                    var (_, clip, w) = fxOrdered[i++];
                    foreach (var b in clip.bindings)
                        if (b.kind == VTExpressionClips.Kind.BlendShape && b.renderer && b.renderer.sharedMesh)
                        {
                            int idx = b.renderer.sharedMesh.GetBlendShapeIndex(b.blendShape);
                            if (idx < 0) continue;
                            var sk = (b.renderer, idx);
                            // Eyelid and blink shapes are left to tracking so FX layers cannot
                            // hold the eyes open or closed.
                            if (faceShapes.Contains(sk)) continue;
                            layerShapes.TryGetValue(sk, out var acc);
                            layerShapes[sk] = (acc.sum + w * b.value / 100f, acc.contrib + w);
                        }
                }
                foreach (var kv in layerShapes)
                {
                    float cur = fxShapes.TryGetValue(kv.Key, out float f) ? f : 0f;
                    // The layer's total weight is how much it covers earlier layers: at 0.3 the
                    // previous value keeps 70% and this layer adds its weighted sum on top.
                    float e = Mathf.Min(1f, kv.Value.contrib);
                    // A layer whose weights sum past 1 is normalised to their weighted average,
                    // and the fade of earlier layers is capped at full; e.g. two clips at 0.8
                    // setting 100 and 50 give sum 1.2, contrib 1.6, value 0.75, fully replacing
                    // what came before.
                    fxShapes[kv.Key] = cur * (1f - e) + (kv.Value.contrib > 1f ? kv.Value.sum / kv.Value.contrib : kv.Value.sum);
                }
            }
            // Tracking and FX meet at the larger value; shapes only the layers animate are written too.
            foreach (var kv in current)
            {
                float v = kv.Value;
                // Tracking and FX meet at the larger value.
                if (fxShapes.TryGetValue(kv.Key, out float f)) v = Mathf.Max(v, f);
                WriteShape(kv.Key, v);
            }
            // Shapes moved only by FX layers have no tracking entry and are written separately.
            foreach (var kv in fxShapes)
                if (!current.ContainsKey(kv.Key)) WriteShape(kv.Key, kv.Value);

            ApplyClipTransforms();
            DriveHead(hub);
            DriveEyes(hub);
        }

        /// <summary>Tracking-driven and FX clip weights together.</summary>
        private IEnumerable<KeyValuePair<VTExpressionClips.Clip, float>> AllClipWeights() =>
            clipCurrent.Concat(fxCurrent);

        /// <summary>Transform, activation and material clips: layered over the rest pose every frame.</summary>
        private void ApplyClipTransforms()
        {
            if (clipRest.Count == 0 && activeRest.Count == 0 && materialRest.Count == 0) return;
            // Restore, then layer every current clip — including the ones tracking no longer names, so
            // a switch turned off smoothly hands over to its own clean state instead of snapping.
            foreach (var kv in clipRest)
            {
                // Rest is written back first every frame; without it the additive offsets below
                // would pile up frame after frame.
                kv.Key.localRotation = kv.Value.rot;
                kv.Key.localPosition = kv.Value.pos;
                kv.Key.localScale = kv.Value.scale;
            }
            foreach (var a in AllClipWeights())
            {
                var clip = a.Key;
                float k = a.Value;
                if (k < 0.001f) continue;
                // A clip that tracking also drives is treated as tracking-owned, so it may still
                // move the eyelid bones.
                bool fx = fxCurrent.ContainsKey(clip) && !clipCurrent.ContainsKey(clip);
                foreach (var b in clip.bindings)
                {
                    if (!b.transform || !clipRest.TryGetValue(b.transform, out var rest)) continue;
                    // FX-only clips leave the eyelid bones to tracking
                    if (fx && faceBones.Contains(b.transform)) continue;
                    switch (b.kind)
                    {
                        case VTExpressionClips.Kind.Rotation:
                            // The clip's rotation is stored as an absolute Euler value; this
                            // converts it to an offset from rest so it can be scaled by weight.
                            Quaternion delta = Quaternion.Inverse(rest.rot) * Quaternion.Euler(b.vector);
                            // Offsets compose on top of the restored pose, so several clips on one
                            // bone add up rather than replace each other.
                            b.transform.localRotation *= Quaternion.Slerp(Quaternion.identity, delta, k);
                            break;
                        case VTExpressionClips.Kind.Position:
                            b.transform.localPosition += (b.vector - rest.pos) * k;
                            break;
                        case VTExpressionClips.Kind.Scale:
                            b.transform.localScale += (b.vector - rest.scale) * k;
                            break;
                    }
                }
            }
            // Activation is a flag, not a value: FX layers decide in order, then the heaviest tracking
            // clip above half weight
            foreach (var kv in activeRest)
            {
                bool on = kv.Value;
                const float fxMargin = 0.5f; // a layer's clip decides from half weight up
                int runner = -1; float runnerW = fxMargin; bool runnerOn = on; bool runnerRun = false;
                foreach (var (layer, clip, w) in fxOrdered)
                {
                    // A new layer number ends the previous run: its top clip's setting, if any,
                    // becomes the state the next layer starts from, so later layers win.
                    if (layer != runner) { if (runnerRun) on = runnerOn; runner = layer; runnerW = fxMargin; runnerRun = false; }
                    // Within a layer only a clip at or above the heaviest weight seen so far, and
                    // at least half weight, may set the flag.
                    if (w < runnerW) continue; // only the TOP clip of a run decides the layer
                    foreach (var b in clip.bindings)
                        if (b.kind == VTExpressionClips.Kind.Active && b.transform == kv.Key)
                        { runnerOn = b.value > 0.5f; runnerW = w; runnerRun = true; }
                }
                if (runnerRun) on = runnerOn;
                const float margin = 0.5f;
                float best = margin;
                foreach (var a in clipCurrent)
                {
                    // Tracking clips come after the FX layers and override them; only the heaviest
                    // clip above half weight that binds this object decides.
                    if (a.Value <= best) continue;
                    foreach (var b in a.Key.bindings)
                        if (b.kind == VTExpressionClips.Kind.Active && b.transform == kv.Key)
                        { on = b.value > 0.5f; best = a.Value; }
                }
                if (kv.Key.gameObject.activeSelf != on) kv.Key.gameObject.SetActive(on);
            }
            // Material swaps: a clip at half weight or more sets its slots, else the slot returns to rest
            foreach (var kv in materialRest)
            {
                if (!kv.Key) continue;
                Material[] result = null;
                foreach (var (clip, f) in fxOrdered.Select(x => (x.clip, x.w))
                                            .Concat(clipCurrent.Select(x => (x.Key, x.Value))))
                {
                    if (f < 0.5f) continue;
                    foreach (var b in clip.bindings)
                        if (b.kind == VTExpressionClips.Kind.Material && b.materialRenderer == kv.Key
                            && b.materialIndex < kv.Value.Length)
                        {
                            // The rest array is copied before the first change so the stored rest
                            // materials are never modified in place.
                            result ??= (Material[])kv.Value.Clone();
                            result[b.materialIndex] = b.material;
                        }
                }
                var target = result ?? kv.Value;
                var cur = kv.Key.sharedMaterials;
                // Materials are assigned only when a slot actually differs, because setting
                // sharedMaterials every frame would be wasteful.
                bool same = cur.Length == target.Length;
                for (int i = 0; same && i < cur.Length; i++) same = cur[i] == target[i];
                if (!same) kv.Key.sharedMaterials = target;
            }
        }

        private bool HasBlinkShape() => Resolve(BlinkShape()).shapes.Length > 0;

        /// <summary>What drives eyelid closure: the avatar's first named eyelid shape, else the
        /// canonical blink name.</summary>
        private string BlinkShape()
        {
            // The first eyelid shape name is used as given; empty or missing falls back to
            // "Blink".
            if (info.eyelidBlendShapes != null && info.eyelidBlendShapes.Length > 0
                && !string.IsNullOrEmpty(info.eyelidBlendShapes[0])) return info.eyelidBlendShapes[0];
            return "Blink";
        }

        /// <summary>Half-sine while in progress; -1 = idle. Next blink ~2.5–6 s out.</summary>
        private float AutoBlink()
        {
            float t = Time.time;
            // A new blink starts only when idle and past the scheduled time; the next one is drawn
            // 2.5–6 s ahead at the start.
            if (blinkT < 0 && t > nextBlink) { blinkT = 0; nextBlink = t + UnityEngine.Random.Range(2.5f, 6f); }
            if (blinkT < 0) return 0f;
            blinkT += Time.deltaTime;
            // A blink lasts 0.18 s: the weight rises to 1 at 0.09 s and back to 0.
            if (blinkT > 0.18f) { blinkT = -1f; return 0f; }
            return Mathf.Sin(blinkT / 0.18f * Mathf.PI);
        }

        // ---------- look transforms ----------

        private Transform head, neck, leftEye, rightEye;
        private Quaternion leftEyeRest, rightEyeRest;
        private Vector3 headVel;
        private bool mirrorNow;

        private void DriveHead(TrackingHub hub)
        {
            if (!head) return;
            var target = hub && hub.HeadAlive ? hub.HeadRotation : Quaternion.identity;
            // Negating y and z mirrors yaw and roll across the avatar's left-right plane while
            // keeping pitch.
            if (mirror) target = new Quaternion(target.x, -target.y, -target.z, target.w);
            target = Quaternion.Slerp(Quaternion.identity, target, headWeight);
            // Take out the torso rotation the body pose already applied, so it isn't counted twice
            if (pose) target *= Quaternion.Inverse(pose.webcamBody.TorsoApplied);

            // Head follow as a critically damped spring; smoothing sets its time constant (30–300 ms).
            float tau = Mathf.Lerp(0.03f, 0.3f, smoothing);
            float k = 2f / tau;
            // Substeps of at most 8 ms keep the spring stable and the same at every frame rate.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            int steps = Mathf.CeilToInt(dt / 0.008f);
            float sub = dt / Mathf.Max(1, steps);
            for (int i = 0; i < steps; i++)
            {
                // The error is the rotation from the smoothed head to the target, taken the short
                // way: angles past 180° are wrapped to negative.
                Quaternion dq = target * Quaternion.Inverse(headSmoothed);
                dq.ToAngleAxis(out float angle, out Vector3 axis);
                if (angle > 180f) angle -= 360f;
                // For a zero rotation ToAngleAxis can yield a NaN axis; both that case and tiny
                // angles count as no error.
                Vector3 err = float.IsNaN(axis.x) || Mathf.Abs(angle) < 1e-4f ? Vector3.zero : axis * (angle * Mathf.Deg2Rad);
                // Critically damped spring: stiffness k² and damping 2k with k = 2/tau; at
                // smoothing 0.35, tau is about 0.125 s and k about 16.
                headVel += (err * (k * k) - headVel * (2f * k)) * sub;
                float m = headVel.magnitude;
                if (m > 1e-6f)
                    headSmoothed = Quaternion.AngleAxis(m * sub * Mathf.Rad2Deg, headVel / m) * headSmoothed;
            }

            var parentWorld = info.transform.rotation;
            // With a neck bone the turn is split 40% neck and 60% head; without one the head takes
            // it all.
            var neckPart = Quaternion.Slerp(Quaternion.identity, headSmoothed, neck ? 0.4f : 0f);
            var headPart = Quaternion.Slerp(Quaternion.identity, headSmoothed, neck ? 0.6f : 1f);
            // The rotation is applied in the avatar root's frame and on top of the bone's animated
            // rotation, so the turn follows the avatar's facing, not the bone's own axes.
            if (neck) neck.rotation = parentWorld * neckPart * Quaternion.Inverse(parentWorld) * neck.rotation;
            head.rotation = parentWorld * headPart * Quaternion.Inverse(parentWorld) * head.rotation;
        }

        /// <summary>
        /// Eyebones: reset to their rest rotation, then turned by the gaze (scaled to eyeRangeDeg)
        /// around the avatar root's axes.
        /// </summary>
        private void DriveEyes(TrackingHub hub)
        {
            if (!leftEye && !rightEye) return;
            Vector2 l = Vector2.zero, r = Vector2.zero;
            if (hub && hub.GazeAlive) { l = hub.GazeLeft; r = hub.GazeRight; }
            if (mirror)
            {
                var t = l;
                // Mirroring swaps the eyes and flips horizontal gaze; vertical gaze is kept.
                l = new Vector2(-r.x, r.y);
                r = new Vector2(-t.x, t.y);
            }
            var root = info.transform.rotation;
            void Eye(Transform t, Quaternion rest, Vector2 g)
            {
                if (!t) return;
                // Each frame starts from rest so gaze rotations never accumulate.
                t.localRotation = rest;
                // Gaze runs -1..1 per axis; at eyeRangeDeg 18, full right gaze turns 18° and
                // positive y looks up, hence the negated pitch.
                Quaternion look = Quaternion.Euler(-g.y * eyeRangeDeg, g.x * eyeRangeDeg, 0f);
                t.rotation = root * look * Quaternion.Inverse(root) * t.rotation;
            }
            Eye(leftEye, leftEyeRest, l);
            Eye(rightEye, rightEyeRest, r);
        }
    }
}
