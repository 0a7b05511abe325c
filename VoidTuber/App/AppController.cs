/*
 * AppController is one persistent MonoBehaviour that builds and wires the whole app at startup.
 * Boot creates it after the first scene loads, and Awake then loads Settings, replaces the scene's
 * cameras and lights with its own camera rigs and key light, adds and configures each subsystem
 * component, and finally loads an avatar. The Apply* methods copy Settings fields onto those
 * components, and several also save the settings. OnAvatarLoaded attaches the per-avatar
 * components to each newly loaded model and links them to each other and to the shared subsystems.
 * Every frame, LateUpdate decides which rig cameras render and checks whether vsync is really
 * limiting frames.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using VTuber.Audio;
using VTuber.Collab;
using VTuber.Graph;
using VTuber.Integrations;
using VTuber.Props;
using VTuber.Output;
using VTuber.Avatar;
using VTuber.Native;
using VTuber.Runtime;
using VTuber.Mmd;
using VTuber.Tracking;
using VTuber.DebugTools;
using VTuber.Twitch;

namespace VTuber.App
{
    public class AppController : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake; Boot checks it so a second controller is never created.
        /// </summary>
        public static AppController Instance { get; private set; }

        /// <summary>
        /// Loaded in Awake before anything else reads it; every Apply* method takes its values from
        /// here.
        /// </summary>
        public Settings settings;
        /// <summary>
        /// cam and output point at rig 0's camera and stream, the main rig that RemoveCamera never
        /// removes.
        /// </summary>
        public Camera cam;
        public Light keyLight;
        public PipeWireOutput output;
        public AvatarLoader loader;
        public FaceDriver face;
        public FxAnimator fx;
        public ContactSystem contacts;
        public ActionPlayer action;
        public AvatarPose pose;
        public LipSync lipSync;
        public TrackingHub hub;
        public TrackingInputs inputs;
        public MmdPlayer mmd;
        public WebcamTracker webcam;
        public TwitchClient twitch;
        public ObsClient obs;
        public Overlay overlay;
        public GraphRunner graphs;
        public WebApi webApi;
        public Updater updater;
        public CollabSession collab;
        public DiscordPresence discord;
        public AudioLinkDriver audioLink;
        public UiSounds uiSounds;
        public VrcOscTrackers vrcTrackers;
        public VrcVoiceMix voiceMix;
        public SoundPlayer sounds;
        public AudioBus musicBus;
        public AudioBus soundBus;
        public PropManager props;
        public AvatarAudio avatarAudio;
        /// <summary>
        /// Index into rigs; it can go out of range, so readers go through SelectedRig, which clamps
        /// it.
        /// </summary>
        public int selectedCamera;
        /// <summary>
        /// While true, rigs that are not rendering still get an occasional manual render so their
        /// output textures can serve as thumbnails.
        /// </summary>
        [NonSerialized] public bool thumbnailsShown;
        /// <summary>
        /// 0.25 seconds allows at most four thumbnail refreshes per second.
        /// </summary>
        private const float ThumbnailInterval = 0.25f;
        private float nextThumbnails;

        private void UpdateCameraRendering()
        {
            // Worked out once per frame so every idle rig refreshes in the same frame; unscaled
            // time keeps the pace independent of Time.timeScale, and a single rig never needs
            // thumbnails.
            bool shot = thumbnailsShown && rigs.Count > 1 && Time.unscaledTime >= nextThumbnails;
            if (shot) nextThumbnails = Time.unscaledTime + ThumbnailInterval;
            for (int i = 0; i < rigs.Count; i++)
            {
                CameraRig r = rigs[i];
                if (!r.cam || !r.output) continue;
                // A rig renders continuously only while its output stream is active or while it is
                // the selected one; every other camera is disabled to save GPU time.
                bool render = r.output.Active || i == selectedCamera;
                // Assigned only on change, so a camera already in the right state is left alone.
                if (r.cam.enabled != render) r.cam.enabled = render;
                // A disabled camera still draws when Render is called by hand, which fills its
                // output texture for the thumbnail; rigs without a texture are skipped.
                if (!render && shot && r.output.Texture) r.cam.Render();
            }
        }
        private void LateUpdate()
        {
            // Runs after all Update calls, so rendering choices and vsync measurement see the
            // frame's final state.
            UpdateCameraRendering();
            CheckVsync();
        }

        private CameraRig CreateRig(CameraDef def)
        {
            // The object starts inactive so the PipeWireOutput's enable step runs only after
            // ConfigureOutput has set its size, fps and kinds, when SetActive(true) is called.
            var go = new GameObject("Camera " + def.name);
            go.SetActive(false);
            // Parented to the app object, which survives scene loads, so rigs survive with it.
            go.transform.SetParent(transform);
            var cam = go.AddComponent<Camera>();
            cam.nearClipPlane = 0.05f;
            cam.farClipPlane = 100f;
            var output = go.AddComponent<PipeWireOutput>();
            var rig = new CameraRig { def = def, cam = cam, output = output };
            ConfigureOutput(rig);
            go.SetActive(true);
            return rig;
        }

        private void ConfigureOutput(CameraRig r)
        {
            var o = r.output; var d = r.def;
            o.width = d.width; o.height = d.height; o.fps = d.fps;
            o.nodeName = d.name; o.kinds = d.outputs; o.vcamDevice = d.vcamDevice;
            // A background string that cannot be parsed as an HTML colour falls back to green.
            o.vcamBackground = ColorUtility.TryParseHtmlString(d.vcamBackground, out var c) ? c : Color.green;
        }

        public void RestartOutputs(CameraRig r)
        {
            // PipeWireOutput reads size/fps on enable, so toggling re-creates the streams.
            r.output.enabled = false;
            // Configured between disable and enable so the new values are in place when the
            // streams are created again.
            ConfigureOutput(r);
            r.output.enabled = true;
            // Reapplies framing and background so the restarted rig matches the others.
            ApplyLook();
        }

        public CameraRig AddCamera()
        {
            // The new camera starts as a copy of the selected rig's definition.
            var def = SelectedRig.def.Clone();
            // The suffix starts at rig count plus one and goes up until the name is free; with two
            // rigs and base name "Cam", it tries "Cam 3", then "Cam 4" if that one exists.
            int n = rigs.Count + 1;
            string baseName = settings.Main.name;
            while (rigs.Exists(x => x.def.name == $"{baseName} {n}")) n++;
            def.name = $"{baseName} {n}";
            // The copy keeps only the main output kind, so it does not claim the copied rig's
            // virtual devices.
            def.outputs = CameraDef.OutMain;
            settings.cameras.Add(def);
            var rig = CreateRig(def);
            rigs.Add(rig);
            // The new rig becomes the selected one.
            selectedCamera = rigs.Count - 1;
            settings.Save();
            ApplyLook();
            return rig;
        }

        public void RemoveCamera(CameraRig r)
        {
            // Rig 0 is compared by reference and cannot be removed, so rigs never becomes empty
            // through this method.
            if (r == rigs[0]) return; // the main camera stays
            rigs.Remove(r);
            settings.cameras.Remove(r.def);
            // Destroying the camera's GameObject also removes the PipeWireOutput on it.
            Destroy(r.cam.gameObject);
            // Keeps the selection valid after the list shrinks; for example, selection 3 with
            // three rigs left becomes 2.
            selectedCamera = Mathf.Clamp(selectedCamera, 0, rigs.Count - 1);
            settings.Save();
        }

        public void ResetCamera(CameraRig r)
        {
            // A fresh CameraDef supplies the default fov, distance and pivot.
            var d = new CameraDef();
            r.def.fov = d.fov; r.def.distance = d.distance; r.def.pitch = 0; r.def.yaw = 0;
            // face framing: aim at the avatar's head when there is one
            var head = loader.Animator ? loader.Animator.GetBoneTransform(HumanBodyBones.Head) : null;
            // The pivot sits 8 cm below the head bone on the vertical axis, at x and z zero; a
            // head at 1.5 m gives a pivot height of 1.42 m.
            r.def.pivot = head ? new Vector3(0, head.position.y - 0.08f, 0) : d.pivot;
            ApplyLook();
            settings.Save();
        }

        /// <summary>Default folder of sound effect files, under the app's data directory.</summary>
        public static string DefaultSoundsDir => Path.Combine(Product.DataDir, "sounds");

        /// <summary>Point the effect player at the folder and volume the user chose.</summary>
        public void ApplyAudio()
        {
            // Music keeps a bus of its own.
            musicBus.SetSeparate(true);
            sounds.masterVolume = settings.soundVolume;
            // An empty folder setting means the default sounds folder.
            string dir = string.IsNullOrEmpty(settings.soundsDir) ? DefaultSoundsDir : settings.soundsDir;
            // Rescans only when the folder changes, so volume-only changes do not reread the disk.
            if (sounds.folder != dir)
            {
                sounds.folder = dir;
                sounds.Rescan();
            }
        }

        /// <summary>
        /// musicBus and soundBus are the same object (see Awake), so one Dispose covers both.
        /// </summary>
        private void OnDestroy() { musicBus?.Dispose(); }

        public void ApplyAudioLink()
        {
            // Any value other than "apps" becomes "pc".
            audioLink.source = settings.audioLinkSource == "apps" ? "apps" : "pc";
            // The app list is cleared and refilled, so the driver's list ends up equal to the
            // saved one.
            audioLink.Apps.Clear();
            audioLink.Apps.AddRange(settings.audioLinkApps);
            audioLink.gain = settings.audioLinkGain;
            audioLink.enabled = settings.audioLinkEnabled;
            // Rescan runs after source, apps and enabled are set, so it sees the new
            // configuration.
            audioLink.Rescan();
        }

        /// <summary>Re-apply the frame-rate cap: a fixed rate if one was picked,
        /// otherwise vsync, which gets measured again.</summary>
        public void ApplyFrameRate()
        {
            // A positive frameRate turns vsync off and uses it as a fixed target; zero or less
            // turns vsync on with no target.
            QualitySettings.vSyncCount = settings.frameRate > 0 ? 0 : 1;
            Application.targetFrameRate = settings.frameRate <= 0 ? -1 : settings.frameRate;
            // Resetting these makes CheckVsync measure again from now.
            vsyncChecked = false;
            paceFrames = 0;
            paceStart = Time.realtimeSinceStartup;
        }

        /// <summary>
        /// vsyncChecked, paceFrames and paceStart hold CheckVsync's measurement; ApplyFrameRate
        /// resets them.
        /// </summary>
        private bool vsyncChecked;
        private int paceFrames;
        private float paceStart;

        /// <summary>"Up to monitor" leaves vsync in charge, but it may not
        /// limit frames. Measure for two seconds: if nothing is limiting frames,
        /// cap at the monitor's refresh ourselves.</summary>
        private void CheckVsync()
        {
            // Nothing to measure once it is done or when a fixed rate has turned vsync off.
            if (vsyncChecked || QualitySettings.vSyncCount == 0) return;
            paceFrames++;
            float elapsed = Time.realtimeSinceStartup - paceStart;
            // Counts frames for two seconds before deciding.
            if (elapsed < 2f) return;
            vsyncChecked = true;
            float fps = paceFrames / elapsed;
            double hz = Screen.currentResolution.refreshRateRatio.value;
            // A refresh rate below 30 or above 500 Hz is treated as 60 Hz.
            if (hz < 30 || hz > 500) hz = 60;
            // The cap applies only well above the refresh rate: on 60 Hz the limit is 78 fps, so a
            // measured 200 fps caps at 60 while 75 fps is left alone.
            if (fps > hz * 1.3)
            {
                QualitySettings.vSyncCount = 0;
                Application.targetFrameRate = Mathf.RoundToInt((float)hz);
                Debug.Log($"[Frame] vsync isn't limiting frames here ({fps:0} fps on a {hz:0} Hz monitor): capped at {Application.targetFrameRate}");
            }
        }

        /// <summary>
        /// Runs after the first scene loads without needing any object placed in the scene.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            if (Instance) return;
            var go = new GameObject("VTuberApp");
            // The app object survives scene changes, along with every component and rig under it.
            DontDestroyOnLoad(go);
            go.AddComponent<AppController>();
        }

        private void Awake()
        {
            Instance = this;
            // No frame cap of its own; vsync paces frames until settings re-apply it.
            Application.targetFrameRate = -1;
            // Keeps tracking, audio and output streams running while the window is unfocused.
            Application.runInBackground = true;
            QualitySettings.vSyncCount = 1; // default; settings re-apply it
            settings = Settings.Load();
            UiTheme.LoadThemes();
            UiTheme.Apply(settings.uiTheme);
            // Skies must be loaded before ApplyLook, because ApplyBackground looks them up by key.
            LoadSkies();

            // Scene cameras and lights make way for the app's own rigs and key light.
            foreach (var c in FindObjectsOfType<Camera>())
                if (c.gameObject != gameObject) Destroy(c.gameObject);
            // Every light is destroyed; the key light is created later, so it is not caught by
            // this.
            foreach (var l in FindObjectsOfType<Light>()) Destroy(l.gameObject);

            // One rig per configured camera; the first is the main one.
            foreach (var def in settings.cameras) rigs.Add(CreateRig(def));
            cam = rigs[0].cam;
            output = rigs[0].output;

            gameObject.AddComponent<AudioListener>();

            // Starts the vsync measurement from the saved frame-rate choice.
            ApplyFrameRate();

            var lightGo = new GameObject("KeyLight");
            lightGo.transform.SetParent(transform);
            keyLight = lightGo.AddComponent<Light>();
            keyLight.type = LightType.Directional;
            keyLight.color = new Color(1f, 0.97f, 0.93f);
            keyLight.shadows = LightShadows.None;

            hub = gameObject.AddComponent<TrackingHub>();
            // Input servers start after the hub; their ports are set while disabled.
            inputs = gameObject.AddComponent<TrackingInputs>();
            inputs.enabled = false;
            inputs.vrchatPort = settings.vrchatOscPort;
            inputs.vmcPort = settings.vmcPort;
            inputs.enabled = true;
            loader = gameObject.AddComponent<AvatarLoader>();
            // Subscribed before any Load call, so the first avatar also gets its components
            // attached.
            loader.Loaded += OnAvatarLoaded;
            lipSync = gameObject.AddComponent<LipSync>();
            lipSync.enabled = false;
            lipSync.micTarget = settings.micTarget;
            lipSync.enabled = true;
            uiSounds = gameObject.AddComponent<UiSounds>();
            uiSounds.on = settings.uiSounds;
            uiSounds.volume = settings.uiSoundVolume;
            audioLink = gameObject.AddComponent<AudioLinkDriver>();
            ApplyAudioLink();
            mmd = gameObject.AddComponent<MmdPlayer>();
            // One virtual device carries the app's music and effects.
            musicBus = soundBus = new AudioBus("vtuber-linux", "VoidTuber");
            mmd.MusicBus = musicBus;
            var soundsGo = new GameObject("Sounds");
            soundsGo.transform.SetParent(transform, false);
            sounds = soundsGo.AddComponent<SoundPlayer>();
            sounds.bus = soundBus;
            ApplyAudio();
            props = gameObject.AddComponent<PropManager>();
            // An empty props folder setting means the product's default folder.
            props.folder = string.IsNullOrEmpty(settings.propsDir) ? Product.PropDir : settings.propsDir;
            props.Rescan();
            webcam = gameObject.AddComponent<WebcamTracker>();
            ApplyWebcamSettings();
            // The --no-webcam argument keeps the tracker off even when settings enable it.
            if (settings.webcamEnabled && !Environment.GetCommandLineArgs().Contains("--no-webcam"))
                webcam.StartTracker(settings.trackerDir);
            overlay = gameObject.AddComponent<Overlay>();
            // The overlay draws through the main rig's camera.
            overlay.cam = cam;
            twitch = gameObject.AddComponent<TwitchClient>();
            obs = gameObject.AddComponent<ObsClient>();
            obs.port = settings.obsPort;
            obs.password = settings.obsPassword;
            webApi = gameObject.AddComponent<WebApi>();
            updater = gameObject.AddComponent<Updater>();
            collab = gameObject.AddComponent<CollabSession>();
            // An empty server setting keeps the component's own default URL.
            collab.ServerUrl = string.IsNullOrEmpty(settings.collabServer) ? collab.ServerUrl : settings.collabServer;
            collab.DisplayName = settings.collabName;
            collab.Bind(loader);
            collab.BindProps(props);
            // The web API is configured while disabled and is turned on only if settings ask for
            // it.
            webApi.enabled = false;
            webApi.port = settings.webApiPort;
            if (settings.webApiEnabled) webApi.enabled = true;
            graphs = gameObject.AddComponent<GraphRunner>();
            discord = gameObject.AddComponent<DiscordPresence>();
            discord.presenceEnabled = settings.discordEnabled;
            vrcTrackers = gameObject.AddComponent<VrcOscTrackers>();
            voiceMix = gameObject.AddComponent<VrcVoiceMix>();
            ApplyTrackers();
            // When a dance that has a VRChat number starts, that number is sent as the VTL/Dance
            // int parameter, except in puppet mode.
            mmd.Started += d =>
            {
                int vid = VrcDanceId(d);
                if (vid > 0 && !vrcTrackers.puppet)
                    vrcTrackers.SendParam("VTL/Dance", vid, VTAnimatorData.ParamType.Int);
            };
            // When such a dance ends, VTL/Dance is set back to 0.
            mmd.Finished += d =>
            {
                if (VrcDanceId(d) > 0 && !vrcTrackers.puppet)
                    vrcTrackers.SendParam("VTL/Dance", 0f, VTAnimatorData.ParamType.Int);
            };
            gameObject.AddComponent<AppUI>();
            gameObject.AddComponent<TestHooks>();
            // The look is applied before any avatar exists, so rigs, light and background are set
            // from the start.
            ApplyLook();

            // Load whatever was on stage last time, or the first avatar found.
            string toLoad = settings.avatarPath;
            // If the saved avatar is missing, the first avatar file found is used; if none is
            // found, nothing loads.
            if (string.IsNullOrEmpty(toLoad) || !File.Exists(toLoad))
                toLoad = AvatarLoader.ListAvatarFiles().FirstOrDefault();
            // The argument after --avatar overrides both; if --avatar is the last argument, this
            // is null and is ignored.
            string cliAvatar = Environment.GetCommandLineArgs().SkipWhile(a => a != "--avatar").Skip(1).FirstOrDefault();
            if (cliAvatar != null) toLoad = cliAvatar;
            Action loadIt = () => { if (!string.IsNullOrEmpty(toLoad)) loader.Load(toLoad); };
            // The intro receives the load step and a check of whether loading is still running.
            if (StartIntro.ShouldPlay(settings))
                gameObject.AddComponent<StartIntro>().Begin(loadIt, () => loader.Loading);
            else
                loadIt();
        }

        private void Start()
        {
            // Start runs after Awake, so settings and clients exist; Twitch connects only with a
            // stored login.
            if (settings.twitchAutoConnect && twitch.LoggedIn) twitch.Connect();
            if (settings.obsEnabled) obs.Connect();
        }

        // VRChat dance numbers come from a small JSON next to the settings.
        [Serializable] private class VrcDanceMap { public VrcDanceEntry[] dances = new VrcDanceEntry[0]; }
        /// <summary>
        /// An entry matches a dance when either its name or its title is equal.
        /// </summary>
        [Serializable] private class VrcDanceEntry { public int id; public string title; public string name; }
        /// <summary>
        /// Cached map and the file write time it was read at, so the file is parsed again only
        /// after it changes.
        /// </summary>
        private VrcDanceMap vrcDances;
        private DateTime vrcDancesStamp;

        public int VrcDanceId(VTuber.Mmd.MmdPlayer.Dance d)
        {
            string path = Path.Combine(Settings.Dir, "vrchat-dances.json");
            // A null dance or no map file means no number.
            if (d == null || !File.Exists(path)) return 0;
            var stamp = File.GetLastWriteTimeUtc(path);
            if (vrcDances == null || stamp != vrcDancesStamp)
            {
                // If parsing fails, the cache and stamp stay as they were, so the next call tries
                // the file again.
                try { vrcDances = JsonUtility.FromJson<VrcDanceMap>(File.ReadAllText(path)); vrcDancesStamp = stamp; }
                catch { return 0; }
            }
            // The first entry that matches wins, and 0 means unmapped.
            foreach (var e in vrcDances.dances)
                if (e.name == d.name || e.title == d.title) return e.id;
            return 0;
        }

        /// <summary>Play the dance mapped to a VRChat dance number; 0 or less
        /// stops a mapped dance that is playing.</summary>
        public void PlayVrcDance(int id)
        {
            // Without a dance player there is nothing to do.
            if (!mmd) return;
            if (id <= 0)
            {
                // Only a dance that has a VRChat number is stopped; other dances keep playing.
                if (mmd.Playing != null && VrcDanceId(mmd.Playing) > 0) mmd.Stop();
                return;
            }
            // Asking for the dance already playing does not restart it.
            if (mmd.Playing != null && VrcDanceId(mmd.Playing) == id) return;
            // Plays the first dance whose number matches; an unknown id does nothing.
            foreach (var d in mmd.Dances)
                if (VrcDanceId(d) == id) { mmd.Play(d); return; }
        }

        public void ApplyTrackers()
        {
            var s = settings;
            vrcTrackers.send = s.vrcTrackers;
            vrcTrackers.host = s.vrcTrackersHost; vrcTrackers.port = s.vrcTrackersPort;
            vrcTrackers.onlyWhileAnimating = s.vrcTrackersOnlyAnimating;
            vrcTrackers.mirrorParams = s.vrcMirrorParams;
            vrcTrackers.receive = s.vrcReceive; vrcTrackers.receivePort = s.vrcReceivePort;
            vrcTrackers.puppet = s.vrcPuppet;
            vrcTrackers.puppetOnlyAnimating = s.vrcPuppetOnlyAnimating;
            // Voice mixing is switched on only where PipeWire is available.
            voiceMix.on = s.vrcVoiceMix && Platform.HasPipeWire;
            voiceMix.musicVolume = s.vrcMusicVolume;
        }

        public void ApplyWebcamSettings()
        {
            // An empty webcam source means "pipewire".
            webcam.source = string.IsNullOrEmpty(settings.webcamSource) ? "pipewire" : settings.webcamSource;
            webcam.invert = settings.webcamInvert;
            webcam.fps = settings.webcamFps;
            webcam.hands = settings.webcamHands;
            webcam.body = settings.webcamBody;
            // The tracker is given the same VMC port as the tracking inputs.
            webcam.port = settings.vmcPort;
        }

        public void SetWebcam(bool on)
        {
            // The choice is saved before the tracker starts or stops.
            settings.webcamEnabled = on;
            settings.Save();
            if (on) { ApplyWebcamSettings(); webcam.StartTracker(settings.trackerDir); }
            else webcam.StopTracker();
        }

        /// <summary>How big the avatar is, as a multiplier; 1 is its natural size.</summary>
        public float AvatarScale => loader.Current ? loader.Current.transform.localScale.y : 1f;

        public void SetAvatarScale(float scale, bool save = true)
        {
            if (!loader.Current) return;
            // The requested scale is first clamped to the range in Settings.
            scale = Mathf.Clamp(scale, Settings.MinAvatarScale, Settings.MaxAvatarScale);
            loader.Current.transform.localScale = Vector3.one * scale;
            // Passing save as false applies the scale without writing settings.
            if (save)
            {
                // Scales are stored by avatar file name without extension; a null path is stored
                // under an empty name.
                settings.SetAvatarScale(Path.GetFileNameWithoutExtension(loader.CurrentPath ?? ""), scale);
                settings.Save();
            }
        }

        private void OnAvatarLoaded(AvatarLoader l)
        {
            // Stop any dance from the previous avatar.
            if (mmd) mmd.Stop();
            // Remembers this avatar so the next launch loads it.
            settings.avatarPath = l.CurrentPath;
            settings.Save();

            var go = l.Current;
            // Restores the scale saved for this avatar's file name.
            go.transform.localScale = Vector3.one * settings.AvatarScale(Path.GetFileNameWithoutExtension(l.CurrentPath));

            // The face driver needs the pose, lip sync feeds the face, and fx reads both, so these
            // are linked before the handlers below.
            face = go.AddComponent<FaceDriver>();
            face.Bind(l.Info, l.Animator);
            pose = go.AddComponent<AvatarPose>();
            pose.Bind(l.Animator);
            face.pose = pose;
            lipSync.face = face;
            fx = go.AddComponent<FxAnimator>();
            fx.lipSync = lipSync;
            fx.Bind(go.GetComponent<VTAnimatorData>(), face,
                Path.GetFileNameWithoutExtension(l.CurrentPath));
            // Every user parameter change is forwarded over OSC.
            fx.UserParamChanged += (n, v, t) => vrcTrackers.SendParam(n, v, t);
            fx.UserParamChanged += (n, v, t) =>
            {
                // A change whose base name is VTL/Dance also plays the local dance, with the value
                // rounded to a dance number (2.6 becomes 3).
                if (VrcOscTrackers.Base(n) == "VTL/Dance") PlayVrcDance(Mathf.RoundToInt(v));
            };
            props.BindAvatar(l.Animator, Path.GetFileNameWithoutExtension(l.CurrentPath));
            avatarAudio = go.AddComponent<AvatarAudio>();
            avatarAudio.fx = fx;
            avatarAudio.volume = settings.danceVolume;
            avatarAudio.Bind(musicBus);
            fx.audio = avatarAudio;
            action = go.AddComponent<ActionPlayer>();
            action.fx = fx;
            action.animator = l.Animator;
            action.fullBodyCamera = settings.emoteFullBody;
            // Contacts live on the app object and are created once, then pointed at each new
            // avatar.
            if (!contacts) contacts = gameObject.AddComponent<ContactSystem>();
            contacts.fx = fx;
            contacts.ownAvatar = go;
            BoneProbe.Attach(go);

            // Rigs still at the default pivot frame the new avatar's head.
            if (l.Animator && l.Animator.isHuman)
            {
                var head = l.Animator.GetBoneTransform(HumanBodyBones.Head);
                if (head)
                    foreach (var r in rigs)
                        if (r.def.pivot == new CameraDef().pivot)
                            r.def.pivot = new Vector3(0, head.position.y - 0.08f, 0);
            }
            ApplyLook();

            // --dance: start one of the MMD dances too (substring of its name or title).
            string dance = Environment.GetCommandLineArgs()
                .SkipWhile(a => a != "--dance").Skip(1).FirstOrDefault();
            if (dance != null && mmd)
            {
                var found = mmd.Dances.FirstOrDefault(x =>
                    x.name.IndexOf(dance, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    x.title.IndexOf(dance, StringComparison.OrdinalIgnoreCase) >= 0);
                if (found != null) mmd.Play(found);
                else Debug.LogWarning("[MMD] no dance matching " + dance);
            }
        }

        public void ApplyLook()
        {
            var s = settings;
            foreach (var r in rigs)
                // The dance camera drives the main rig while it's active.
                if (r == rigs[0] && mmd && mmd.CameraActive) continue;
                else
                {
                var d = r.def;
                r.cam.fieldOfView = d.fov;
                // Adding 180 to the yaw turns the camera back toward the pivot: with pivot (0,
                // 1.4, 0), distance 2, pitch 0 and yaw 0, the camera sits at (0, 1.4, 2) looking
                // along minus z.
                var rot = Quaternion.Euler(d.pitch, 180 + d.yaw, 0);
                r.cam.transform.SetPositionAndRotation(d.pivot - rot * Vector3.forward * d.distance, rot);
            }
            keyLight.intensity = s.lightIntensity;
            keyLight.transform.rotation = Quaternion.Euler(s.lightPitch, s.lightYaw, 0f);
            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat;
            // Flat ambient grey with a blue channel 4% higher.
            RenderSettings.ambientLight = new Color(s.ambient, s.ambient, s.ambient * 1.04f);
            if (face)
            {
                face.mirror = s.mirror;
                face.smoothing = s.smoothing;
            }
            if (pose) pose.webcamBody.mirror = s.mirror;
            if (action) action.fullBodyCamera = s.emoteFullBody;
            if (lipSync)
            {
                lipSync.enabledLipSync = s.lipSync;
                lipSync.gainDb = s.micGainDb;
                lipSync.gateDb = s.micGateDb;
            }
            if (mmd)
            {
                mmd.showLyrics = s.showLyrics;
                mmd.volume = s.danceVolume;
                mmd.useDanceCamera = s.danceCamera;
            }
            if (avatarAudio) avatarAudio.volume = s.danceVolume;
            // Shared physics gauges, then spring strength on each bone of the avatar.
            VTSpringBone.GlobalStiffness = s.physicsStiffness;
            VTSpringBone.GlobalBounce = s.physicsBounce;
            if (loader.Current)
                foreach (var vs in loader.Current.GetComponentsInChildren<VTSpringBone>(true))
                    vs.strength = s.springStrength;
            // Called last because ApplyBackground may replace the flat ambient mode set above.
            ApplyBackground();
        }

        private void LoadSkies()
        {
            // Cleared first, so calling it again rebuilds the list.
            Skies.Clear();
            foreach (var m in Resources.LoadAll<Material>("Skyboxes"))
            {
                Skies.Add(new Sky
                {
                    key = m.name,
                    name = SkyNames.TryGetValue(m.name, out var pretty) ? pretty : m.name.Replace('_', ' '),
                    mat = m,
                    baseExposure = m.HasProperty("_Exposure") ? m.GetFloat("_Exposure") : 1f,
                });
            }
            // Sorted by display name with ordinal comparison.
            Skies.Sort((a, b) => string.CompareOrdinal(a.name, b.name));
            foreach (var sky in Skies)
            {
                // Logs each sky's shader support and texture format for diagnosis.
                var tex = sky.mat.HasProperty("_Tex") ? sky.mat.GetTexture("_Tex") : null;
                string texInfo = tex ? $"{tex.width}x{tex.height} {tex.graphicsFormat} dim={tex.dimension}" : "none";
                Debug.Log($"[Sky] {sky.key}: shader {sky.mat.shader.name} supported={sky.mat.shader.isSupported} tex={texInfo}");
            }
        }

        private void ApplyBackground()
        {
            var s = settings;
            // "transparent", or a key that matches no sky, leaves sky null and clears to a solid
            // colour.
            Sky sky = s.background == "transparent" ? null : Skies.Find(x => x.key == s.background);
            foreach (var r in rigs)
            {
                r.cam.clearFlags = sky != null ? CameraClearFlags.Skybox : CameraClearFlags.SolidColor;
                // Alpha zero lets outputs carry a transparent background when no sky is shown.
                r.cam.backgroundColor = new Color(0f, 0f, 0f, 0f);
            }
            if (sky != null)
            {
                RenderSettings.skybox = sky.mat;
                if (sky.mat.HasProperty("_Rotation")) sky.mat.SetFloat("_Rotation", s.skyRotation);
                // Exposure is base times multiplier: a base of 1.2 with a multiplier of 0.5 gives
                // 0.6.
                if (sky.mat.HasProperty("_Exposure")) sky.mat.SetFloat("_Exposure", sky.baseExposure * s.skyExposure);
            }
            bool skyLight = sky != null && s.skyLighting;
            if (skyLight)
            {
                RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Skybox;
                // Ambient 0.6 maps to t = 0.5 and an intensity of 1.0; ambient 1.2 maps to 1.4.
                RenderSettings.ambientIntensity = Mathf.Lerp(0.6f, 1.4f, s.ambient / 1.2f);
                // Environment lighting is recomputed only when the sky changes or sky lighting has
                // just been turned on.
                if (appliedSkyKey != sky.key || !appliedSkyLight) DynamicGI.UpdateEnvironment();
            }
            // Remembers what was applied so the next call can skip the recompute.
            appliedSkyKey = sky != null ? sky.key : null;
            appliedSkyLight = skyLight;
        }

        private void OnApplicationQuit()
        {
            // Saves on quit so values changed since the last save are kept.
            settings.Save();
        }

        /// <summary>A sky the backdrop can show: its material and display name.</summary>
        public class Sky
        {
            /// <summary>
            /// key is the material name that settings.background refers to; name is what the UI
            /// shows.
            /// </summary>
            public string key;
            public string name;
            public Material mat;
            /// <summary>
            /// The material's original exposure, multiplied by the user setting in ApplyBackground.
            /// </summary>
            public float baseExposure = 1f;
        }

        /// <summary>
        /// Index 0 is the main rig; cam and output point at it.
        /// </summary>
        public readonly List<CameraRig> rigs = new List<CameraRig>();
        public readonly List<Sky> Skies = new List<Sky>();

        /// <summary>
        /// Clamps the selection, which needs at least one rig.
        /// </summary>
        public CameraRig SelectedRig => rigs[Mathf.Clamp(selectedCamera, 0, rigs.Count - 1)];

        /// <summary>
        /// One camera, its definition and its PipeWire stream.
        /// </summary>
        public class CameraRig
        {
            public CameraDef def;
            public Camera cam;
            public PipeWireOutput output;
        }

        /// <summary>
        /// Display names for known sky materials; any other material name falls back to its name
        /// with spaces.
        /// </summary>
        private static readonly Dictionary<string, string> SkyNames = new Dictionary<string, string>
        {
            { "kloofendal_48d_partly_cloudy_puresky", "Partly cloudy" },
            { "belfast_sunset_puresky", "Sunset" },
            { "qwantani_dusk_2_puresky", "Dusk" },
            { "kloppenheim_02_puresky", "Morning haze" },
            { "satara_night_no_lamps", "Night" },
            { "Procedural", "Simple sky" },
        };
        /// <summary>
        /// The last sky key and sky-lighting state applied, used to skip repeated environment
        /// updates.
        /// </summary>
        private string appliedSkyKey;
        private bool appliedSkyLight;
    }
}
