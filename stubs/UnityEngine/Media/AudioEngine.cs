// Stand-in of the Unity engine (not Unity's code): the audio tick the player loop runs each frame.
namespace UnityEngine
{
    internal static class AudioEngine
    {
        // Called once per frame by the player loop with the frame's unscaled delta time.
        internal static void Tick(float deltaTime) { }
    }
}
