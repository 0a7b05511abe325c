/*
 * Lists seven property kinds: text, multiline, number, toggle, choice, key and file.
 */
using UnityEngine;
using UnityEngine.UI;

namespace VTuber.Graph
{
    public enum PropKind { Text, Multiline, Number, Toggle, Choice, Key, File }
}
