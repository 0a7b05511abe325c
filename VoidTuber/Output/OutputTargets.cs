using VTuber.App;

namespace VTuber.Output
{
    /// <summary>The output bits of CameraDef.outputs and PipeWireOutput.kinds.</summary>
    public static class OutputTargets
    {
        public const int Webcam = CameraDef.OutWebcamStyle;          // webcam-style PipeWire node
        public const int Stream = CameraDef.OutMain;                 // stream node ("… (Spout)")
        public const int VirtualCamera = CameraDef.OutVirtualWebcam; // v4l2 virtual webcam
    }
}
