/*
 * Names three UI sound categories: error, warning and success.
 */
using UnityEngine;
using UnityEngine.UI;

namespace VTuber.Audio
{
    public enum UiSound { Error, Warning, Success }
}
