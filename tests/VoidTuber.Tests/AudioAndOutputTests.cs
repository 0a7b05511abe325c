/*
 * These tests exercise the soundboard, UI sounds, lip sync, AudioLink, the camera outputs and the
 * graph-driven overlay. Sounds are WAV files written by TestTools.Wav into the app's data folders.
 * WithMic boots the app with VTPW_CAPTURE_WAV pointing at a WAV of chosen tones, so lip sync and
 * AudioLink hear a known signal. Most checks wait on live state with TestApp.Until. Saved results
 * are read back through Settings.Load or through a second SoundPlayer to prove they reached disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using VTuber.App;
using VTuber.Audio;
using Xunit;
using static VoidTuber.Tests.TestTools;

namespace VoidTuber.Tests
{
    /// Jobs 14-19: soundboard, UI sounds, lip sync, AudioLink, camera outputs, overlay.
    public class AudioAndOutputTests
    {
        /// Boots with the libvtpw stand-in's capture reading a WAV of these tones ("Hz@amplitude ...");
        /// the variable is cleared once the first frames have opened the captures.
        static TestApp WithMic(string tones, Action<TestApp> before = null)
        {
            // The caller owns the returned TestApp and disposes it, as the tests do with using.
            var t = new TestApp(boot: false);
            // The hook runs before Boot, so files it writes, such as an avatar, are present at
            // start.
            before?.Invoke(t);
            // The variable is restored when this block ends, after Boot and two frames.
            using (new Env(("VTPW_CAPTURE_WAV", Wav(Path.Combine(t.Root, "mic.wav"), 1f, ParseTones(tones)))))
            { t.Boot(); TestApp.Frames(2); }
            return t;
        }

        static (float, float)[] ParseTones(string s) => s.Split(' ').Select(x => x.Split('@')).Select(p => (float.Parse(p[0], System.Globalization.CultureInfo.InvariantCulture), float.Parse(p[1], System.Globalization.CultureInfo.InvariantCulture))).ToArray();

        /// Records the loudest sample that leaves the filters before it on its object.
        class Heard : MonoBehaviour
        {
            public float peak;
            /// <summary>
            /// Unity calls this on the audio thread with interleaved samples. peak only grows, so
            /// it holds the loudest absolute sample seen since the component was added.
            /// </summary>
            void OnAudioFilterRead(float[] data, int channels) { foreach (var x in data) peak = Math.Max(peak, Math.Abs(x)); }
        }

        [Fact]
        public void SoundboardPlaysThroughTheBusAndKeepsVolumes()
        {
            using var t = new TestApp(boot: false);
            string dir = t.DataFolder("sounds");
            Wav(Path.Combine(dir, "Boop.wav"), 0.2f, (440, 0.5f));
            // A text file in the sounds folder must be left out of the list, which holds only
            // Boop.
            File.WriteAllText(Path.Combine(dir, "readme.txt"), "not a sound");
            t.Boot();
            var sp = t.App.sounds;
            Assert.Equal(new[] { "Boop" }, sp.Sounds.Select(s => s.name));
            var heard = sp.gameObject.AddComponent<Heard>();
            // The lower-case "boop" still finds Boop, so lookup ignores case.
            sp.Play("boop");
            Assert.True(TestApp.Until(() => sp.Playing > 0));
            // The test waits first for playback to start and then for it to end, so the same sound
            // can be played again next.
            Assert.True(TestApp.Until(() => sp.Playing == 0));
            // A file named by a path relative to the working folder plays too.
            sp.Play(Path.GetRelativePath(Environment.CurrentDirectory, Path.Combine(dir, "Boop.wav")));
            Assert.True(TestApp.Until(() => sp.Playing > 0, 3));
            Assert.True(TestApp.Until(() => sp.Playing == 0));
            // The mix went to the PipeWire sink, so the app's own output stayed silent.
            Assert.True(t.App.soundBus.Separate);
            Assert.Equal(0f, heard.peak);

            // The new volume is saved, then read by a fresh SoundPlayer pointed at the same
            // folder, which proves it went to disk.
            sp.Sounds[0].entry.volume = 0.3f;
            sp.SaveLibrary();
            var again = new GameObject("Reloaded").AddComponent<SoundPlayer>();
            again.folder = dir;
            again.Rescan();
            Assert.Equal(0.3f, again.Sounds.Single().entry.volume);
        }

        [Fact]
        public void UiSoundsPlayOnlyWhenOn()
        {
            // UI sounds start off, so the first Play must stay silent.
            using var t = new TestApp("{\"uiSounds\":false}");
            var ui = t.App.uiSounds;
            Func<bool> playing = () => ui.GetComponents<AudioSource>().Any(s => s.isPlaying);
            ui.Play(UiSound.Error);
            Assert.False(playing());
            t.App.settings.uiSounds = true;
            // Two frames let the changed setting take effect before the next Play.
            TestApp.Frames(2);
            ui.Play(UiSound.Success);
            Assert.True(playing());
        }

        /// <summary>
        /// Each case maps tones to the vowel name lipSync reports and the viseme shape expected to
        /// lead. A 1000 Hz tone gives aa, adding 2000 Hz gives ih, and 5000 Hz gives E.
        /// </summary>
        [Theory]
        [InlineData("1000@0.3", "aa", "vrc.v_aa")]
        [InlineData("1000@0.25 2000@0.3", "ih", "vrc.v_ih")]
        [InlineData("5000@0.3", "E", "vrc.v_e")]
        public void LipSyncShapesTheVowelItHears(string tones, string vowel, string shape)
        {
            using var t = WithMic(tones, a => TestAvatar.Write(Path.Combine(a.DataFolder("avatars"), "Mika.vtav")));
            var body = Loaded(t).transform.Find("Body").GetComponent<SkinnedMeshRenderer>();
            Func<string, float> w = s => body.GetBlendShapeWeight(body.sharedMesh.GetBlendShapeIndex(s));
            var visemes = new[] { "vrc.v_aa", "vrc.v_e", "vrc.v_ih", "vrc.v_oh", "vrc.v_ou" };
            // The expected shape must pass weight 30, and the failure text shows what was heard.
            Assert.True(TestApp.Until(() => t.App.lipSync.Vowel == vowel && w(shape) > 30f, 5), $"heard {t.App.lipSync.Vowel}, {shape}={w(shape)}");
            // The expected viseme must also be the heaviest of the five.
            Assert.Equal(shape, visemes.OrderByDescending(w).First());
        }

        [Fact]
        public void AudioLinkFillsFromCapture()
        {
            using var t = WithMic("440@0.5");
            var al = t.App.audioLink;
            // A 0.5 sine has an RMS of 0.35: past the 0.2 that fills the meter once its history is full.
            Assert.True(TestApp.Until(() => al.Hearing && al.Level > 0.9f, 5), al.Status);
            Assert.Equal("Hearing sound", al.Status);
        }

        [Fact]
        public void CamerasGetOutputsAndFollowTheirSettings()
        {
            // The masks are read from the asserts below. Outputs 3 gives both a camera and a
            // stream, 2 gives only a stream, and 1 (used later) gives only a camera.
            using var t = new TestApp("{\"frameRate\":30,\"cameras\":[{\"name\":\"Main\",\"outputs\":3},{\"name\":\"Side\",\"outputs\":2,\"width\":640,\"height\":360,\"fps\":30,\"fov\":50}]}");
            var app = t.App;
            Assert.Equal(new[] { "Main", "Side" }, app.rigs.Select(r => r.output.nodeName));
            Assert.True(app.rigs[0].output.HasCamera && app.rigs[0].output.HasStream);
            Assert.True(!app.rigs[1].output.HasCamera && app.rigs[1].output.HasStream);
            Assert.Equal(640, app.rigs[1].output.Texture.width);
            // A frameRate of 30 is expected to set the target to 30 and turn vsync off.
            Assert.Equal((30, 0), (Application.targetFrameRate, QualitySettings.vSyncCount));

            app.selectedCamera = 1;
            var added = app.AddCamera();
            // With Side selected, the new camera copies Side's outputs of 2 and fov of 50. It is
            // named "Main 3" and becomes the selection at index 2.
            Assert.Equal(("Main 3", 2, 50f, 2), (added.def.name, added.def.outputs, added.def.fov, app.selectedCamera));
            Assert.Equal(3, Settings.Load().cameras.Count);
            // The first rig is expected to stay, because the names afterwards are still Main and
            // Side. Removing the selected third rig moves the selection to 1.
            app.RemoveCamera(app.rigs[0]);
            app.RemoveCamera(added);
            // Removal destroys the camera at the end of the frame, so one frame must pass before
            // checking it.
            TestApp.Frames(1);
            Assert.False(added.cam);
            Assert.Equal(1, app.selectedCamera);
            Assert.Equal(new[] { "Main", "Side" }, Settings.Load().cameras.Select(c => c.name));

            var side = app.rigs[1];
            app.ResetCamera(side);
            // Reset puts Side's fov back to 22 and saves that.
            Assert.Equal(22f, Settings.Load().cameras[1].fov);
            side.def.outputs = 1; side.def.width = 800;
            // Restarting rebuilds the outputs from the edited definition. Outputs 1 gives a camera
            // and no stream, and the texture is 800 wide.
            app.RestartOutputs(side);
            Assert.True(side.output.HasCamera && !side.output.HasStream);
            Assert.Equal(800, side.output.Texture.width);

            // No fixed cap: vsync is measured, and as it limits nothing here, the monitor's rate becomes the cap.
            app.settings.frameRate = 0;
            app.ApplyFrameRate();
            // With no fixed cap, the target starts unlimited at -1 and is replaced by the measured
            // rate of 60.
            Assert.Equal(-1, Application.targetFrameRate);
            Assert.True(TestApp.Until(() => Application.targetFrameRate == 60, 5));
        }

        [Fact]
        public void OverlayNodesShowTextAndPlaySounds()
        {
            using var t = new TestApp(boot: false);
            Wav(Path.Combine(t.DataFolder("sounds"), "Boop.wav"), 0.2f, (440, 0.5f));
            Directory.CreateDirectory(Path.Combine(t.Config, "graphs"));
            // Trigger "alert" leads to a text node and then to the Boop sound. A second branch
            // from the trigger plays the missing "Nope". The text lasts 0.5 s and its colour does
            // not parse.
            File.WriteAllText(Path.Combine(t.Config, "graphs", "Alerts.json"), @"{""name"":""Alerts"",""enabled"":true,""nextId"":5,
                ""nodes"":[{""id"":1,""type"":""trigger.call"",""props"":[{""k"":""name"",""v"":""alert""}]},
                           {""id"":2,""type"":""media.text"",""props"":[{""k"":""text"",""v"":""Hi {user}""},{""k"":""seconds"",""v"":""0.5""},{""k"":""position"",""v"":""middle""},{""k"":""color"",""v"":""notacolor""}]},
                           {""id"":3,""type"":""media.sound"",""props"":[{""k"":""file"",""v"":""Boop""}]},
                           {""id"":4,""type"":""media.sound"",""props"":[{""k"":""file"",""v"":""Nope""}]}],
                ""links"":[{""from"":1,""port"":0,""to"":2},{""from"":2,""port"":0,""to"":3},{""from"":1,""port"":0,""to"":4}]}");
            t.Boot();
            // A few frames let the graph file load before it is fired.
            TestApp.Frames(3);
            // The {user} placeholder in the text is filled from the fired data, which gives "Hi
            // Ann".
            Assert.Equal(1, t.App.graphs.Fire("trigger.call", new Dictionary<string, string> { ["trigger"] = "alert", ["user"] = "Ann" }));
            Func<UnityEngine.UI.Text> shown = () => t.App.overlay.GetComponentsInChildren<UnityEngine.UI.Text>().FirstOrDefault(x => x.enabled);
            Assert.True(TestApp.Until(() => shown() != null));
            Assert.Equal("Hi Ann", shown().text);
            // A colour that does not parse gives white text.
            Assert.Equal(Color.white, shown().color);
            Assert.True(TestApp.Until(() => t.App.sounds.Playing > 0));
            // The 0.5-second text must hide again within the wait of 3.
            Assert.True(TestApp.Until(() => shown() == null, 3));
            // A sound that isn't there is told in the graph log.
            Assert.Contains(t.App.graphs.Log, l => l.EndsWith("Play sound: sound not found: Nope"));
        }
    }
}
