// Stand-in for the game's Mercenary content and session, as the host (example, tests) calls it: the
// prefabs are built in code as the game's assets would be (outside the scene; spawning one makes a
// separate copy in the scene), registered with the catalogs and Addressables; Boot runs the
// initializers, MainMenu raises the main-menu event, and the Spawn methods put copies in the scene.
using System.Collections.Generic;
using EntityStates.Merc;
using EntityStates.Merc.Weapon;
using RoR2;
using RoR2.Projectile;
using RoR2.UI.MainMenu;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace Host
{
    /// <summary>
    /// Builds Mercenary's prefabs in code and runs a session around them. Reset clears the engine,
    /// every catalog and the sound log, then rebuilds the prefabs through Build. Boot adds the
    /// application object and steps frames until loading finishes, for at most 3 * 60 * 60 = 10800
    /// frames. The Spawn methods instantiate scene copies of the built prefabs, and HurtBoxes
    /// collects the hurt boxes that the attacks search.
    /// </summary>
    public static class Game
    {
        private const int BoneCount = 93;

        public static GameObject MercBody { get; private set; }

        public static GameObject MercDisplay { get; private set; }

        private static GameObject enemyBody;

        /// <summary>
        /// Ends the previous session (every object destroyed, with its messages) and builds the
        /// game's content anew, before any catalog is initialized.
        /// </summary>
        public static void Reset()
        {
            Engine.Reset();
            BodyCatalog.bodies.Clear();
            BodyCatalog.ready = false;
            SurvivorCatalog.survivors.Clear();
            EffectCatalog.effects.Clear();
            LocalUserManager.users.Clear();
            RoR2Application.loadFinished = false;
            Addressables.assets.Clear();
            R2API.Utils.SystemInitializerInjector.injected.Clear();
            AkSoundEngine.Log.Clear();
            Build();
        }

        public static void Boot()
        {
            new GameObject("RoR2Application").AddComponent<RoR2Application>();
            for (int frame = 0; frame < 3 * 60 * 60 && !RoR2Application.loadFinished; frame++) Engine.Frame();
        }

        public static void MainMenu()
        {
            new GameObject("MainMenu").AddComponent<MainMenuController>();
            Engine.Frame();
        }

        public static CharacterBody SpawnPlayer()
        {
            var body = Object.Instantiate(MercBody).GetComponent<CharacterBody>();
            LocalUserManager.users.Clear();
            LocalUserManager.users.Add(new LocalUser { cachedBody = body });
            return body;
        }

        public static CharacterBody SpawnEnemy()
        {
            var body = Object.Instantiate(enemyBody).GetComponent<CharacterBody>();
            body.transform.position = new Vector3(0, 0, 3);
            return body;
        }

        public static GameObject SpawnDisplay()
        {
            return Object.Instantiate(MercDisplay);
        }

        internal static List<HurtBox> HurtBoxes()
        {
            var boxes = new List<HurtBox>();
            foreach (var go in Engine.objects) if (go && go.activeInHierarchy && go.scene.IsValid()) boxes.AddRange(go.GetComponents<HurtBox>());
            return boxes;
        }

        private static void Build()
        {
            var standard = new Shader("Game/Standard", "_Color", "_MainTex", "_NormalTex", "_NormalStrength", "_Smoothness", "_SpecularStrength", "_SpecularExponent", "_EmTex", "_EmPower", "_EmColor", "_FlowmapOn", "_FlowEmissionStrength", "_ForceSpecOn", "_LimbRemovalOn");
            var remap = new Shader("Game/CloudRemap", "_TintColor", "_MainTex", "_RemapTex");
            var bodyMaterial = new Material(standard) { name = "matMerc" };
            var swordMaterial = new Material(standard) { name = "matMercSword" };
            foreach (var material in new[] { bodyMaterial, swordMaterial })
            {
                material.SetTexture("_MainTex", new Texture2D(4, 4) { name = material.name + "Diffuse" });
                material.SetColor("_Color", Color.white);
            }

            MercBody = Asset("MercBody");
            var body = MercBody.AddComponent<CharacterBody>();
            var model = Model(MercBody, bodyMaterial, swordMaterial);
            MercBody.AddComponent<ModelLocator>().modelTransform = model.transform;
            MercBody.AddComponent<EntityStateMachine>().customName = "Body";
            MercBody.AddComponent<EntityStateMachine>().customName = "Weapon";
            var sfx = MercBody.AddComponent<SfxLocator>();
            sfx.barkSound = "Play_merc_bark";
            sfx.jumpSound = "Play_merc_jump";
            sfx.landingSound = "Play_char_land";
            sfx.deathSound = "Play_merc_death";
            sfx.fallDamageSound = "Play_char_land_fall_damage";
            Child(MercBody, "HurtBox").AddComponent<HurtBox>();
            var footsteps = model.AddComponent<FootstepHandler>();
            footsteps.baseFootstepString = "Play_player_footstep";
            footsteps.sprintFootstepOverrideString = "Play_player_sprint";

            var renderers = model.GetComponent<CharacterModel>().baseRendererInfos;
            var bodyMesh = NativeMesh("meshMerc", (SkinnedMeshRenderer)renderers[0].renderer, 40);
            var swordMesh = NativeMesh("meshMercSword", (SkinnedMeshRenderer)renderers[1].renderer, BoneCount - 1);
            ((SkinnedMeshRenderer)renderers[1].renderer).sharedMesh = swordMesh;
            var parameters = ScriptableObject.CreateInstance<SkinDefParams>();
            parameters.rendererInfos = new[]
            {
                new CharacterModel.RendererInfo { renderer = renderers[0].renderer, defaultMaterialAddress = new AssetReferenceT<Material>("matMerc") },
                new CharacterModel.RendererInfo { renderer = renderers[1].renderer, defaultMaterial = swordMaterial }
            };
            parameters.meshReplacements = new[]
            {
                new SkinDefParams.MeshReplacement { renderer = renderers[0].renderer, meshAddress = new AssetReferenceT<Mesh>("meshMerc") },
                new SkinDefParams.MeshReplacement { renderer = renderers[1].renderer, mesh = swordMesh }
            };
            Addressables.assets["skinMercDefaultParams"] = parameters;
            Addressables.assets["matMerc"] = bodyMaterial;
            Addressables.assets["meshMerc"] = bodyMesh;
            var skin = ScriptableObject.CreateInstance<SkinDef>();
            skin.name = "skinMercDefault";
            skin.nameToken = "MERC_DEFAULT_SKIN_NAME";
            skin.rootObject = model;
            skin.skinDefParamsAddress = new AssetReferenceT<SkinDefParams>("skinMercDefaultParams");
            model.AddComponent<ModelSkinController>().skins = new[] { skin };

            MercDisplay = Asset("MercDisplay");
            Model(MercDisplay, bodyMaterial, swordMaterial);
            SurvivorCatalog.survivors.Add(new SurvivorDef { name = "Merc", bodyPrefab = MercBody, displayPrefab = MercDisplay });

            var expose = Asset("MercExposeEffect");
            expose.AddComponent<TemporaryVisualEffect>();
            var mask = Remap(remap, "matMercExposed", "texMercExposedMask", new Color(.6f, .8f, 1f));
            mask.EnableKeyword("USE_CLOUDS");
            mask.EnableKeyword("CLOUDOFFSET");
            Child(expose, "Mask").AddComponent<MeshRenderer>().sharedMaterial = mask;
            enemyBody = Asset("EnemyBody");
            enemyBody.AddComponent<CharacterBody>().mercExposeEffectPrefab = expose;
            var hurtBox = Child(enemyBody, "HurtBox");
            hurtBox.transform.localPosition = new Vector3(0, 1, 0);
            hurtBox.AddComponent<HurtBox>();
            hurtBox.AddComponent<SurfaceDefProvider>().surfaceDef = new SurfaceDef { name = "sdFlesh", impactSoundString = "Play_impact_flesh" };
            body.mercExposeEffectPrefab = expose;
            BodyCatalog.bodies.Add(MercBody);
            BodyCatalog.bodies.Add(enemyBody);

            GroundLight2.swingEffectPrefab = Effect(remap, "MercSwordSlash", null);
            GroundLight2.hitEffectPrefab = Effect(remap, "MercSwordHit", "Play_merc_sword_impact");
            var impact = Effect(remap, "MercEvisImpact", "Play_merc_evis_impact");
            var hologram = Asset("MercFocusedAssaultHologram");
            var hologramMesh = new Mesh { name = "MercHologramMesh", vertices = new[] { new Vector3(-.5f, 0, 0), new Vector3(.5f, 0, 0), new Vector3(0, 2, 0) }, triangles = new[] { 0, 1, 2 } };
            hologramMesh.RecalculateBounds();
            hologram.AddComponent<MeshFilter>().sharedMesh = hologramMesh;
            hologram.AddComponent<MeshRenderer>().sharedMaterial = Remap(remap, "matMercHologram", "texMercHologram", new Color(.4f, .7f, 1f));
            FocusedAssaultPrep.chargeEffectPrefab = hologram;

            var ghost = Asset("EvisProjectileGhost");
            ghost.AddComponent<ProjectileGhostController>();
            ghost.AddComponent<MeshRenderer>().sharedMaterial = Remap(remap, "matEvisGhost", "texEvisGhost", new Color(.3f, .6f, 1f));
            var projectile = Asset("EvisProjectile");
            var controller = projectile.AddComponent<ProjectileController>();
            controller.catalogIndex = 0;
            controller.ghostPrefab = ghost;
            projectile.AddComponent<ProjectileOverlapAttack>().impactEffect = impact;
            projectile.AddComponent<ProjectileImpactExplosion>().impactEffect = impact;
            ThrowEvisProjectile.projectilePrefab = projectile;
        }

        private static GameObject Asset(string name)
        {
            return new GameObject(name) { asset = true };
        }

        private static GameObject Child(GameObject parent, string name)
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent.transform, false);
            return child;
        }

        /// <summary>
        /// mdlMerc with its two renderers, both skinned to an armature of 93 bones in one chain; the
        /// last bone is SwordLength.3. The body renderer's mesh comes only from the skin.
        /// </summary>
        private static GameObject Model(GameObject parent, Material bodyMaterial, Material swordMaterial)
        {
            var model = Child(parent, "mdlMerc");
            var bones = new Transform[BoneCount];
            var node = Child(model, "MercArmature").transform;
            for (int i = 0; i < BoneCount; i++)
            {
                node = bones[i] = Child(node.gameObject, i < BoneCount - 4 ? "Bone." + i.ToString("00") : new[] { "SwordBase", "SwordLength.1", "SwordLength.2", "SwordLength.3" }[i - BoneCount + 4]).transform;
                node.localPosition = new Vector3(0, .02f, 0);
            }
            var infos = new List<CharacterModel.RendererInfo>();
            foreach (var pair in new[] { ("MercMesh", bodyMaterial), ("MercSwordMesh", swordMaterial) })
            {
                var renderer = Child(model, pair.Item1).AddComponent<SkinnedMeshRenderer>();
                renderer.bones = bones;
                renderer.sharedMaterial = pair.Item2;
                infos.Add(new CharacterModel.RendererInfo { renderer = renderer, defaultMaterial = pair.Item2 });
            }
            model.AddComponent<CharacterModel>().baseRendererInfos = infos.ToArray();
            return model;
        }

        /// <summary>
        /// A one-triangle mesh weighted to one bone, with the bind pose of every bone.
        /// </summary>
        private static Mesh NativeMesh(string name, SkinnedMeshRenderer renderer, int bone)
        {
            var poses = new Matrix4x4[BoneCount];
            for (int i = 0; i < BoneCount; i++) poses[i] = renderer.bones[i].worldToLocalMatrix * renderer.transform.localToWorldMatrix;
            var at = renderer.bones[bone].position;
            var mesh = new Mesh
            {
                name = name,
                vertices = new[] { at, at + new Vector3(.1f, 0, 0), at + new Vector3(0, .1f, 0) },
                normals = new[] { new Vector3(0, 0, 1), new Vector3(0, 0, 1), new Vector3(0, 0, 1) },
                uv = new[] { Vector2.zero, new Vector2(1, 0), new Vector2(0, 1) },
                boneWeights = new[] { new BoneWeight { boneIndex0 = bone, weight0 = 1 }, new BoneWeight { boneIndex0 = bone, weight0 = 1 }, new BoneWeight { boneIndex0 = bone, weight0 = 1 } },
                bindposes = poses,
                triangles = new[] { 0, 1, 2 }
            };
            mesh.RecalculateBounds();
            return mesh;
        }

        private static Material Remap(Shader shader, string name, string texture, Color tint)
        {
            var material = new Material(shader) { name = name };
            material.SetColor("_TintColor", tint);
            material.SetTexture("_MainTex", new Texture2D(4, 4) { name = texture });
            material.SetTexture("_RemapTex", new Texture2D(16, 1) { name = "texRampDefault" });
            return material;
        }

        /// <summary>
        /// An effect prefab with a cloud-remap renderer, a particle system, a light and a trail, listed
        /// in the effect catalog with its spawn sound.
        /// </summary>
        private static GameObject Effect(Shader shader, string name, string spawnSound)
        {
            var tint = new Color(.5f, .8f, 1f);
            var effect = Asset(name);
            effect.AddComponent<EffectComponent>();
            effect.AddComponent<EffectManagerHelper>();
            var material = Remap(shader, "mat" + name, "tex" + name, tint);
            Child(effect, "Flash").AddComponent<MeshRenderer>().sharedMaterial = material;
            var particles = Child(effect, "Sparks").AddComponent<ParticleSystem>();
            var main = particles.main;
            main.startColor = tint;
            particles.GetComponent<ParticleSystemRenderer>().sharedMaterial = material;
            Child(effect, "Light").AddComponent<Light>().color = tint;
            var trail = Child(effect, "Trail").AddComponent<TrailRenderer>();
            trail.sharedMaterial = material;
            trail.colorGradient.SetKeys(new[] { new GradientColorKey(tint, 0), new GradientColorKey(Color.white, 1) }, new[] { new GradientAlphaKey(1, 0), new GradientAlphaKey(0, 1) });
            EffectCatalog.effects.Add(new EffectDef { prefab = effect, spawnSoundEventName = spawnSound });
            return effect;
        }
    }
}
