// Stand-in of Klak Spout (not its code): Spout shares GPU textures between Windows programs.
// Inert here: the sender keeps its settings and shares nothing.
using UnityEngine;

namespace Klak.Spout
{
    public enum CaptureMethod { GameView, Camera, Texture }

    public partial class SpoutResources : ScriptableObject { public Shader blitShader; }

    public partial class SpoutSender : MonoBehaviour
    {
        public string spoutName = "Spout Sender";
        public bool keepAlpha;
        public CaptureMethod captureMethod = CaptureMethod.GameView;
        public Texture sourceTexture;
        SpoutResources resources;
        public void SetResources(SpoutResources r) => resources = r;
    }
}
