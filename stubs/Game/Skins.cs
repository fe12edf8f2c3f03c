// Stand-in for the game's skin classes: SkinDef with its bake into a runtime skin, SkinDefParams,
// CharacterModel, ModelLocator and ModelSkinController.ApplySkin, which sets each renderer of a model,
// found by its path, to the material and mesh of a skin that the skin catalog has baked.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace RoR2
{
    public sealed class UnlockableDef : ScriptableObject
    {
    }

    public sealed class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public sealed class CharacterModel : MonoBehaviour
    {
        public RendererInfo[] baseRendererInfos = new RendererInfo[0];

        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public AssetReferenceT<Material> defaultMaterialAddress;
        }
    }

    public sealed class SkinDefParams : ScriptableObject
    {
        public CharacterModel.RendererInfo[] rendererInfos = new CharacterModel.RendererInfo[0];
        public MeshReplacement[] meshReplacements = new MeshReplacement[0];
        public GameObjectActivation[] gameObjectActivations = new GameObjectActivation[0];
        public LightReplacement[] lightReplacements = new LightReplacement[0];
        public ProjectileGhostReplacement[] projectileGhostReplacements = new ProjectileGhostReplacement[0];
        public MinionSkinReplacement[] minionSkinReplacements = new MinionSkinReplacement[0];

        public struct MeshReplacement
        {
            public Renderer renderer;
            public Mesh mesh;
            public AssetReferenceT<Mesh> meshAddress;
        }

        /// <summary>
        /// This struct and the three after it have no fields in this stub, so ApplySkinBody sets
        /// only materials and meshes. The game's skins also turn objects on or off, replace lights,
        /// and swap projectile ghosts and minion skins.
        /// </summary>
        public struct GameObjectActivation
        {
        }

        public struct LightReplacement
        {
        }

        public struct ProjectileGhostReplacement
        {
        }

        public struct MinionSkinReplacement
        {
        }
    }

    /// <summary>
    /// A baked skin: for each renderer path under the skin's root object, the material and mesh to set.
    /// </summary>
    public sealed class RuntimeSkin
    {
        internal readonly Dictionary<string, Material> materials = new Dictionary<string, Material>();
        internal readonly Dictionary<string, Mesh> meshes = new Dictionary<string, Mesh>();
    }

    public sealed class SkinDef : ScriptableObject
    {
        public string nameToken;
        public Sprite icon;
        public GameObject rootObject;
        public SkinDef[] baseSkins = new SkinDef[0];
        public SkinDefParams skinDefParams;
        public AssetReferenceT<SkinDefParams> skinDefParamsAddress;
        public UnlockableDef unlockableDef;

        public RuntimeSkin runtimeSkin { get; private set; }

        /// <summary>
        /// Layers the base skins first and then this skin's own parameters, loading whatever is
        /// given only by address.
        /// </summary>
        public IEnumerator BakeAsync()
        {
            var skin = new RuntimeSkin();
            foreach (var baseSkin in baseSkins)
            {
                if (baseSkin.runtimeSkin == null) yield return baseSkin.BakeAsync();
                foreach (var pair in baseSkin.runtimeSkin.materials) skin.materials[pair.Key] = pair.Value;
                foreach (var pair in baseSkin.runtimeSkin.meshes) skin.meshes[pair.Key] = pair.Value;
            }
            var parameters = skinDefParams;
            if (!parameters) yield return Load(skinDefParamsAddress, loaded => parameters = loaded);
            if (parameters)
            {
                foreach (var info in parameters.rendererInfos)
                {
                    var path = PathOf(info.renderer);
                    skin.materials[path] = info.defaultMaterial;
                    if (!info.defaultMaterial) yield return Load(info.defaultMaterialAddress, loaded => skin.materials[path] = loaded);
                }
                foreach (var replacement in parameters.meshReplacements)
                {
                    var path = PathOf(replacement.renderer);
                    skin.meshes[path] = replacement.mesh;
                    if (!replacement.mesh) yield return Load(replacement.meshAddress, loaded => skin.meshes[path] = loaded);
                }
            }
            runtimeSkin = skin;
        }

        private static IEnumerator Load<T>(AssetReferenceT<T> address, System.Action<T> assign) where T : Object
        {
            if (address == null || !address.RuntimeKeyIsValid()) yield break;
            var request = Addressables.LoadAssetAsync<T>(address.RuntimeKey);
            while (!request.IsDone) yield return null;
            assign(request.Result);
        }

        private string PathOf(Renderer renderer)
        {
            var path = renderer.name;
            for (var node = renderer.transform.parent; node && node != rootObject.transform; node = node.parent) path = node.name + "/" + path;
            return path;
        }
    }

    public sealed class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = new SkinDef[0];

        public void ApplySkin(int skinIndex)
        {
            On.RoR2.ModelSkinController.ApplySkinHooks.Chain(ApplySkinBody)(this, skinIndex);
        }

        private static void ApplySkinBody(ModelSkinController self, int skinIndex)
        {
            var skin = self.skins[skinIndex];
            if (skin.runtimeSkin == null) return;
            foreach (var pair in skin.runtimeSkin.materials)
            {
                var renderer = self.transform.Find(pair.Key)?.GetComponent<Renderer>();
                if (renderer) renderer.sharedMaterial = pair.Value;
            }
            foreach (var pair in skin.runtimeSkin.meshes)
            {
                var renderer = self.transform.Find(pair.Key)?.GetComponent<SkinnedMeshRenderer>();
                if (renderer) renderer.sharedMesh = pair.Value;
            }
        }
    }
}
