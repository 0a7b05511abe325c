/*
 * After all Update calls each frame, copies the rotation of the app's camera, or else the main
 * camera, turned 180° about Y.
 */
using UnityEngine;
using VTuber.App;

namespace VTuber.Props
{
    public class Billboard : MonoBehaviour
    {
        void LateUpdate()
        {
            var app = AppController.Instance;
            var cam = app ? app.cam : Camera.main;
            if (cam)
                transform.rotation = cam.transform.rotation * Quaternion.Euler(0f, 180f, 0f);
        }
    }
}
