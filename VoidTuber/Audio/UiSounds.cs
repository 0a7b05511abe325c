/*
 * Builds three short two-note tones once at startup and plays them through one non-spatial
 * AudioSource on request. A play is skipped when sounds are off, the volume is near zero, or less
 * than half a second of unscaled time has passed since the last one.
 */
using UnityEngine;
using VTuber.Runtime;

namespace VTuber.Audio
{
public class UiSounds : MonoBehaviour
{
    public bool on = true;
    public float volume = 0.5f;
    AudioSource src;
    AudioClip error, warning, success;
    /// <summary>
    /// Starts at -10 so the first Play always passes the half-second gap check.
    /// </summary>
    float lastPlay = -10f;
    void Awake()
    {
        src = gameObject.AddComponent<AudioSource>();
        src.playOnAwake = false; src.spatialBlend = 0f; src.bypassEffects = true; src.priority = 0;
        error = Make("ui-error", (587.33f, 0f, 0.13f), (440f, 0.12f, 0.24f));
        warning = Make("ui-warning", (622.25f, 0f, 0.1f), (622.25f, 0.13f, 0.16f));
        success = Make("ui-success", (659.25f, 0f, 0.1f), (987.77f, 0.09f, 0.2f));
    }
    public void Play(UiSound s)
    {
        if (!on || volume <= 0.001f || !src) return;
        if (Time.unscaledTime - lastPlay < 0.5f) return;
        lastPlay = Time.unscaledTime;
        // Any value other than Error or Warning plays the success clip.
        var c = s == UiSound.Error ? error : s == UiSound.Warning ? warning : success;
        src.PlayOneShot(c, volume * 0.55f);
    }
    static AudioClip Make(string name, params (float freq, float start, float dur)[] notes)
    {
        int rate = AudioSettings.outputSampleRate > 0 ? AudioSettings.outputSampleRate : 48000;
        float end = 0f;
        foreach (var n in notes) end = Mathf.Max(end, n.start + n.dur);
        // Adds a 50 ms tail after the latest note end; for error, 0.36 s plus 0.05 s at 48000 Hz
        // gives 19680 samples.
        int samples = Mathf.CeilToInt((end + 0.05f) * rate);
        var data = new float[samples];
        foreach (var n in notes)
        {
            int s0 = Mathf.RoundToInt(n.start * rate), len = Mathf.RoundToInt(n.dur * rate);
            for (int i = 0; i < len && s0 + i < samples; i++)
            {
                float t = (float)i / rate;
                // Combines a 6 ms linear attack, an exponential decay that reaches e^-4.5 at the
                // note's end, and a 10 ms linear fade before the last sample.
                float env = Mathf.Min(1f, t / 0.006f) * Mathf.Exp(-t * 4.5f / n.dur) * Mathf.Min(1f, (len - i) / (0.01f * rate));
                float v = Mathf.Sin(2f * Mathf.PI * n.freq * t) + 0.18f * Mathf.Sin(4f * Mathf.PI * n.freq * t);
                // Adding lets overlapping notes mix, and the 0.5 factor keeps one note's peak of
                // 1.18 under 0.6.
                data[s0 + i] += v * env * 0.5f;
            }
        }
        var clip = AudioClip.Create(name, samples, 1, rate, false);
        clip.SetData(data, 0);
        return clip;
    }
}
}
