/*
 * Puts text on top of the camera's output and plays sounds. Text goes on one lazily built canvas,
 * with one reusable Text per position key and at most one hide timer per key. Sounds go through
 * the app's sound service when it exists; otherwise clips are loaded from disk, cached by path,
 * and played on a growing pool of AudioSources on this object. `cam` must be set before the first
 * ShowText, because the canvas binds to it only once.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace VTuber.Output
{
    /// Text overlay composited into the camera output, plus sound playback.
    public class Overlay : MonoBehaviour
    {
        public Camera cam;
        Canvas canvas;
        readonly Dictionary<string, Text> slots = new Dictionary<string, Text>(); // position → text
        readonly Dictionary<string, Coroutine> timers = new Dictionary<string, Coroutine>();

        /// <summary>
        /// Runs on every ShowText but builds only once. Unity's null check means a destroyed canvas
        /// is rebuilt. With matchWidthOrHeight at 1, scaling follows screen height: at 540 px high,
        /// text renders at half size.
        /// </summary>
        void EnsureCanvas()
        {
            if (canvas) return;
            var go = new GameObject("GraphOverlay");
            go.transform.SetParent(transform);
            canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceCamera;
            canvas.worldCamera = cam;
            canvas.planeDistance = 0.31f; // just in front of the camera near plane
            var scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 1f;
        }

        /// position: top | middle | bottom. seconds <= 0 ⇒ until cleared.
        public void ShowText(string text, float seconds, string position, int size, Color color)
        {
            EnsureCanvas();
            // Any other value, such as "left", gets a slot of its own but is laid out like "top".
            position = string.IsNullOrEmpty(position) ? "top" : position.ToLowerInvariant();
            if (!slots.TryGetValue(position, out var t) || t == null)
            {
                var go = new GameObject("Text_" + position);
                go.transform.SetParent(canvas.transform, false);
                t = go.AddComponent<Text>();
                t.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
                t.horizontalOverflow = HorizontalWrapMode.Wrap;
                t.verticalOverflow = VerticalWrapMode.Overflow;
                var outline = go.AddComponent<Outline>();
                outline.effectColor = new Color(0, 0, 0, 0.85f);
                outline.effectDistance = new Vector2(2, -2);
                var rt = t.rectTransform;
                // Each slot is a band 16% of the screen tall: bottom spans 0.22–0.38, middle
                // 0.42–0.58, and top 0.78–0.94.
                float ymin = position == "bottom" ? 0.22f : position == "middle" ? 0.42f : 0.78f;
                rt.anchorMin = new Vector2(0.08f, ymin);
                rt.anchorMax = new Vector2(0.92f, ymin + 0.16f);
                rt.offsetMin = rt.offsetMax = Vector2.zero;
                t.alignment = position == "bottom" ? TextAnchor.LowerCenter
                            : position == "middle" ? TextAnchor.MiddleCenter : TextAnchor.UpperCenter;
                slots[position] = t;
            }
            t.text = text;
            // Out-of-range sizes are clamped; for example, 300 becomes 200.
            t.fontSize = Mathf.Clamp(size, 10, 200);
            t.color = color;
            t.enabled = true;
            // The older countdown is cancelled so it can't hide or fade the new message. Setting
            // the colour above also restores any alpha a cancelled fade had lowered.
            if (timers.TryGetValue(position, out var c) && c != null) StopCoroutine(c);
            // Null is stored for seconds <= 0, so the text stays until ClearText or another
            // ShowText with a timeout.
            timers[position] = seconds > 0 ? StartCoroutine(Hide(t, seconds)) : null;
        }

        IEnumerator Hide(Text t, float seconds)
        {
            yield return new WaitForSeconds(seconds);
            // fade over 0.25s
            float start = t.color.a, dur = 0.25f;
            for (float e = 0; e < dur; e += Time.deltaTime)
            {
                var col = t.color; col.a = start * (1f - e / dur); t.color = col;
                yield return null;
            }
            t.enabled = false;
        }

        public void ClearText()
        {
            foreach (var t in slots.Values) if (t) t.enabled = false;
        }

        // ---- sound -----------------------------------------------------------

        /// Plays through the app's sound service when there is one, otherwise
        /// on an audio source of this object.
        public void PlaySound(string path, float volume, System.Action<string> onError = null)
        {
            var app = VTuber.App.AppController.Instance;
            if (app && app.sounds) app.sounds.Play(path, volume, onError);
            else StartCoroutine(Play(path, volume, onError));
        }

        readonly Dictionary<string, AudioClip> soundCache = new Dictionary<string, AudioClip>();
        readonly List<AudioSource> voices = new List<AudioSource>();

        IEnumerator Play(string path, float volume, System.Action<string> onError)
        {
            path = Expand(path);
            // The cache is keyed by the expanded path. A destroyed clip fails the `!clip` test and
            // is loaded again.
            if (!soundCache.TryGetValue(path, out var clip) || !clip)
            {
                if (!System.IO.File.Exists(path)) { onError?.Invoke("sound not found: " + path); yield break; }
                var ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
                var type = ext == ".mp3" ? AudioType.MPEG : ext == ".ogg" ? AudioType.OGGVORBIS : ext == ".wav" ? AudioType.WAV : AudioType.UNKNOWN;
                // The local path, made absolute, is turned into a file URI because UnityWebRequest
                // loads by URI.
                using (var req = UnityWebRequestMultimedia.GetAudioClip(new System.Uri(System.IO.Path.GetFullPath(path)).AbsoluteUri, type))
                {
                    yield return req.SendWebRequest();
                    if (req.result != UnityWebRequest.Result.Success) { onError?.Invoke("sound: " + req.error); yield break; }
                    clip = DownloadHandlerAudioClip.GetContent(req);
                }
                // Once there are more than 40 entries, the whole cache is dropped before the new
                // clip is added.
                if (soundCache.Count > 40) soundCache.Clear();
                soundCache[path] = clip;
            }
            // An idle source is reused; otherwise a new one is added. The pool never shrinks, and
            // PlayOneShot lets sounds overlap on one source.
            AudioSource src = voices.Find(v => v && !v.isPlaying);
            if (!src)
            {
                src = gameObject.AddComponent<AudioSource>();
                src.playOnAwake = false; src.spatialBlend = 0f; // output stream is non-positional
                voices.Add(src);
            }
            src.volume = Mathf.Clamp01(volume);
            src.PlayOneShot(clip);
        }

        public void StopSounds()
        {
            // Both paths are stopped, since sounds may have started on either.
            foreach (var v in voices) if (v) v.Stop();
            var app = VTuber.App.AppController.Instance;
            if (app && app.sounds) app.sounds.StopAll();
        }

        /// Strip a quoted/file-URI path and expand home. (Shared path normaliser.)
        public static string Expand(string p)
        {
            if (string.IsNullOrEmpty(p)) return p;
            p = p.Trim().Trim('"');
            if (p.StartsWith("file://")) p = System.Uri.UnescapeDataString(p.Substring(7));
            // "~/a.wav" becomes a.wav inside the user profile folder. A bare "~" isn't expanded.
            if (p.StartsWith("~/")) p = System.IO.Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), p.Substring(2));
            return p;
        }
    }
}
