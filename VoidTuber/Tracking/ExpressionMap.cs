/*
 * Maps expression blendshape names between naming schemes so that a value under one name can be
 * found on an avatar that uses another. Groups lists forms with the same meaning, where "A+B" is a
 * combination, and BuildIndex turns them once, at class initialization, into a case-insensitive
 * lookup from each single-name form to every form of every group containing it. Alternatives walks
 * that lookup and yields only single names. Resolve first tests the name, then each indexed form,
 * against a caller's predicate and returns the first form whose shapes all pass. SignedVrcft
 * separately pairs each signed parameter with its positive and negative shape.
 */
using System.Collections.Generic;
using System.Linq;

namespace VTuber.Tracking
{
    public static class ExpressionMap
    {
        // VRCFT signed avatar parameters and the pair of shapes each one combines.
        public static readonly Dictionary<string, (string plus, string minus)> SignedVrcft =
            new(System.StringComparer.OrdinalIgnoreCase)
        {
            ["SmileFrownLeft"] = ("MouthSmileLeft", "MouthFrownLeft"),
            ["SmileFrownRight"] = ("MouthSmileRight", "MouthFrownRight"),
            ["SmileSadLeft"] = ("MouthSmileLeft", "MouthSadLeft"),
            ["SmileSadRight"] = ("MouthSmileRight", "MouthSadRight"),
            ["BrowExpressionLeft"] = ("BrowUpLeft", "BrowDownLeft"),
            ["BrowExpressionRight"] = ("BrowUpRight", "BrowDownRight"),
            ["CheekPuffSuckLeft"] = ("CheekPuffLeft", "CheekSuckLeft"),
            ["CheekPuffSuckRight"] = ("CheekPuffRight", "CheekSuckRight"),
            ["CheekPuffSuck"] = ("CheekPuff", "CheekSuck"),
            ["MouthX"] = ("MouthRight", "MouthLeft"),
            ["JawX"] = ("JawRight", "JawLeft"),
            ["JawZ"] = ("JawForward", "JawBackward"),
            ["TongueX"] = ("TongueRight", "TongueLeft"),
            ["TongueY"] = ("TongueUp", "TongueDown"),
        };

        // Equivalent expression blendshapes across the different naming schemes,
        // grouped by meaning. "A+B" is a combination of shapes that together stand
        // in for the others in the group.
        static readonly string[][] Groups =
        {
            new[] { "eyeBlinkLeft", "EyeClosedLeft", "Blink_L" },
            new[] { "eyeBlinkRight", "EyeClosedRight", "Blink_R" },
            new[] { "Blink", "eyeBlinkLeft+eyeBlinkRight", "EyeClosedLeft+EyeClosedRight" },
            new[] { "eyeWideLeft", "EyeWideLeft" },
            new[] { "eyeWideRight", "EyeWideRight" },
            new[] { "eyeSquintLeft", "EyeSquintLeft" },
            new[] { "eyeSquintRight", "EyeSquintRight" },
            new[] { "browDownLeft", "BrowDownLeft", "BrowLowererLeft+BrowPinchLeft" },
            new[] { "browDownRight", "BrowDownRight", "BrowLowererRight+BrowPinchRight" },
            new[] { "browInnerUp", "BrowInnerUp", "BrowInnerUpLeft+BrowInnerUpRight" },
            new[] { "BrowUpLeft", "BrowInnerUpLeft+BrowOuterUpLeft", "browOuterUpLeft" },
            new[] { "BrowUpRight", "BrowInnerUpRight+BrowOuterUpRight", "browOuterUpRight" },
            new[] { "cheekPuff", "CheekPuff", "CheekPuffLeft+CheekPuffRight" },
            new[] { "CheekSuck", "CheekSuckLeft+CheekSuckRight" },
            new[] { "mouthClose", "MouthClosed" },
            new[] { "mouthFunnel", "LipFunnel", "LipFunnelUpperLeft+LipFunnelUpperRight+LipFunnelLowerLeft+LipFunnelLowerRight" },
            new[] { "mouthPucker", "LipPucker", "LipPuckerUpperLeft+LipPuckerUpperRight+LipPuckerLowerLeft+LipPuckerLowerRight", "LipPuckerLeft+LipPuckerRight" },
            new[] { "mouthLeft", "MouthLeft", "MouthUpperLeft+MouthLowerLeft" },
            new[] { "mouthRight", "MouthRight", "MouthUpperRight+MouthLowerRight" },
            new[] { "mouthSmileLeft", "MouthSmileLeft", "MouthCornerPullLeft+MouthCornerSlantLeft", "MouthCornerPullLeft" },
            new[] { "mouthSmileRight", "MouthSmileRight", "MouthCornerPullRight+MouthCornerSlantRight", "MouthCornerPullRight" },
            new[] { "mouthFrownLeft", "MouthFrownLeft" },
            new[] { "mouthFrownRight", "MouthFrownRight" },
            new[] { "MouthSadLeft", "MouthFrownLeft" },
            new[] { "MouthSadRight", "MouthFrownRight" },
            new[] { "mouthRollLower", "LipSuckLower", "LipSuckLowerLeft+LipSuckLowerRight" },
            new[] { "mouthRollUpper", "LipSuckUpper", "LipSuckUpperLeft+LipSuckUpperRight" },
            new[] { "mouthShrugLower", "MouthRaiserLower" },
            new[] { "mouthShrugUpper", "MouthRaiserUpper" },
            new[] { "mouthUpperUpLeft", "MouthUpperUpLeft" },
            new[] { "mouthUpperUpRight", "MouthUpperUpRight" },
            new[] { "mouthLowerDownLeft", "MouthLowerDownLeft" },
            new[] { "mouthLowerDownRight", "MouthLowerDownRight" },
            new[] { "tongueOut", "TongueOut" },
            new[] { "A", "vrc.v_aa", "JawOpen" },
            new[] { "I", "vrc.v_ih" },
            new[] { "U", "vrc.v_ou" },
            new[] { "E", "vrc.v_e" },
            new[] { "O", "vrc.v_oh" },
            new[] { "Joy", "Happy", "mouthSmileLeft+mouthSmileRight" },
        };

        /// <summary>
        /// Static field initializers run in the order they are written, so this must stay below
        /// Groups; placed above it, BuildIndex would read Groups while it is still null.
        /// </summary>
        static readonly Dictionary<string, List<string[]>> index = BuildIndex();

        static string[] G(params string[] forms) => forms;

        static Dictionary<string, List<string[]>> BuildIndex()
        {
            // Case-insensitive keys, so "eyeBlinkLeft" and "EyeBlinkLeft" share one entry.
            var map = new Dictionary<string, List<string[]>>(
                System.StringComparer.OrdinalIgnoreCase);
            foreach (var group in Groups)
            {
                // Splitting on '+' turns a plain name into a one-element array and
                // "BrowInnerUpLeft+BrowOuterUpLeft" into a two-element array.
                var equivs = group.Select(f => f.Split('+')).ToList();
                // Only single-name forms become keys; a combination is never looked up by itself.
                // The group "Blink", "eyeBlinkLeft+eyeBlinkRight", "EyeClosedLeft+EyeClosedRight"
                // adds only the key "Blink".
                foreach (var single in equivs.Where(f => f.Length == 1))
                {
                    // A name in several groups collects the forms of all of them in one list, in
                    // Groups order. "MouthFrownLeft" appears in both the mouthFrownLeft and the
                    // MouthSadLeft groups, so its list holds mouthFrownLeft, MouthFrownLeft and
                    // MouthSadLeft. Each list also contains its key.
                    if (!map.TryGetValue(single[0], out var list)) map[single[0]] = list = new();
                    // Duplicates are found by comparing element by element, ignoring case, so the
                    // same shapes in a different order count as a different form.
                    foreach (var other in equivs)
                        if (!list.Any(x => x.SequenceEqual(other, System.StringComparer.OrdinalIgnoreCase)))
                            list.Add(other);
                }
            }
            return map;
        }

        /// <summary>
        /// Lazily yields the name itself, then every other single-name equivalent; combinations are
        /// skipped. "Blink_L" yields Blink_L, eyeBlinkLeft, EyeClosedLeft.
        /// </summary>
        public static IEnumerable<string> Alternatives(string name)
        {
            yield return name;
            if (index.TryGetValue(name, out var equivs))
                foreach (var f in equivs)
                    if (f.Length == 1 && !string.Equals(f[0], name, System.StringComparison.OrdinalIgnoreCase))
                        yield return f[0];
        }

        // Resolve an expression name to the form(s) an avatar actually uses:
        // the name itself, else the first known-equivalent form whose shapes all
        // pass has(form). Empty if there is no equivalent.
        public static string[] Resolve(string name, System.Func<string, bool> has)
        {
            // The exact name is checked before the index, so an avatar that has it always gets it,
            // even when the name appears in no group.
            if (has(name)) return new[] { name };
            // Forms are tried in list order. For "Blink" on an avatar with only EyeClosedLeft and
            // EyeClosedRight, the list is [Blink], [eyeBlinkLeft, eyeBlinkRight], [EyeClosedLeft,
            // EyeClosedRight]; the first two fail and the EyeClosed pair is returned.
            if (index.TryGetValue(name, out var equivs))
                foreach (var f in equivs)
                    if (f.All(has)) return f;
            // An empty array, not null, both for names outside the index and when no form passes.
            return System.Array.Empty<string>();
        }
    }
}
