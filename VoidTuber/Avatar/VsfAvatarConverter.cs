/*
 * Rewrites an imported avatar hierarchy in place so that it no longer depends on the VRM and VRC
 * SDK components. Convert runs the steps in a fixed order. Materials are re-shaded onto the toon
 * shader. VRM spring bones become VTVrmSpring components, or, only when there are none, PhysBones
 * and their colliders become VTSpringBone and VTSpringCollider. VRC constraints become
 * VTConstraint, and the VRM blend-shape proxy fills VTAvatar and VTExpressionClips. Each step
 * reads the SDK components, so RemoveCompat, which destroys them, has to run last; the toon shader
 * cached by ReplaceUnsupportedShaders is the one static state ToToon relies on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VRC.SDK3.Dynamics.PhysBone.Components;
using VRC.SDK3.Dynamics.Constraint.Components;
using VTuber.Runtime;

namespace VTuber.Avatar
{
    /// <summary>
    /// Converts an imported VSFAvatar to the player's own components.
    /// Unsupported shaders are replaced with the toon shader. VRM springs,
    /// PhysBones and VRC constraints become their runtime counterparts,
    /// and the VRM expressions are copied over.
    /// </summary>
    public static class VsfAvatarConverter
    {
        /// <summary>
        /// Cached lookup of the toon shader, filled by ReplaceUnsupportedShaders; ToToon assigns it
        /// to every copy, so ToToon may only run after that lookup has succeeded.
        /// </summary>
        private static Shader toon;

        /// <summary>
        /// Read once when the class is initialised; only the exact value "1" turns on the
        /// per-material logging in ReplaceUnsupportedShaders and ToToon.
        /// </summary>
        private static readonly bool Verbose = Environment.GetEnvironmentVariable("VTL_AVATAR_DEBUG") == "1";

        /// <summary>What the converter did to one imported file.</summary>
        public class Result
        {
            /// <summary>
            /// Counts distinct source materials that were replaced, not renderer slots: one
            /// material shared by five slots counts once.
            /// </summary>
            public int shaders;
            public int vrmSprings;
            public int physBones;
            /// <summary>
            /// PhysBones found but left unconverted because VRM springs were present; physBones
            /// stays 0 whenever this is set.
            /// </summary>
            public int physBonesSkipped;
            public int constraints;
            public int expressions;

            /// <summary>
            /// The note about unused PhysBones appears only when physBonesSkipped is above zero, so
            /// a PhysBone-only avatar prints just the plain counts.
            /// </summary>
            public override string ToString() =>
                $"{shaders} material(s) re-shaded, {vrmSprings} VRM spring(s), "
                + $"{physBones} PhysBone(s){(physBonesSkipped > 0 ? $" ({physBonesSkipped} unused, VNyan uses the VRM springs)" : "")}, {constraints} constraint(s), {expressions} expression(s)";
        }

        public static Result Convert(GameObject root, string fileName)
        {
            // Shaders are converted with everything set, so every non-null material is re-shaded
            // here, whether or not its shader is supported.
            var result = new Result
            {
                shaders     = ReplaceUnsupportedShaders(root, true),
                vrmSprings  = ConvertVrmSprings(root),
            };
            // VRM springs take precedence: as soon as one VRMSpringBone was converted, no PhysBone
            // or PhysBone collider is converted at all.
            result.physBones = result.vrmSprings > 0 ? 0 : ConvertPhysBones(root);
            // Counts the PhysBones under the root, inactive ones included, purely for the report;
            // nothing is added for them.
            result.physBonesSkipped = result.vrmSprings > 0
                ? root.GetComponentsInChildren<VRCPhysBone>(true).Length : 0;
            result.constraints = ConvertConstraints(root);
            // ConvertFace also creates the VTAvatar on the root and fills its name, eyes and view
            // position, even when the avatar has no expression clips.
            result.expressions = ConvertFace(root, fileName);
            // The bundle has to carry none of the SDK's references: the
            // VRM and VRC SDK assemblies are not in the player.
            RemoveCompat(root);
            return result;
        }

        /// <summary>
        /// Re-shades every material whose shader the player does not
        /// support, or every material when <paramref name="everything"/>
        /// is set, with the toon shader.
        ///
        /// Material lists keep their slots: each distinct material is
        /// converted once and put back in every slot that used it.
        /// </summary>
        public static int ReplaceUnsupportedShaders(GameObject root, bool everything = false)
        {
            // Shader.Find is retried on each call while the cache is null; once found, the shader
            // is kept for the rest of the session.
            if (!toon) toon = Shader.Find("VTuber/Toon");
            if (!toon)
            {
                Debug.LogWarning("[Avatar] VTuber/Toon shader missing from the build");
                // Without the toon shader no material is touched and the report shows zero.
                return 0;
            }
            // Maps each source material to its toon copy across all renderers, so a material
            // shared by several renderers or slots yields a single copy; its Count is the return
            // value.
            var swapped = new Dictionary<Material, Material>();
            foreach (var r in root.GetComponentsInChildren<Renderer>(true))
            {
                // sharedMaterials hands back a copy of the array, so the edits only reach the
                // renderer when the array is assigned back below.
                var mats = r.sharedMaterials;
                var changed = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    var m = mats[i];
                    // Null slots are left alone. Without everything, a material keeps its shader
                    // when that shader exists and isSupported on the current graphics device; a
                    // material with a missing shader is always converted.
                    if (!m || (!everything && m.shader && m.shader.isSupported))
                    {
                        if (Verbose && m) Debug.Log($"[Avatar] material '{m.name}' keeps {m.shader.name} (supported, {m.shader.passCount} passes)");
                        continue;
                    }
                    // The first slot that meets a material creates its copy; every later slot
                    // reuses the same copy.
                    if (!swapped.TryGetValue(m, out var n)) swapped[m] = n = ToToon(m);
                    mats[i] = n;
                    changed = true;
                }
                // Renderers whose slots were all kept are not reassigned.
                if (changed) r.sharedMaterials = mats;
            }
            return swapped.Count;
        }

        enum Family { Poiyomi, MToon, LilToon, Standard, Other }

        /// <summary>
        /// Matches the lower-cased shader name joined with the OriginalShader tag, in the order
        /// Poiyomi, MToon, lilToon, so a name that contains two of them takes the earlier. Standard
        /// is matched case-sensitively on the shader name alone, never on the tag. Example: a
        /// shader named "Standard" whose tag holds "VRM/MToon" is classed MToon.
        /// </summary>
        static Family FamilyOf(Material src, string shaderName)
        {
            // Converters keep the original name in a tag even when they
            // re-shade it.
            var original = src.GetTag("OriginalShader", false, "");
            var s = (shaderName + " " + original).ToLowerInvariant();
            if (s.Contains("poiyomi")) return Family.Poiyomi;
            if (s.Contains("mtoon"))   return Family.MToon;
            if (s.Contains("liltoon")) return Family.LilToon;
            if (shaderName == "Standard" || shaderName.StartsWith("Standard (") || shaderName.StartsWith("Legacy"))
                return Family.Standard;
            return Family.Other;
        }

        /// <summary>
        /// Builds the toon copy of one material. The copy starts with the source's values, its
        /// blend state is derived first, then the family-specific lighting, outline, matcap and
        /// emission settings. Every outline and toggle property is written last, so values
        /// inherited from the source do not leak through.
        /// </summary>
        static Material ToToon(Material src)
        {
            var shaderName = src.shader ? src.shader.name : "";
            var family = FamilyOf(src, shaderName);
            var m = new Material(src);
            m.name = src.name + " (Linux)";
            m.shader = toon;

            // F runs after the shader swap, so it sees a copied value only for property names the
            // toon shader declares; a missing property or a negative stored value returns d. On is
            // true above 0.5, so 1 is on and 0.5 is off.
            float F(string p, float d)  => m.HasProperty(p) && m.GetFloat(p) >= 0f ? m.GetFloat(p) : d;
            bool  On(string p)          => F(p, 0f) > 0.5f;

            // Blend state: Poiyomi keeps its own queue; the others map
            // their mode, or failing that their queue, onto opaque,
            // cutout or fade.
            var queue = src.renderQueue;
            // The outline, mask and emission locals default to no outline, a black colour, lit 1,
            // no mask and no emission; each family case may fill them, and they are written after
            // the switch.
            string blend;
            float outline = 0f, outlineSpace = 0f, outlineFixed = 0f;
            float outlineTint = 0f, outlineLit = 1f;
            var outlineCol = Color.black;
            Texture outlineMaskTex = null;
            bool emission = false;

            if (family == Family.Poiyomi)
            {
                // Poiyomi counts as blended when its queue is 3000 or more, or when its
                // destination blend factor is above zero.
                blend = queue >= 3000 || F("_DstBlend", 0) > 0 ? "poiyomi-blend" : "poiyomi-opaque";
                // An opaque Poiyomi material is forced back to One/Zero blending with depth
                // writes, whatever the copied factors were.
                if (blend == "poiyomi-opaque")
                {
                    m.SetFloat("_ZWrite", 1f);
                    m.SetFloat("_SrcBlend", 1f);
                    m.SetFloat("_DstBlend", 0f);
                }
                // Clipping is always on for Poiyomi; the threshold is whatever _Cutoff value was
                // copied.
                m.SetFloat("_VTClip", 1f);
                m.SetFloat("_AlphaForceOpaque", On("_AlphaForceOpaque") ? 1f : 0f);
                // _VTOpaqueOut is set only when the copied _Mode truncates to exactly 1.
                m.SetFloat("_VTOpaqueOut", (int)F("_Mode", 0f) == 1 ? 1f : 0f);
                // Poiyomi keeps the source queue unchanged.
                m.renderQueue = queue;
            }
            else
            {
                // lilToon's `_BlendMode`, Standard's `_Mode`, or else the queue.
                var blendMode = F("_BlendMode", -1);
                // Both defaults are -1, so an absent or negative property is told apart from mode
                // 0.
                var mode      = F("_Mode", -1);
                // The index is clamped to 0..3, and both 2 and 3 mean fade, so _BlendMode 7
                // becomes 3 and fades. _BlendMode is honoured for any family, _Mode only for
                // Standard. With neither, the queue decides: 3000 or more fades, 2450 to 2999 cuts
                // out, and anything lower is opaque, so queue 2460 becomes cutout.
                if (blendMode >= 0) blend = new[] { "opaque", "cutout", "fade", "fade" }[Mathf.Clamp((int)blendMode, 0, 3)];
                else if (mode >= 0 && family == Family.Standard)
                    blend = new[] { "opaque", "cutout", "fade", "fade" }[Mathf.Clamp((int)mode, 0, 3)];
                else
                    // No mode: the material's own queue decides.
                    blend = queue >= 3000 ? "fade" : queue >= 2450 ? "cutout" : "opaque";
                // A missing cutoff defaults to 0.5 before clamping.
                var threshold = F("_Cutoff", 0.5f);
                switch (blend)
                {
                    // Opaque uses One/Zero with depth writes and no cutoff; queues at or above
                    // 2450 drop to 2000, lower ones stay, so a queue of 3000 with _Mode 0 ends at
                    // 2000.
                    case "opaque": SetBlend(m, 1, 0, true, 0f); m.renderQueue = queue >= 2450 ? 2000 : queue; break;
                    // The cutoff is clamped to 0.01..0.99, e.g. 0 becomes 0.01; the source queue
                    // is kept only inside 2450..2999, anything else becomes 2450.
                    case "cutout": SetBlend(m, 1, 0, true, Mathf.Clamp(threshold, 0.01f, 0.99f));
                                   m.renderQueue = queue >= 2450 && queue < 3000 ? queue : 2450; break;
                    // Fade uses the SrcAlpha/OneMinusSrcAlpha blend factors; it writes depth only
                    // when _BlendMode was exactly 3, and the queue is raised to at least 3000.
                    default:       SetBlend(m, 5, 10, blendMode == 3, 0f);
                                   m.renderQueue = queue >= 3000 ? queue : 3000; break;
                }
                // Clip follows the mode; only fade leaves _VTOpaqueOut at 0, and no non-Poiyomi
                // family starts with forced opacity or premultiplied alpha.
                m.SetFloat("_VTClip", blend == "cutout" ? 1f : 0f);
                m.SetFloat("_VTOpaqueOut", blend == "fade" ? 0f : 1f);
                m.SetFloat("_AlphaForceOpaque", 0f);
                m.SetFloat("_AlphaPremultiply", 0f);
            }
            // Double-sided when the source asks for it.
            m.SetFloat("_Cull", F("_CullMode", F("_Cull", 2f)));

            // The line above prefers _CullMode, then _Cull, then 2, which is Back in Unity's
            // CullMode. A base colour exactly equal to Color.clear (all four channels zero)
            // becomes white; any other value is kept.
            if (m.GetColor("_Color") == Color.clear) m.SetColor("_Color", Color.white);

            switch (family)
            {
                case Family.Poiyomi:
                {
                    // A toon band only for the lighting modes that use one.
                    int lighting = (int)F("_LightingMode", 0);
                    // Lighting mode 5 gives light mode 1; modes 6, 3 and 7 give light mode 2 with
                    // a black shade colour; every other value gets the default toon band.
                    if (lighting == 5)                                  m.SetFloat("_VTLightMode", 1);
                    else if (lighting == 6 || lighting == 3 || lighting == 7)
                    { m.SetFloat("_VTLightMode", 2); m.SetColor("_ShadeColor", Color.black); }
                    else                                                Toon(m, 0.12f, 0.6f);

                    // The copied cap is used only when capping is enabled (on by default) and the
                    // lighting mode is not 6, 3 or 7; otherwise the cap is 10.
                    m.SetFloat("_LightingCap", F("_LightingCapEnabled", 1) > 0.5f && lighting != 6 && lighting != 3 && lighting != 7
                        ? F("_LightingCap", 1f) : 10f);
                    // Indirect intensity takes the value of _LightingIndirectUsesNormals, 0 when
                    // absent.
                    m.SetFloat("_IndirectLightIntensity", F("_LightingIndirectUsesNormals", 0f));

                    if (On("_EnableOutlines") && F("_LineWidth", 0f) > 0f)
                    {
                        // Width is scaled by 0.01, e.g. 0.5 becomes 0.005, and the space stays 0;
                        // colour, tint, lit level, mask and fixed size come from the copied
                        // outline settings.
                        outline = F("_LineWidth", 0f) * 0.01f;
                        outlineCol = m.GetColor("_LineColor");
                        outlineTint = F("_OutlineTintMix", 0f);
                        outlineLit = F("_OutlineLit", 1f);
                        outlineMaskTex = m.GetTexture("_OutlineMask");
                        outlineFixed = On("_OutlineFixedSize") ? 1f : 0f;
                    }
                    emission = On("_EnableEmission");
                    break;
                }
                case Family.MToon:
                {
                    // MToon takes its shade from texture at full shadow strength, a cap of 1 and
                    // no minimum brightness.
                    m.SetFloat("_VTLightMode", 0);
                    m.SetFloat("_VTShadeFromTex", 1f);
                    m.SetFloat("_ShadowStrength", 1f);
                    m.SetFloat("_LightingCap", 1f);
                    m.SetFloat("_LightingMinLightBrightness", 0f);
                    // MToon's additive sphere map becomes a matcap added to the light.
                    var sphere = m.GetTexture("_SphereAdd");
                    // A sphere map becomes a matcap added to the light only, with all other
                    // weights zero.
                    if (sphere)
                    {
                        m.SetTexture("_Matcap", sphere);
                        Matcap(m, 0, 0, 0, 1f);
                    }

                    // `_OutlineWidthMode`: 1 = world coordinates, 2 = screen
                    // coordinates, 0 = none.
                    var wMode = (int)F("_OutlineWidthMode", 0f);
                    // World space gives space 1 with widths scaled by 0.01, screen space gives
                    // space 2 with the width as is: world 0.3 becomes 0.003, screen 0.3 stays 0.3.
                    if (wMode > 0 && F("_OutlineWidth", 0f) > 0f)
                    {
                        outlineSpace = wMode == 1 ? 1f : 2f;
                        outline = F("_OutlineWidth", 0f) * (wMode == 1 ? 0.01f : 1f);
                        outlineCol = m.GetColor("_OutlineColor");
                        // `_OutlineColorMode` 1 = mixed with the lighting
                        // by `_OutlineLightingMix`; 0 = a fixed colour.
                        outlineTint = F("_OutlineColorMode", 0f) > 0.5f ? F("_OutlineLightingMix", 1f) : 0f;
                        // The lit level mirrors the tint, so a fixed-colour outline gets 0 for
                        // both, and a mixed outline with the default mix gets 1 for both.
                        outlineLit = outlineTint;
                        outlineMaskTex = m.GetTexture("_OutlineWidthTexture");
                    }
                    // Emission is never turned off for MToon.
                    emission = true;
                    break;
                }
                case Family.LilToon:
                {
                    // lilToon's shadow border and blur, mapped onto the
                    // toon band's shift and softness.
                    if (F("_UseShadow", 1f) > 0.5f)
                    {
                        // Border and blur are in 0..1 and are mapped onto the -1..1 band. Example:
                        // border 0.5, blur 0.1 give shift (0.45*2-1) = -0.1 and end 0.1, so toony
                        // is (1-0.1)/(1+0.1), about 0.818, the same band Toon would give for
                        // softness 0.1.
                        var center   = F("_ShadowBorder", 0.5f);
                        // The blur is kept at 0.01 or more so the band never collapses to a step.
                        var softness = Mathf.Max(0.01f, F("_ShadowBlur", 0.1f));
                        var shift    = (center - softness * 0.5f) * 2f - 1f;
                        var end      = (center + softness * 0.5f) * 2f - 1f;
                        m.SetFloat("_ShadeShift", shift);
                        // The 0.001 floor keeps the division finite when the shift reaches 1; the
                        // result is clamped to 0..1.
                        m.SetFloat("_ShadeToony", Mathf.Clamp01((1f - end) / Mathf.Max(0.001f, 1f - shift)));
                        var shadow = m.GetColor("_ShadowColor");
                        // A shadow colour with a negative red channel is replaced by grey 0.6.
                        m.SetColor("_ShadeColor", shadow.r >= 0 ? shadow : new Color(0.6f, 0.6f, 0.6f));
                        m.SetFloat("_ShadowStrength", F("_ShadowStrength", 1f));
                    }
                    else m.SetFloat("_ShadowStrength", 0f);
                    // Light mode 0 with a cap of 1 and a small minimum brightness of 0.05 applies
                    // whether shadows are on or off; with shadows off the strength above is 0.
                    m.SetFloat("_VTLightMode", 0);
                    m.SetFloat("_LightingCap", 1f);
                    m.SetFloat("_LightingMinLightBrightness", 0.05f);

                    // mat cap
                    var matcapTex = m.GetTexture("_MatCapTex");
                    // The matcap is set only when both a texture is present and the feature is
                    // enabled.
                    if (matcapTex && F("_UseMatCap", 0f) > 0.5f)
                    {
                        m.SetTexture("_Matcap", matcapTex);
                        var matcapBlend = F("_MatCapBlend", 1f);
                        // A missing blend mode defaults to 1, which takes the Add branch, as does
                        // any value besides 0, 2 and 3.
                        switch ((int)F("_MatCapBlendMode", 1f))
                        {
                            case 0: Matcap(m, matcapBlend, 0, 0, 0); break;        // Mix
                            case 2: Matcap(m, 0, 0, 0, 0, matcapBlend); break;     // Screen
                            case 3: Matcap(m, 0, matcapBlend, 0, 0); break;        // Multiply
                            default: Matcap(m, 0, 0, matcapBlend, 0); break;       // Add
                        }
                    }

                    // lilToon's outline variants name it in the shader.
                    if (shaderName.ToLowerInvariant().Contains("outline") && F("_OutlineWidth", 0f) > 0f)
                    {
                        // An outline is taken only from shader names containing "outline" with a
                        // positive width, in world space scaled by 0.01; tint, lit level and mask
                        // keep their defaults.
                        outlineSpace = 1f;
                        outline = F("_OutlineWidth", 0f) * 0.01f;
                        outlineCol = m.GetColor("_OutlineColor");
                    }
                    // Emission is on only when _UseEmission is above 0.5.
                    emission = F("_UseEmission", 0f) > 0.5f;
                    break;
                }
                case Family.Standard:
                {
                    // Softness 1 gives shift -1 and toony (1-1)/(1+1) = 0, so the band spans the
                    // whole lighting range with a 0.35 grey shade.
                    Toon(m, 1.0f, 0.35f);
                    m.SetFloat("_LightingCap", 10f);
                    // The keyword is read from the source material, not from the copy.
                    emission = src.IsKeywordEnabled("_EMISSION");
                    // Standard's specular highlights and reflections.
                    StandardReflections(m, F);

                    // Mode 3 (transparent): premultiplied alpha.
                    if ((int)F("_Mode", 0f) == 3)
                    {
                        // Standard _Mode 3 was set to fade earlier; here it is re-blended as
                        // One/OneMinusSrcAlpha with no depth writes and flagged premultiplied,
                        // keeping the fade queue.
                        SetBlend(m, 1, 10, false, 0f);
                        m.SetFloat("_AlphaPremultiply", 1f);
                    }
                    break;
                }
                default:
                {
                    // Unknown shaders get a narrow band: shift -0.12 and toony 0.88/1.12, about
                    // 0.786, with grey 0.6, a cap of 10, and emission on unless the copy says
                    // otherwise.
                    Toon(m, 0.12f, 0.6f);
                    m.SetFloat("_LightingCap", 10f);
                    emission = F("_EnableEmission", 1f) > 0.5f;
                    break;
                }
            }

            // The copy keeps the source's properties, so everything the
            // toon shader reads here is set explicitly.
            m.SetFloat("_VTOutlineWidth", outline);
            // The width and both outline modes are written for every family, so a material without
            // an outline ends with width 0 and space 0.
            m.SetFloat("_VTOutlineSpace", outlineSpace);
            m.SetFloat("_VTOutlineFixed", outlineFixed);
            // MToon keeps its own rim colour; every other family has none.
            if (family != Family.MToon) m.SetColor("_RimColor", Color.black);
            m.SetColor("_VTOutlineColor",   outlineCol);
            m.SetFloat("_VTOutlineTint",    outlineTint);
            m.SetFloat("_VTOutlineLit",     outlineLit);
            // Without a mask, whatever _VTOutlineMask value was copied stays.
            if (outlineMaskTex) m.SetTexture("_VTOutlineMask", outlineMaskTex);
            // With emission off, the emission colour becomes black; a missing or negative strength
            // is reset to 1.
            if (!emission)                     m.SetColor("_EmissionColor", Color.black);
            if (F("_EmissionStrength", -1f) < 0f) m.SetFloat("_EmissionStrength", 1f);

            // Poiyomi's extra feature toggles stay off for every other family.
            if (family != Family.Poiyomi)
            {
                // Clears the extra emission, alpha-mask, decal and matcap toggles for non-Poiyomi
                // families; Poiyomi keeps its copied values.
                foreach (var p in new[] { "_EnableEmission1", "_EnableEmission2", "_EnableEmission3",
                                          "_MainAlphaMaskMode", "_DecalEnabled", "_Matcap2Enable",
                                          "_Matcap3Enable", "_Matcap4Enable", "_MatcapEmissionStrength" })
                    m.SetFloat(p, 0);
                // Standard is skipped because StandardReflections has just set _MochieBRDF.
                if (family != Family.Standard) m.SetFloat("_MochieBRDF", 0);
                // The empty suffix and "1" to "3" cover the four emission slots; the AL toggle
                // uses "0" for the empty suffix, giving _EmissionAL0Enabled to
                // _EmissionAL3Enabled.
                foreach (var s in new[] { "", "1", "2", "3" })
                {
                    m.SetFloat("_ScrollingEmission" + s, 0);
                    m.SetFloat("_EmissionBlinkingEnabled" + s, 0);
                    m.SetFloat("_EmissionAL" + (s == "" ? "0" : s) + "Enabled", 0);
                }
            }

            // An unknown material is hidden when it is a texture-less fade
            // or when any of its VRCFallback tags names Hidden.
            var fb = src.GetTag("VRCFallback", false, "");
            // The material's own tag is preferred; otherwise each subshader of the source shader
            // is searched in order, stopping at the first one whose VRCFallback tag is non-empty.
            if (fb == "" && src.shader) for (int si = 0; si < src.shader.subshaderCount && fb == ""; si++)
                fb = src.shader.FindSubshaderTagValue(si, new UnityEngine.Rendering.ShaderTagId("VRCFallback")).name ?? "";
            // The texture check reads the copy's _MainTex.
            bool texlessFade = family == Family.Other && blend == "fade" && !m.GetTexture("_MainTex");
            // Only the Other family is ever hidden: either a fade without a main texture, or a
            // fallback tag containing "Hidden" in any case.
            if (family == Family.Other && (texlessFade || fb.IndexOf("Hidden", StringComparison.OrdinalIgnoreCase) >= 0))
            {
                // The new blend label only changes what the log prints.
                blend = "hidden (VRCFallback)";
                m.SetFloat("_VTClip", 1f);       // cutout at 2.0 kills every texel
                m.SetFloat("_Cutoff", 2f);
                m.SetFloat("_ZWrite", 0);
                // The outline is zeroed too, so a hidden material draws nothing.
                m.SetFloat("_VTOutlineWidth", 0f);
            }

            if (Verbose)
            {
                // Reports the final state of the copy, read back from the material, so it shows
                // every override made above.
                Debug.Log($"[Avatar] material '{src.name}' ({shaderName}, {family}, fallback '{fb}') → VTuber/Toon {blend}, queue {m.renderQueue}, cull {m.GetFloat("_Cull")}, "
                          + $"blend {m.GetFloat("_SrcBlend")}/{m.GetFloat("_DstBlend")} zwrite {m.GetFloat("_ZWrite")} clip {m.GetFloat("_VTClip")}@{m.GetFloat("_Cutoff"):0.##} force-opaque {m.GetFloat("_AlphaForceOpaque")} alpha-out {m.GetFloat("_VTOpaqueOut")}, "
                          + $"light {m.GetFloat("_VTLightMode")} cap {m.GetFloat("_LightingCap"):0.##}, outline {outline * 100f:0.###} (space {outlineSpace}), "
                          + $"matcap {m.GetFloat("_MatcapEnable")} (uv {m.GetFloat("_MatcapUVMode")}) +{m.GetFloat("_Matcap2Enable") + m.GetFloat("_Matcap3Enable") + m.GetFloat("_Matcap4Enable")}, reflections {m.GetFloat("_MochieBRDF")}, "
                          + $"emission {emission}, color {m.GetColor("_Color")}, "
                          + $"tex {(m.GetTexture("_MainTex") ? m.GetTexture("_MainTex").name : "none")}, toon supported {toon.isSupported}");
            }

            return m;
        }

        /// <summary>
        /// One toon: a band termination of <paramref name="softness"/>
        /// each side of zero NdotL, so <c>smoothstep(_ShadeShift,
        /// _ShadeToony, lightIntensity)</c> spans exactly 2 * softness.
        /// The band is shaded grey at <paramref name="shadeLevel"/>.
        /// </summary>
        static void Toon(Material m, float softness, float shadeLevel)
        {
            // Example: softness 0.12 gives shift -0.12 and toony 0.88/1.12, about 0.786. The light
            // cap is left to the caller.
            m.SetFloat("_VTLightMode", 0);
            m.SetFloat("_ShadeShift", -softness);
            m.SetFloat("_ShadeToony", (1f - softness) / (1f + softness));
            m.SetColor("_ShadeColor", new Color(shadeLevel, shadeLevel, shadeLevel));
            m.SetFloat("_ShadowStrength", 1f);
        }

        /// <summary>
        /// Standard's specular highlights and reflections through Mochie's
        /// BRDF, sampled on the main texture's tiling. With a
        /// metallic-gloss map its channels are used; without one the
        /// scalar `_Metallic` and `_Glossiness` stand in.
        /// </summary>
        static void StandardReflections(Material m, Func<string, float, float> F)
        {
            // HasProperty checks the toon shader, so a missing property yields no map, and the
            // channel and multiplier choices below fall back to the scalars.
            Texture reflTex = m.HasProperty("_MetallicGlossMap") ? m.GetTexture("_MetallicGlossMap") : null;
            bool spec = F("_SpecularHighlights", 1f) > 0.5f;
            bool refl = F("_GlossyReflections", 1f) > 0.5f;
            // The BRDF is enabled when either specular highlights or glossy reflections are on;
            // both default to on.
            m.SetFloat("_MochieBRDF", spec || refl ? 1f : 0f);
            m.SetTexture("_MochieMetallicMaps", reflTex);
            // The metallic maps reuse the main texture's tiling and offset.
            m.SetTextureScale("_MochieMetallicMaps", m.GetTextureScale("_MainTex"));
            m.SetTextureOffset("_MochieMetallicMaps", m.GetTextureOffset("_MainTex"));
            // No map: the scalars stand in. A map: metallic from its red
            // channel, smoothness from its alpha.
            m.SetFloat("_MochieMetallicMapsMetallicChannel", reflTex ? 0f : 4f);
            m.SetFloat("_MochieMetallicMapsRoughnessChannel", reflTex ? 3f : 4f);
            m.SetFloat("_MochieMetallicMapsReflectionMaskChannel", 4f);
            m.SetFloat("_MochieMetallicMapsSpecularMaskChannel", 4f);
            // Without a map, metallic is _Metallic clamped to 0..1, e.g. 1.3 becomes 1; with a map
            // the multiplier is 1.
            m.SetFloat("_MochieMetallicMultiplier", reflTex ? 1f : Mathf.Clamp01(F("_Metallic", 0f)));
            // The roughness multiplier takes _GlossMapScale with a map, else _Glossiness with a
            // default of 0.5, clamped to 0..1 either way.
            m.SetFloat("_MochieRoughnessMultiplier", Mathf.Clamp01(reflTex ? F("_GlossMapScale", 1f) : F("_Glossiness", 0.5f)));
            m.SetFloat("_MochieSpecularStrength", spec ? 1f : 0f);
            m.SetFloat("_MochieReflectionStrength", refl ? 1f : 0f);
            // Inversion, second specular layer and forced fallback are all switched off.
            foreach (var p in new[] { "_MochieMetallicMapInvert", "_MochieRoughnessMapInvert", "_MochieReflectionMaskInvert",
                                      "_MochieSpecularMaskInvert", "_Specular2ndLayer", "_MochieForceFallback" })
                m.SetFloat(p, 0);
            m.SetFloat("_MochieLitFallback", 1f);
            m.SetFloat("_RefSpecFresnel", 1f);
            m.SetColor("_MochieReflectionTint", Color.white);
            m.SetColor("_MochieSpecularTint", Color.white);
        }

        /// <summary>Enables the matcap with the given blend weights.</summary>
        static void Matcap(Material m, float replace, float multiply, float add, float addToLight,
                           float screen = 0f)
        {
            // Each call sets every weight, so a weight from the copied source never survives next
            // to the new one; the colour is white, the intensity 1, and UV mode and border are
            // fixed at 3 and 0.5.
            m.SetFloat("_MatcapEnable", 1f);
            m.SetFloat("_MatcapIntensity", 1f);
            m.SetColor("_MatcapColor", Color.white);
            m.SetFloat("_MatcapBaseColorMix", 0f);
            m.SetFloat("_MatcapReplace", replace);
            m.SetFloat("_MatcapMultiply", multiply);
            m.SetFloat("_MatcapAdd", add);
            m.SetFloat("_MatcapAddToLight", addToLight);
            m.SetFloat("_MatcapScreen", screen);
            m.SetFloat("_MatcapMixed", 0f);
            m.SetFloat("_MatcapUVMode", 3f);
            m.SetFloat("_MatcapBorder", 0.5f);
            m.SetFloat("_MatcapEmissionStrength", 0f);
            m.SetFloat("_MatcapLightMask", 0f);
            m.SetFloat("_MatcapMaskInvert", 0f);
            m.SetFloat("_MatcapMaskChannel", 0f);
        }

        // ---------------------------------------------------------- blending

        /// <summary>
        /// The blend factors, depth write and alpha cutoff.
        /// </summary>
        static void SetBlend(Material m, int src, int dst, bool zwrite, float cutoff)
        { m.SetFloat("_SrcBlend", src); m.SetFloat("_DstBlend", dst); m.SetFloat("_ZWrite", zwrite?1:0); m.SetFloat("_Cutoff", cutoff); }

        // ------------------------------------------------------------ physics

        /// <summary>VRM spring bones port directly.
        /// Should a VSFAvatar carry both kinds, the VRM ones win.</summary>
        static int ConvertVrmSprings(GameObject root)
        {
            // Adds one VTVrmSpring beside each VRMSpringBone, inactive ones included, and returns
            // how many were added.
            int n = 0;
            foreach (var v in root.GetComponentsInChildren<VRM.VRMSpringBone>(true))
            {
                var s = v.gameObject.AddComponent<VTVrmSpring>();
                s.stiffness   = v.m_stiffnessForce;
                s.gravityPower = v.m_gravityPower;
                // A zero gravity direction becomes straight down.
                s.gravityDir  = v.m_gravityDir == Vector3.zero ? Vector3.down : v.m_gravityDir;
                // Drag is clamped to 0..1, e.g. 1.5 becomes 1.
                s.drag        = Mathf.Clamp01(v.m_dragForce);
                s.center      = v.m_center;
                s.hitRadius   = v.m_hitRadius;
                // Destroyed or null root-bone entries are dropped; a null list becomes an empty
                // one.
                s.rootBones   = v.RootBones?.Where(t => t).ToList() ?? new List<Transform>();
                // Each collider sphere is placed on its group's transform with the collider's
                // offset and radius; null groups, collider lists and colliders are skipped.
                if (v.ColliderGroups != null) foreach (var cg in v.ColliderGroups)
                    if (cg && cg.Colliders != null) foreach (var c in cg.Colliders)
                        if (c != null) s.colliders.Add(new VTVrmSpring.Sphere
                            { transform = cg.transform, offset = c.Offset, radius = c.Radius });
                n++;
            }
            return n;
        }

        /// <summary>
        /// Colliders are converted first so that the map from each original collider to its new
        /// VTSpringCollider exists when the bones look up their colliders.
        /// </summary>
        static int ConvertPhysBones(GameObject root)
        {
            var map = new Dictionary<UnityEngine.Object, VTSpringCollider>();
            foreach (var c in root.GetComponentsInChildren<VRCPhysBoneCollider>(true))
            {
                var nc = c.gameObject.AddComponent<VTSpringCollider>();
                nc.rootTransform = c.rootTransform;
                // The shape type is clamped to 0..2, so a value of 5 becomes 2.
                nc.shapeType     = (VTSpringCollider.Shape)Mathf.Clamp(c.shapeType, 0, 2);
                nc.radius = c.radius; nc.height = c.height; nc.position = c.position;
                // An all-zero quaternion, the default value, is replaced by the identity rotation.
                nc.rotation      = c.rotation.Equals(default(Quaternion)) ? Quaternion.identity : c.rotation;
                nc.insideBounds  = c.insideBounds;
                map[c] = nc;
            }
            int n = 0;
            foreach (var p in root.GetComponentsInChildren<VRCPhysBone>(true))
            {
                var b = p.gameObject.AddComponent<VTSpringBone>();
                b.rootTransform     = p.rootTransform;
                // Null ignore entries are dropped; a null list becomes empty.
                b.ignoreTransforms  = p.ignoreTransforms?.Where(t => t).ToList() ?? new List<Transform>();
                b.endpointPosition  = p.endpointPosition;
                b.pull = p.pull; b.spring = p.spring; b.stiffness = p.stiffness;
                b.gravity = p.gravity; b.gravityFalloff = p.gravityFalloff;
                b.immobile = p.immobile; b.radius = p.radius;
                b.pullCurve = p.pullCurve; b.springCurve = p.springCurve; b.stiffnessCurve = p.stiffnessCurve;
                b.gravityCurve = p.gravityCurve; b.immobileCurve = p.immobileCurve; b.radiusCurve = p.radiusCurve;
                // The limit type is clamped to 0..3.
                b.limitType = (VTSpringBone.Limit)Mathf.Clamp(p.limitType, 0, 3);
                b.maxAngleX = p.maxAngleX; b.maxAngleZ = p.maxAngleZ; b.limitRotation = p.limitRotation;
                b.integrationType = p.integrationType; b.version = p.version; b.multiChildType = p.multiChildType;
                // Only colliders converted above are linked; null colliders, or ones not found
                // under the root, are dropped.
                if (p.colliders != null) foreach (var c in p.colliders)
                    if (c && map.TryGetValue(c, out var nc)) b.colliders.Add(nc);
                n++;
            }
            return n;
        }

        // -------------------------------------------------------- constraints

        /// <summary>VRC constraints become <see cref="VTConstraint"/>s with
        /// the same sources, offsets, rest values and axes.</summary>
        static int ConvertConstraints(GameObject root)
        {
            // Converts every VRCConstraintCompat under the root, inactive ones included; the
            // pattern match takes the first type that fits and treats every other type as a parent
            // constraint.
            int n = 0;
            foreach (var vc in root.GetComponentsInChildren<VRCConstraintCompat>(true))
            {
                var c = vc.gameObject.AddComponent<VTConstraint>();
                c.kind = vc switch { VRCRotationConstraint _ => VTConstraint.Kind.Rotation,
                                     VRCPositionConstraint _ => VTConstraint.Kind.Position,
                                     VRCScaleConstraint _    => VTConstraint.Kind.Scale,
                                     _ => VTConstraint.Kind.Parent };
                c.target = vc.TargetTransform;
                c.active = vc.IsActive; c.weight = vc.GlobalWeight;
                c.localSpace = vc.SolveInLocalSpace;
                // The execution group comes from the cached group index.
                c.executionGroup = vc.cachedExecutionGroupIndex;
                c.positionAtRest = vc.PositionAtRest; c.rotationAtRest = vc.RotationAtRest; c.scaleAtRest = vc.ScaleAtRest;
                c.positionOffset = vc.PositionOffset; c.rotationOffset = vc.RotationOffset; c.scaleOffset = vc.ScaleOffset;
                c.affectsPosX = vc.AffectsPositionX; c.affectsPosY = vc.AffectsPositionY; c.affectsPosZ = vc.AffectsPositionZ;
                c.affectsRotX = vc.AffectsRotationX; c.affectsRotY = vc.AffectsRotationY; c.affectsRotZ = vc.AffectsRotationZ;
                c.affectsScaleX = vc.AffectsScaleX; c.affectsScaleY = vc.AffectsScaleY; c.affectsScaleZ = vc.AffectsScaleZ;
                // Sources are copied in the order All yields them; a null source list leaves the
                // new constraint with no sources.
                if (vc.Sources != null) foreach (var src in vc.Sources.All())
                    c.sources.Add(new VTConstraint.Source { transform = src.SourceTransform, weight = src.Weight,
                        parentPositionOffset = src.ParentPositionOffset, parentRotationOffset = src.ParentRotationOffset });
                n++;
            }
            return n;
        }

        // ---------------------------------------------------------- expressions

        /// <summary>Copies the VRM blend-shape clips into
        /// <see cref="VTExpressionClips"/> and fills in the avatar's name,
        /// eyes, view position, visemes and eyelids where they are unset.</summary>
        static int ConvertFace(GameObject root, string fileName)
        {
            // A VTAvatar already on the root is reused; each field below is filled only while
            // still unset, so earlier values survive.
            var avatar = root.GetComponent<VTAvatar>();
            if (!avatar) avatar = root.AddComponent<VTAvatar>();
            var meta   = root.GetComponentInChildren<VRM.VRMMeta>(true);
            if (string.IsNullOrEmpty(avatar.avatarName))
                avatar.avatarName = AvatarSecurity.SafeName(meta && meta.Meta ? meta.Meta.Title : null, fileName);

            // Eyes from the look-at applier, else the humanoid eye bones.
            var animator = root.GetComponent<Animator>();
            var lookAt   = root.GetComponentInChildren<VRM.VRMLookAtBoneApplyer>(true);
            // The look-at applier's eye transforms come first, then the humanoid eye bones; with
            // neither, the eye stays null.
            if (!avatar.leftEye)
                avatar.leftEye = lookAt && lookAt.LeftEye.Transform
                    ? lookAt.LeftEye.Transform : (animator && animator.isHuman ? animator.GetBoneTransform(HumanBodyBones.LeftEye) : null);
            if (!avatar.rightEye)
                avatar.rightEye = lookAt && lookAt.RightEye.Transform
                    ? lookAt.RightEye.Transform : (animator && animator.isHuman ? animator.GetBoneTransform(HumanBodyBones.RightEye) : null);

            // View position: VRM's first-person bone and offset, else just
            // above the head bone.
            var firstPerson = root.GetComponentInChildren<VRM.VRMFirstPerson>(true);
            if (firstPerson && firstPerson.FirstPersonBone)
                avatar.viewPosition = root.transform.InverseTransformPoint(firstPerson.FirstPersonBone.TransformPoint(firstPerson.FirstPersonOffset));
            else if (animator && animator.isHuman)
            {
                var head = animator.GetBoneTransform(HumanBodyBones.Head);
                // 0.06 world units above the head bone, expressed in the root's space.
                if (head) avatar.viewPosition = root.transform.InverseTransformPoint(head.position + Vector3.up * 0.06f);
            }

            var proxy = root.GetComponentInChildren<VRM.VRMBlendShapeProxy>(true);
            // Destroyed or null clips are removed before counting.
            var clips = proxy && proxy.BlendShapeAvatar
                ? proxy.BlendShapeAvatar.Clips.Where(c => c).ToList() : new List<VRM.BlendShapeClip>();
            // With no clips, no VTExpressionClips is added and visemes and eyelids are not set,
            // but the name, eyes and view position are already filled.
            if (clips.Count == 0) return 0;

            var built = new List<VTExpressionClips.Clip>();
            var byPreset = new Dictionary<VRM.BlendShapePreset, VRM.BlendShapeClip>();
            // Ids start at 1 on every call and rise by one per built clip.
            int nextId = 1;
            foreach (var c in clips)
            {
                var binds = new List<VTExpressionClips.Binding>();
                foreach (var v in c.Values ?? new VRM.BlendShapeBinding[0])
                {
                    // An empty path binds the root itself; a path that Find cannot resolve yields
                    // no transform, so that binding is skipped.
                    var t = string.IsNullOrEmpty(v.RelativePath) ? root.transform : root.transform.Find(v.RelativePath);
                    var smr = t ? t.GetComponent<SkinnedMeshRenderer>() : null;
                    // A binding is kept only when its path leads to a skinned mesh and its index
                    // is below the blend-shape count; the shape is stored by name, and its weight
                    // is copied unchanged.
                    if (smr && smr.sharedMesh && v.Index >= 0 && v.Index < smr.sharedMesh.blendShapeCount)
                        binds.Add(new VTExpressionClips.Binding
                        {
                            kind = VTExpressionClips.Kind.BlendShape, renderer = smr,
                            blendShape = smr.sharedMesh.GetBlendShapeName(v.Index), value = v.Weight,
                        });
                }
                // Clips with no usable binding are dropped and never recorded for any preset.
                if (binds.Count == 0) continue;
                // The first usable clip for each preset wins; Unknown is never recorded.
                if (c.Preset != VRM.BlendShapePreset.Unknown && !byPreset.ContainsKey(c.Preset)) byPreset[c.Preset] = c;

                // One clip per distinct name: the clip's own name and its
                // preset's, both with the same bindings.
                var names = new HashSet<string>();
                // The set removes duplicates: a clip named "Blink" with the Blink preset builds
                // one clip, while a clip named "eyes_closed" with that preset builds two. Neutral
                // adds no preset name.
                if (!string.IsNullOrEmpty(c.BlendShapeName)) names.Add(c.BlendShapeName);
                if (c.Preset != VRM.BlendShapePreset.Unknown && c.Preset != VRM.BlendShapePreset.Neutral)
                    names.Add(c.Preset.ToString());
                foreach (var shape in names)
                    built.Add(new VTExpressionClips.Clip { name = shape, id = nextId++, source = "VRM", bindings = binds.ToArray() });
            }
            var fill = root.GetComponent<VTExpressionClips>();
            if (!fill) fill = root.AddComponent<VTExpressionClips>();
            // The new clips are appended after any clips the component already held.
            fill.clips = fill.clips.Concat(built).ToArray();

            // Visemes from VRM's vowel presets, all on one mesh.
            if (!avatar.visemeMesh)
                for (int vowel = 0; vowel < 15; vowel++)
                {
                    // Slots whose VisemeFromVowel entry is Unknown, slot 0 among them, stay empty.
                    // The first slot that resolves fixes visemeMesh, and later slots are filled
                    // only when their shape lies on that same mesh; a vowel on another mesh leaves
                    // its slot empty.
                    if (VisemeFromVowel[vowel] == VRM.BlendShapePreset.Unknown) continue;
                    var n = FirstPreset(VisemeFromVowel[vowel], out var mesh, ref byPreset, root.transform);
                    if (n == null) continue;
                    if (!avatar.visemeMesh) avatar.visemeMesh = mesh;
                    if (mesh == avatar.visemeMesh) avatar.visemeBlendShapes[vowel] = n;
                }

            // Eyelids from VRM's blink preset.
            if (!avatar.eyelidMesh)
            {
                // The blink preset's single shape goes into eyelid slot 0 together with its mesh.
                var n = FirstPreset(VRM.BlendShapePreset.Blink, out var mesh, ref byPreset, root.transform);
                // When the blink clip cannot be resolved, the eyelid mesh stays unset.
                if (n != null) { avatar.eyelidMesh = mesh; avatar.eyelidBlendShapes[0] = n; }
            }
            return built.Count;
        }

        // ------------------------------------------------------------ cleanup

        /// <summary>Removes every VRM and VRC SDK component, whose
        /// assemblies the player does not ship.</summary>
        static void RemoveCompat(GameObject root)
        {
            // Covers inactive objects too; null entries are skipped.
            foreach (var mb in root.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (!mb) continue;
                // A component is removed when its assembly is named exactly "VRM" or starts with
                // "VRC.SDK3."; DestroyImmediate removes it at once rather than at the end of the
                // frame.
                var asm = mb.GetType().Assembly.GetName().Name;
                if (asm == "VRM" || asm.StartsWith("VRC.SDK3."))
                    Component.DestroyImmediate(mb);
            }
        }

        /// <summary>The blend-shape name of a preset's clip when that clip
        /// binds exactly one shape; <paramref name="mesh"/> is the renderer
        /// that carries it.</summary>
        static string FirstPreset(VRM.BlendShapePreset p, out SkinnedMeshRenderer mesh, ref Dictionary<VRM.BlendShapePreset, VRM.BlendShapeClip> byPreset, Transform root)
        {
            mesh = null;
            // Only a preset clip with exactly one binding is used, so a blink clip that binds two
            // separate shapes gives no eyelid shape.
            if (!byPreset.TryGetValue(p, out var c) || c.Values == null || c.Values.Length != 1) return null;
            // A null path is treated as an empty one before the lookup.
            var t = root.Find(c.Values[0].RelativePath ?? "");
            mesh = t ? t.GetComponent<SkinnedMeshRenderer>() : null;
            // The renderer is still returned through mesh even when the name is null because the
            // index is out of range.
            if (!mesh || !mesh.sharedMesh || c.Values[0].Index >= mesh.sharedMesh.blendShapeCount) return null;
            return mesh.sharedMesh.GetBlendShapeName(c.Values[0].Index);
        }

        // --------------------------------------------------- face label map

        /// <summary>The VRM preset used for each of the 15 viseme slots;
        /// Unknown leaves the slot empty.</summary>
        static readonly VRM.BlendShapePreset[] VisemeFromVowel = {
            VRM.BlendShapePreset.Unknown,
            VRM.BlendShapePreset.U,
            VRM.BlendShapePreset.E,
            VRM.BlendShapePreset.E,
            VRM.BlendShapePreset.I,
            VRM.BlendShapePreset.A,
            VRM.BlendShapePreset.I,
            VRM.BlendShapePreset.I,
            VRM.BlendShapePreset.U,
            VRM.BlendShapePreset.O,
            VRM.BlendShapePreset.A,
            VRM.BlendShapePreset.E,
            VRM.BlendShapePreset.I,
            VRM.BlendShapePreset.O,
            VRM.BlendShapePreset.U,
        };
    }
}
