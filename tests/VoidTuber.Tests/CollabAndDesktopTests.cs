using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using UnityEngine;
using VTuber.App;
using Xunit;
using static VoidTuber.Tests.TestTools;

namespace VoidTuber.Tests
{
    /// Jobs 29-31, 33 and 34: collab, updates, desktop integration, the start intro and the UI.
    public class CollabAndDesktopTests
    {
        // ---- job 29: collab ----

        [Fact]
        public void CollabHostAndGuestMeetThroughTheRelay()
        {
            // Two members on one machine: poses go through the relay, not UDP.
            using var env = new Env(("VTL_COLLAB_FORCE_RELAY", "1"));
            using var logs = new LogCapture();
            string store = Directory.CreateTempSubdirectory("vtl-collab-").FullName;
            // The collab relay and file store stand-in.
            var relay = new Server("collab", "--port", "0", "--store", store);
            string url = "ws://127.0.0.1:" + relay.Port + "/collab";
            using var t = new TestApp("{\"collabServer\":\"" + url + "\",\"collabName\":\"Host\"}", boot: false);
            try
            {
                File.WriteAllBytes(Path.Combine(t.DataFolder("props"), "pet.gif"), Convert.FromBase64String("R0lGODlhAQABAIAAAAAAAP///yH5BAEAAAAALAAAAAABAAEAAAIBRAA7"));
                LoadAvatar(t);

                // The guest: the program's own session, loader and props beside the host's.
                var go = new GameObject("Guest");
                var loader = go.AddComponent<VTuber.Avatar.AvatarLoader>();
                var props = go.AddComponent<VTuber.Props.PropManager>();
                props.folder = Path.Combine(t.Root, "guest-props");
                props.Rescan();
                loader.Loaded += l => props.BindAvatar(l.Animator, "Rin");
                var guest = go.AddComponent<VTuber.Collab.CollabSession>();
                guest.ServerUrl = url; guest.DisplayName = "Guest";
                guest.Bind(loader); guest.BindProps(props);
                loader.Load(TestAvatar.Write(Path.Combine(t.Root, "Rin.vtav")));

                var host = t.App.collab;
                host.StartNew(); host.Answer(true);
                Assert.True(TestApp.Until(() => host.state == VTuber.Collab.CollabSession.State.InCollab));
                Assert.True(guest.Join(host.Invite.ToString().ToLowerInvariant()));
                guest.Answer(true);
                // Each sees the other, fetches the other's sealed avatar and builds it, and gets poses.
                VTuber.Collab.CollabSession.Member Other(VTuber.Collab.CollabSession s) => s.Members.Values.FirstOrDefault();
                Assert.True(TestApp.Until(() => Other(host)?.avatar != null && Other(guest)?.avatar != null, 30), Other(host)?.status + " / " + Other(guest)?.status);
                Assert.Equal(("Guest", "Host"), (Other(host).name, Other(guest).name));
                Assert.True(TestApp.Until(() => Other(host).avatar.Receiving && Other(guest).avatar.Receiving));
                Assert.True(Directory.GetFiles(Path.Combine(t.Cache, "vtube-linux", "collab"), "*.vtav").Length >= 2);

                // A headpat on the host plays on the host's avatar at the guest, with the host's GIF.
                Assert.True(t.App.props.Headpat());
                Assert.True(TestApp.Until(() => Other(guest).rig && Other(guest).rig.pat, 20),
                    string.Join("\n", logs.Of().Where(m => m.StartsWith("[Collab]") || m.StartsWith("[Props]"))));

                // Leaving ends it for both and clears the collab cache.
                guest.Leave();
                Assert.True(TestApp.Until(() => host.Members.Count == 0));
                Assert.False(Directory.Exists(Path.Combine(t.Cache, "vtube-linux", "collab")));
            }
            finally { relay.Dispose(); Directory.Delete(store, true); }
        }

        [Fact]
        public void CollabRefusesForeignOrTamperedFilesAndBadInvites()
        {
            var invite = VTuber.Collab.Invite.Create();
            var sealedFile = new MemoryStream();
            new VTuber.Collab.CollabCrypto(invite.Secret).SealFile(new MemoryStream(new byte[3000]), sealedFile);
            bool Opens(byte[] secret, byte[] data) => new VTuber.Collab.CollabCrypto(secret).OpenFile(new MemoryStream(data), new MemoryStream());
            Assert.False(Opens(VTuber.Collab.Invite.Create().Secret, sealedFile.ToArray()));
            var tampered = sealedFile.ToArray();
            tampered[40] ^= 1;
            Assert.False(Opens(invite.Secret, tampered));
            // A stream cut inside the next chunk's length prefix.
            Assert.False(Opens(invite.Secret, sealedFile.ToArray().Concat(new byte[2]).ToArray()));
            // A code with letters outside the alphabet, or too short, is no invite.
            Assert.Null(VTuber.Collab.Invite.Parse(invite.ToString().Replace(invite.ToString()[5], '0')));
            Assert.Null(VTuber.Collab.Invite.Parse(invite.ToString().Substring(0, 30)));
        }

        // ---- job 30: updates ----

        static readonly string ReleaseJson = Path.Combine(AppContext.BaseDirectory, "release.json");

        /// A packaged build (release.json beside the data folder, running as an AppImage) whose update
        /// folder holds the given latest.json and latest.json.sig; runs one check.
        static (Updater.State state, string status, Updater.Manifest latest) CheckUpdates(string latest, string sig)
        {
            using var t = new TestApp(boot: false);
            string updates = Directory.CreateDirectory(Path.Combine(t.Root, "updates")).FullName;
            string image = Path.Combine(t.Root, "VoidTuber.AppImage");
            File.WriteAllText(image, "old");
            File.WriteAllText(Path.Combine(updates, "VoidTuber-9.9.9.AppImage"), "new");
            if (latest != null) File.WriteAllText(Path.Combine(updates, "latest.json"), latest);
            if (sig != null) File.WriteAllText(Path.Combine(updates, "latest.json.sig"), sig);
            File.WriteAllText(ReleaseJson, "{\"version\":\"0.2.0-alpha.10\",\"channel\":\"alpha\",\"updateUrl\":\"file://" + updates + "\"}");
            using var env = new Env(("APPIMAGE", image));
            try
            {
                t.Boot();
                var u = t.App.updater;
                Assert.Equal(Updater.State.Idle, u.state);
                u.CheckNow();
                Assert.True(TestApp.Until(() => u.state != Updater.State.Checking));
                // Nothing unverified is ever installed.
                u.DownloadAndInstall();
                TestApp.Frames(3);
                Assert.Equal("old", File.ReadAllText(image));
                return (u.state, u.Status, u.Latest);
            }
            finally { File.Delete(ReleaseJson); }
        }

        const string Record = "{\"version\":\"9.9.9\",\"channel\":\"alpha\",\"file\":\"VoidTuber-9.9.9.AppImage\",\"size\":3," +
            "\"sha256\":\"11507a0e2f5e69d5dfa40a62a1bd7b6ee57e6bcd85c67c9b8431b36fff21c437\"}";

        [Fact]
        public void UpdaterRefusesARecordNotSignedByTheDeveloper()
        {
            // A well-formed record for a newer version and the right hash, with a signature of the
            // right length that no private key made.
            var sig = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(384));
            var (state, status, latest) = CheckUpdates(Record, sig);
            Assert.Equal(Updater.State.Error, state);
            Assert.Equal("The update isn't signed by the developer — ignored", status);
            Assert.Null(latest);
        }

        [Theory]
        [InlineData(null, null, "Couldn't reach the update server")]
        [InlineData(Record, null, "Update signature missing")]
        [InlineData(Record, "not base64!", "Update signature unreadable")]
        public void UpdaterErrorStates(string latest, string sig, string status)
        {
            var r = CheckUpdates(latest, sig);
            Assert.Equal(Updater.State.Error, r.state);
            Assert.StartsWith(status, r.status);
        }

        // ---- job 31: desktop ----

        [Fact]
        public void DesktopEntryPipeWireCheckAndPicker()
        {
            using var t = new TestApp("{\"alphaAckVersion\":\"" + VTuber.Product.Version + "\"}", boot: false);
            string image = Path.Combine(t.Root, "Void Tuber.AppImage"), appdir = Directory.CreateDirectory(Path.Combine(t.Root, "mount")).FullName;
            File.WriteAllText(image, "");
            File.WriteAllBytes(Path.Combine(appdir, "voidtuber.png"), new byte[] { 137, 80, 78, 71 });
            string apps = Directory.CreateDirectory(Path.Combine(t.Data, "applications")).FullName;
            string entry = Path.Combine(apps, "app.voidtuber.VoidTuber.desktop");
            string icon = Path.Combine(t.Data, "icons/hicolor/256x256/apps", "app.voidtuber.VoidTuber.png");
            // The first frame moves the old menu entry to the new id, though no icon was ever copied.
            File.WriteAllText(Path.Combine(apps, "space.example.VTuberLinux.desktop"), "");
            using (new Env(("APPIMAGE", image)))
            {
                t.Boot();
                TestApp.Frames(2);
                Assert.Equal(new[] { entry }, Directory.GetFiles(apps));
            }
            // The app-menu entry and its icon, copied out of the AppImage's mount.
            using (new Env(("APPIMAGE", image), ("APPDIR", appdir)))
            {
                Assert.True(DesktopIntegration.Available);
                Assert.True(DesktopIntegration.Install());
                Assert.Contains("Exec=\"" + image + "\"", File.ReadAllText(entry));
                Assert.True(File.Exists(icon));
                DesktopIntegration.Remove();
                Assert.False(File.Exists(entry) || File.Exists(icon));
            }

            // PipeWire runs when its socket is in XDG_RUNTIME_DIR.
            Assert.False(DesktopIntegration.PipeWireRunning());
            using (var sock = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified))
            {
                sock.Bind(new UnixDomainSocketEndPoint(Path.Combine(t.Runtime, "pipewire-0")));
                Assert.True(DesktopIntegration.PipeWireRunning());
            }

            // The file picker runs zenity and hands back the two files it prints, on the main thread.
            string a = Path.Combine(t.Root, "a b.vtav"), b = Path.Combine(t.Root, "c.vtav"), bin = Directory.CreateDirectory(Path.Combine(t.Root, "bin")).FullName;
            File.WriteAllText(a, ""); File.WriteAllText(b, "");
            FakeTool(bin, "zenity", $"case \"$*\" in *--file-selection*--multiple*Add\\ an\\ avatar*) printf '%s|%s\\n' '{a}' '{b}';; *) exit 1;; esac\n");
            using (new Env(("PATH", bin + ":/usr/bin:/bin")))
            {
                List<string> picked = null;
                Assert.True(FilePicker.Pick("Add an avatar file", "Avatars", new[] { ".vtav", ".vsfavatar" }, p => picked = p));
                Assert.True(TestApp.Until(() => picked != null && !FilePicker.Open));
                Assert.Equal(new[] { a, b }, picked);
            }
        }

        // ---- job 33: start intro ----

        [Fact]
        public void IntroGivesUpOnTheVideoAndLoadsTheAvatar()
        {
            using var logs = new LogCapture();
            using var t = new TestApp("{\"startAnimation\":true}", boot: false);
            TestAvatar.Write(Path.Combine(t.DataFolder("avatars"), "Mika.vtav"));
            PlayerLoop.SetBatchMode(false);
            t.Boot();
            Assert.True(logs.Has("[Intro] video error: VideoPlayer cannot play url"));
            Assert.True(logs.Has("[Intro] finished"));
            Assert.False(StartIntro.Active);
            Loaded(t);
        }

        // ---- job 34: UI windows and themes ----

        [Fact]
        public void UiLoadsAndSavesTheLayoutAppliesThemesAndDrawsEveryWindow()
        {
            string layout = "avatar=40,90,360,500,1;props=420,90,380,460,1,c;sounds=820,90,360,420,1;track=40,600,420,400,1;" +
                "scene=480,600,420,400,1;connect=920,560,420,440,1;collab=1360,90,420,480,1;nodes=100,100,1180,720,1;settings=1380,560,520,500,1";
            using var logs = new LogCapture();
            using var t = new TestApp("{\"uiWindows\":\"" + layout + "\",\"uiTheme\":\"Paper\",\"alphaAckVersion\":\"" + VTuber.Product.Version + "\",\"menuEntryAsked\":true}", boot: false);
            var themes = Directory.CreateDirectory(Path.Combine(t.Config, "themes")).FullName;
            File.WriteAllText(Path.Combine(themes, "paper.json"), "{\"ThemeName\":\"Paper\",\"Panel\":\"#f4efe6\",\"Icon\":\"#c0392b\"}");
            File.WriteAllText(Path.Combine(themes, "my-colours.json"), "{\"ThemeName\":\"My colours\",\"Panel\":\"#102030\"}");
            t.Boot();
            Assert.Equal("Paper", UiTheme.Current.ThemeName);
            // A square with an outline keeps its fill inside the edge pixels.
            Assert.NotEqual(UiTheme.Rounded(Color.white, 0, Color.blue).EncodeToPNG(), UiTheme.Rounded(Color.blue, 0).EncodeToPNG());
            Assert.True(UiTheme.IsLight);
            Assert.Contains(UiTheme.Available, th => th.ThemeName == "My colours");
            TestApp.Frames(60);
            var thrown = logs.Of(LogType.Exception);
            Assert.True(thrown.Length == 0, string.Join("\n", thrown));
            // Closing the app writes the window layout back as it was loaded.
            t.App.GetComponent<AppUI>().enabled = false;
            Assert.Equal(layout, Settings.Load().uiWindows);
        }
    }
}
