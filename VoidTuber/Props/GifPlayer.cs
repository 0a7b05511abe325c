/*
 * Init turns each decoded GIF frame into a texture and stores its delay. Update moves the frame
 * index forward once time passes the stored deadline, with delays divided by the clamped speed.
 * Show then puts that frame on the material, first giving the renderer its own copy if needed.
 * DestroyFrames releases the textures.
 */
using UnityEngine;

namespace VTuber.Props
{
    // Plays decoded GIF frames on its material.
    public class GifPlayer : MonoBehaviour
    {
        [SerializeField] Texture2D[] frames;
        [SerializeField] float[] delays;
        [SerializeField] Material mat;
        int index;
        float next;

        // Seconds in one full loop of the animation (0.25 s if the delays add up to nothing).
        public float Period
        {
            get
            {
                float t = 0;
                if (delays != null) foreach (var d in delays) t += d;
                return t > 0.01f ? t : 0.25f;
            }
        }
        // Restarts the animation from the first frame.
        public void Restart() { index = 0; next = Time.time + (delays != null && delays.Length > 0 ? delays[0] / Speed : 0.1f); Show(); }
        // The animation plays `speed` times faster.
        public float speed = 1;
        /// <summary>
        /// A speed of zero or below plays at 0.05; at speed 2, a 0.1 s delay lasts 0.05 s.
        /// </summary>
        float Speed => Mathf.Clamp(speed, 0.05f, 10f);

        public void DestroyFrames()
        {
            if (frames != null)
                foreach (var f in frames)
                    if (f) Destroy(f);
            // With frames null, Update and Show stop drawing.
            frames = null;
        }

        public void Init(GifDecoder.Gif gif, Material m)
        {
            mat = m;
            frames = new Texture2D[gif.frames.Count];
            delays = new float[gif.frames.Count];
            for (int i = 0; i < frames.Length; i++)
            {
                var t = new Texture2D(gif.width, gif.height, TextureFormat.RGBA32, false);
                t.wrapMode = TextureWrapMode.Clamp;
                t.SetPixels32(gif.frames[i].pixels);
                t.Apply(false, true);
                frames[i] = t;
                delays[i] = gif.frames[i].delay;
            }
            mat.mainTexture = frames[0];
        }

        void Update()
        {
            // A single still frame never advances.
            if (frames == null || frames.Length < 2 || Time.time < next) return;
            index = (index + 1) % frames.Length;
            // The base deadline trails the current time by at most 0.25 s, so after a stall few
            // frames are skipped: next 1.0 at time 2.0 starts from 1.75.
            next = Mathf.Max(next, Time.time - 0.25f) + delays[index] / Speed;
            // This catches up any further frames whose deadlines have already passed, so only the
            // last of them is shown.
            while (Time.time >= next && frames.Length > 1)
            {
                index = (index + 1) % frames.Length;
                next += delays[index] / Speed;
            }
            Show();
        }

        void Show()
        {
            if (frames == null || frames.Length == 0) return;
            // A material shared with the renderer is copied before its texture changes.
            var mr = GetComponent<MeshRenderer>();
            if (mr && mr.sharedMaterial == mat)
            {
                mat = new Material(mat);
                mr.sharedMaterial = mat;
            }
            if (mat) mat.mainTexture = frames[index];
        }
    }
}
