using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace VTuber.Audio
{
    /// Global sound effects fired by triggers, hotkeys or right-click.
    /// They live in their own folder, with volumes of their own remembered in a library file.
    ///
    /// A sound here is decoded once and mixed in an OnAudioFilterRead on the AudioSource this object
    /// carries. The price is the device's own buffer, which is what Unity reports.
    public class SoundPlayer : MonoBehaviour
    {
        public class Sound { public string name, path; public Entry entry; }
        [Serializable] public class Entry { public string name; public float volume = 1f; }
        [Serializable] class Library { public List<Entry> sounds = new List<Entry>(); }

        public static readonly string[] Extensions = { ".wav", ".ogg", ".mp3" };
        public readonly List<Sound> Sounds = new List<Sound>();
        public AudioBus bus;
        public float masterVolume = 0.8f;
        public string folder;
        /// <summary>
        /// Locked because voices is also touched on the audio thread.
        /// </summary>
        public int Playing { get { lock (voices) return voices.Count; } }

        class Clip { public float[] data; public int frames; } // frames are stereo
        readonly Dictionary<string, Clip> cache = new Dictionary<string, Clip>();
        readonly HashSet<string> loading = new HashSet<string>();
        readonly List<Voice> voices = new List<Voice>();
        class Voice { public Clip clip; public int pos; public float volume; }
        Library lib = new Library();
        int rate;

        static string LibraryFile => Path.Combine(Product.ConfigDir, "sounds.json");

        void Awake()
        {
            rate = AudioSettings.outputSampleRate;
            // An always-on source for the filter to run on. Silence costs nothing to generate and
            // keeping it running means OnAudioFilterRead is called for as long as this object lives.
            var src = gameObject.AddComponent<AudioSource>();
            // One second of stereo silence at the output rate, looped.
            src.clip = AudioClip.Create("silence", rate, 2, rate, false);
            src.loop = true; src.playOnAwake = false; src.spatialBlend = 0f;
            src.Play();
            // A missing, unreadable or malformed library starts empty, so every sound gets a
            // volume of 1.
            try { if (File.Exists(LibraryFile)) lib = JsonUtility.FromJson<Library>(File.ReadAllText(LibraryFile)) ?? new Library(); }
            catch { lib = new Library(); }
        }

        /// Mirror the folder's files, keeping the volumes the library remembers for them.
        public void Rescan()
        {
            Sounds.Clear();
            try
            {
                Directory.CreateDirectory(folder);
                foreach (var f in Directory.GetFiles(folder).Where(f => Extensions.Contains(Path.GetExtension(f).ToLowerInvariant())).OrderBy(f => f))
                {
                    string name = Path.GetFileNameWithoutExtension(f);
                    var entry = lib.sounds.Find(x => x.name == name);
                    // Files not in the library get an entry added at volume 1; entries for files
                    // now gone remain in the library.
                    if (entry == null) { entry = new Entry { name = name }; lib.sounds.Add(entry); }
                    Sounds.Add(new Sound { name = name, path = f, entry = entry });
                }
            }
            catch (Exception e) { Debug.LogWarning($"[Sounds] {e.Message}"); }
        }

        public void SaveLibrary()
        {
            try { Directory.CreateDirectory(Product.ConfigDir); File.WriteAllText(LibraryFile, JsonUtility.ToJson(lib, true)); }
            catch (Exception e) { Debug.LogWarning($"[Sounds] {e.Message}"); }
        }

        /// Play a sound by name or path. The file is loaded and decoded by a coroutine, so the first
        /// play may start late while later ones are immediate. `onError` hears why a sound didn't play.
        public void Play(string nameOrPath, float volume = 1f, Action<string> onError = null)
        {
            if (string.IsNullOrWhiteSpace(nameOrPath)) return;
            var s = Sounds.Find(x => string.Equals(x.name, nameOrPath, StringComparison.OrdinalIgnoreCase));
            // A name not in the folder list is treated as a path and expanded by the overlay.
            string path = s?.path ?? Output.Overlay.Expand(nameOrPath);
            // the per-sound volume set in options
            float v = volume * (s?.entry.volume ?? 1f);
            if (cache.TryGetValue(path, out var c)) { StartVoice(c, v); return; }
            if (!File.Exists(path)) { onError?.Invoke("sound not found: " + nameOrPath); return; }
            StartCoroutine(LoadThenPlay(path, v, onError));
        }

        /// Silence every sound still playing.
        public void StopAll() { lock (voices) voices.Clear(); }

        void StartVoice(Clip c, float volume)
        {
            // A fixed number of simultaneous voices: a runaway trigger must not eat the heap.
            lock (voices) if (voices.Count < 32) voices.Add(new Voice { clip = c, volume = volume });
        }

        IEnumerator LoadThenPlay(string path, float volume, Action<string> onError)
        {
            // A second play while the file is still loading is dropped rather than queued.
            if (loading.Contains(path)) yield break;
            loading.Add(path);
            var type = Path.GetExtension(path).ToLowerInvariant() switch { ".mp3" => AudioType.MPEG, ".ogg" => AudioType.OGGVORBIS, ".wav" => AudioType.WAV, _ => AudioType.UNKNOWN };
            // Made absolute first: a path relative to the working folder is no URI of its own.
            using var req = UnityWebRequestMultimedia.GetAudioClip(new Uri(Path.GetFullPath(path)).AbsoluteUri, type);
            ((DownloadHandlerAudioClip)req.downloadHandler).streamAudio = false;
            yield return req.SendWebRequest();
            loading.Remove(path);
            if (req.result != UnityWebRequest.Result.Success) { onError?.Invoke("sound: " + req.error); yield break; }
            var ac = DownloadHandlerAudioClip.GetContent(req);
            var decoded = Decode(ac);
            // The AudioClip is only a vehicle for decoding; its samples now live in the cache.
            Destroy(ac);
            if (decoded == null) { onError?.Invoke("couldn't decode " + Path.GetFileName(path)); yield break; }
            if (cache.Count > 64) cache.Clear(); // crude, but a session rarely holds more than this
            cache[path] = decoded;
            StartVoice(decoded, volume);
        }

        /// Resample to the output rate and expand to stereo once, so playback is a plain copy.
        Clip Decode(AudioClip ac)
        {
            if (!ac || ac.samples <= 0) return null;
            int ch = ac.channels, n = ac.samples;
            var src = new float[n * ch];
            if (!ac.GetData(src, 0)) return null;
            double ratio = (double)ac.frequency / rate;
            // Output length after resampling: 44100 frames at 44.1 kHz into a 48 kHz output gives
            // 48000 frames.
            int frames = (int)(n / ratio);
            var data = new float[frames * 2];
            for (int i = 0; i < frames; i++)
            {
                double t = i * ratio;
                // The last source frame is reused at the end so the interpolation never reads past
                // the data.
                int i0 = (int)t, i1 = Math.Min(i0 + 1, n - 1);
                float frac = (float)(t - i0);
                float l = Mathf.Lerp(src[i0 * ch], src[i1 * ch], frac);
                float r = ch > 1 ? Mathf.Lerp(src[i0 * ch + 1], src[i1 * ch + 1], frac) : l;
                data[i * 2] = l; data[i * 2 + 1] = r;
            }
            return new Clip { data = data, frames = frames };
        }

        // Runs on Unity's audio thread. Every sound effect passes through here.
        void OnAudioFilterRead(float[] data, int channels)
        {
            int frames = data.Length / channels;
            Array.Clear(data, 0, data.Length);
            float master = masterVolume;
            lock (voices)
            {
                // Walks backward so finished voices can be removed mid-loop.
                for (int v = voices.Count - 1; v >= 0; v--)
                {
                    var voice = voices[v];
                    // A voice nearing its end plays only what remains.
                    int n = Math.Min(frames, voice.clip.frames - voice.pos);
                    float vol = voice.volume * master;
                    for (int i = 0; i < n; i++)
                    {
                        int s = (voice.pos + i) * 2;
                        data[i * channels] += voice.clip.data[s] * vol;
                        if (channels > 1) data[i * channels + 1] += voice.clip.data[s + 1] * vol;
                    }
                    voice.pos += n;
                    if (voice.pos >= voice.clip.frames) voices.RemoveAt(v);
                }
            }
            // Several voices summed can clip.
            for (int i = 0; i < data.Length; i++) data[i] = Mathf.Clamp(data[i], -1f, 1f);
            // When the bus accepts the mix, the speakers get silence.
            if (bus != null && bus.Write(data, channels))
                Array.Clear(data, 0, data.Length); // keep them out of the speakers
        }
    }
}
