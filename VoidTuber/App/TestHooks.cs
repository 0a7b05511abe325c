using UnityEngine;

namespace VTuber.App
{
    /// <summary>Added beside AppController at start; the code gives it nothing to do.</summary>
    public class TestHooks : MonoBehaviour
    {
    }
}
