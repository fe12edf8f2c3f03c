// Stand-in for the game's bodies, sounds, effects, melee attacks and projectiles: the least behaviour
// that lets each hooked method (On.* in Hooks.cs) do what the hooks wrap. No physics, damage, AI or
// networking: an attack hits every hurt box in the scene that is not the attacker's.
using System.Collections.Generic;
using RoR2.Audio;
using UnityEngine;

namespace RoR2
{
    /// <summary>
    /// Gives each hooked method just enough body for its hooks to wrap: the method passes its own
    /// stub logic as the original to its On.* Chain and calls the result with its own arguments.
    /// Buffs, effects, sounds and projectile hits all stay local to the process.
    /// </summary>
    public sealed class BuffDef : ScriptableObject
    {
    }

    public static class RoR2Content
    {
        public static class Buffs
        {
            public static readonly BuffDef MercExpose = ScriptableObject.CreateInstance<BuffDef>();
        }
    }

    public sealed class SfxLocator : MonoBehaviour
    {
        public string barkSound, jumpSound, landingSound, deathSound, fallDamageSound;
    }

    public sealed class FootstepHandler : MonoBehaviour
    {
        public string baseFootstepString, sprintFootstepOverrideString;
    }

    public sealed class SurfaceDef : ScriptableObject
    {
        public string impactSoundString;
    }

    public sealed class SurfaceDefProvider : MonoBehaviour
    {
        public SurfaceDef surfaceDef;
    }

    public sealed class HurtBox : MonoBehaviour
    {
    }

    public sealed class TemporaryVisualEffect : MonoBehaviour
    {
    }

    public sealed class CharacterBody : MonoBehaviour
    {
        public float attackSpeed = 1f;
        public GameObject mercExposeEffectPrefab;
        /// <summary>
        /// The buffs are kept in a set, so adding a buff twice does not stack it and one RemoveBuff
        /// clears it, unlike the game, which counts stacks per buff.
        /// </summary>
        private readonly HashSet<BuffDef> buffs = new HashSet<BuffDef>();
        private TemporaryVisualEffect mercExposeEffectInstance;

        public ModelLocator modelLocator => GetComponent<ModelLocator>();

        /// <summary>
        /// This stub fixes the core one unit above the body's root, while the game reads it from
        /// the body's core transform.
        /// </summary>
        public Vector3 corePosition => transform.position + new Vector3(0, 1, 0);

        public bool HasBuff(BuffDef buffDef) => buffs.Contains(buffDef);

        public void AddBuff(BuffDef buffDef) => buffs.Add(buffDef);

        public void RemoveBuff(BuffDef buffDef) => buffs.Remove(buffDef);

        private void Update()
        {
            On.RoR2.CharacterBody.UpdateAllTemporaryVisualEffectsHooks.Chain(UpdateAllTemporaryVisualEffects)(this);
        }

        /// <summary>
        /// Keeps the expose effect on the body while it has the buff, and destroys it once the buff
        /// is gone.
        /// </summary>
        private static void UpdateAllTemporaryVisualEffects(CharacterBody self)
        {
            bool exposed = self.HasBuff(RoR2Content.Buffs.MercExpose);
            if (exposed && !self.mercExposeEffectInstance && self.mercExposeEffectPrefab)
            {
                self.mercExposeEffectInstance = Object.Instantiate(self.mercExposeEffectPrefab).GetComponent<TemporaryVisualEffect>();
                self.mercExposeEffectInstance.transform.SetParent(self.transform, false);
            }
            else if (!exposed && self.mercExposeEffectInstance)
            {
                Object.Destroy(self.mercExposeEffectInstance.gameObject);
                self.mercExposeEffectInstance = null;
            }
        }
    }

    public static class Util
    {
        public static uint PlaySound(string soundString, GameObject gameObject)
        {
            return On.RoR2.Util.PlaySound_string_GameObjectHooks.Chain(AkSoundEngine.PostEvent)(soundString, gameObject);
        }

        public static uint PlaySound(string soundString, GameObject gameObject, string RTPCstring, float RTPCvalue)
        {
            return On.RoR2.Util.PlaySound_string_GameObject_string_floatHooks.Chain((name, go, parameter, value) =>
            {
                AkSoundEngine.SetRTPCValue(parameter, value, go);
                return AkSoundEngine.PostEvent(name, go);
            })(soundString, gameObject, RTPCstring, RTPCvalue);
        }

        public static uint PlayAttackSpeedSound(string soundString, GameObject gameObject, float attackSpeedStat)
        {
            return On.RoR2.Util.PlayAttackSpeedSoundHooks.Chain((name, go, speed) =>
            {
                AkSoundEngine.SetRTPCValue("attackSpeed", speed, go);
                return AkSoundEngine.PostEvent(name, go);
            })(soundString, gameObject, attackSpeedStat);
        }
    }

    public sealed class EffectData
    {
        public Vector3 origin;
        public GameObject rootObject;
        public NetworkSoundEventIndex networkSoundEventIndex = NetworkSoundEventIndex.Invalid;
    }

    public sealed class EffectManagerHelper : MonoBehaviour
    {
    }

    /// <summary>
    /// Destroys its effect once its duration has passed.
    /// </summary>
    public sealed class EffectComponent : MonoBehaviour
    {
        public float duration = 1f;
        public EffectIndex effectIndex = EffectIndex.Invalid;
        public EffectData effectData;
        private float age;

        public void Reset()
        {
            On.RoR2.EffectComponent.ResetHooks.Chain(self =>
            {
                self.age = 0;
                if (self.effectData != null) self.transform.position = self.effectData.origin;
            })(this);
        }

        private void Update()
        {
            age += Time.deltaTime;
            if (age >= duration) Destroy(gameObject);
        }
    }

    public static class EffectManager
    {
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            SpawnEffect(EffectCatalog.FindEffectIndexFromPrefab(effectPrefab), effectData, transmit);
        }

        public static void SpawnEffect(EffectIndex effectIndex, EffectData effectData, bool transmit)
        {
            // The stub logic ignores the transmit flag and only spawns the effect locally, while
            // the game also sends the effect over the network when the flag is set.
            On.RoR2.EffectManager.SpawnEffect_EffectIndex_EffectData_boolHooks.Chain((index, data, send) =>
            {
                var def = EffectCatalog.GetEffectDef(index);
                if (def == null) return;
                var effect = GetAndActivatePooledEffect(def.prefab, data).GetComponent<EffectComponent>();
                effect.effectIndex = index;
                effect.effectData = data;
                effect.Reset();
                if (!string.IsNullOrEmpty(def.spawnSoundEventName)) PointSoundManager.EmitSoundLocal(new AkEventIdArg(AkSoundEngine.GetIDFromString(def.spawnSoundEventName)), data.origin);
                if ((int)data.networkSoundEventIndex >= 0) PointSoundManager.EmitSoundLocal(new AkEventIdArg(NetworkSoundEventCatalog.GetAkIdFromNetworkSoundEventIndex(data.networkSoundEventIndex)), data.origin);
            })(effectIndex, effectData, transmit);
        }

        public static EffectManagerHelper GetAndActivatePooledEffect(GameObject prefab, Vector3 position, Quaternion rotation)
        {
            return On.RoR2.EffectManager.GetAndActivatePooledEffect_GameObject_Vector3_QuaternionHooks.Chain((p, at, turn) => Take(p, at, turn, null))(prefab, position, rotation);
        }

        public static EffectManagerHelper GetAndActivatePooledEffect(GameObject prefab, EffectData effectData)
        {
            return On.RoR2.EffectManager.GetAndActivatePooledEffect_GameObject_EffectDataHooks.Chain((p, data) => Take(p, data.origin, Quaternion.identity, null))(prefab, effectData);
        }

        public static EffectManagerHelper GetAndActivatePooledEffect(GameObject prefab, Transform parent, bool inWorldSpace)
        {
            // The stub ignores inWorldSpace and always places the effect at the parent's position.
            return On.RoR2.EffectManager.GetAndActivatePooledEffect_GameObject_Transform_boolHooks.Chain((p, under, world) => Take(p, under.position, Quaternion.identity, under))(prefab, parent, inWorldSpace);
        }

        public static EffectManagerHelper GetAndActivatePooledEffect(GameObject prefab, Vector3 position, Quaternion rotation, Transform parent)
        {
            return On.RoR2.EffectManager.GetAndActivatePooledEffect_GameObject_Vector3_Quaternion_TransformHooks.Chain(Take)(prefab, position, rotation, parent);
        }

        private static EffectManagerHelper Take(GameObject prefab, Vector3 position, Quaternion rotation, Transform parent)
        {
            var instance = Object.Instantiate(prefab);
            instance.transform.SetParent(parent, false);
            instance.transform.position = position;
            instance.transform.localRotation = rotation;
            return instance.GetComponent<EffectManagerHelper>() ?? instance.AddComponent<EffectManagerHelper>();
        }
    }

    /// <summary>
    /// A melee attack: hits every hurt box in the scene that is not on the attacker, showing the hit
    /// effect and playing the struck surface's impact sound.
    /// </summary>
    public sealed class OverlapAttack
    {
        public GameObject attacker;
        public GameObject hitEffectPrefab;

        public bool Fire(List<HurtBox> hitResults = null)
        {
            return On.RoR2.OverlapAttack.FireHooks.Chain((self, hits) =>
            {
                bool hit = false;
                foreach (var box in Host.Game.HurtBoxes())
                {
                    if (self.attacker && box.transform.IsChildOf(self.attacker.transform)) continue;
                    hit = true;
                    hits?.Add(box);
                    if (self.hitEffectPrefab) EffectManager.SpawnEffect(self.hitEffectPrefab, new EffectData { origin = box.transform.position }, true);
                    var surface = box.GetComponent<SurfaceDefProvider>();
                    if (surface && surface.surfaceDef) Util.PlaySound(surface.surfaceDef.impactSoundString, box.gameObject);
                }
                return hit;
            })(this, hitResults);
        }
    }
}

namespace RoR2.Audio
{
    public static class PointSoundManager
    {
        public static uint EmitSoundLocal(AkEventIdArg akEventId, Vector3 position)
        {
            return On.RoR2.Audio.PointSoundManager.EmitSoundLocal_AkEventIdArg_Vector3Hooks.Chain((id, at) =>
            {
                var emitter = new GameObject("PointSound");
                emitter.transform.position = at;
                Object.Destroy(emitter);
                return AkSoundEngine.PostEvent((uint)id, emitter);
            })(akEventId, position);
        }
    }
}

namespace RoR2.Projectile
{
    public sealed class ProjectileGhostController : MonoBehaviour
    {
        public Transform authorityTransform;

        private void Update()
        {
            if (!authorityTransform) Destroy(gameObject);
            else transform.position = authorityTransform.position;
        }
    }

    public sealed class ProjectileController : MonoBehaviour
    {
        public int catalogIndex = -1;
        public GameObject ghostPrefab;
        public GameObject owner;
        public Vector3 velocity;

        public ProjectileGhostController ghost { get; private set; }

        public void SetOwner(GameObject newOwner)
        {
            On.RoR2.Projectile.ProjectileController.SetOwnerHooks.Chain((self, value) => self.owner = value)(this, newOwner);
        }

        private void Start()
        {
            On.RoR2.Projectile.ProjectileController.StartHooks.Chain(self =>
            {
                if (!self.ghostPrefab) return;
                self.ghost = Object.Instantiate(self.ghostPrefab).GetComponent<ProjectileGhostController>();
                self.ghost.authorityTransform = self.transform;
                self.ghost.transform.position = self.transform.position;
            })(this);
        }

        private void FixedUpdate()
        {
            transform.position = transform.position + velocity * Time.fixedDeltaTime;
        }
    }

    /// <summary>
    /// Hits the first hurt box within its radius that is not the owner's, once, and shows its impact
    /// effect there.
    /// </summary>
    public sealed class ProjectileOverlapAttack : MonoBehaviour
    {
        public GameObject impactEffect;
        public float radius = 1f;
        private bool hit;

        private void FixedUpdate()
        {
            On.RoR2.Projectile.ProjectileOverlapAttack.FixedUpdateHooks.Chain(self =>
            {
                var owner = self.GetComponent<ProjectileController>().owner;
                foreach (var box in Host.Game.HurtBoxes())
                {
                    if (self.hit || (owner && box.transform.IsChildOf(owner.transform)) || (box.transform.position - self.transform.position).magnitude > self.radius) continue;
                    self.hit = true;
                    EffectManager.SpawnEffect(self.impactEffect, new EffectData { origin = box.transform.position }, true);
                }
            })(this);
        }
    }

    /// <summary>
    /// Detonates once its lifetime has passed: shows its impact effect and destroys the projectile.
    /// </summary>
    public sealed class ProjectileImpactExplosion : MonoBehaviour
    {
        public GameObject impactEffect;
        public float lifetime = .5f;
        private float age;

        private void FixedUpdate()
        {
            age += Time.fixedDeltaTime;
            if (age >= lifetime) Detonate();
        }

        public void Detonate()
        {
            On.RoR2.Projectile.ProjectileImpactExplosion.DetonateHooks.Chain(self =>
            {
                EffectManager.SpawnEffect(self.impactEffect, new EffectData { origin = self.transform.position }, true);
                Destroy(self.gameObject);
            })(this);
        }
    }
}
