/*
 * Runs the avatar runtime end to end on an avatar that each test builds in code. A test adds
 * components such as expression clips, animator data, contact receivers, springs or constraints,
 * and may save a graph that fires when the avatar loads. It then loads the avatar through an
 * unbooted TestApp and drives it with OSC packets over UDP to the VMC or VRChat OSC port, or by
 * setting FX parameters directly. TestApp.Until polls until the expected state appears. After
 * loading, tests read state from the returned avatar (av), not from the root they built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using VTuber.Graph;
using VTuber.Runtime;
using Xunit;
using Kind = VTuber.Runtime.VTExpressionClips.Kind;
using static VoidTuber.Tests.TestTools;

namespace VoidTuber.Tests
{
    /// Jobs 4-10: face, body, FX parameters, emotes, avatar sounds, contacts, springs and constraints,
    /// on an avatar loaded from the data folder and driven over OSC/VMC and graphs.
    public class AvatarJobsTests
    {
        // ---- helpers ----

        static GameObject Child(Transform parent, string name)
        {
            var go = new GameObject(name);
            // Passing false keeps the child's local position, rotation and scale at their defaults
            // under the parent, rather than keeping its world pose.
            go.transform.SetParent(parent, false);
            return go;
        }

        /// A graph that runs these nodes in a chain when the avatar has loaded.
        static void AvatarGraph(params (string type, string[] props)[] nodes)
        {
            var g = new GraphData { name = "Test" };
            var trigger = g.AddNode("trigger.avatar");
            // Each node's props array holds key/value pairs in turn, as in { "name", "Joy",
            // "mode", "on" }. Prepending the trigger makes the avatar-loaded trigger the head of
            // the chain.
            g.Chain(nodes.Select(n => g.AddNode(n.type, n.props)).Prepend(trigger).ToArray());
            // Every test calls this before LoadAvatar, so the graph is saved before the
            // avatar-loaded trigger can fire.
            g.Save();
        }

        /// <summary>
        /// Motions refer to clips by this id, not by array position. In the FX test the clips sit
        /// at positions 0 and 1 but are referenced as 2 and 3.
        /// </summary>
        static VTExpressionClips.Clip Clip(string name, int id, params VTExpressionClips.Binding[] b) =>
            new VTExpressionClips.Clip { name = name, id = id, source = name, bindings = b };

        /// <summary>
        /// A value of 1 switches the bound object on while the clip applies.
        /// </summary>
        static VTExpressionClips.Binding Active(GameObject go) =>
            new VTExpressionClips.Binding { kind = Kind.Active, transform = go.transform, value = 1 };

        // ---- job 4: face ----

        [Fact]
        public void FaceTakesVmcBlendShapesClipsOverridesAndBlinks()
        {
            using var t = new TestApp(boot: false);
            var root = TestAvatar.Build("Face");
            var glasses = Child(root.transform, "Glasses");
            glasses.SetActive(false);
            // This clip has the same name as the "Glasses" VMC blend value sent below. A tracked
            // value of 1 therefore plays it and shows the hidden object.
            root.AddComponent<VTExpressionClips>().clips = new[] { Clip("Glasses", 1, Active(glasses)) };
            // Turns the "Joy" expression on from the graph. The wait below checks that its weight
            // passes 90.
            AvatarGraph(("avatar.expression", new[] { "name", "Joy", "mode", "on" }));
            var av = LoadAvatar(t, root);

            var body = av.Find("Body").GetComponent<SkinnedMeshRenderer>();
            // Blend shape weights are read on the 0–100 scale, so "> 90" means close to full.
            float W(string shape) => body.GetBlendShapeWeight(body.sharedMesh.GetBlendShapeIndex(shape));
            // Tracked left/right expressions are mirrored (the user's right smile is the avatar's
            // left); the override from the graph is not.
            Assert.True(TestApp.Until(() =>
            {
                // The packets are sent again on every poll, so a packet that arrives before the
                // receiver is listening does not fail the test. Apply follows the Val messages in
                // the same send.
                SendUdp(t.VmcPort, Osc("/VMC/Ext/Blend/Val", "JawOpen", 1f), Osc("/VMC/Ext/Blend/Val", "MouthSmileRight", 1f),
                        Osc("/VMC/Ext/Blend/Val", "Glasses", 1f), Osc("/VMC/Ext/Blend/Apply"));
                return W("JawOpen") > 90 && W("MouthSmileLeft") > 90 && av.Find("Glasses").gameObject.activeSelf && W("Joy") > 90;
            }));
            // With no blink tracked, the eyes blink by themselves every few seconds.
            float blink = 0;
            // A blink lasts only a moment, so the peak weight is taken over 480 single frames
            // instead of sampling once.
            for (int i = 0; i < 480; i++) { TestApp.Frames(1); blink = Mathf.Max(blink, W("Blink")); }
            Assert.True(blink > 50);
        }

        // ---- job 5: body ----

        [Fact]
        public void BodyBreathesAtRestAndTakesVmcBones()
        {
            using var t = new TestApp(boot: false);
            LoadAvatar(t, TestAvatar.Build("Body"));
            var anim = t.App.loader.Animator;
            var chest = anim.GetBoneTransform(HumanBodyBones.Chest);
            var before = chest.localRotation;
            TestApp.Frames(20, 0.1f);
            // No input is sent here. A chest turn above 0.05 degrees from its starting pose shows
            // the idle breathing.
            Assert.True(Quaternion.Angle(before, chest.localRotation) > 0.05f);

            // A 40-degree turn about Z, sent below as the arm's VMC rotation.
            var q = Quaternion.Euler(0, 0, 40);
            var arm = anim.GetBoneTransform(HumanBodyBones.LeftUpperArm);
            Assert.True(TestApp.Until(() =>
            {
                // Arguments: bone name, a zero position (x, y, z), then the rotation as x, y, z,
                // w.
                SendUdp(t.VmcPort, Osc("/VMC/Ext/Bone/Pos", "LeftUpperArm", 0f, 0f, 0f, q.x, q.y, q.z, q.w));
                return Quaternion.Angle(arm.localRotation, q) < 0.5f;
            }));
        }

        // ---- jobs 6 and 7: FX parameters, toggles, saved values, radial puppet, emotes ----

        static VTAnimatorData.Transition To(int dest, string param, VTAnimatorData.CondMode mode, float threshold = 0) =>
            new VTAnimatorData.Transition { dest = dest, conds = new[] { new VTAnimatorData.Cond { param = param, mode = mode, threshold = threshold } } };

        /// Two states: `off` (no motion) and `on` (motion), switched by the parameter.
        static VTAnimatorData.Layer Switch(string name, string param, int motion, VTAnimatorData.CondMode onMode = VTAnimatorData.CondMode.If, float threshold = 0) =>
            new VTAnimatorData.Layer
            {
                name = name,
                states = new[]
                {
                    new VTAnimatorData.State { name = "Idle", transitions = new[] { To(1, param, onMode, threshold) } },
                    new VTAnimatorData.State { name = name, motion = motion,
                        transitions = new[] { To(0, param, onMode == VTAnimatorData.CondMode.If ? VTAnimatorData.CondMode.IfNot : VTAnimatorData.CondMode.NotEqual, threshold) } },
                },
            };

        /// <summary>
        /// Checks that parameters set by a graph and over OSC drive the FX layers, and that saved
        /// parameters are written to the avatar's file.
        /// </summary>
        [Fact]
        public void FxParametersFromGraphsAndOscDriveLayersAndAreSaved()
        {
            using var t = new TestApp(boot: false);
            var root = TestAvatar.Build("Toggles");
            var hat = Child(root.transform, "Hat");
            hat.SetActive(false);
            var body = root.transform.Find("Body").GetComponent<SkinnedMeshRenderer>();
            root.AddComponent<VTExpressionClips>().clips = new[]
            {
                Clip("HatOn", 2, Active(hat)),
                Clip("Joy100", 3, new VTExpressionClips.Binding { kind = Kind.BlendShape, renderer = body, blendShape = "Joy", value = 100 }),
            };
            var d = root.AddComponent<VTAnimatorData>();
            // Only Hat is marked saved, so the saved file below must list just "Hat" and leave out
            // Size.
            d.parameters = new[]
            {
                new VTAnimatorData.Param { name = "Hat", type = VTAnimatorData.ParamType.Bool, saved = true, expression = true },
                new VTAnimatorData.Param { name = "Size", type = VTAnimatorData.ParamType.Float },
            };
            // Motion 0 plays clip 2 (the hat) and motion 1 plays clip 3 (Joy at 100). Motion 2
            // blends motion 1 directly by "Size". At Size 0.5 the Joy weight should be 100 × 0.5 =
            // 50.
            d.motions = new[]
            {
                new VTAnimatorData.Motion { type = VTAnimatorData.MotionType.Clip, clip = 2 },
                new VTAnimatorData.Motion { type = VTAnimatorData.MotionType.Clip, clip = 3 },
                new VTAnimatorData.Motion { type = VTAnimatorData.MotionType.Direct, children = new[] { 1 }, directParams = new[] { "Size" } },
            };
            // The Hat layer switches motion 0 on and off. The Size layer has one state that always
            // plays the direct blend.
            d.layers = new[]
            {
                Switch("Hat", "Hat", 0),
                new VTAnimatorData.Layer { name = "Size", states = new[] { new VTAnimatorData.State { name = "Blend", motion = 2 } } },
            };
            // The graph's toggle node names the radial puppet "Size" and sets its amount to 0.5.
            // The Joy weight of 50 checked below shows that value reaching the Size parameter.
            d.menus = new[] { new VTAnimatorData.Menu { name = "Main", controls = new[]
                { new VTAnimatorData.Control { name = "Size", type = VTAnimatorData.ControlType.RadialPuppet, subParams = new[] { "Size" } } } } };
            AvatarGraph(("avatar.param", new[] { "name", "Hat", "value", "1" }),
                        ("avatar.toggle", new[] { "item", "Size", "mode", "set amount", "amount", "0.5" }));
            var av = LoadAvatar(t, root);

            var joy = av.Find("Body").GetComponent<SkinnedMeshRenderer>();
            // The saved file is named after the avatar ("Toggles") and lives under the config
            // folder's avatar-params directory.
            string saved = Path.Combine(t.Config, "avatar-params", "Toggles.json");
            // All three must hold together: the hat shown by the graph, Joy within 1 of 50, and
            // the saved file written.
            Assert.True(TestApp.Until(() => av.Find("Hat").gameObject.activeSelf
                && Mathf.Abs(joy.GetBlendShapeWeight(joy.sharedMesh.GetBlendShapeIndex("Joy")) - 50) < 1 && File.Exists(saved)));
            var s = JsonUtility.FromJson<SavedParams>(File.ReadAllText(saved));
            Assert.Equal(new[] { "Hat" }, s.names);
            Assert.Equal(new[] { 1f }, s.values);

            // An int 0 sent over VRChat OSC turns the bool Hat back off.
            SendUdp(t.VrchatOscPort, Osc("/avatar/parameters/Hat", 0));
            Assert.True(TestApp.Until(() => !av.Find("Hat").gameObject.activeSelf));
        }

        /// <summary>
        /// Mirrors the saved JSON as two lists in step. JsonUtility needs the [Serializable]
        /// attribute and public fields to fill it.
        /// </summary>
        [Serializable] class SavedParams { public List<string> names; public List<float> values; }

        [Fact]
        public void EmotePlaysThroughTheActionLayer()
        {
            using var t = new TestApp(boot: false);
            var root = TestAvatar.Build("Emotes");
            var d = root.AddComponent<VTAnimatorData>();
            d.parameters = new[] { new VTAnimatorData.Param { name = "VRCEmote", type = VTAnimatorData.ParamType.Int } };
            // The body clip is 2 seconds long. Motion 0 refers to it by its position in bodyClips.
            d.bodyClips = new[] { new AnimationClip { name = "proxy_stand_wave", length = 2 } };
            d.motions = new[] { new VTAnimatorData.Motion { type = VTAnimatorData.MotionType.Clip, bodyClip = 0 } };
            // An action layer that enters "Wave" when VRCEmote equals 1 and leaves when it is
            // anything else.
            d.actionLayers = new[] { Switch("Wave", "VRCEmote", 0, VTAnimatorData.CondMode.Equals, 1) };
            LoadAvatar(t, root);

            var app = t.App;
            Assert.True(TestApp.Until(() =>
            {
                SendUdp(t.VrchatOscPort, Osc("/avatar/parameters/VRCEmote", 1));
                return app.action.Current != null;
            }));
            // The current action's name joins the emote value and the state name.
            Assert.Equal("[EMOTE 1] Wave", app.action.Current.name);
            // While the emote plays, the pose comes from the action and head tracking weight is 0.
            // Both are restored once VRCEmote returns to 0.
            Assert.True(app.pose.externalMotion);
            Assert.Equal(0f, app.face.headWeight);

            SendUdp(t.VrchatOscPort, Osc("/avatar/parameters/VRCEmote", 0));
            Assert.True(TestApp.Until(() => app.action.Current == null));
            Assert.False(app.pose.externalMotion);
            Assert.Equal(1f, app.face.headWeight);
        }

        // ---- job 8: avatar sounds ----

        [Theory]
        [InlineData(VTAnimatorData.PlayOrder.RoundRobin)]
        [InlineData(VTAnimatorData.PlayOrder.RandomNoRepeat)]
        public void FxStatePlaysItsSoundsInOrderWithoutRepeats(VTAnimatorData.PlayOrder order)
        {
            using var t = new TestApp(boot: false);
            var root = TestAvatar.Build("Sounds");
            // With playOnAwake off, the only sound comes from the state's audio op.
            Child(root.transform, "Speaker").AddComponent<AudioSource>().playOnAwake = false;
            var d = root.AddComponent<VTAnimatorData>();
            d.parameters = new[] { new VTAnimatorData.Param { name = "Beep", type = VTAnimatorData.ParamType.Bool } };
            d.layers = new[] { Switch("Beep", "Beep", -1) };
            // The audio op is placed on state 1, the "on" state that Beep enters.
            d.layers[0].states[1].audio = new[] { new VTAnimatorData.AudioOp
            {
                // The speaker is found by a path relative to the avatar root. The sound starts on
                // entering the state and stops on leaving it.
                order = (int)order, path = "Speaker", playOnEnter = true, stopOnExit = true,
                clips = new[] { "a", "b", "c" }.Select(n => AudioClip.Create(n, 8000, 1, 8000, false)).ToArray(),
            } };
            var av = LoadAvatar(t, root);

            var played = new List<string>();
            for (int i = 0; i < 6; i++)
            {
                t.App.fx.Set("Beep", 1);
                // The sound plays from an object named "Speaker Speaker" under the loaded avatar.
                // That object may not exist yet, so the lookup is retried inside the wait.
                var twin = av.Find("Speaker Speaker")?.GetComponent<AudioSource>();
                Assert.True(TestApp.Until(() => (twin ??= av.Find("Speaker Speaker")?.GetComponent<AudioSource>()) != null && twin.isPlaying));
                played.Add(twin.clip.name);
                t.App.fx.Set("Beep", 0);
                // Waiting for the stop before the next round makes each Beep=1 a fresh state entry
                // that picks the next clip.
                Assert.True(TestApp.Until(() => !twin.isPlaying));
            }
            // Neither order may play the same clip twice in a row. Round robin must also play
            // exactly a, b, c and then repeat.
            for (int i = 1; i < played.Count; i++) Assert.NotEqual(played[i - 1], played[i]);
            if (order == VTAnimatorData.PlayOrder.RoundRobin) Assert.Equal("abcabc", string.Concat(played));
        }

        // ---- job 9: contacts ----

        [Theory]
        [InlineData(VTContactReceiver.Kind.Constant, 1f, 1f)]
        [InlineData(VTContactReceiver.Kind.Proximity, 0.7f, 0.7f)]
        [InlineData(VTContactReceiver.Kind.OnEnter, 1f, 0f)]
        public void ContactSenderTouchingAReceiverSetsItsParameter(VTContactReceiver.Kind kind, float first, float held)
        {
            using var t = new TestApp(boot: false);
            var root = TestAvatar.Build("Contacts");
            var head = root.GetComponent<Animator>().GetBoneTransform(HumanBodyBones.Head);
            var rc = Child(head, "PatZone").AddComponent<VTContactReceiver>();
            // The receiver reacts only to senders that share a collision tag, so both sides use
            // "Hand".
            rc.receiverType = kind; rc.parameter = "Pat"; rc.radius = 0.1f; rc.collisionTags.Add("Hand");
            var av = LoadAvatar(t, root);

            var zone = av.GetComponentInChildren<VTContactReceiver>().transform;
            // The avatar's own hand (allowSelf), placed under the head so breathing moves both alike.
            var hand = Child(zone.parent, "Hand").AddComponent<VTContactSender>();
            hand.radius = 0.02f; hand.collisionTags.Add("Hand");
            // The 0.05 offset is inside the 0.1 receiver. For Proximity, the expected 0.7 equals
            // (0.1 + 0.02 − 0.05) / 0.1.
            hand.transform.position = zone.position + Vector3.forward * 0.05f;
            var fx = t.App.fx;
            Assert.True(TestApp.Until(() => Mathf.Abs(fx.Get("Pat") - first) < 0.01f));
            // After 20 more frames, OnEnter has fallen back to 0, while Constant and Proximity
            // still hold their first value (checked to two decimals).
            TestApp.Frames(20, 0.02f);
            Assert.Equal(held, fx.Get("Pat"), 2);
            // Moving 1 m forward takes the hand well outside the receiver. Two frames later every
            // kind reads 0.
            hand.transform.position += Vector3.forward;
            TestApp.Frames(2);
            Assert.Equal(0f, fx.Get("Pat"));
        }

        // ---- job 10: spring bones, VRM springs, constraints ----

        [Fact]
        public void SpringsSwingAndConstraintsFollowWhenTheHeadTurns()
        {
            using var t = new TestApp(boot: false);
            var root = TestAvatar.Build("Springs");
            var head = root.GetComponent<Animator>().GetBoneTransform(HumanBodyBones.Head);
            // Builds a three-joint chain under the head. Each joint sits 0.15 below the one before
            // it.
            Transform Chain(string name, Vector3 first)
            {
                var a = Child(head, name + "1").transform; a.localPosition = first;
                var b = Child(a, name + "2").transform; b.localPosition = new Vector3(0, -0.15f, 0);
                Child(b, name + "3").transform.localPosition = new Vector3(0, -0.15f, 0);
                return a;
            }
            // The hair uses a spring component on its chain root. The tail is listed as a root
            // bone of a VRM spring on the avatar root.
            Chain("Hair", new Vector3(0.1f, 0.1f, 0)).gameObject.AddComponent<VTSpringBone>();
            root.AddComponent<VTVrmSpring>().rootBones.Add(Chain("Tail", new Vector3(-0.1f, 0.1f, 0)));
            // Constraints solve at order 300, after AvatarPose (VMC bones) and before FaceDriver turns
            // the head, so the constraint follows a VMC-driven arm.
            var c = Child(root.transform, "Follower").AddComponent<VTConstraint>();
            c.kind = VTConstraint.Kind.Rotation;
            // The source is the left upper arm, which the VMC packet below rotates by 40 degrees.
            c.sources.Add(new VTConstraint.Source { transform = root.GetComponent<Animator>().GetBoneTransform(HumanBodyBones.LeftUpperArm) });
            var av = LoadAvatar(t, root);

            // Searches every descendant by name, because Transform.Find would need the full path.
            Transform F(string n) => av.GetComponentsInChildren<Transform>().First(x => x.name == n);
            var (hair, tail, follower, h, arm) = (F("Hair1"), F("Tail1"), F("Follower"), F("Head"), F("LeftUpperArm"));
            Quaternion hairRest = hair.localRotation, tailRest = tail.localRotation;
            float hairMax = 0, tailMax = 0;
            var q = Quaternion.Euler(0, 0, 40);
            Assert.True(TestApp.Until(() =>
            {
                SendUdp(t.VmcPort, Osc("/VMC/Ext/Bone/Pos", "Head", 0f, 0f, 0f, q.x, q.y, q.z, q.w),
                                   Osc("/VMC/Ext/Bone/Pos", "LeftUpperArm", 0f, 0f, 0f, q.x, q.y, q.z, q.w));
                hairMax = Mathf.Max(hairMax, Quaternion.Angle(hair.localRotation, hairRest));
                tailMax = Mathf.Max(tailMax, Quaternion.Angle(tail.localRotation, tailRest));
                // The springs must swing more than 0.2 degrees and the head must turn more than
                // 20. The follower must be within 0.5 degrees of the arm and more than 30 from
                // identity, so the test cannot pass with both simply at rest.
                return hairMax > 0.2f && tailMax > 0.2f && Quaternion.Angle(h.localRotation, Quaternion.identity) > 20
                    && Quaternion.Angle(follower.rotation, arm.rotation) < 0.5f && Quaternion.Angle(follower.rotation, Quaternion.identity) > 30;
            }), $"{hairMax} {tailMax} {Quaternion.Angle(h.localRotation, Quaternion.identity)} {Quaternion.Angle(follower.rotation, arm.rotation)}");
        }
    }
}
