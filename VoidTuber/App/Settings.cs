/*
 * Holds the app's persisted settings as one JsonUtility object stored in settings.json under the
 * config directory, together with camera output definitions and per-avatar scale overrides. Load
 * reads the file, or falls back to defaults when the file is absent or reading throws, and in both
 * cases runs Migrate. Migrate builds a first camera from the older top-level camera and output
 * fields when the list is empty, and rewrites an outdated collab server value. Save writes the
 * whole object back pretty-printed. Failures in Load or Save are logged as warnings rather than
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace VTuber.App
{
    [Serializable]
    public class CameraDef
    {
        /// <summary>
        /// Flags to be OR-ed into outputs; the default 3 is OutWebcamStyle | OutMain.
        /// </summary>
        public const int OutWebcamStyle = 1;
        public const int OutMain = 2;
        public const int OutVirtualWebcam = 4;
        public string name = "VTuber Avatar";
        public int outputs = 3;   // Out* bit set
        public int width = 1920, height = 1080, fps = 60;
        public float fov = 22f;
        public float yaw, pitch;
        public float distance = 1.6f;
        public Vector3 pivot = new Vector3(0f, 1.35f, 0f);
        public string vcamDevice = "";
        public string vcamBackground = "#00b140";

        /// <summary>
        /// Every field is a value type or a string, so the shallow copy shares nothing that can be
        /// changed through the original.
        /// </summary>
        public CameraDef Clone() => (CameraDef)MemberwiseClone();

        /// <summary>
        /// Copies only the view; name, outputs, resolution, fps and the virtual webcam fields stay
        /// as they are.
        /// </summary>
        public void CopyFramingFrom(CameraDef o)
        {
            fov = o.fov;
            yaw = o.yaw;
            pitch = o.pitch;
            distance = o.distance;
            pivot = o.pivot;
        }
    }

    /// <summary>Per-avatar scale override.</summary>
    [Serializable]
    public class AvatarSize
    {
        /// <summary>
        /// Matched against avatar names by exact string equality.
        /// </summary>
        public string avatar = "";
        public float scale = 1f;
    }

    [Serializable]
    public class Settings
    {
        /// <summary>Per-avatar scale range.</summary>
        public const float MinAvatarScale = 0.1f;
        public const float MaxAvatarScale = 5f;
        public float camYaw, camPitch;   // legacy; migrated into the first camera below
        public int obsPort;
        public float skyRotation;

        /// <summary>The scale an avatar gets at load (clamped on read; 1 when unset).</summary>
        public float AvatarScale(string avatar)
        {
            // A missing list or no matching entry yields null, which gives 1. For example, a
            // stored 8 reads as 5, and a stored 0 or negative value reads as 1.
            var s = avatarSizes?.Find(x => x.avatar == avatar)?.scale;
            return s is float v && v > 0 ? Mathf.Clamp(v, MinAvatarScale, MaxAvatarScale) : 1f;
        }
        public void SetAvatarScale(string avatar, float scale)
        {
            avatarSizes = avatarSizes ?? new List<AvatarSize>();
            // Any earlier entries are removed first, and a new one is added only when the scale
            // differs from 1 by more than 0.001, so setting 1 deletes the override; the stored
            // value is not clamped.
            avatarSizes.RemoveAll(x => x.avatar == avatar);
            if (Mathf.Abs(scale - 1f) > 0.001f) avatarSizes.Add(new AvatarSize { avatar = avatar, scale = scale });
        }

        /// <summary>
        /// Indexes cameras directly; Migrate guarantees at least one entry after Load.
        /// </summary>
        public CameraDef Main => cameras[0];
        public static string Dir => Product.ConfigDir;
        static string FilePath => Path.Combine(Dir, "settings.json");

        public static Settings Load()
        {
            try
            {
                // A file that parses to null is replaced by defaults before migrating.
                if (File.Exists(FilePath))
                    return (JsonUtility.FromJson<Settings>(File.ReadAllText(FilePath)) ?? new Settings()).Migrate();
            }
            catch (Exception e) { Debug.LogWarning("[Settings] " + e.Message); }
            // Reached when the file is missing or when reading or parsing threw.
            return new Settings().Migrate();
        }

        Settings Migrate()
        {
            cameras = cameras ?? new List<CameraDef>();
            // Runs only for files with no cameras; a legacy outputKinds of 0 or less becomes 3.
            if (cameras.Count == 0)
                cameras.Add(new CameraDef
                {
                    name = string.IsNullOrEmpty(outputName) ? "VTuber Avatar" : outputName,
                    outputs = outputKinds <= 0 ? 3 : outputKinds,
                    width = outputWidth, height = outputHeight, fps = outputFps,
                    fov = camFov, yaw = camYaw, pitch = camPitch, distance = camDistance, pivot = camPivot
                });
            // A collabServer value that still names the retired host is replaced by the current
            // default address.
            if (collabServer != null && collabServer.Contains("old-collab.example"))
                collabServer = "wss://collab.example/collab";
            return this;
        }

        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Dir);
                // Pretty-printed; the directory is created first so a first save works on a fresh
                // install.
                File.WriteAllText(FilePath, JsonUtility.ToJson(this, true));
            }
            catch (Exception e) { Debug.LogWarning("[Settings] " + e.Message); }
        }

        /// <summary>
        /// JsonUtility fills only the keys present in the file, so the initialisers below stay in
        /// effect for keys an older file lacks.
        /// </summary>
        public bool vrcTrackers, vrcTrackersOnlyAnimating, vrcMirrorParams;
        public string avatarPath = "";
        public List<AvatarSize> avatarSizes = new List<AvatarSize>();   // per-avatar scale overrides
        public int outputWidth = 1920, outputHeight = 1080, outputFps = 60;
        public string outputName = "VTuber Avatar";
        public int vrchatOscPort = 9000, vmcPort = 39539;
        public bool mirror = true;
        public float smoothing = 0.35f;
        public string micTarget = "";
        public bool lipSync = true;
        public float micGainDb = 12f, micGateDb = -50f;
        public float camFov = 22f;
        public Vector3 camPivot = new Vector3(0f, 1.35f, 0f);
        public float camDistance = 1.6f;
        public float lightIntensity = 1f, lightYaw = 160f, lightPitch = 35f, ambient = 0.55f;
        public float springStrength = 1f;
        public string twitchChannel = "";
        public bool twitchAutoConnect = true;
        public bool webcamEnabled = true;
        public string webcamSource = "pipewire";
        public string webcamInvert = "";
        public int webcamFps = 30;
        public bool webcamHands = true, webcamBody = true;
        public string trackerDir = "";
        public bool obsEnabled = true, vrcReceive, vrcPuppet, vrcPuppetOnlyAnimating;
        public bool vrcVoiceMix;
        public bool menuEntryAsked;
        public string obsPassword = "";
        public bool webApiEnabled = true;
        public int webApiPort = 39580;
        public string mmdDanceDir = "";
        public bool showLyrics = true;
        public bool danceCamera = true;
        public bool emoteFullBody = true;
        public string uiWindows = "";
        public float physicsStiffness = 1f, physicsBounce = 1f;
        public string uiTheme = "Studio Dark";
        public string vrcTrackersHost = "127.0.0.1";
        public int vrcTrackersPort = 9000, vrcReceivePort = 9001;
        public float vrcMusicVolume = 0.5f, danceVolume = 0.8f;
        public int outputKinds = 3;   // legacy CameraDef.Out* bit set; migrated into the first camera
        public string background = "transparent";
        public float skyExposure = 1f;
        public bool skyLighting = true;

        /// <summary>Output cameras; the first one is built from the legacy top-level fields when an
        /// older settings.json has none.</summary>
        public List<CameraDef> cameras = new List<CameraDef>();
        public bool discordEnabled = true;
        public float soundVolume = 0.8f;
        public bool uiSounds = true;
        public float uiSoundVolume = 0.5f;
        public string soundsDir = "", propsDir = "";
        public bool showHints = true;
        public bool audioLinkEnabled = true;
        public string audioLinkSource = "pc";
        public List<string> audioLinkApps = new List<string>();
        public float audioLinkGain = 1f;
        public string alphaAckVersion = "";
        public string collabName = "";
        public bool startAnimation = true;
        public string collabServer = "wss://collab.example/collab";
        public bool startHidden = false;
        public int frameRate;
    }
}
