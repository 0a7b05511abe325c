using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace VTuber.Avatar
{
    // The avatar sandbox:
    //   1. CheckFile — the user's file: size cap, Unity bundle magic, and the Unity
    //      version it was built with (possibly packed in a container located by VTPack).
    //   2. Sanitize  — every loaded component must be on the type allow-list or it is
    //      stripped, animator controllers are cleared, and loaded particle
    //      systems/lights/AudioSources are capped.
    public static class AvatarSecurity
    {
        /// <summary>
        /// 2L &lt;&lt; 30 is 2 GiB. The long literal keeps the shift from overflowing int.
        /// </summary>
        public const long MaxFileBytes = 2L << 30;      // 2 GB: generous for high-poly avatars
        public const int MaxParticles = 5000;
        public const int MaxLights = 8;

        // ---- layer 1 ------------------------------------------------------

        public static string CheckFile(string path) => CheckFile(path, out _);

        // null if the file looks like something the bundle decompressor may read —
        // either a plain Unity bundle or one packed in a .vtm container (in which
        // case `offset` is where the bundle starts).
        public static string CheckFile(string path, out ulong offset)
        {
            offset = 0;
            try
            {
                var info = new FileInfo(path);
                if (!info.Exists) return "File not found";
                // Shifting by 20 shows the size in whole MB.
                if (info.Length > MaxFileBytes) return $"File is too large ({info.Length >> 20} MB)";
                // Anything under 64 bytes cannot hold the header that is read below.
                if (info.Length < 64) return "Not an avatar file (too small)";
                ulong total = 0;
                // Locate fills offset with where the bundle starts and total with its length. For
                // a plain bundle, offset stays 0.
                string err = VTuber.Runtime.VTPack.Locate(path, out offset, out total);
                if (err != null) return err;
                // The 64-byte header must fit inside the bundle itself, not just inside the
                // container.
                if (total < 64) return "Not an avatar file (too small)";
                var head = new byte[64];
                using (var f = File.OpenRead(path)) { f.Position = (long)offset; f.Read(head, 0, head.Length); }
                // The bundle signature, the format version, then two version strings;
                // the second names the Unity build that wrote the file — one these
                // builds can't read is refused up front with a clear message.
                if (Encoding.ASCII.GetString(head, 0, 7) != "UnityFS" || head[7] != 0)
                    return "Not an avatar file (not a Unity asset bundle)";
                // Byte 12 is the first byte after the 7-byte signature, its NUL and the 4-byte
                // format version.
                int p = 12;
                // Reads one NUL-terminated ASCII string starting at p and leaves p just past its
                // terminator. It stops at the end of the 64-byte header, so a string with no
                // terminator ends at the buffer instead of running past it.
                string Next() { int s = p; while (p < head.Length && head[p] != 0) p++; var r = Encoding.ASCII.GetString(head, s, p - s); p++; return r; }
                // The first version string is skipped. Only the second one, the Unity build that
                // wrote the file, is checked.
                Next();
                string playerVer = Next();
                if (!playerVer.StartsWith("2019.4.") && !playerVer.StartsWith("2020.") &&
                    !playerVer.StartsWith("2021.") && !playerVer.StartsWith("2022."))
                    return $"Made with Unity {playerVer}; this app reads avatars made with Unity 2019.4 to 2022.3";
                return null;
            }
            catch (Exception e) { return "Can't read the file: " + e.Message; }
        }

        // ---- layer 2 ------------------------------------------------------

        // The types an avatar may carry come from the runtime allow-list; everything
        // else is a foreign script from the user's bundle and is stripped.
        // Assembly names accepted in addition: the VRM converter brings its own dll
        // and the VRChat PhysBone/Constraint types that VRM's secondary animation maps onto.
        static readonly System.Collections.Generic.HashSet<string> CompatAssemblies =
            new System.Collections.Generic.HashSet<string> { "VRM", "VRC.SDK3.Dynamics.PhysBone", "VRC.SDK3.Dynamics.Constraint" };

        public static bool IsAllowed(Type t) => VTuber.Runtime.VTAvatarAllowlist.IsAllowed(t)
            || CompatAssemblies.Contains(t.Assembly.GetName().Name);

        // Strip/clamp a freshly loaded, still inactive avatar. Returns what was done.
        public class Report
        {
            public int removed, clamped;
            public readonly SortedDictionary<string, int> removedTypes = new SortedDictionary<string, int>();
            public override string ToString()
            {
                var sb = new StringBuilder($"removed {removed} component(s)");
                foreach (var kv in removedTypes) sb.Append($" {kv.Key}×{kv.Value}");
                if (clamped > 0) sb.Append($", limited {clamped}");
                return sb.ToString();
            }
        }

        public static Report Sanitize(GameObject root)
        {
            var report = new Report();
            // Must run before activation, so no stripped script ever gets an Awake or OnEnable.
            if (root.activeInHierarchy) throw new InvalidOperationException("Sanitize an avatar before activating it");
            // Strip in passes: a component may only go once the ones that depend on
            // it are gone — re-check before counting.
            for (int pass = 0; pass < 4; pass++)
            {
                bool any = false;
                foreach (var c in root.GetComponentsInChildren<Component>(true))
                {
                    if (!c) continue;
                    var t = c.GetType();
                    if (IsAllowed(t)) continue;
                    UnityEngine.Object.DestroyImmediate(c);
                    // DestroyImmediate can leave the component alive, for example while another
                    // component still requires it. It is counted only once it is really gone, and
                    // a later pass retries it after its dependents have been removed.
                    if (!c) { any = true; report.removed++; report.removedTypes.TryGetValue(t.Name, out int k); report.removedTypes[t.Name] = k + 1; }
                }
                // A pass that removed nothing ends the loop, so there are at most 4 passes.
                if (!any) break;
            }
            // Backstop for anything that survives: its object is deactivated.
            foreach (var c in root.GetComponentsInChildren<Component>(true))
                if (c && !IsAllowed(c.GetType()))
                {
                    // Disable — don't destroy.
                    c.gameObject.SetActive(false);
                    // Counted as removed even though it stays on a deactivated object.
                    // removedTypes does not list these.
                    report.removed++;
                }
            // Never let the avatar's own animator controllers run.
            foreach (var an in root.GetComponentsInChildren<Animator>(true)) an.runtimeAnimatorController = null;
            foreach (var ps in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                var m = ps.main;
                if (m.maxParticles > MaxParticles) { m.maxParticles = MaxParticles; report.clamped++; }
            }
            foreach (var r in root.GetComponentsInChildren<Renderer>(true))
                foreach (var m in r.sharedMaterials)
                    if (m && m.enableInstancing) m.enableInstancing = false;
            int lights = 0;
            foreach (var l in root.GetComponentsInChildren<Light>(true))
                if (++lights > MaxLights) { l.enabled = false; report.clamped++; }
            foreach (var a in root.GetComponentsInChildren<AudioSource>(true))
            {
                a.volume = Mathf.Clamp01(a.volume);
                // Pitch is held to a quarter up to three times normal speed.
                a.pitch = Mathf.Clamp(a.pitch, 0.25f, 3f);
                // Output goes to the default route instead of any mixer group from the bundle.
                a.outputAudioMixerGroup = null;
            }
            return report;
        }

        public static string SafeName(string s, string fallback = "Avatar")
        {
            if (string.IsNullOrWhiteSpace(s)) return fallback;
            var sb = new StringBuilder();
            // Control characters and path separators are dropped, and the name is capped at 80
            // kept characters.
            foreach (char c in s) { if (!char.IsControl(c) && c != '/' && c != '\\') sb.Append(c); if (sb.Length >= 80) break; }
            // Trimming the dots keeps a name from being only dots or ending in one. If nothing is
            // left, the fallback is used.
            var r = sb.ToString().Trim().Trim('.');
            return r.Length == 0 ? fallback : r;
        }
    }

    // Fires sender→receiver contact events on the app's own avatar: every receiver
    // with a parameter checks the senders it shares a collision tag with (avatar
    // contacts, thrown props, headpat hands), with allow-self / allow-others gates,
    // and drives the parameter on the fx. Built-in senders are added to every
    // avatar's bones. DefaultExecutionOrder keeps it after every system that writes the fx.
    [DefaultExecutionOrder(9800)]
    public class ContactSystem : MonoBehaviour
    {
        public FxAnimator fx;
        public GameObject ownAvatar;               // receivers are evaluated on this avatar only
        readonly Dictionary<VTuber.Runtime.VTContact, VTuber.Collab.AvatarIndex> owners = new Dictionary<VTuber.Runtime.VTContact, VTuber.Collab.AvatarIndex>();
        readonly HashSet<VTuber.Collab.AvatarIndex> withBuiltIns = new HashSet<VTuber.Collab.AvatarIndex>();
        readonly Dictionary<string, float> values = new Dictionary<string, float>();
        readonly Dictionary<string, float> sent = new Dictionary<string, float>();
        /// <summary>
        /// For each receiver, the ids touching it last frame, compared against this frame to detect
        /// entries.
        /// </summary>
        readonly Dictionary<VTuber.Runtime.VTContactReceiver, HashSet<object>> touching = new Dictionary<VTuber.Runtime.VTContactReceiver, HashSet<object>>();
        readonly Dictionary<VTuber.Runtime.VTContactReceiver, float> pulseUntil = new Dictionary<VTuber.Runtime.VTContactReceiver, float>();
        float nextScan;

        void LateUpdate()
        {
            if (Time.unscaledTime >= nextScan)
            { nextScan = Time.unscaledTime + 1f; AddBuiltIns(); }
            var own = ownAvatar ? ownAvatar.GetComponent<VTuber.Collab.AvatarIndex>() : null;
            // gather senders once per frame — items are few
            senders.Clear();
            foreach (var s in VTuber.Runtime.VTContactSender.All)
            {
                if (!s || s.collisionTags == null || s.collisionTags.Count == 0) continue;
                Vector3 a = default, b = default;
                float r = default;
                s.World(out a, out b, out r);
                senders.Add(new Sender { id = s, a = a, b = b, r = r, owner = Owner(s), tags = s.collisionTags });
            }
            // thrown props of sandbox mode count as hand senders that belong to no avatar.
            foreach (var prop in VTuber.Props.ThrownProp.Active)
            {
                if (!prop) continue;
                var rend = prop.GetComponentInChildren<Renderer>();
                // A prop without a renderer is treated as a 0.1-wide box at its position.
                var box = rend ? rend.bounds : new Bounds(prop.transform.position, Vector3.one * 0.1f);
                // a slightly reduced sphere: contact uses smaller radii than the
                // visual bounds
                float r = Mathf.Clamp(box.extents.magnitude * 0.6f, 0.02f, 0.25f);
                //contact tags turn a thrown prop into something that touches avatars when it reaches them
                senders.Add(new Sender { id = prop, a = box.center, b = box.center, r = r, owner = null, tags = HandTags });
            }
            // sandbox hand shapes: a visible finger blob counts as a contact item on
            // the spot the shape sits at, so reacting to it is just contact senders.
            foreach (var h in VTuber.Props.HeadpatHand.Active)
            {
                if (!h) continue;
                senders.Add(new Sender { id = h, a = h.ContactPoint, b = h.ContactPoint, r = h.ContactRadius, owner = null, tags = HandTags });
            }
            // receivers on the own avatar; several on one parameter take the max
            values.Clear();
            if (own && fx)
            {
                foreach (var rc in VTuber.Runtime.VTContactReceiver.All)
                {
                    if (!rc || string.IsNullOrEmpty(rc.parameter) || Owner(rc) != own) continue;
                    Vector3 a = default, b = default;
                    float r = default;
                    rc.World(out a, out b, out r);
                    float v = 0f;
                    if (!touching.TryGetValue(rc, out var now)) touching[rc] = now = new HashSet<object>();
                    var before = new HashSet<object>(now);
                    now.Clear();
                    foreach (var s in senders)
                    {
                        // Senders on the own avatar pass only with allowSelf. All others,
                        // including props and headpat hands that have no owner, need allowOthers.
                        if (s.owner == own ? !rc.allowSelf : !rc.allowOthers) continue;
                        if (!SharesTag(rc.collisionTags, s.tags)) continue;
                        float d = SegmentDistance(a, b, s.a, s.b);
                        if (d > r + s.r) continue;                              // capsules don't overlap
                        now.Add(s.id);
                        // Depth of the touch: 1 when the sender's surface reaches the receiver's
                        // axis, and falling to 0 at the rim. For example, r = 0.1, s.r = 0.02 and
                        // d = 0.07 give 1 − 0.05/0.1 = 0.5. A receiver with zero radius reads 1 on
                        // any contact.
                        v = Mathf.Max(v, r <= 0f ? 1f : Mathf.Clamp01(1f - Mathf.Max(0f, d - s.r) / r));
                    }
                    switch (rc.receiverType)
                    {
                        case VTuber.Runtime.VTContactReceiver.Kind.OnEnter:
                            // A sender that was absent last frame starts a 0.1 s pulse. Pulses
                            // read 1 until they expire, even after the touch ends.
                            foreach (var id in now) if (!before.Contains(id)) { pulseUntil[rc] = Time.unscaledTime + 0.1f; break; }
                            v = pulseUntil.TryGetValue(rc, out float u) && Time.unscaledTime < u ? 1 : 0;
                            break;
                        case VTuber.Runtime.VTContactReceiver.Kind.Proximity:
                            break;
                        // Any other receiver kind is on/off: 1 while anything touches it.
                        default: v = now.Count > 0 ? 1 : 0; break;
                    }
                    // Receivers that share a parameter combine by taking the max, so one
                    // receiver's 0 never hides another's touch.
                    values[rc.parameter] = values.TryGetValue(rc.parameter, out float w) ? Mathf.Max(w, v) : v;
                }
            }
            // send only real changes; parameters no longer driven go back to 0
            foreach (var kv in values)
                if (!sent.TryGetValue(kv.Key, out float old) || Mathf.Abs(old - kv.Value) > 0.001f)
                    fx.SetFromAvatar(kv.Key, kv.Value);
            // A parameter driven last frame but not this one is sent back to 0 once. After that it
            // drops out of sent.
            foreach (var kv in sent) if (!values.ContainsKey(kv.Key) && kv.Value != 0f && fx) fx.SetFromAvatar(kv.Key, 0f);
            sent.Clear();
            foreach (var kv in values) sent[kv.Key] = kv.Value;
            // Every 600 frames, caches keyed by destroyed objects are purged.
            if (Time.frameCount % 600 == 0) Forget();
        }

        VTuber.Collab.AvatarIndex Owner(VTuber.Runtime.VTContact c) =>
            owners.TryGetValue(c, out var o) ? o : owners[c] = c ? c.GetComponentInParent<VTuber.Collab.AvatarIndex>(true) : null;
        // drop destroyed keys
        void Forget()
        {
            var deadContacts = new List<VTuber.Runtime.VTContact>();
            foreach (var k in owners.Keys) if (!k) deadContacts.Add(k);
            foreach (var k in deadContacts) owners.Remove(k);
            var deadReceivers = new List<VTuber.Runtime.VTContactReceiver>();
            foreach (var k in touching.Keys) if (!k) deadReceivers.Add(k);
            foreach (var k in deadReceivers) { touching.Remove(k); pulseUntil.Remove(k); }
            withBuiltIns.RemoveWhere(i => !i);
        }

        static readonly string[] HandTags = { "Hand", "Finger" };

        static bool SharesTag(List<string> a, IList<string> b)
        {
            if (a == null) return false;
            foreach (var x in a) foreach (var y in b) if (x == y) return true;
            return false;
        }

        // Built-in senders on every avatar's bones: head, chest, palms, feet and
        // fingertips. Hands are tagged Hand and fingertips tagged Finger, so an
        // item lists which body parts may touch it and a fingertip-only object
        // ignores flat hand contacts.
        void AddBuiltIns()
        {
            // every avatar in the scene gets its built-in senders once
            foreach (var av in FindObjectsOfType<VTuber.Collab.AvatarIndex>())
            {
                if (withBuiltIns.Contains(av)) continue;
                // The avatar is marked before the animator check, so an avatar without a humanoid
                // animator is not retried every scan.
                withBuiltIns.Add(av);
                var anim = AvatarFactory.HumanAnimator(av.gameObject);
                Transform B(HumanBodyBones b) => anim.GetBoneTransform(b);
                if (!anim) continue;
                // Contact sizes are in the avatar's own units: a small avatar gets
                // contacts that fit its body, measured from head to feet.
                var head = B(HumanBodyBones.Head);
                var feet = B(HumanBodyBones.LeftFoot) ?? B(HumanBodyBones.RightFoot);
                // Body scale relative to a 1.45 head-to-foot height, clamped to 0.2–5. A 0.725
                // head-to-foot height gives unit 0.5, which halves every radius below.
                float unit = head && feet ? Mathf.Clamp((head.position.y - feet.position.y) / 1.45f, 0.2f, 5f) : 1f;
                if (head) SetBuiltIn(head, head.position + anim.transform.up * 0.08f * unit,
                    0.11f * unit, new[] { "Head" });
                var chest = B(HumanBodyBones.Chest) ?? B(HumanBodyBones.Spine);
                if (chest) SetBuiltIn(chest, chest.position, 0.14f * unit, new[] { "Torso" });
                foreach (var (side, hand, knuckle, foot) in new[] {
                    ("L", HumanBodyBones.LeftHand, HumanBodyBones.LeftMiddleProximal, HumanBodyBones.LeftFoot),
                    ("R", HumanBodyBones.RightHand, HumanBodyBones.RightMiddleProximal, HumanBodyBones.RightFoot)})
                {
                    var wrist = B(hand);
                    var k = B(knuckle);
                    // The palm centre sits midway between the wrist and the middle-finger knuckle.
                    // Without a knuckle it falls back to the wrist.
                    if (wrist) SetBuiltIn(wrist, k ? (wrist.position + k.position) * 0.5f : wrist.position, 0.05f * unit, new[] { "Hand", "Hand" + side });
                    var ft = B(foot);
                    // feet are tagged Foot so they never count as hands
                    if (ft) SetBuiltIn(ft, ft.position, 0.06f * unit, new[] { "Foot", "Foot" + side });
                    bool left = side == "L";
                    foreach (var (finger, tip) in new[] { ("Index", left ? HumanBodyBones.LeftIndexDistal : HumanBodyBones.RightIndexDistal), ("Middle", left ? HumanBodyBones.LeftMiddleDistal : HumanBodyBones.RightMiddleDistal), ("Ring", left ? HumanBodyBones.LeftRingDistal : HumanBodyBones.RightRingDistal), ("Little", left ? HumanBodyBones.LeftLittleDistal : HumanBodyBones.RightLittleDistal) })
                    {
                        var t = B(tip);
                        if (t) SetBuiltIn(t, t.position, 0.012f * unit, new[] { "Finger", "Finger" + side, "Finger" + finger, "Finger" + finger + side });
                    }
                }
                Debug.Log($"[Contacts] built-in contacts added to {av.name} (size {unit:0.00}); its own: {av.GetComponentsInChildren<VTuber.Runtime.VTContactReceiver>(true).Length} receiver(s), {av.GetComponentsInChildren<VTuber.Runtime.VTContactSender>(true).Length} sender(s)");
            }
        }

        internal static void SetBuiltIn(Transform bone, Vector3 worldCentre, float worldRadius, string[] tags)
        {
            if (!bone) return;
            var s = bone.gameObject.AddComponent<VTuber.Runtime.VTContactSender>();
            s.builtIn = true;
            s.rootTransform = bone;
            // The centre is stored in bone space so the sender follows the bone.
            s.position = bone.InverseTransformPoint(worldCentre);
            var ls = bone.lossyScale;
            // The world radius is divided by the bone's largest absolute scale so the sender has
            // about the intended world size. For example, 0.05 on a bone scaled 2 is stored as
            // 0.025. The 0.0001 floor avoids dividing by a zero scale.
            s.radius = worldRadius / Mathf.Max(0.0001f, Mathf.Max(Mathf.Abs(ls.x), Mathf.Abs(ls.y), Mathf.Abs(ls.z)));
            s.collisionTags = new List<string>(tags);
        }

        // Senders cached once per frame together with their world-space segment,
        // radius, owner and tags so the receiver loop is flat arithmetic.
        struct Sender { public object id; public Vector3 a, b; public float r; public VTuber.Collab.AvatarIndex owner; public IList<string> tags; }
        readonly List<Sender> senders = new List<Sender>();
        // closest distance between two world-space segments
        static float SegmentDistance(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2)
        {
            var d1 = q1 - p1;
            var d2 = q2 - p2;
            var r = p1 - p2;
            float a = Vector3.Dot(d1, d1);
            float e = Vector3.Dot(d2, d2);
            float f = Vector3.Dot(d2, r);
            float s, t;
            // Both segments are points, so the result is the plain distance between them.
            if (a <= 1e-8f && e <= 1e-8f) return r.magnitude;
            // The first segment is a point, so it is projected onto the second segment.
            if (a <= 1e-8f) { s = 0f; t = Mathf.Clamp01(f / e); }
            else
            {
                float c = Vector3.Dot(d1, r);
                // The second segment is a point, so it is projected onto the first segment.
                if (e <= 1e-8f) { t = 0f; s = Mathf.Clamp01(-c / a); }
                else
                {
                    float b = Vector3.Dot(d1, d2);
                    float d = a * e - b * b;
                    // Parallel segments (d near 0) start from s = 0. The clamps on t below then
                    // settle the closest pair.
                    s = d > 1e-8f ? Mathf.Clamp01((b * f - c * e) / d) : 0f;
                    t = (b * s + f) / e;
                    // When t falls outside [0,1], it is clamped to the nearer end and s is
                    // recomputed for that endpoint.
                    if (t < 0f) { t = 0f; s = Mathf.Clamp01(-c / a); }
                    else if (t > 1f) { t = 1f; s = Mathf.Clamp01((b - c) / a); }
                }
            }
            return (p1 + d1 * s - (p2 + d2 * t)).magnitude;
        }
    }
}
