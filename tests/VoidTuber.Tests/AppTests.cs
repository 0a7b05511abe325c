/*
 * These xUnit tests cover the app's start, its settings, loading and switching avatars, the camera
 * and light look, and the bone probe. Most tests create TestApp with boot: false, write settings,
 * graphs or avatar files into its folders, and only then call Boot, so the app sees them as it
 * starts. Progress comes from TestApp.Frames and TestApp.Until, which run frames until a condition
 * holds. The assertions read live component state and also what Settings.Load reads back from
 * disk, so they check both what happens in memory and what gets saved. Static state such as
 * Intruder.Woke outlives a single test, so each test resets it before use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using VRC.SDK3.Dynamics.PhysBone.Components;
using VTuber.App;
using VTuber.Graph;
using VTuber.Runtime;
using Xunit;
using static VoidTuber.Tests.TestTools;

namespace VoidTuber.Tests
{
    /// Jobs 1-3, 32 and 35: start, settings, loading and switching avatars (file gate, sandbox,
    /// VTPACK01, .vsfavatar), the look and the bone probe.
    public class AppTests
    {
        /// A script a bundle carries that the sandbox must strip before it ever wakes.
        public class Intruder : MonoBehaviour
        {
            /// <summary>
            /// The flag is static so it still reports a wake after the sandbox has removed the
            /// component. It is set back to false just before the boot that is under test.
            /// </summary>
            public static bool Woke;
            void Awake() => Woke = true;
        }

        // ---- job 1: start ----

        [Fact]
        public void FreshStartWritesSettingsAndRunsEveryComponent()
        {
            // The capture starts before TestApp is built, so errors logged during Boot are counted
            // in the check further down.
            using var log = new LogCapture();
            using var t = new TestApp(boot: false);
            string file = Path.Combine(t.Config, "settings.json");
            // With no settings file, Boot takes the first-run path. The test later checks that the
            // file was written again.
            File.Delete(file);
            t.Boot();
            // Thirty frames give each component time to start and settle before its state is read.
            TestApp.Frames(30);
            var a = t.App;
            Behaviour[] parts = { a.cam, a.keyLight, a.output, a.hub, a.inputs, a.loader, a.lipSync, a.uiSounds, a.audioLink, a.mmd, a.sounds,
                a.props, a.webcam, a.overlay, a.twitch, a.obs, a.webApi, a.updater, a.collab, a.graphs, a.discord, a.vrcTrackers, a.voiceMix,
                a.GetComponent<AppUI>(), a.GetComponent<AudioListener>() };
            // Unity's implicit bool turns a missing or destroyed component into a failure. The
            // failure message names the component's type, or says "missing" when it is null.
            Assert.All(parts, p => Assert.True(p && p.isActiveAndEnabled, p ? p.GetType().Name : "missing"));
            Assert.Single(a.rigs);
            Assert.Empty(log.Of(LogType.Exception, LogType.Error));
            // The file is checked only after quitting, so a settings write that happens at
            // shutdown also passes.
            PlayerLoop.Quit();
            Assert.True(File.Exists(file));
            // A fresh config is expected to name its first camera "VTuber Avatar".
            Assert.Equal("VTuber Avatar", Settings.Load().cameras[0].name);
        }

        // ---- job 2: settings ----

        [Fact]
        public void LegacyFieldsMigrateAndAvatarScaleIsClampedAndSaved()
        {
            // Old flat keys (camYaw, camPitch, camDistance, outputName, outputKinds) are expected
            // to move into the main camera. Mika's stored scale of 9 is out of range.
            using var t = new TestApp("{\"camYaw\":20,\"camPitch\":-5,\"camDistance\":2.5,\"outputName\":\"Legacy\",\"outputKinds\":4," +
                "\"avatarSizes\":[{\"avatar\":\"Mika\",\"scale\":9}]}", boot: false);
            var avatar = LoadAvatar(t).gameObject;
            var cam = t.App.settings.Main;
            Assert.Equal(("Legacy", 4, 20f, -5f, 2.5f), (cam.name, cam.outputs, cam.yaw, cam.pitch, cam.distance));
            // The stored 9 comes out as 5 and the requested 0.01 as 0.1, so the scale is held
            // between 0.1 and 5.
            Assert.Equal(5f, avatar.transform.localScale.y);
            t.App.SetAvatarScale(0.01f);
            Assert.Equal(0.1f, avatar.transform.localScale.y);
            var saved = Settings.Load();
            Assert.Equal(0.1f, saved.AvatarScale("Mika"));
            // The scale save writes the whole settings object, so the migrated camera yaw is on
            // disk too.
            Assert.Equal(20f, saved.Main.yaw);
            t.App.SetAvatarScale(1f);
            // A scale of 1 removes Mika's entry from avatarSizes instead of storing it.
            Assert.Empty(Settings.Load().avatarSizes);
        }

        // ---- job 3: load and switch the avatar ----

        /// A VTPACK01 container at path holding a Windows part (another avatar) and the Linux part.
        static string WritePack(string path, string linuxName)
        {
            // The Windows part holds a differently named avatar. If the loader picked the wrong
            // part, the name check on the switched avatar would fail.
            string win = TestAvatar.Write(path + ".win", TestAvatar.Build("WindowsOnly"));
            string linux = TestAvatar.Write(path + ".linux", TestAvatar.Build(linuxName));
            VTPack.Write(path, new[] { (VTPack.Platform.Windows, win), (VTPack.Platform.Linux, linux) });
            return path;
        }

        [Fact]
        public void SandboxedAvatarLoadsAndGraphSwitchesToAPackedOne()
        {
            using var t = new TestApp(boot: false);
            string dir = t.DataFolder("avatars");
            var first = TestAvatar.Build("Aiko");
            // The Intruder is put on the Body child, not the root, so the sandbox has to search
            // the whole hierarchy to strip it.
            first.transform.Find("Body").gameObject.AddComponent<Intruder>();
            TestAvatar.Write(Path.Combine(dir, "Aiko.vtav"), first);
            string packed = WritePack(Path.Combine(dir, "Bea.vtav"), "Bea");
            var g = new GraphData { name = "Switch" };
            g.Chain(g.AddNode("trigger.call", "name", "switch"), g.AddNode("avatar.switch", "avatar", "Bea"));
            g.Save();
            Intruder.Woke = false;
            t.Boot();
            Assert.Equal("Aiko", Loaded(t).name);
            // Passing true makes the search include inactive objects, so even a disabled copy of
            // Intruder would be found.
            Assert.Null(t.App.loader.Current.GetComponentInChildren<Intruder>(true));
            Assert.False(Intruder.Woke);

            // The one graph saved above is expected to answer this call, so Fire gives 1.
            Assert.Equal(1, t.App.graphs.Fire("trigger.call", new Dictionary<string, string> { ["trigger"] = "switch" }));
            // The switch loads in the background, so the test waits until the loader points at the
            // pack and has finished. On failure it prints the loader's Status.
            Assert.True(TestApp.Until(() => t.App.loader.CurrentPath == packed && !t.App.loader.Loading), t.App.loader.Status);
            Assert.Equal("Bea", t.App.loader.Info.avatarName);
            // After the switch, the new path is saved as avatarPath, so it becomes the avatar
            // loaded at the next start.
            Assert.Equal(packed, Settings.Load().avatarPath);

            // Two borrowers of a file that is still loading share its one load.
            string aiko = Path.Combine(dir, "Aiko.vtav"), sha = VTuber.Avatar.AvatarFactory.Sha256File(aiko);
            var got = new List<string>();
            // Both Acquire coroutines start in the same frame for the same file and hash. The
            // callback adds the handle's sha, or the error text when there is no handle, so any
            // failure shows up as a mismatched entry.
            for (int i = 0; i < 2; i++)
                t.App.StartCoroutine(VTuber.Avatar.AvatarFactory.Acquire(aiko, sha, (h, e) => got.Add(h != null ? h.sha : e)));
            Assert.True(TestApp.Until(() => got.Count == 2));
            // Two equal hashes mean both borrowers got a handle for the same content.
            Assert.Equal(new[] { sha, sha }, got);
        }

        /// <summary>
        /// Each case writes one kind of unreadable file. The expected text is matched only at the
        /// start of the loader's Status.
        /// </summary>
        [Theory]
        [InlineData("text", "Not an avatar file (not a Unity asset bundle)")]
        [InlineData("2018.4.36f1", "Made with Unity 2018.4.36f1; this app reads avatars made with Unity 2019.4 to 2022.3")]
        [InlineData("windows", "This file has no Linux version")]
        public void FileGateRefusesWhatItCannotRead(string kind, string status)
        {
            using var t = new TestApp(boot: false);
            string path = Path.Combine(t.DataFolder("avatars"), "Bad.vtav");
            // Two hundred 'x' characters carry no asset bundle header.
            if (kind == "text") File.WriteAllText(path, new string('x', 200));
            else if (kind == "windows") VTPack.Write(path, new[] { (VTPack.Platform.Windows, TestAvatar.Write(path + ".win")) });
            else
            {
                var root = TestAvatar.Build("Bad");
                // Here kind is passed as the Unity version written into the bundle. "2018.4.36f1"
                // lies before the 2019.4 to 2022.3 range that the status text names.
                AssetBundle.Build(path, new[] { (root.name, (UnityEngine.Object)root) }, kind);
                // The scene object was needed only to write the bundle, so it is destroyed before
                // the app boots.
                UnityEngine.Object.DestroyImmediate(root);
            }
            t.Boot();
            Assert.True(TestApp.Until(() => !t.App.loader.Loading));
            Assert.Null(t.App.loader.Current);
            Assert.StartsWith(status, t.App.loader.Status);
        }

        /// <summary>
        /// Both cases put a PhysBone on the hair. The true case also adds a VRM spring on the same
        /// chain.
        /// </summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void VsfAvatarIsConvertedOnLoad(bool vrmSprings)
        {
            using var t = new TestApp(boot: false);
            var root = TestAvatar.Build("Vee");
            // Hair with one HairTip child under the head bone gives a two-bone chain for either
            // spring system to drive.
            var head = root.transform.Find("Armature/Hips/Spine/Chest/Neck/Head");
            var hair = new GameObject("Hair").transform;
            hair.SetParent(head, false);
            new GameObject("HairTip").transform.SetParent(hair, false);
            var meta = root.AddComponent<VRM.VRMMeta>();
            meta.Meta = ScriptableObject.CreateInstance<VRM.VRMMetaObject>();
            meta.Meta.Title = "Vee";
            var shapes = ScriptableObject.CreateInstance<VRM.BlendShapeAvatar>();
            // The bindings name shapes on Body by index. The asserts below expect index 0 to
            // become vrc.v_aa and index 5 to become Blink, the shape names at those indices on the
            // test mesh.
            foreach (var (preset, index) in new[] { (VRM.BlendShapePreset.A, 0), (VRM.BlendShapePreset.Blink, 5) })
            {
                var clip = ScriptableObject.CreateInstance<VRM.BlendShapeClip>();
                clip.Preset = preset;
                clip.Values = new[] { new VRM.BlendShapeBinding { RelativePath = "Body", Index = index, Weight = 100 } };
                shapes.Clips.Add(clip);
            }
            root.AddComponent<VRM.VRMBlendShapeProxy>().BlendShapeAvatar = shapes;
            if (vrmSprings) root.AddComponent<VRM.VRMSpringBone>().RootBones.Add(hair);
            hair.gameObject.AddComponent<VRCPhysBone>().rootTransform = hair;
            TestAvatar.Write(Path.Combine(t.DataFolder("avatars"), "Vee.vsfavatar"), root);
            t.Boot();
            var avatar = Loaded(t);
            // VRM springs win over PhysBones, so a chain is never driven twice.
            Assert.Equal(vrmSprings, avatar.GetComponentInChildren<VTVrmSpring>(true) != null);
            Assert.Equal(!vrmSprings, avatar.GetComponentInChildren<VTSpringBone>(true) != null);
            var clips = avatar.GetComponent<VTExpressionClips>().clips;
            Assert.Equal("vrc.v_aa", clips.Single(c => c.name == "A").bindings.Single().blendShape);
            Assert.Equal("Blink", clips.Single(c => c.name == "Blink").bindings.Single().blendShape);
            // No component from the VRM or PhysBone assemblies may survive conversion, inactive
            // objects included.
            Assert.DoesNotContain(avatar.GetComponentsInChildren<MonoBehaviour>(true), m => m.GetType().Assembly.GetName().Name is "VRM" or "VRC.SDK3.Dynamics.PhysBone");
        }

        // ---- job 32: look ----

        [Fact]
        public void LookPutsCameraLightAndSkyWhereSettingsSay()
        {
            // The main camera is at yaw 30, pitch 10, distance 2 and fov 25. The light is at yaw
            // 90, pitch 20 and intensity 1.5. The sky is procedural and the mirror is off.
            using var t = new TestApp("{\"cameras\":[{\"name\":\"Main\",\"yaw\":30,\"pitch\":10,\"distance\":2,\"fov\":25}]," +
                "\"lightYaw\":90,\"lightPitch\":20,\"lightIntensity\":1.5,\"background\":\"Procedural\",\"mirror\":false}", boot: false);
            LoadAvatar(t);
            var a = t.App;
            // Framing: 8 cm under the head bone, on the vertical axis.
            var pivot = new Vector3(0, a.loader.Animator.GetBoneTransform(HumanBodyBones.Head).position.y - 0.08f, 0);
            // Yaw 30 becomes 210, so the camera is turned 180 degrees to face the avatar, while
            // pitch 10 is kept as given.
            var rot = Quaternion.Euler(10, 210, 0);
            // The camera sits 2 m back along its own forward axis from the pivot, so it looks
            // straight at the pivot.
            Assert.True(Vector3.Distance(pivot - rot * Vector3.forward * 2, a.cam.transform.position) < 1e-4f, a.cam.transform.position.ToString());
            Assert.True(Quaternion.Angle(rot, a.cam.transform.rotation) < 0.01f);
            Assert.Equal(25f, a.cam.fieldOfView);
            Assert.Equal(1.5f, a.keyLight.intensity);
            // The light takes pitch and yaw as given, with no 180-degree turn.
            Assert.True(Quaternion.Angle(Quaternion.Euler(20, 90, 0), a.keyLight.transform.rotation) < 0.01f);
            Assert.Equal("Procedural", RenderSettings.skybox.name);
            Assert.Equal((CameraClearFlags.Skybox, UnityEngine.Rendering.AmbientMode.Skybox), (a.cam.clearFlags, RenderSettings.ambientMode));
            Assert.False(a.face.mirror);

            // The transparent background is expected to clear to a colour with alpha 0 and to
            // switch ambient light from the sky to flat.
            a.settings.background = "transparent";
            a.ApplyLook();
            Assert.Equal((CameraClearFlags.SolidColor, 0f, UnityEngine.Rendering.AmbientMode.Flat), (a.cam.clearFlags, a.cam.backgroundColor.a, RenderSettings.ambientMode));
        }

        // ---- job 35: bone probe ----

        [Fact]
        public void ProbeLogsTheNamedBonesOfALoadedAvatar()
        {
            using var log = new LogCapture();
            using var t = new TestApp(boot: false);
            // VTL_PROBE=Head is set only while the avatar loads and during three frames, and the
            // variable is restored after that.
            using (new Env(("VTL_PROBE", "Head")))
            {
                LoadAvatar(t);
                TestApp.Frames(3);
            }
            var probe = log.Of(LogType.Log).Where(l => l.StartsWith("[Probe] ")).ToArray();
            // The first probe line must match exactly: the bone's full path, no spring owners, and
            // Body as the only skinning renderer.
            Assert.Contains("[Probe] Head path=Mika/Armature/Hips/Spine/Chest/Neck/Head springOwners=[] skinnedBy=[Body]", probe);
            // A second line for the same bone reports its local transform.
            Assert.Contains(probe, l => l.Contains(" Head local="));
        }
}
}
