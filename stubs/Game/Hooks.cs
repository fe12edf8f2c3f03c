// Stand-in for the On.* hook events that MonoMod generates for the game's methods: for each hooked
// method an orig_ delegate (the rest of the chain), a hook_ delegate (a handler) and an event that
// attaches handlers to the method's Host.HookList. The hooked methods themselves are in stubs/Game.
using System.Collections.Generic;
using EntityStates;
using Host;
using RoR2;
using UnityEngine;

namespace On.RoR2
{
    public static class Util
    {
        public delegate uint orig_PlaySound_string_GameObject(string soundString, GameObject gameObject);

        public delegate uint hook_PlaySound_string_GameObject(orig_PlaySound_string_GameObject orig, string soundString, GameObject gameObject);

        /// <summary>
        /// Unlike the events MonoMod generates, where attaching a handler detours the game method
        /// itself, this accessor only passes the handler to this list. The list's lambda, like
        /// those below, turns a handler into an orig_ delegate by binding it to the next delegate
        /// in the chain. A handler that never calls orig therefore keeps the rest of the chain from
        /// running.
        /// </summary>
        internal static readonly HookList<orig_PlaySound_string_GameObject, hook_PlaySound_string_GameObject> PlaySound_string_GameObjectHooks = new HookList<orig_PlaySound_string_GameObject, hook_PlaySound_string_GameObject>((hook, next) => (soundString, gameObject) => hook(next, soundString, gameObject));

        public static event hook_PlaySound_string_GameObject PlaySound_string_GameObject
        {
            add { PlaySound_string_GameObjectHooks.Add(value); }
            remove { PlaySound_string_GameObjectHooks.Remove(value); }
        }

        public delegate uint orig_PlaySound_string_GameObject_string_float(string soundString, GameObject gameObject, string RTPCstring, float RTPCvalue);

        public delegate uint hook_PlaySound_string_GameObject_string_float(orig_PlaySound_string_GameObject_string_float orig, string soundString, GameObject gameObject, string RTPCstring, float RTPCvalue);

        internal static readonly HookList<orig_PlaySound_string_GameObject_string_float, hook_PlaySound_string_GameObject_string_float> PlaySound_string_GameObject_string_floatHooks = new HookList<orig_PlaySound_string_GameObject_string_float, hook_PlaySound_string_GameObject_string_float>((hook, next) => (soundString, gameObject, RTPCstring, RTPCvalue) => hook(next, soundString, gameObject, RTPCstring, RTPCvalue));

        public static event hook_PlaySound_string_GameObject_string_float PlaySound_string_GameObject_string_float
        {
            add { PlaySound_string_GameObject_string_floatHooks.Add(value); }
            remove { PlaySound_string_GameObject_string_floatHooks.Remove(value); }
        }

        public delegate uint orig_PlayAttackSpeedSound(string soundString, GameObject gameObject, float attackSpeedStat);

        public delegate uint hook_PlayAttackSpeedSound(orig_PlayAttackSpeedSound orig, string soundString, GameObject gameObject, float attackSpeedStat);

        internal static readonly HookList<orig_PlayAttackSpeedSound, hook_PlayAttackSpeedSound> PlayAttackSpeedSoundHooks = new HookList<orig_PlayAttackSpeedSound, hook_PlayAttackSpeedSound>((hook, next) => (soundString, gameObject, attackSpeedStat) => hook(next, soundString, gameObject, attackSpeedStat));

        public static event hook_PlayAttackSpeedSound PlayAttackSpeedSound
        {
            add { PlayAttackSpeedSoundHooks.Add(value); }
            remove { PlayAttackSpeedSoundHooks.Remove(value); }
        }
    }
}

namespace On.RoR2
{
    public static class CharacterBody
    {
        public delegate void orig_UpdateAllTemporaryVisualEffects(global::RoR2.CharacterBody self);

        public delegate void hook_UpdateAllTemporaryVisualEffects(orig_UpdateAllTemporaryVisualEffects orig, global::RoR2.CharacterBody self);

        internal static readonly HookList<orig_UpdateAllTemporaryVisualEffects, hook_UpdateAllTemporaryVisualEffects> UpdateAllTemporaryVisualEffectsHooks = new HookList<orig_UpdateAllTemporaryVisualEffects, hook_UpdateAllTemporaryVisualEffects>((hook, next) => (self) => hook(next, self));

        public static event hook_UpdateAllTemporaryVisualEffects UpdateAllTemporaryVisualEffects
        {
            add { UpdateAllTemporaryVisualEffectsHooks.Add(value); }
            remove { UpdateAllTemporaryVisualEffectsHooks.Remove(value); }
        }
    }
}

namespace On.RoR2
{
    public static class EffectManager
    {
        public delegate void orig_SpawnEffect_EffectIndex_EffectData_bool(EffectIndex effectIndex, EffectData effectData, bool transmit);

        public delegate void hook_SpawnEffect_EffectIndex_EffectData_bool(orig_SpawnEffect_EffectIndex_EffectData_bool orig, EffectIndex effectIndex, EffectData effectData, bool transmit);

        internal static readonly HookList<orig_SpawnEffect_EffectIndex_EffectData_bool, hook_SpawnEffect_EffectIndex_EffectData_bool> SpawnEffect_EffectIndex_EffectData_boolHooks = new HookList<orig_SpawnEffect_EffectIndex_EffectData_bool, hook_SpawnEffect_EffectIndex_EffectData_bool>((hook, next) => (effectIndex, effectData, transmit) => hook(next, effectIndex, effectData, transmit));

        public static event hook_SpawnEffect_EffectIndex_EffectData_bool SpawnEffect_EffectIndex_EffectData_bool
        {
            add { SpawnEffect_EffectIndex_EffectData_boolHooks.Add(value); }
            remove { SpawnEffect_EffectIndex_EffectData_boolHooks.Remove(value); }
        }

        public delegate EffectManagerHelper orig_GetAndActivatePooledEffect_GameObject_Vector3_Quaternion(GameObject prefab, Vector3 position, Quaternion rotation);

        public delegate EffectManagerHelper hook_GetAndActivatePooledEffect_GameObject_Vector3_Quaternion(orig_GetAndActivatePooledEffect_GameObject_Vector3_Quaternion orig, GameObject prefab, Vector3 position, Quaternion rotation);

        internal static readonly HookList<orig_GetAndActivatePooledEffect_GameObject_Vector3_Quaternion, hook_GetAndActivatePooledEffect_GameObject_Vector3_Quaternion> GetAndActivatePooledEffect_GameObject_Vector3_QuaternionHooks = new HookList<orig_GetAndActivatePooledEffect_GameObject_Vector3_Quaternion, hook_GetAndActivatePooledEffect_GameObject_Vector3_Quaternion>((hook, next) => (prefab, position, rotation) => hook(next, prefab, position, rotation));

        public static event hook_GetAndActivatePooledEffect_GameObject_Vector3_Quaternion GetAndActivatePooledEffect_GameObject_Vector3_Quaternion
        {
            add { GetAndActivatePooledEffect_GameObject_Vector3_QuaternionHooks.Add(value); }
            remove { GetAndActivatePooledEffect_GameObject_Vector3_QuaternionHooks.Remove(value); }
        }

        public delegate EffectManagerHelper orig_GetAndActivatePooledEffect_GameObject_EffectData(GameObject prefab, EffectData effectData);

        public delegate EffectManagerHelper hook_GetAndActivatePooledEffect_GameObject_EffectData(orig_GetAndActivatePooledEffect_GameObject_EffectData orig, GameObject prefab, EffectData effectData);

        internal static readonly HookList<orig_GetAndActivatePooledEffect_GameObject_EffectData, hook_GetAndActivatePooledEffect_GameObject_EffectData> GetAndActivatePooledEffect_GameObject_EffectDataHooks = new HookList<orig_GetAndActivatePooledEffect_GameObject_EffectData, hook_GetAndActivatePooledEffect_GameObject_EffectData>((hook, next) => (prefab, effectData) => hook(next, prefab, effectData));

        public static event hook_GetAndActivatePooledEffect_GameObject_EffectData GetAndActivatePooledEffect_GameObject_EffectData
        {
            add { GetAndActivatePooledEffect_GameObject_EffectDataHooks.Add(value); }
            remove { GetAndActivatePooledEffect_GameObject_EffectDataHooks.Remove(value); }
        }

        public delegate EffectManagerHelper orig_GetAndActivatePooledEffect_GameObject_Transform_bool(GameObject prefab, Transform parent, bool inWorldSpace);

        public delegate EffectManagerHelper hook_GetAndActivatePooledEffect_GameObject_Transform_bool(orig_GetAndActivatePooledEffect_GameObject_Transform_bool orig, GameObject prefab, Transform parent, bool inWorldSpace);

        internal static readonly HookList<orig_GetAndActivatePooledEffect_GameObject_Transform_bool, hook_GetAndActivatePooledEffect_GameObject_Transform_bool> GetAndActivatePooledEffect_GameObject_Transform_boolHooks = new HookList<orig_GetAndActivatePooledEffect_GameObject_Transform_bool, hook_GetAndActivatePooledEffect_GameObject_Transform_bool>((hook, next) => (prefab, parent, inWorldSpace) => hook(next, prefab, parent, inWorldSpace));

        public static event hook_GetAndActivatePooledEffect_GameObject_Transform_bool GetAndActivatePooledEffect_GameObject_Transform_bool
        {
            add { GetAndActivatePooledEffect_GameObject_Transform_boolHooks.Add(value); }
            remove { GetAndActivatePooledEffect_GameObject_Transform_boolHooks.Remove(value); }
        }

        public delegate EffectManagerHelper orig_GetAndActivatePooledEffect_GameObject_Vector3_Quaternion_Transform(GameObject prefab, Vector3 position, Quaternion rotation, Transform parent);

        public delegate EffectManagerHelper hook_GetAndActivatePooledEffect_GameObject_Vector3_Quaternion_Transform(orig_GetAndActivatePooledEffect_GameObject_Vector3_Quaternion_Transform orig, GameObject prefab, Vector3 position, Quaternion rotation, Transform parent);

        internal static readonly HookList<orig_GetAndActivatePooledEffect_GameObject_Vector3_Quaternion_Transform, hook_GetAndActivatePooledEffect_GameObject_Vector3_Quaternion_Transform> GetAndActivatePooledEffect_GameObject_Vector3_Quaternion_TransformHooks = new HookList<orig_GetAndActivatePooledEffect_GameObject_Vector3_Quaternion_Transform, hook_GetAndActivatePooledEffect_GameObject_Vector3_Quaternion_Transform>((hook, next) => (prefab, position, rotation, parent) => hook(next, prefab, position, rotation, parent));

        public static event hook_GetAndActivatePooledEffect_GameObject_Vector3_Quaternion_Transform GetAndActivatePooledEffect_GameObject_Vector3_Quaternion_Transform
        {
            add { GetAndActivatePooledEffect_GameObject_Vector3_Quaternion_TransformHooks.Add(value); }
            remove { GetAndActivatePooledEffect_GameObject_Vector3_Quaternion_TransformHooks.Remove(value); }
        }
    }
}

namespace On.RoR2.Audio
{
    public static class PointSoundManager
    {
        public delegate uint orig_EmitSoundLocal_AkEventIdArg_Vector3(AkEventIdArg akEventId, Vector3 position);

        public delegate uint hook_EmitSoundLocal_AkEventIdArg_Vector3(orig_EmitSoundLocal_AkEventIdArg_Vector3 orig, AkEventIdArg akEventId, Vector3 position);

        internal static readonly HookList<orig_EmitSoundLocal_AkEventIdArg_Vector3, hook_EmitSoundLocal_AkEventIdArg_Vector3> EmitSoundLocal_AkEventIdArg_Vector3Hooks = new HookList<orig_EmitSoundLocal_AkEventIdArg_Vector3, hook_EmitSoundLocal_AkEventIdArg_Vector3>((hook, next) => (akEventId, position) => hook(next, akEventId, position));

        public static event hook_EmitSoundLocal_AkEventIdArg_Vector3 EmitSoundLocal_AkEventIdArg_Vector3
        {
            add { EmitSoundLocal_AkEventIdArg_Vector3Hooks.Add(value); }
            remove { EmitSoundLocal_AkEventIdArg_Vector3Hooks.Remove(value); }
        }
    }
}

namespace On.RoR2
{
    public static class EffectComponent
    {
        public delegate void orig_Reset(global::RoR2.EffectComponent self);

        public delegate void hook_Reset(orig_Reset orig, global::RoR2.EffectComponent self);

        internal static readonly HookList<orig_Reset, hook_Reset> ResetHooks = new HookList<orig_Reset, hook_Reset>((hook, next) => (self) => hook(next, self));

        public static event hook_Reset Reset
        {
            add { ResetHooks.Add(value); }
            remove { ResetHooks.Remove(value); }
        }
    }
}

namespace On.RoR2
{
    public static class OverlapAttack
    {
        public delegate bool orig_Fire(global::RoR2.OverlapAttack self, List<HurtBox> hitResults);

        public delegate bool hook_Fire(orig_Fire orig, global::RoR2.OverlapAttack self, List<HurtBox> hitResults);

        internal static readonly HookList<orig_Fire, hook_Fire> FireHooks = new HookList<orig_Fire, hook_Fire>((hook, next) => (self, hitResults) => hook(next, self, hitResults));

        public static event hook_Fire Fire
        {
            add { FireHooks.Add(value); }
            remove { FireHooks.Remove(value); }
        }
    }
}

namespace On.RoR2
{
    public static class EntityStateMachine
    {
        public delegate void orig_SetState(global::RoR2.EntityStateMachine self, EntityState newState);

        public delegate void hook_SetState(orig_SetState orig, global::RoR2.EntityStateMachine self, EntityState newState);

        internal static readonly HookList<orig_SetState, hook_SetState> SetStateHooks = new HookList<orig_SetState, hook_SetState>((hook, next) => (self, newState) => hook(next, self, newState));

        public static event hook_SetState SetState
        {
            add { SetStateHooks.Add(value); }
            remove { SetStateHooks.Remove(value); }
        }

        public delegate void orig_ManagedUpdate(global::RoR2.EntityStateMachine self);

        public delegate void hook_ManagedUpdate(orig_ManagedUpdate orig, global::RoR2.EntityStateMachine self);

        internal static readonly HookList<orig_ManagedUpdate, hook_ManagedUpdate> ManagedUpdateHooks = new HookList<orig_ManagedUpdate, hook_ManagedUpdate>((hook, next) => (self) => hook(next, self));

        public static event hook_ManagedUpdate ManagedUpdate
        {
            add { ManagedUpdateHooks.Add(value); }
            remove { ManagedUpdateHooks.Remove(value); }
        }

        public delegate void orig_ManagedFixedUpdate(global::RoR2.EntityStateMachine self, float deltaTime);

        public delegate void hook_ManagedFixedUpdate(orig_ManagedFixedUpdate orig, global::RoR2.EntityStateMachine self, float deltaTime);

        internal static readonly HookList<orig_ManagedFixedUpdate, hook_ManagedFixedUpdate> ManagedFixedUpdateHooks = new HookList<orig_ManagedFixedUpdate, hook_ManagedFixedUpdate>((hook, next) => (self, deltaTime) => hook(next, self, deltaTime));

        public static event hook_ManagedFixedUpdate ManagedFixedUpdate
        {
            add { ManagedFixedUpdateHooks.Add(value); }
            remove { ManagedFixedUpdateHooks.Remove(value); }
        }
    }
}

namespace On.RoR2.Projectile
{
    public static class ProjectileController
    {
        public delegate void orig_Start(global::RoR2.Projectile.ProjectileController self);

        public delegate void hook_Start(orig_Start orig, global::RoR2.Projectile.ProjectileController self);

        internal static readonly HookList<orig_Start, hook_Start> StartHooks = new HookList<orig_Start, hook_Start>((hook, next) => (self) => hook(next, self));

        public static event hook_Start Start
        {
            add { StartHooks.Add(value); }
            remove { StartHooks.Remove(value); }
        }

        public delegate void orig_SetOwner(global::RoR2.Projectile.ProjectileController self, GameObject newOwner);

        public delegate void hook_SetOwner(orig_SetOwner orig, global::RoR2.Projectile.ProjectileController self, GameObject newOwner);

        internal static readonly HookList<orig_SetOwner, hook_SetOwner> SetOwnerHooks = new HookList<orig_SetOwner, hook_SetOwner>((hook, next) => (self, newOwner) => hook(next, self, newOwner));

        public static event hook_SetOwner SetOwner
        {
            add { SetOwnerHooks.Add(value); }
            remove { SetOwnerHooks.Remove(value); }
        }
    }
}

namespace On.RoR2.Projectile
{
    public static class ProjectileOverlapAttack
    {
        public delegate void orig_FixedUpdate(global::RoR2.Projectile.ProjectileOverlapAttack self);

        public delegate void hook_FixedUpdate(orig_FixedUpdate orig, global::RoR2.Projectile.ProjectileOverlapAttack self);

        internal static readonly HookList<orig_FixedUpdate, hook_FixedUpdate> FixedUpdateHooks = new HookList<orig_FixedUpdate, hook_FixedUpdate>((hook, next) => (self) => hook(next, self));

        public static event hook_FixedUpdate FixedUpdate
        {
            add { FixedUpdateHooks.Add(value); }
            remove { FixedUpdateHooks.Remove(value); }
        }
    }
}

namespace On.RoR2.Projectile
{
    public static class ProjectileImpactExplosion
    {
        public delegate void orig_Detonate(global::RoR2.Projectile.ProjectileImpactExplosion self);

        public delegate void hook_Detonate(orig_Detonate orig, global::RoR2.Projectile.ProjectileImpactExplosion self);

        internal static readonly HookList<orig_Detonate, hook_Detonate> DetonateHooks = new HookList<orig_Detonate, hook_Detonate>((hook, next) => (self) => hook(next, self));

        public static event hook_Detonate Detonate
        {
            add { DetonateHooks.Add(value); }
            remove { DetonateHooks.Remove(value); }
        }
    }
}

namespace On.RoR2
{
    public static class ModelSkinController
    {
        public delegate void orig_ApplySkin(global::RoR2.ModelSkinController self, int skinIndex);

        public delegate void hook_ApplySkin(orig_ApplySkin orig, global::RoR2.ModelSkinController self, int skinIndex);

        internal static readonly HookList<orig_ApplySkin, hook_ApplySkin> ApplySkinHooks = new HookList<orig_ApplySkin, hook_ApplySkin>((hook, next) => (self, skinIndex) => hook(next, self, skinIndex));

        public static event hook_ApplySkin ApplySkin
        {
            add { ApplySkinHooks.Add(value); }
            remove { ApplySkinHooks.Remove(value); }
        }
    }
}
