// Stand-in of the Unity engine (not Unity's code): UnityEngine.Video. The stand-in has no video
// decoder: Prepare and Play report an error through errorReceived and the player never becomes prepared.
namespace UnityEngine.Video
{
    public enum VideoRenderMode { CameraFarPlane, CameraNearPlane, RenderTexture, MaterialOverride, APIOnly }
    public enum VideoAudioOutputMode { None, AudioSource, Direct, APIOnly }
    public enum VideoSource { VideoClip, Url }
    public enum VideoTimeUpdateMode { DSPTime, GameTime, UnscaledGameTime }
    public enum VideoAspectRatio { NoScaling, FitVertically, FitHorizontally, FitInside, FitOutside, Stretch }

    public sealed partial class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);
        public delegate void ErrorEventHandler(VideoPlayer source, string message);
        public event EventHandler prepareCompleted, loopPointReached;
        public event ErrorEventHandler errorReceived;

        public bool playOnAwake = true, isLooping, skipOnDrop = true, waitForFirstFrame = true;
        public VideoAudioOutputMode audioOutputMode;
        public VideoTimeUpdateMode timeUpdateMode;
        public VideoSource source;
        public string url = "";
        public VideoRenderMode renderMode;
        public RenderTexture targetTexture;
        public VideoAspectRatio aspectRatio;
        public double time;
        public long frame = -1;

        void Fail() => errorReceived?.Invoke(this, $"VideoPlayer cannot play url: {url} (the engine stand-in has no video decoder)");
        public void Prepare() => Fail();
        public void Play() => Fail();
        /// <summary>
        /// An empty body, unlike Unity, where Pause halts playback at the current frame. Here
        /// nothing ever plays, so there is nothing to halt.
        /// </summary>
        public void Pause() { }
        public void Stop() { time = 0; frame = -1; }
    }
}
