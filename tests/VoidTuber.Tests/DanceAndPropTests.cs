/*
 * Tests MMD dance playback, prop loading and placement, the prop file limits, and the throw, drop
 * and headpat graph nodes. Each test makes its input files in code (WAV, PNG, GIF, GLB, VMD and
 * prop bundles) and writes them into the app's data folders before the avatar loads. Graphs are
 * built in code and fired with TestTrigger. Results are then checked on the app's mmd and props
 * objects and in the scene hierarchy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using VTuber.Graph;
using VTuber.Mmd;
using VTuber.Props;
using Xunit;
using static VoidTuber.Tests.TestTools;

namespace VoidTuber.Tests
{
    /// MMD dances (job 11), props (job 12), throw/drop/headpat (job 13).
    public class DanceAndPropTests
    {
        // ---- files made here ----

        /// Two seconds of 16-bit mono PCM (a clip that ends within 1.5 s counts as music that failed to start).
        static byte[] Song() => Wav(2, 22050, i => Math.Sin(i * 0.05) * 8000);

        /// A 1×1 GIF89a with a two-colour palette.
        static readonly byte[] Gif = Convert.FromHexString("474946383961010001008000" + "00" + "ffffff000000" + "21f90400000000" + "00" + "2c0000000001000100" + "00" + "0202440100" + "3b");

        /// <summary>
        /// Encodes a blank texture. Only its size matters, such as 5000×1 for the "picture too
        /// large" case.
        /// </summary>
        static byte[] Png(int w, int h) => new Texture2D(w, h).EncodeToPNG();

        /// A binary glTF with one triangle (JSON chunk + BIN chunk); extra is spliced into the JSON.
        static byte[] Glb(string extra = "", params long[] counts)
        {
            // The extra text goes just before "accessors", so it must end with a comma. One
            // accessor is written per count, or a single one with count 3 if no counts are given.
            var json = "{\"asset\":{\"version\":\"2.0\"},\"scene\":0,\"scenes\":[{\"nodes\":[0]}],\"nodes\":[{\"mesh\":0,\"name\":\"Tri\"}]," +
                       "\"meshes\":[{\"primitives\":[{\"attributes\":{\"POSITION\":0}}]}],\"buffers\":[{\"byteLength\":36}]," +
                       "\"bufferViews\":[{\"buffer\":0,\"byteLength\":36}]," + extra +
                       "\"accessors\":[" + string.Join(",", (counts.Length > 0 ? counts : new long[] { 3 }).Select(count =>
                       "{\"bufferView\":0,\"componentType\":5126,\"count\":" + count + ",\"type\":\"VEC3\",\"min\":[0,0,0],\"max\":[0.2,0.2,0]}")) + "]}";
            // Pads the JSON with spaces to a multiple of 4 bytes, as GLB chunks need. For example,
            // 402 → (405 & ~3) = 404.
            var j = Encoding.UTF8.GetBytes(json.PadRight((json.Length + 3) & ~3));
            // Nine floats make three vertices, or 36 bytes, which matches the byteLength of 36 in
            // the JSON.
            var bin = new float[] { 0, 0, 0, 0.2f, 0, 0, 0, 0.2f, 0 }.SelectMany(BitConverter.GetBytes).ToArray();
            var m = new MemoryStream(); var w = new BinaryWriter(m);
            // The total length covers the 12-byte header, each chunk's 8-byte header, and both
            // chunk bodies.
            w.Write(0x46546C67); w.Write(2); w.Write(12 + 8 + j.Length + 8 + bin.Length);
            w.Write(j.Length); w.Write(0x4E4F534A); w.Write(j);
            w.Write(bin.Length); w.Write(0x004E4942); w.Write(bin);
            return m.ToArray();
        }

        /// A stand-in prop bundle holding a cube named "vtprop".
        static void VtProp(string path)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = "vtprop";
            AssetBundle.Build(path, go);
            // The cube is destroyed once the bundle is built, so it does not stay in the scene.
            UnityEngine.Object.DestroyImmediate(go);
        }

        /// Boots with the test avatar and the given files in the props folder (null data: a .vtprop);
        /// returns the head bone.
        static Transform BootWithProps(TestApp t, params (string name, byte[] data)[] props)
        {
            var dir = t.DataFolder("props");
            foreach (var (name, data) in props)
                if (data != null) File.WriteAllBytes(Path.Combine(dir, name), data); else VtProp(Path.Combine(dir, name));
            // The files are written before the avatar loads.
            LoadAvatar(t);
            return t.App.loader.Animator.GetBoneTransform(HumanBodyBones.Head);
        }

        static NodeData Chain(GraphData g, params (string type, string key, string value)[] nodes)
        {
            var trig = g.AddNode("trigger.command");
            // Every node is linked straight from the trigger, not one after another. The trigger
            // is returned so it can be passed to TestTrigger.
            foreach (var (type, key, value) in nodes) g.Chain(trig, g.AddNode(type, key, value));
            return trig;
        }

        // ---- job 11 ----

        [Fact]
        public void DanceNodePlaysMotionMusicLyricsCameraAndStops()
        {
            using var t = new TestApp(boot: false);
            // The dance folder's name becomes its title, as checked below.
            var dir = Directory.CreateDirectory(Path.Combine(t.DataFolder("dances"), "Snow Halation")).FullName;
            var turn = Quaternion.Euler(0, 40, 0);
            // Bone keys are (bone, frame, rotation), with a turn by frame 15. Facial keys are
            // (morph, frame, weight) and fade from 1 at frame 0 to 0 at frame 40.
            File.WriteAllBytes(Path.Combine(dir, "motion.vmd"), Vmd(
                new[] { ("93aa", 0, Quaternion.identity), ("93aa", 15, turn), ("8fe394bc9067", 0, turn) },
                new[] { ("82a0", 0, 1f), ("82a0", 40, 0f) }));
            // One camera key at frame 0. Its 27 shows up below as the camera's field of view.
            File.WriteAllBytes(Path.Combine(dir, "camera.vmd"), Vmd(new (string, int, Quaternion)[0], cams: new[] { (0, -30f, 27u) }));
            File.WriteAllBytes(Path.Combine(dir, "song.wav"), Song());
            // The lyric text has spaces around it. The test expects it shown trimmed, as "la la".
            File.WriteAllText(Path.Combine(dir, "lyrics.json"), "{\"lines\":[{\"start\":0,\"end\":0.5,\"text\":\" la la \"}]}");
            // Facial keys past the last bone key make the motion longer.
            Assert.Equal(40, VTuber.Mmd.Vmd.Load(Path.Combine(dir, "motion.vmd")).lastFrame);
            var head = BootWithProps(t);
            var mmd = t.App.mmd;
            Assert.Equal("Snow Halation", Assert.Single(mmd.Dances).title);
            var events = new List<string>();
            mmd.Started += d => events.Add("start " + d.title);
            mmd.Finished += d => events.Add("end " + d.title);
            var rest = head.rotation;

            var g = t.App.graphs.NewGraph("Dance");
            var trig = g.AddNode("trigger.command");
            // Given "snow", the node picks "Snow Halation", so the name need not match the title
            // exactly.
            g.Chain(trig, g.AddNode("media.dance", "dance", "snow"), g.AddNode("data.set", "name", "picked"));
            t.App.graphs.TestTrigger(g, trig);
            Assert.True(TestApp.Until(() => mmd.Playing != null, 10), mmd.Status);
            // "next" runs when the dance starts, not when it ends.
            Assert.True(t.App.graphs.Globals.ContainsKey("picked"));
            TestApp.Frames(3);
            Assert.True(Quaternion.Angle(rest, head.rotation) > 10f);
            Assert.True(t.App.transform.Find("DanceMusic").GetComponent<AudioSource>().isPlaying);
            Assert.Equal("la la", t.App.transform.Find("Lyrics/Line").GetComponent<Text>().text);
            Assert.True(mmd.CameraActive);
            Assert.Equal(27f, t.App.cam.fieldOfView);
            Assert.True(t.App.face.Overrides.ContainsKey("vrc.v_aa"));

            // With 40 motion frames and a 2-second song, the dance ends on its own within the
            // 5-second wait.
            Assert.True(TestApp.Until(() => mmd.Playing == null, 5));
            Assert.Equal(new[] { "start Snow Halation", "end Snow Halation" }, events);

            mmd.Play(mmd.Dances[0]);
            Assert.True(TestApp.Until(() => mmd.Playing != null, 10));
            // Stopping by hand must clear the playing dance, stop the music and empty the lyric
            // line.
            mmd.Stop();
            Assert.Null(mmd.Playing);
            Assert.False(t.App.transform.Find("DanceMusic").GetComponent<AudioSource>().isPlaying);
            Assert.Equal("", t.App.transform.Find("Lyrics/Line").GetComponent<Text>().text);
        }

        [Fact]
        public void BrokenVmdReportsAnErrorAndDoesNotStart()
        {
            using var t = new TestApp(boot: false);
            var dir = Directory.CreateDirectory(Path.Combine(t.DataFolder("dances"), "Broken")).FullName;
            // The motion file holds only a short ASCII header with no data after it.
            File.WriteAllBytes(Path.Combine(dir, "motion.vmd"), Encoding.ASCII.GetBytes("Vocaloid Motion"));
            File.WriteAllBytes(Path.Combine(dir, "song.wav"), Song());
            BootWithProps(t);
            bool started = false;
            t.App.mmd.Started += _ => started = true;
            t.App.mmd.Play(Assert.Single(t.App.mmd.Dances));
            TestApp.Frames(3);
            // The load error is shown through Status, and the Started event never fires.
            Assert.StartsWith("VMD error", t.App.mmd.Status);
            Assert.Null(t.App.mmd.Playing);
            Assert.False(started);
        }

        // ---- job 12 ----

        [Fact]
        public void PropsAreScannedPlacedOnTheHeadAndSceneAndSaved()
        {
            using var t = new TestApp(boot: false);
            var head = BootWithProps(t, ("hat.png", Png(8, 4)), ("pet.gif", Gif), ("tri.glb", Glb()), ("box.vtprop", null));
            var props = t.App.props;
            // The library is sorted by name. The .glb and .vtprop files both list as "model".
            Assert.Equal(new[] { "box:model", "hat:image", "pet:gif", "tri:model" }, props.Library.Select(l => l.name + ":" + l.kind));
            foreach (var item in props.Library) props.Add(item, "Head");
            // A second rebuild while the model still loads leaves one copy, not two.
            props.Rebuild(props.Props.Find(p => p.name == "tri"));
            // The GIF is added a second time, to the scene. That makes five saved entries: four on
            // the head and one in the scene.
            props.Add(props.Library.Find(l => l.kind == "gif"), "Scene");
            Assert.True(TestApp.Until(() => new[] { "box", "hat", "pet", "tri" }.All(n => head.Find("Prop " + n))
                                            && t.App.transform.Find("SceneProps/Prop pet")), props.LastError);
            Assert.NotNull(head.Find("Prop tri").GetComponentInChildren<MeshFilter>());
            TestApp.Frames(3);
            // Checks, after extra frames, that the rebuild above still left one "Prop tri" under
            // the head.
            Assert.Single(head.Cast<Transform>(), c => c.name == "Prop tri");
            Assert.NotNull(head.Find("Prop box").GetComponentInChildren<MeshRenderer>());
            Assert.NotNull(head.Find("Prop pet").GetComponentInChildren<GifPlayer>());
            var saved = File.ReadAllText(Path.Combine(t.Config, "props.json"));
            // Counting the "file" keys in props.json gives the number of saved props.
            Assert.Equal(5, saved.Split("\"file\"").Length - 1);
            Assert.Contains("\"Scene\"", saved);
        }

        [Theory]
        [InlineData("a.txt", "not a picture")]
        [InlineData("big.png", "picture too large")]
        [InlineData("zero.gif", "GIF too large")]
        [InlineData("ext.glb", "other files")]
        [InlineData("huge.glb", "too detailed")]
        [InlineData("wrap.glb", "too detailed")]
        [InlineData("long.gif", "file size")]
        public void PropSecurityRefusesFilesPastItsLimits(string name, string error)
        {
            // Each case gets its own temporary folder, which is deleted after the check.
            var path = Path.Combine(Directory.CreateTempSubdirectory("vtl-prop-").FullName, name);
            // A copy of the GIF with one header byte set to 0. The check must refuse it with "GIF
            // too large".
            var gif0 = (byte[])Gif.Clone(); gif0[6] = 0;
            byte[] data = name switch
            {
                "big.png" => Png(5000, 1),
                "zero.gif" => gif0,
                "ext.glb" => Glb("\"images\":[{\"uri\":\"x.png\"}],"),
                "huge.glb" => Glb("", 5_000_000),
                // Two counts whose sum is past the 64-bit range.
                "wrap.glb" => Glb("", 5_000_000_000_000_000_000, 5_000_000_000_000_000_000),
                _ => new byte[64],
            };
            File.WriteAllBytes(path, data);
            // The 64 zero bytes are extended to one byte past PropSecurity.MaxFile, so the size
            // limit trips.
            if (name == "long.gif") using (var f = File.OpenWrite(path)) f.SetLength(PropSecurity.MaxFile + 1);
            // Any exception type passes. Only its message is checked for the expected text.
            var e = Assert.ThrowsAny<Exception>(() => PropSecurity.Check(path));
            Assert.Contains(error, e.Message);
            Directory.Delete(Path.GetDirectoryName(path), true);
        }

        // ---- job 13 ----

        [Fact]
        public void ThrowDropAndHeadpatNodesSpawnPropsThatReachTheHead()
        {
            using var t = new TestApp(boot: false);
            var head = BootWithProps(t, ("hat.png", Png(8, 8)), ("pet.gif", Gif));
            var headScale = head.localScale;
            // The head's hit sphere. Its world centre is recomputed every frame, because the head
            // moves.
            var hit = head.Find("PropHit Head").GetComponent<SphereCollider>();
            var g = t.App.graphs.NewGraph("Props");
            // All three nodes hang off one trigger: two throws, two drops, and a 2-second headpat.
            t.App.graphs.TestTrigger(g, Chain(g, ("props.throw", "count", "2"), ("props.drop", "count", "2"), ("props.headpat", "seconds", "2")));
            var first = new Dictionary<ThrownProp, Vector3>();
            var closest = new Dictionary<ThrownProp, float>();
            bool squashed = false;
            for (int i = 0; i < 90; i++)
            {
                TestApp.Frames(1);
                var at = hit.transform.TransformPoint(hit.center);
                foreach (var p in ThrownProp.Active)
                {
                    // Each prop's first seen position records where it was released. Its closest
                    // distance to the hit sphere's centre is kept across frames.
                    if (!first.ContainsKey(p)) { first[p] = p.transform.position; closest[p] = float.MaxValue; }
                    closest[p] = Mathf.Min(closest[p], Vector3.Distance(p.transform.position, at));
                }
                // The headpat counts only while exactly one hand is active and the head's scale
                // differs from its rest scale.
                squashed |= HeadpatHand.Active.Count == 1 && head.localScale != headScale;
            }
            // Drops are released 0.8 m or more above the head; throws come from the side and must
            // pass within touching distance of the head's hit sphere (its radius plus half a prop).
            Assert.Equal(4, first.Count);
            // Props that start below head height + 0.7 are taken as throws, since drops start at
            // least 0.8 m above the head.
            var thrown = first.Keys.Where(p => first[p].y < head.position.y + 0.7f).ToList();
            Assert.Equal(2, thrown.Count);
            Assert.All(thrown, p => Assert.True(closest[p] < hit.radius + t.App.props.Throwing.size / 2, closest[p].ToString()));
            Assert.True(squashed);
            // Hits are reported by ThrownProp.OnCollisionEnter, which the engine stand-in never raises.
        }

        [Fact]
        public void PropNodesAreInTheAddMenu()
        {
            // Each props.* node must have a category from the known list to appear in the add
            // menu.
            var props = NodeLibrary.All.Where(d => d.type.StartsWith("props.")).ToList();
            Assert.NotEmpty(props);
            Assert.All(props, d => Assert.Contains(d.category, NodeLibrary.Categories));
        }
    }
}
