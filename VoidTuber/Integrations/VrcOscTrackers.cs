using System.Linq;
using System.Collections.Generic;
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using VTuber.App;
using VTuber.Tracking;

namespace VTuber.Integrations
{
    /// <summary>
    /// Makes VRChat follow us: streams our solved body pose as OSC trackers (/tracking/trackers/...)
    /// and every animation parameter the animator drives (/avatar/parameters/&lt;name&gt;), so VRChat
    /// plays our dances, poses and face changes on its avatar. Parameter names are taken from the
    /// OSC config VRChat wrote for the current avatar, so the addresses match the avatar's own names.
    /// </summary>
    [DefaultExecutionOrder(20000)]
    public class VrcOscTrackers : MonoBehaviour
    {
        /// <summary>
        /// Controls tracker sending only. Parameter relaying depends on mirrorParams.
        /// </summary>
        public bool send = false;                                 // master switch
        public bool onlyWhileAnimating;                           // send trackers only while a dance or emote plays
        public bool mirrorParams = true;                          // also relay the animator's avatar parameters
        public string host = "127.0.0.1";                         // VRChat listens on this machine
        public int port = 9000;                                   // VRChat's OSC input port
        public bool sendHead = true;
        public float rate = 60f;
        public string Status { get; private set; } = "Off";
        public int receivePort = 9001;                            // VRChat's OSC output port, only one app can bind it
        public string ReceiveStatus { get; private set; } = "Off";
        int rxPort = -1;
        public bool receive = false;                              // listen for what VRChat sends
        OscReceiver rx;
        public long Received { get; private set; }
        readonly List<byte> buf = new List<byte>(4096);
        void Update()
        {
            // Turning receive off releases the port at once, so another OSC app can bind it.
            if (!receive) { rx?.Dispose(); rx = null; rxPort = -1; ReceiveStatus = "Off"; return; }
            // The receiver is recreated when the port setting changes. After a bind failure,
            // rxPort already matches, so the bind is not retried every frame.
            if (rx == null || rxPort != receivePort)
            {
                rx?.Dispose(); rx = null; rxPort = receivePort;
                try { rx = new OscReceiver(receivePort); ReceiveStatus = "Listening on :" + receivePort; }
                catch (Exception e) { ReceiveStatus = "Can't listen on :" + receivePort + " (" + e.Message + ") — is another OSC app using it?"; return; }
            }
            // At most 20000 messages are processed per frame, so a flood of messages cannot stall
            // the frame.
            rx.Drain(OnVrc, 20000);
        }

        // Parameter changes VRChat reports, e.g. the avatar's own menu toggles. "VTL/Dance" starts
        // the matching dance here; other names drive the loaded animator's parameter of the same name.
        void OnVrc(OscMessage m)
        {
            if (m.address == "/avatar/change" && m.args.Length > 0)
            {
                currentAvatarId = m.S(0);
                RefreshNameMap(true);
                ReceiveStatus = "VRChat avatar changed";
                return;
            }
            if (!m.address.StartsWith("/avatar/parameters/") || m.args.Length == 0) return;
            string name = Base(m.address.Substring("/avatar/parameters/".Length));
            // VRChat's own runtime state, never an animation
            if (SkipFromVrc.Contains(name) || name.StartsWith("FT/") || name.StartsWith("v2/") || name.StartsWith("OSCm/")) return;
            float v = m.F(0);
            Received++;
            ReceiveStatus = "From VRChat: " + name + " = " + v.ToString("0.###");
            // Puppet vars are ours and go OUT only; what comes back on those addresses is our own echo.
            if (name.StartsWith("VTL/") && name != "VTL/Dance") return;
            if (name == "VTL/Dance")
            {
                int d = Mathf.RoundToInt(v);
                // VRChat echoes back the dance value we just sent. The same value arriving within
                // 3 seconds of sending it is treated as that echo, not as a new request.
                if (d == lastSentDance && Time.unscaledTime - lastSentDanceAt < 3f) return;
                app.PlayVrcDance(d);
            }
            else
            {
                // Incoming names are compared using their base name, so a VF prefix on either side
                // doesn't matter.
                var drv = app.fx ? app.fx.FindByBase(name) : null;
                if (drv != null) app.fx.SetRemote(drv, v);
            }
        }
        public long Sent { get; private set; }
        AppController app;
        void Start() { app = GetComponent<AppController>(); }

        public static string Base(string n)
        {
            return string.IsNullOrEmpty(n) ? n : VfPrefix.Replace(n, "");
        }

        // Generated parameter names may carry one or more VF<digits>_ prefixes; strip them to compare.
        static readonly Regex VfPrefix = new Regex(@"^(VF\d+_)+");

        // VRChat's built-in parameters, never relayed to the animator.
        static readonly HashSet<string> SkipFromVrc = new HashSet<string>
        { "Viseme","Voice","VelocityX","VelocityY","VelocityZ","VelocityMagnitude","AngularY",
          "IsLocal","MuteSelf","Earmuffs","ScaleFactor","ScaleFactorInverse","EyeHeightAsMeters","EyeHeightAsPercent" };

        static IEnumerable<string> OscConfigRoots()
        {
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var libs = new System.Collections.Generic.List<string>
            {
                Path.Combine(home, ".local/share/Steam"),
                Path.Combine(home, ".steam/steam")
            };
            // every Steam library can hold VRChat — the game is often on another drive (Proton prefix under compatdata)
            string vdf = Path.Combine(home, ".local/share/Steam/steamapps/libraryfolders.vdf");
            try
            {
                if (File.Exists(vdf))
                    foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(File.ReadAllText(vdf), "\"path\"\\s+\"([^\"]+)\""))
                        libs.Add(m.Groups[1].Value);
            }
            catch { }
            foreach (string lib in libs.Distinct())
                yield return Path.Combine(lib, "steamapps/compatdata/438100/pfx/drive_c/users/steamuser/AppData/LocalLow/VRChat/VRChat/OSC");
        }

        // VRChat's own list of the loaded avatars' inputs: addresses are the raw names
        string vrcConfigFile;
        DateTime vrcConfigStamp;
        readonly Dictionary<string, string> vrcNames = new Dictionary<string, string>();
        float nextConfigCheck;
        string currentAvatarId; // VRChat tells us which avatar is on (/avatar/change)
        public string NameMapStatus { get; private set; } = "";

        void RefreshNameMap(bool force = false)
        {
            // The config folders are scanned at most once every 5 seconds, because VrcName calls
            // this for every message sent. A forced refresh after an avatar change skips the wait.
            if (!force && Time.unscaledTime < nextConfigCheck) return;
            nextConfigCheck = Time.unscaledTime + 5f;
            string best = null;
            DateTime bestTime = DateTime.MinValue;
            foreach (string root in OscConfigRoots())
            {
                if (!Directory.Exists(root)) continue;
                foreach (string f in Directory.GetFiles(root, "avtr_*.json", SearchOption.AllDirectories))
                {
                    // Once VRChat has reported the avatar id, only that avatar's config is
                    // considered. Before that, the most recently written config file is used.
                    if (currentAvatarId != null && !f.Contains(currentAvatarId)) continue; // VRChat told us exactly which one
                    DateTime t = File.GetLastWriteTimeUtc(f);
                    if (t > bestTime) { bestTime = t; best = f; }
                }
            }
            // The config is re-read only when a different file is chosen or the chosen file has
            // been rewritten.
            if (best == null || (best == vrcConfigFile && bestTime == vrcConfigStamp)) return;
            try
            {
                // The byte order mark is stripped because the JSON parser would reject it.
                var cfg = Util.Json.Parse(File.ReadAllText(best).TrimStart('\uFEFF'));
                vrcNames.Clear();
                if (Util.Json.Get(cfg, "parameters") is List<object> pl)
                    foreach (var p in pl)
                    {
                        string pn = Util.Json.Str(p, "name", "");
                        // Only parameters that have an input entry are used, since those are the
                        // only addresses VRChat accepts.
                        if (string.IsNullOrEmpty(pn) || Util.Json.Get(p, "input") == null) continue;
                        string b = Base(pn);
                        // Several raw names can reduce to the same base name. The shortest one is
                        // kept, which is the one with the fewest VF prefixes.
                        if (!vrcNames.TryGetValue(b, out string prev) || pn.Length < prev.Length) vrcNames[b] = pn;
                    }
                vrcConfigFile = best; vrcConfigStamp = bestTime;
                NameMapStatus = "VRChat avatar \"" + Util.Json.Str(cfg, "name", "") + "\": " + vrcNames.Count + " inputs"
                    + (vrcNames.ContainsKey("VTL/Puppet") ? ", puppet rig found" : ", no puppet rig")
                    + (vrcNames.ContainsKey("VTL/Dance") ? ", dances found" : "");
                Debug.Log("[VRChat OSC] " + NameMapStatus);
            }
            catch (Exception e) { NameMapStatus = "Couldn't read VRChat's OSC config: " + e.Message; }
        }

        // OSC address VRChat itself generated for this parameter
        public string VrcName(string name)
        {
            RefreshNameMap();
            // Names that aren't in the avatar's config are sent unchanged.
            return vrcNames.TryGetValue(Base(name), out string v) ? v : name;
        }

        [Serializable]
        class PuppetMap
        {
            public string enable = "VTL/Puppet";
            public float range = 1.5f;
            public float yawRange = 180f;            // degrees of torso turn at full scale
            public string yaw = "VTL/RYaw";          // parameter that receives the scaled pelvis yaw
            public string[] muscles = new string[0], parameters = new string[0];
        }
        PuppetMap pmap; DateTime pmapStamp;
        int[] pidx;                                          // muscle index per pmap parameter
        HumanPoseHandler poseHandler;
        Animator poseAnim;
        HumanPose hpose;

        bool LoadPuppetMap()
        {
            string f = Path.Combine(VTuber.App.Settings.Dir, "vrchat-puppet.json");
            if (!File.Exists(f)) { pmap = null; return false; }
            DateTime t = File.GetLastWriteTimeUtc(f);
            // The puppet map is parsed again only when the file's write time changes, so it can be
            // edited while the app is running.
            if (pmap != null && t == pmapStamp) return true;
            try { pmap = JsonUtility.FromJson<PuppetMap>(File.ReadAllText(f)); pmapStamp = t;
                // Muscle names that Unity doesn't recognise map to -1 and are skipped when the
                // bundle is built.
                pidx = pmap.muscles.Select(m => Array.IndexOf(HumanTrait.MuscleName, m)).ToArray();
                return true; }
            catch { pmap = null; return false; }
        }

        // Puppeting — our animator (dances, emotes, face) keeps playing here, and we READ its output
        // pose back each frame and write it into the VRChat avatar's own numeric parameters.
        public bool puppet = false;                    // drive the loaded VRChat avatar from our pose
        public bool puppetOnlyAnimating = false;       // only while playing a dance/emote (idle otherwise)
        public float puppetRate = 30f;
        public string PuppetStatus { get; private set; } = "Off";
        bool puppetOn;                                  // we enabled our layer over VRChat's
        float nextPuppet;

        void Puppet()
        {
            var anim = app && app.loader ? app.loader.Animator : null;
            bool playing = (app.mmd && app.mmd.Playing != null) || (app.action && app.action.Current);

            if (!puppet || anim == null || !anim.isHuman || !LoadPuppetMap() || (puppetOnlyAnimating && !playing))
            {
                if (puppetOn)
                {
                    // When puppeting stops, a single false enable flag hands the avatar back to
                    // its own animation. It is sent only once, on the change from on to off.
                    SendBundle(new List<(string, char, float)> { (pmap?.enable ?? "VTL/Puppet", 'F', 0f) });
                    puppetOn = false;
                }
                PuppetStatus = !puppet ? "Off" : pmap == null ? "Bake the puppet rig into your avatar first (see PROGRESS / Connect help)"
                    : (puppetOnlyAnimating && !playing) ? "Waiting for a dance or emote" : "Load a humanoid avatar";
                return;
            }
            if (Time.unscaledTime < nextPuppet) return;
            // The rate is clamped to 5..60 Hz. For example, 30 Hz gives one bundle roughly every
            // 33 ms.
            nextPuppet = Time.unscaledTime + 1f / Mathf.Clamp(puppetRate, 5f, 60f);

            // The pose handler is tied to a single animator, so it is rebuilt whenever another
            // avatar is loaded.
            if (poseAnim != anim)
            {
                poseHandler?.Dispose();
                poseHandler = new HumanPoseHandler(anim.avatar, anim.transform);
                poseAnim = anim;
            }
            poseHandler.GetHumanPose(ref hpose);

            var bundle = new List<(string, char, float)>(pidx.Length + 2);
            // The enable flag is sent in every bundle. If one packet is lost, the next one still
            // switches the puppet layer on.
            bundle.Add((pmap.enable, 'T', 1f)); // enable flag, re-sent with every bundle
            for (int i = 0; i < pidx.Length && i < pmap.parameters.Length; i++)
                if (pidx[i] >= 0) bundle.Add((pmap.parameters[i], 'f', Mathf.Clamp(hpose.muscles[pidx[i]] / pmap.range, -1f, 1f)));
            // Torso yaw from the body rotation, scaled by yawRange.
            float yaw = Mathf.DeltaAngle(0f, hpose.bodyRotation.eulerAngles.y);
            bundle.Add((pmap.yaw, 'f', Mathf.Clamp(yaw / pmap.yawRange, -1f, 1f)));
            SendBundle(bundle);
            // A failed send has closed the socket and said why in PuppetStatus.
            if (udp == null) return;
            puppetOn = true;
            PuppetStatus = "Puppeting your VRChat avatar (" + bundle.Count + " params at " + puppetRate.ToString("0") + " Hz" + (playing ? ", animating" : "") + ")";
        }

        void SendBundle(List<(string addr, char type, float val)> msgs)
        {
            try
            {
                if (udp == null) { udp = new UdpClient(); udp.Connect(host, port); }
                buf.Clear();
                BundleHeader();
                foreach (var (name, type, value) in msgs)
                {
                    var msg = new List<byte>(64);
                    // OSC strings need at least one zero terminator and a length that is a
                    // multiple of four, so a 4-byte name gets four zero bytes and a 5-byte name
                    // gets three.
                    void S(string s) { byte[] b = Encoding.UTF8.GetBytes(s); msg.AddRange(b); int pad = 4 - ((b.Length) % 4); for (int i = 0; i < pad; i++) msg.Add(0); }
                    S("/avatar/parameters/" + VrcName(name));
                    // OSC floats are big-endian, so on little-endian hosts the bytes are reversed
                    // before they are appended.
                    if (type == 'f') { S(",f"); var v = BitConverter.GetBytes(value); if (BitConverter.IsLittleEndian) Array.Reverse(v); msg.AddRange(v); }
                    else S(type == 'T' ? ",T" : ",F");
                    // Each bundle element is preceded by its byte length as a big-endian int32, so
                    // the receiver can split the bundle without parsing the messages.
                    var len = BitConverter.GetBytes(msg.Count); if (BitConverter.IsLittleEndian) Array.Reverse(len);
                    buf.AddRange(len); buf.AddRange(msg);
                }
                var pkt = buf.ToArray();
                udp.Send(pkt, pkt.Length);
            }
            catch (Exception e) { PuppetStatus = "OSC send failed: " + e.Message; Close(); }
        }

        // Humanoid bones we stream, in SteamVR body-tracker order.
        static readonly (HumanBodyBones bone, string label)[] Map = {
            (HumanBodyBones.Hips, "hips"), (HumanBodyBones.Chest, "chest"),
            (HumanBodyBones.LeftFoot, "left foot"), (HumanBodyBones.RightFoot, "right foot"),
            (HumanBodyBones.LeftLowerLeg, "left knee"), (HumanBodyBones.RightLowerLeg, "right knee"),
            (HumanBodyBones.LeftLowerArm, "left elbow"), (HumanBodyBones.RightLowerArm, "right elbow") };

        UdpClient udp;
        float next;

        void LateUpdate()
        {
            // Puppeting runs before the send checks below, so it still works while tracker sending
            // is switched off.
            Puppet();
            if (!send) { Status = mirrorParams ? "Trackers off" : "Off"; return; }
            Animator anim = app && app.loader ? app.loader.Animator : null;
            if (anim == null || !anim.isHuman) { Status = "Load a humanoid avatar"; return; }
            // optionally send only while a dance or emote plays
            bool playing = (app.mmd && app.mmd.Playing != null) || (app.action && app.action.Current);
            if (onlyWhileAnimating && !playing) { Status = "Waiting for a dance or emote"; return; }
            if (Time.unscaledTime < next) return;
            // The rate has a floor of 10 Hz, so a rate of 0 or less can't divide by zero or stop
            // sending.
            next = Time.unscaledTime + 1f / Mathf.Max(10f, rate);

            try
            {
                if (udp == null) { udp = new UdpClient(); udp.Connect(host, port); }
                buf.Clear();
                BundleHeader();

                // Tracker numbers follow the order of Map. A missing bone still uses up its
                // number, so the numbers of later trackers don't shift.
                int n = 1; // trackers 1-8: hips, chest, lFoot, rFoot, lKnee, rKnee, lElbow, rElbow
                foreach (var m in Map)
                {
                    var t = anim.GetBoneTransform(m.bone);
                    // Rigs without a chest bone use the spine for tracker 2.
                    if (m.bone == HumanBodyBones.Chest && t == null) t = anim.GetBoneTransform(HumanBodyBones.Spine); // chest-less rigs
                    if (t != null)
                    {
                        Vec($"/tracking/trackers/{n}/position", t.position);
                        Vec($"/tracking/trackers/{n}/rotation", t.rotation.eulerAngles); // whole body, yaw included
                    }
                    n++;
                }
                var head = anim.GetBoneTransform(HumanBodyBones.Head);
                if (sendHead && head != null)
                {
                    Vec("/tracking/trackers/head/position", head.position);
                    Vec("/tracking/trackers/head/rotation", head.rotation.eulerAngles);
                }

                var pkt = buf.ToArray();
                udp.Send(pkt, pkt.Length);
                Sent++;
                Status = $"Sending to {host}:{port} ({(playing ? "animating" : "idle pose")})";
            }
            catch (Exception e) { Status = "OSC send failed: " + e.Message; Close(); next = Time.unscaledTime + 2f; }
        }

        void BundleHeader()
        {
            Str("#bundle");
            // The 8-byte timetag is big-endian. Seven zero bytes followed by 1 give the value 1,
            // which OSC reserves to mean "immediately".
            for (int i = 0; i < 7; i++) buf.Add(0);
            buf.Add(1); // timetag: immediate
        }

        void Vec(string address, Vector3 v)
        {
            var msg = new List<byte>(64);
            // Same padding rule as the bundle strings: "/tracking/trackers/1/position" is 29 bytes
            // and is followed by 3 zeros, making 32.
            void S(string s) { byte[] b = Encoding.ASCII.GetBytes(s); msg.AddRange(b); int pad = 4 - (b.Length % 4); for (int i = 0; i < pad; i++) msg.Add(0); }
            void F(float f) { var b = BitConverter.GetBytes(f); if (BitConverter.IsLittleEndian) Array.Reverse(b); msg.AddRange(b); }
            S(address); S(",fff"); F(v.x); F(v.y); F(v.z);
            // The message is built in its own list first because its length has to be known before
            // the length prefix can be written.
            var len = BitConverter.GetBytes(msg.Count);
            if (BitConverter.IsLittleEndian) Array.Reverse(len);
            buf.AddRange(len);
            buf.AddRange(msg);
        }

        void Str(string s)
        {
            byte[] b = Encoding.ASCII.GetBytes(s);
            buf.AddRange(b);
            // When the length is already a multiple of four this still adds a full four zeros,
            // which serves as the string terminator. "#bundle" is 7 bytes, so 1 zero follows.
            int pad = 4 - (b.Length % 4);
            for (int i = 0; i < pad; i++) buf.Add(0);
        }

        // Animator parameters -> /avatar/parameters/<name>.
        // VrcName() maps the name to the spelling in the avatar's OSC config, VF<digits>_ prefix included.
        public void SendParam(string name, float value, VTuber.Runtime.VTAnimatorData.ParamType type)
        {
            if (!mirrorParams || string.IsNullOrEmpty(name)) return;
            try
            {
                if (udp == null) { udp = new UdpClient(); udp.Connect(host, port); }
                var msg = new List<byte>(64);
                void S(string s) { byte[] b = Encoding.UTF8.GetBytes(s); msg.AddRange(b); int pad = 4 - (b.Length % 4); for (int i = 0; i < pad; i++) msg.Add(0); }
                void Be(byte[] b) { if (BitConverter.IsLittleEndian) Array.Reverse(b); msg.AddRange(b); }

                S("/avatar/parameters/" + VrcName(name));
                switch (type)
                {
                    // OSC ints are big-endian int32. A float parameter value such as 2.6 is
                    // rounded to 3.
                    case VTuber.Runtime.VTAnimatorData.ParamType.Int: S(",i"); Be(BitConverter.GetBytes(Mathf.RoundToInt(value))); break;
                    case VTuber.Runtime.VTAnimatorData.ParamType.Bool:
                    // Triggers are sent like bools, using the OSC T and F type tags, which carry
                    // no argument bytes.
                    case VTuber.Runtime.VTAnimatorData.ParamType.Trigger: S(value > 0.5f ? ",T" : ",F"); break;
                    default: S(",f"); Be(BitConverter.GetBytes(value)); break;
                }

                // A parameter is sent as a single message on its own, not inside a bundle.
                var pkt = msg.ToArray();
                udp.Send(pkt, pkt.Length);
                ParamsSent++;
                // This records the time and value of the dance just sent, so the echo check in
                // OnVrc can ignore VRChat's reply.
                if (Base(name) == "VTL/Dance") { lastSentDance = Mathf.RoundToInt(value); lastSentDanceAt = Time.unscaledTime; } // bounce guard for VRChat -> our dance button
                LastParam = name + " = " + value.ToString("0.###");
            }
            catch (Exception e) { Status = "OSC send failed: " + e.Message; Close(); }
        }

        public long ParamsSent { get; private set; }
        int lastSentDance = -1;
        float lastSentDanceAt = -99f;
        public string LastParam { get; private set; } = "";

        /// <summary>
        /// Clearing udp makes the next send reconnect using the current host and port.
        /// </summary>
        void Close() { try { udp?.Close(); } catch { } udp = null; }
        void OnDestroy() { Close(); rx?.Dispose(); }
    }
}
