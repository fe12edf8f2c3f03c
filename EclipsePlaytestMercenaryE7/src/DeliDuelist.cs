/*
 * Adds an extra skin to the Mercenary body at game startup. A coroutine takes the model's first
 * skin and gathers that skin's parameters, meshes and materials, loading them through Addressables
 * when they are not already in memory. It builds replacement meshes from .meshbin files and
 * materials from PNG files in the plugin folder, then appends a new SkinDef layered over the base
 * skin to the model's ModelSkinController. Once registration has succeeded, display prefabs are
 * synced on game load and on main menu start by copying the body's skin array. One shared deadline
 * bounds every asynchronous wait.
 */
using BepInEx;
using RoR2;
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using R2API;
using R2API.Utils;
using RoR2.UI.MainMenu;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using BepInEx.Logging;
using Valnetix.Mercenary;

namespace EclipsePlaytestMercenaryE7
{
    [BepInPlugin(Guid, "Mercenary - Deli Duelist (Playtest)", Version)]
    [BepInDependency("com.bepis.r2api", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.language", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class DeliDuelist : BaseUnityPlugin
    {
        public const string Guid = "eclipseplaytest.mercenary.e7";
        public const string Version = "0.1.1";
        /// <summary>
        /// Set in Awake so the static initializer can reach this plugin's fields and Logger. When
        /// it is unset, the initializer returns an already finished enumerator.
        /// </summary>
        private static DeliDuelist instance;
        /// <summary>
        /// Every Addressables handle started during registration is added here.
        /// </summary>
        private readonly List<AsyncOperationHandle> retainedAssets = new List<AsyncOperationHandle>();
        private string folder;
        private GameObject modelPrefab;
        /// <summary>
        /// Becomes true only at the very end of Register, so any exception thrown earlier leaves
        /// SyncDisplaySkins doing nothing.
        /// </summary>
        private bool registered;
        /// <summary>
        /// An absolute Time.realtimeSinceStartup value. Both the guard predicate and CheckDeadline
        /// read it.
        /// </summary>
        private float deadline;

        private void Awake()
        {
            instance = this;
            folder = Path.GetDirectoryName(Info.Location);
            // Makes this class a dependency of SkinCatalog's initializer, so InitializeSkin runs
            // and appends the skin before the skin catalog is built.
            SystemInitializerInjector.InjectDependency(typeof(SkinCatalog), typeof(DeliDuelist));
            // Subscribed before registration exists. Both handlers return early until registered
            // is set.
            RoR2Application.onLoad += SyncDisplaySkins;
            MainMenuController.OnMainMenuInitialised += SyncDisplaySkins;
        }

        /// <summary>
        /// Waits for both catalogs because Register looks up the body prefab and its survivor def.
        /// </summary>
        [SystemInitializer(typeof(BodyCatalog), typeof(SurvivorCatalog))]
        private static IEnumerator InitializeSkin()
        {
            if (!instance) { return Empty(); }
            // Allows 45 seconds of real time from this moment for all asset loads combined, not 45
            // seconds per load.
            instance.deadline = Time.realtimeSinceStartup + 45f;
            // StartupGuard.Run receives the Register coroutine, a predicate that turns true once
            // the deadline passes, and a callback that logs any exception under a searchable tag.
            return StartupGuard.Run(instance.Register, () => Time.realtimeSinceStartup > instance.deadline,
                ex => instance.Logger.LogError("MERCENARY_E7_REGISTRATION_FAILED: " + ex));
        }

        private static IEnumerator Empty() { yield break; }
        /// <summary>
        /// Called inside each Addressables polling loop. It throws, which ends the Register
        /// coroutine, once the shared deadline has passed.
        /// </summary>
        private void CheckDeadline()
        {
            if (Time.realtimeSinceStartup > deadline) { throw new TimeoutException("Deli Duelist asset load timed out; continuing startup."); }
        }

        private IEnumerator Register()
        {
            var mercenary = BodyCatalog.FindBodyPrefab("MercBody");
            if (!mercenary) { throw new InvalidOperationException("MercBody missing"); }
            modelPrefab = mercenary.GetComponent<ModelLocator>().modelTransform.gameObject;
            var sourceSkinController = modelPrefab.GetComponent<ModelSkinController>();
            // Makes registration idempotent: if a skin with this exact name is already present,
            // nothing is changed.
            if (sourceSkinController.skins.Any(s => s && s.name == "EclipsePlaytestMercenaryE7DeliDuelist")) { yield break; }

            // Index 0 serves as the base skin, so the controller must already hold at least one
            // skin.
            var baseSkin = sourceSkinController.skins[0];
            var sourceParams = baseSkin.skinDefParams;
            // The base skin may reference its parameters only by address. They are then loaded and
            // polled once per frame until done.
            if (!sourceParams && baseSkin.skinDefParamsAddress != null && baseSkin.skinDefParamsAddress.RuntimeKeyIsValid())
            {
                var paramsRequest = Addressables.LoadAssetAsync<SkinDefParams>(baseSkin.skinDefParamsAddress.RuntimeKey);
                retainedAssets.Add(paramsRequest);
                while (!paramsRequest.IsDone) { CheckDeadline(); yield return null; }
                sourceParams = paramsRequest.Result;
            }
            if (!sourceParams) { throw new InvalidOperationException("Mercenary base skin parameters unavailable"); }

            var sourceRenderers = NativeRenderers.GetSkinRenderers<SkinnedMeshRenderer>(modelPrefab, true, sourceParams);
            var survivor = SurvivorCatalog.FindSurvivorDefFromBody(mercenary);
            var display = survivor && survivor.displayPrefab ? survivor.displayPrefab.GetComponentInChildren<CharacterModel>(true) : null;
            if (!display) { throw new InvalidOperationException("Mercenary native display unavailable"); }
            var displayRenderers = NativeRenderers.GetSkinRenderers<SkinnedMeshRenderer>(display, true, null);

            // Before anything is built, each of the two renderers must have 93 bones on the body
            // and the same bone names in the same order on the display. A null bone compares as an
            // empty name.
            foreach (var name in new[] { "MercMesh", "MercSwordMesh" })
            {
                var body = sourceRenderers.Single(r => r.name == name);
                var displayRenderer = displayRenderers.Single(r => r.name == name);
                if (body.bones.Length != 93 || !body.bones.Select(b => b ? b.name : "").SequenceEqual(displayRenderer.bones.Select(b => b ? b.name : "")))
                { throw new InvalidOperationException("Deli body/display bone contract differs: " + name); }
            }

            var replacements = new List<CharacterModel.RendererInfo>();
            var meshReplacements = new List<SkinDefParams.MeshReplacement>();
            foreach (var part in new[] { "body", "sword" })
            {
                var expected = part == "body" ? "MercMesh" : "MercSwordMesh";
                var target = sourceRenderers.Single(r => r.name == expected);
                if (target.bones.Length != 93) { throw new InvalidOperationException(expected + " unexpected bone count"); }
                var reference = target.sharedMesh;
                // When the prefab renderer has no shared mesh, the reference comes from the base
                // parameters' mesh replacement for that renderer, loaded by address if needed.
                // First throws if no replacement targets it.
                if (!reference)
                {
                    var replacement = sourceParams.meshReplacements.First(r => r.renderer == target);
                    reference = replacement.mesh;
                    if (!reference)
                    {
                        var meshRequest = Addressables.LoadAssetAsync<Mesh>(replacement.meshAddress.RuntimeKey);
                        retainedAssets.Add(meshRequest);
                        while (!meshRequest.IsDone) { CheckDeadline(); yield return null; }
                        reference = meshRequest.Result;
                    }
                }
                // The new mesh reuses this reference's bind poses, so their count has to match the
                // 93 bone indices that ReadMesh writes.
                if (!reference || reference.bindposes.Length != 93)
                { throw new InvalidOperationException(expected + " invalid bind pose"); }

                var info = sourceParams.rendererInfos.First(r => r.renderer == target);
                var material = info.defaultMaterial;
                if (!material && info.defaultMaterialAddress != null && info.defaultMaterialAddress.RuntimeKeyIsValid())
                {
                    var materialRequest = Addressables.LoadAssetAsync<Material>(info.defaultMaterialAddress.RuntimeKey);
                    retainedAssets.Add(materialRequest);
                    while (!materialRequest.IsDone) { CheckDeadline(); yield return null; }
                    material = materialRequest.Result;
                }
                // Falls back to the prefab renderer's own material when the parameters give
                // neither a material nor a valid address.
                if (!material) { material = target.sharedMaterial; }
                if (!material || !material.shader) { throw new InvalidOperationException(expected + " no native material"); }

                var mesh = ReadMesh(Path.Combine(folder, part + ".meshbin"), target, reference);
                mesh.name = "EclipseMercenaryE7_" + part;
                // The clone keeps the base shader and its other properties, and only the values
                // below are overridden. Each ReadTexture call decodes a fresh texture, so body and
                // sword hold separate copies of the same images.
                var skinMaterial = new Material(material) { name = "matEclipseMercenaryE7_" + part };
                skinMaterial.SetTexture("_MainTex", ReadTexture("albedo-spec.png", false));
                skinMaterial.SetTexture("_NormalTex", ReadTexture("normal.png", true));
                skinMaterial.SetColor("_Color", Color.white);
                skinMaterial.SetFloat("_NormalStrength", 0f);
                // The sword gets glossier values than the body (smoothness .30 versus .08,
                // specular .28 versus .08).
                skinMaterial.SetFloat("_Smoothness", part == "sword" ? .30f : .08f);
                skinMaterial.SetFloat("_SpecularStrength", part == "sword" ? .28f : .08f);
                skinMaterial.SetFloat("_SpecularExponent", 8f);
                skinMaterial.SetFloat("_EmPower", 0f);
                skinMaterial.SetColor("_EmColor", Color.white);
                skinMaterial.SetTexture("_EmTex", ReadTexture("emission.png", false));
                // Each keyword is disabled together with its matching float property, so the two
                // stay consistent.
                skinMaterial.DisableKeyword("FLOWMAP"); skinMaterial.SetFloat("_FlowmapOn", 0f); skinMaterial.SetFloat("_FlowEmissionStrength", 0f);
                skinMaterial.DisableKeyword("FORCE_SPEC"); skinMaterial.SetFloat("_ForceSpecOn", 0f);
                skinMaterial.DisableKeyword("LIMBREMOVAL"); skinMaterial.SetFloat("_LimbRemovalOn", 0f);
                info.defaultMaterial = skinMaterial;
                info.defaultMaterialAddress = new AssetReferenceT<Material>("");
                replacements.Add(info);
                meshReplacements.Add(new SkinDefParams.MeshReplacement { renderer = target, mesh = mesh, meshAddress = new AssetReferenceT<Mesh>("") });
                Logger.LogInfo("MERCENARY_E7_PART_READY " + part + " vertices=" + mesh.vertexCount + " bones=" + target.bones.Length);
                // Yields between parts, spreading the mesh and texture decoding over separate
                // frames.
                yield return null;
            }

            // The overlay lists only the two replaced renderers. Anything else comes from
            // baseSkins.
            var overlay = ScriptableObject.CreateInstance<SkinDefParams>();
            overlay.rendererInfos = replacements.ToArray();
            overlay.meshReplacements = meshReplacements.ToArray();

            var skin = ScriptableObject.CreateInstance<SkinDef>();
            skin.name = "EclipsePlaytestMercenaryE7DeliDuelist";
            skin.nameToken = "ECLIPSE_PLAYTEST_MERCENARY_E7_DELI_DUELIST";
            LanguageAPI.Add(skin.nameToken, "Deli Duelist (Playtest)");
            // With no unlockable, the skin is usable without being unlocked.
            skin.unlockableDef = null;
            skin.rootObject = modelPrefab;
            skin.baseSkins = new[] { baseSkin };
            skin.skinDefParams = overlay;
            var icon = ReadTexture("skin-icon.png", false);
            // The sprite covers the whole decoded image, with its pivot at the centre.
            skin.icon = Sprite.Create(icon, new Rect(0f, 0f, icon.width, icon.height), new Vector2(.5f, .5f));
            // Appending keeps every existing skin at its index, and the new skin takes the last
            // slot.
            sourceSkinController.skins = sourceSkinController.skins.Concat(new[] { skin }).ToArray();
            registered = true;
            Logger.LogInfo("MERCENARY_E7_REGISTERED version=" + Version + " model=M014 unlocked=true");
        }

        private void SyncDisplaySkins()
        {
            if (!registered) { return; }
            // Finds the survivor by its body prefab's name rather than by reference, then reaches
            // its display model.
            var survivor = SurvivorCatalog.allSurvivorDefs.FirstOrDefault(s => s && s.bodyPrefab && s.bodyPrefab.name == "MercBody");
            if (!survivor || !survivor.displayPrefab) { return; }
            var display = survivor.displayPrefab.GetComponentInChildren<CharacterModel>(true);
            if (!display) { return; }
            // Adds a skin controller to the display model if it has none.
            var displayController = display.GetComponent<ModelSkinController>() ?? display.gameObject.AddComponent<ModelSkinController>();
            // Clone gives the display its own array holding the same SkinDef objects, so later
            // reassignments of either array don't affect the other.
            displayController.skins = (SkinDef[])modelPrefab.GetComponent<ModelSkinController>().skins.Clone();
        }

        private void OnDestroy()
        {
            // Unsubscribes from the same two events that Awake subscribed to.
            RoR2Application.onLoad -= SyncDisplaySkins;
            MainMenuController.OnMainMenuInitialised -= SyncDisplaySkins;
        }

        /// <summary>
        /// Starts as a 2x2 texture that LoadImage resizes. Normal maps pass linear=true to skip
        /// sRGB conversion. A missing file throws from File.ReadAllBytes, and undecodable data
        /// throws here.
        /// </summary>
        private Texture2D ReadTexture(string name, bool linear)
        {
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear) { name = name, anisoLevel = 4, filterMode = FilterMode.Trilinear };
            if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(Path.Combine(folder, name)), false))
            { throw new InvalidDataException("Cannot decode " + name); }
            return texture;
        }

        /// <summary>
        /// Reads a little-endian layout: a 4-char signature and three int32 counts, then one
        /// length-prefixed UTF-8 name per bone. Each vertex follows with 8 floats, 4 int32 bone
        /// indices and 4 float weights, and int32 triangle indices close the file.
        /// </summary>
        private Mesh ReadMesh(string path, SkinnedMeshRenderer renderer, Mesh reference)
        {
            using (var reader = new BinaryReader(File.OpenRead(path)))
            {
                if (new string(reader.ReadChars(4)) != "PWE1") { throw new InvalidDataException("Invalid mesh signature."); }
                var vertexCount = reader.ReadInt32();
                var indexCount = reader.ReadInt32();
                var boneCount = reader.ReadInt32();
                // Rejects sizes outside fixed limits, index counts that are not whole triangles,
                // and any bone count other than 93.
                if (vertexCount < 3 || vertexCount > 200000 || indexCount < 3 || indexCount > 1200000 || indexCount % 3 != 0 || boneCount != 93)
                { throw new InvalidDataException("Invalid mesh dimensions."); }
                var sourceBones = new int[boneCount];
                for (var b = 0; b < boneCount; b++)
                {
                    var length = reader.ReadInt32();
                    if (length < 1 || length > 128) { throw new InvalidDataException("Invalid bone name."); }
                    var name = Encoding.UTF8.GetString(reader.ReadBytes(length));
                    // Remaps the file's bone order to the renderer's by name. For example, if file
                    // bone 0 is named the same as renderer bone 17, every vertex index of 0 is
                    // stored as 17.
                    sourceBones[b] = Array.FindIndex(renderer.bones, t => t && t.name == name);
                    if (sourceBones[b] < 0) { throw new InvalidDataException("Missing reference bone: " + name); }
                }
                var vertices = new Vector3[vertexCount]; var normals = new Vector3[vertexCount]; var uvs = new Vector2[vertexCount]; var weights = new BoneWeight[vertexCount];
                for (var i = 0; i < vertexCount; i++)
                {
                    vertices[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                    normals[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                    uvs[i] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
                    var indices = new int[4];
                    for (var j = 0; j < 4; j++) { var index = reader.ReadInt32(); if (index < 0 || index >= boneCount) { throw new InvalidDataException("Bone out of range."); } indices[j] = sourceBones[index]; }
                    var skinWeights = new float[4];
                    for (var j = 0; j < 4; j++) { skinWeights[j] = reader.ReadSingle(); }
                    // Weights must be finite, non-negative and sum to 1 within .002. For example,
                    // .6, .3, .1, 0 passes, while .6, .3, .1, .01 sums to 1.01 and throws.
                    if (skinWeights.Any(n => float.IsNaN(n) || float.IsInfinity(n) || n < 0f) || Math.Abs(skinWeights.Sum() - 1f) > .002f) { throw new InvalidDataException("Invalid skin weight."); }
                    // Checks the sum of the components, because a NaN or infinity in any one of
                    // them makes the sum NaN or infinite.
                    if (!Finite(vertices[i]) || !Finite(normals[i]) || float.IsNaN(uvs[i].x + uvs[i].y) || float.IsInfinity(uvs[i].x + uvs[i].y)) { throw new InvalidDataException("Non-finite vertex."); }
                    weights[i] = new BoneWeight { boneIndex0 = indices[0], boneIndex1 = indices[1], boneIndex2 = indices[2], boneIndex3 = indices[3], weight0 = skinWeights[0], weight1 = skinWeights[1], weight2 = skinWeights[2], weight3 = skinWeights[3] };
                }
                var triangles = new int[indexCount];
                for (var i = 0; i < indexCount; i++) { triangles[i] = reader.ReadInt32(); if (triangles[i] < 0 || triangles[i] >= vertexCount) { throw new InvalidDataException("Triangle out of range."); } }
                // The file must be consumed exactly, so any extra bytes after the last index
                // throw.
                if (reader.BaseStream.Position != reader.BaseStream.Length) { throw new InvalidDataException("Unexpected trailing mesh data."); }
                // Initializers run in written order, so indexFormat and vertices are set before
                // triangles. More than 65535 vertices, such as 70000, needs 32-bit indices.
                var mesh = new Mesh { name = "MercenaryDeliDuelistMesh", indexFormat = vertexCount > 65535 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16, vertices = vertices, normals = normals, uv = uvs, boneWeights = weights, bindposes = reference.bindposes, triangles = triangles };
                // The file carries no bounds or tangents, so both are computed from the loaded
                // data.
                mesh.RecalculateBounds();
                mesh.RecalculateTangents();
                return mesh;
            }
        }

        /// <summary>
        /// Tests the component sum, since any NaN or infinite component makes that sum non-finite.
        /// </summary>
        private static bool Finite(Vector3 v) { return !float.IsNaN(v.x + v.y + v.z) && !float.IsInfinity(v.x + v.y + v.z); }
    }
}
