/*
 * Recolors a game object and its children to a per-skin style color, and undoes it again. Apply
 * looks up the style for the owner's Id, clears any earlier tint with Restore, then Colorize first
 * swaps hologram meshes for a baked copy of the owner's body and then recolors materials, particle
 * systems, lights and trails. Each change records the previous value in the instance lists so
 * Restore can put it back and destroy the created meshes and materials. Instances stay in a static
 * set so RestoreAll can reach them, and LateUpdate, OnDisable and OnDestroy call Restore when the
 * owner disappears or its Id changes.
 */
using System;
using System.Collections.Generic;
using Eclipse.AdvancedSkins;
using UnityEngine;
using UnityEngine.Rendering;
using RoR2;

namespace Valnetix.Mercenary
{
    public sealed class MercenaryTint : MonoBehaviour
    {
        private sealed class Surface
        {
            internal Renderer Renderer;
            internal Material[] Original;
            internal Material[] Custom;
        }

        private sealed class Particle
        {
            internal ParticleSystem System;
            internal ParticleSystem.MinMaxGradient Color;
            internal ParticleSystem.MinMaxGradient Life;
            internal bool LifeEnabled;
        }

        private sealed class Ghost
        {
            internal MeshFilter Filter;
            internal Mesh Original;
            internal Mesh Custom;
        }

        /// <summary>
        /// Every instance tinted since its last Restore, so RestoreAll can undo them all at once.
        /// </summary>
        private static readonly HashSet<MercenaryTint> active = new HashSet<MercenaryTint>();
        private readonly List<Ghost> ghosts = new List<Ghost>();
        private readonly List<Surface> surfaces = new List<Surface>();
        private readonly List<Particle> particles = new List<Particle>();
        private readonly Dictionary<Light, Color> lights = new Dictionary<Light, Color>();
        private readonly Dictionary<TrailRenderer, Gradient> trails = new Dictionary<TrailRenderer, Gradient>();
        private NativeSkinPresentation owner;
        private string id;

        /// <summary>
        /// Returns null without changes when the object, owner or Id is missing or no style exists
        /// for the Id.
        /// </summary>
        internal static MercenaryTint Apply(GameObject go, NativeSkinPresentation owner)
        {
            if (!go || !owner || owner.Id == null) return null;
            var style = MercenaryStyle.ForId(owner.Id);
            if (style == null) return null;
            var instance = go.GetComponent<MercenaryTint>() ?? go.AddComponent<MercenaryTint>();
            // Calling again with the same owner and Id returns the existing tint instead of
            // stacking a second one.
            if (instance.id == owner.Id && instance.owner == owner) return instance;
            instance.Restore();
            // Owner and id must be set before Colorize, because SkinGhost reads the owner's model
            // and names new meshes and materials with the id.
            instance.owner = owner;
            instance.id = owner.Id;
            active.Add(instance);
            // If coloring throws halfway, the changes made so far are undone before the exception
            // continues.
            try { instance.Colorize(style); }
            catch { instance.Restore(); throw; }
            return instance;
        }

        /// <summary>
        /// Keeps the source's brightness (its largest channel) and alpha but takes the hue from the
        /// style color; for example (0.2, 0.8, 0.4, 0.5) tinted with (1, 0, 0) gives (0.8, 0, 0,
        /// 0.5).
        /// </summary>
        private static Color Tint(Color original, Color color)
        {
            float bright = Mathf.Max(original.r, Mathf.Max(original.g, original.b));
            return new Color(color.r * bright, color.g * bright, color.b * bright, original.a);
        }

        private static Gradient Gradient(Gradient original, Color color)
        {
            // colorKeys returns an array copy, so editing it leaves the original gradient
            // untouched; alpha keys are reused as they are.
            var keys = original.colorKeys;
            for (int i = 0; i < keys.Length; i++) keys[i].color = Tint(keys[i].color, color);
            var result = new Gradient();
            result.SetKeys(keys, original.alphaKeys);
            result.mode = original.mode;
            return result;
        }

        private static ParticleSystem.MinMaxGradient Gradient(
            ParticleSystem.MinMaxGradient original, Color color)
        {
            switch (original.mode) {
                case ParticleSystemGradientMode.Color: return new ParticleSystem.MinMaxGradient(Tint(original.color, color));
                case ParticleSystemGradientMode.TwoColors: return new ParticleSystem.MinMaxGradient(Tint(original.colorMin, color), Tint(original.colorMax, color));
                case ParticleSystemGradientMode.TwoGradients: return new ParticleSystem.MinMaxGradient(Gradient(original.gradientMin, color), Gradient(original.gradientMax, color));
                // Covers the remaining modes (a single gradient or random color); the mode is
                // copied back so a random-color gradient stays random.
                default: return new ParticleSystem.MinMaxGradient(Gradient(original.gradient, color)) { mode = original.mode };
            }
        }

        private void SkinGhost()
        {
            foreach (var filter in GetComponentsInChildren<MeshFilter>(true)) {
                // Only meshes whose name starts with the hologram prefix are replaced.
                var source = filter.sharedMesh; if (!source || !source.name.StartsWith("MercHologram", StringComparison.Ordinal)) continue;
                var model = owner.GetComponent<CharacterModel>(); if (!model) continue;
                var combines = new List<CombineInstance>();
                var meshes = new List<Mesh>();
                var seen = new HashSet<Renderer>();
                try {
                    foreach (var info in model.baseRendererInfos) {
                        var skinned = info.renderer as SkinnedMeshRenderer;
                        // The seen set keeps a renderer listed twice from being baked twice;
                        // hidden or mesh-less renderers are skipped.
                        if (!skinned || !skinned.sharedMesh || !skinned.gameObject.activeInHierarchy || !seen.Add(skinned)) continue;
                        var baked = new Mesh(); meshes.Add(baked); skinned.BakeMesh(baked);
                        // One combine entry per submesh, moved from the renderer's world position
                        // into the owner's local space.
                        for (int i = 0; i < baked.subMeshCount; i++) combines.Add(new CombineInstance {
                            mesh = baked, subMeshIndex = i,
                            transform = owner.transform.worldToLocalMatrix * skinned.transform.localToWorldMatrix
                        });
                    }
                    // The finally block still runs on continue, so temporary baked meshes are
                    // freed even when nothing was combined.
                    if (combines.Count == 0) continue;
                    // 32-bit indices let the merged body exceed 65535 vertices.
                    var mesh = new Mesh { name = "MercenaryGhost_" + id, indexFormat = IndexFormat.UInt32 };
                    mesh.CombineMeshes(combines.ToArray(), true, true);
                    mesh.RecalculateBounds();
                    var fitted = mesh.bounds; var target = source.bounds;
                    // Scales the body to the hologram's height and centers it on the hologram's
                    // bounds; a 2-unit body fitted to a 1-unit hologram gives scale 0.5. The 0.01
                    // floor avoids dividing by zero for a flat mesh.
                    float scale = target.size.y / Mathf.Max(0.01f, fitted.size.y);
                    var vertices = mesh.vertices;
                    for (int i = 0; i < vertices.Length; i++)
                        vertices[i] = (vertices[i] - fitted.center) * scale + target.center;
                    mesh.vertices = vertices; mesh.RecalculateBounds();
                    ghosts.Add(new Ghost { Filter = filter, Original = source, Custom = mesh });
                    filter.sharedMesh = mesh;
                } finally { foreach (var m in meshes) UnityEngine.Object.Destroy(m); }
            }
        }

        private void Colorize(MercenaryStyle style)
        {
            SkinGhost();

            foreach (var renderer in GetComponentsInChildren<Renderer>(true)) {
                var originals = renderer.sharedMaterials;
                // Slots whose original material is null stay null in the copy, and Restore skips
                // them.
                var replacements = (Material[])originals.Clone();
                var surface = new Surface { Renderer = renderer, Original = originals, Custom = replacements };
                surfaces.Add(surface);
                for (int i = 0; i < replacements.Length; i++) {
                    if (!originals[i]) continue;
                    // Each material is copied before editing so shared assets used elsewhere keep
                    // their colors.
                    var material = new Material(originals[i]) { name = originals[i].name + "_Mercenary_" + id };
                    replacements[i] = material;
                    foreach (var name in new[] { "_TintColor", "_Color", "_EmissionColor" })
                        if (material.HasProperty(name))
                            material.SetColor(name, Tint(material.GetColor(name), style.Color));
                    // Where the shader has a ramp texture, the style's ramp replaces it.
                    if (material.HasProperty("_RemapTex")) material.SetTexture("_RemapTex", style.Ramp);
                }
                renderer.sharedMaterials = replacements;
            }

            foreach (var particle in GetComponentsInChildren<ParticleSystem>(true)) {
                var main = particle.main;
                var life = particle.colorOverLifetime;
                // The lifetime gradient is saved even when that module is off so Restore can reset
                // both its color and its enabled state.
                var save = new Particle {
                    System = particle,
                    Color = main.startColor,
                    Life = life.color,
                    LifeEnabled = life.enabled
                };
                particles.Add(save);
                // The module structs write straight through to the particle system, so these
                // assignments take effect without reassigning main.
                main.startColor = Gradient(main.startColor, style.Color);
                if (life.enabled) life.color = Gradient(life.color, style.Color);
            }

            foreach (var light in GetComponentsInChildren<Light>(true)) {
                // Add throws on a duplicate key; the dictionary starts empty because Apply calls
                // Restore before Colorize.
                lights.Add(light, light.color); light.color = style.Color;
            }
            foreach (var trail in GetComponentsInChildren<TrailRenderer>(true)) {
                trails.Add(trail, trail.colorGradient);
                trail.colorGradient = Gradient(trail.colorGradient, style.Color);
            }
        }

        internal void Restore()
        {
            foreach (var ghost in ghosts) {
                // The original mesh goes back only if the filter still shows this instance's mesh,
                // so a mesh set later by other code is left alone.
                if (ghost.Filter && ghost.Filter.sharedMesh == ghost.Custom)
                    ghost.Filter.sharedMesh = ghost.Original;
                if (ghost.Custom) UnityEngine.Object.Destroy(ghost.Custom);
            }
            ghosts.Clear();

            foreach (var surface in surfaces) {
                if (surface.Renderer) {
                    var materials = surface.Renderer.sharedMaterials;
                    bool changed = false;
                    for (int i = 0; i < materials.Length && i < surface.Custom.Length; i++)
                        if (materials[i] == surface.Custom[i] && surface.Custom[i] != surface.Original[i]) {
                            materials[i] = surface.Original[i]; changed = true;
                        }
                    if (changed) surface.Renderer.sharedMaterials = materials;
                }
                // Created materials are destroyed whether or not they were still assigned.
                for (int i = 0; i < surface.Custom.Length; i++)
                    if (surface.Custom[i] && surface.Custom[i] != surface.Original[i])
                        UnityEngine.Object.Destroy(surface.Custom[i]);
            }
            surfaces.Clear();

            foreach (var item in particles) {
                if (!item.System) continue;
                var main = item.System.main; main.startColor = item.Color;
                var life = item.System.colorOverLifetime; life.color = item.Life; life.enabled = item.LifeEnabled;
            }
            particles.Clear();
            foreach (var pair in lights) if (pair.Key) pair.Key.color = pair.Value;
            lights.Clear();
            foreach (var pair in trails) if (pair.Key) pair.Key.colorGradient = pair.Value;
            trails.Clear();
            // Clearing owner and id means a later Apply with the same owner colors again instead
            // of returning early.
            id = null; owner = null; active.Remove(this);
        }

        internal static void RestoreAll()
        {
            // Iterates a copy because Restore removes each instance from the set; Clear then drops
            // destroyed instances that were skipped.
            foreach (var instance in new List<MercenaryTint>(active)) if (instance) instance.Restore();
            active.Clear();
        }

        private void LateUpdate()
        {
            // Undoes the tint once the owner is destroyed or switches to another Id.
            if (!owner || owner.Id != id) Restore();
        }

        private void OnDisable() { Restore(); }
        private void OnDestroy() { Restore(); }
    }
}
