/*
 * Tints the Mercenary's native effects, projectile ghosts and effect instances for a skinned owner
 * and lets that owner replace the native impact sound. It does this with game hooks. Hooks around
 * state-machine updates, melee overlap attacks and projectile attacks record a thread-static
 * context (owner plus source object) while the native code runs. The pooled-effect hooks read that
 * context to decide which spawned effect to tint. SpawnEffect sets a per-call owner and sound
 * scope, which the EffectComponent.Reset and point-sound hooks read while the native spawn runs. A
 * short-lived pending list lets a later reset still find an owner by effect index and origin.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using RoR2;
using RoR2.Audio;
using RoR2.Projectile;
using Eclipse.AdvancedSkins;
using UnityEngine;
using EntityStates;

namespace Valnetix.Mercenary
{
    internal sealed class MercenaryNativeEffects : IDisposable
    {
        /// <summary>
        /// Holds the presentation and the state, attack or projectile object whose native call is
        /// running. Within sets it so the pooled-effect hooks can test the prefab against Source's
        /// effect fields.
        /// </summary>
        private sealed class Context
        {
            internal NativeSkinPresentation Owner;
            internal object Source;
        }

        /// <summary>
        /// Lives for one SpawnEffect call. Consumed makes TryReplaceNative run at most once per
        /// scope, and its Decision is reused for any later matching emit in the same spawn.
        /// </summary>
        private sealed class SoundScope
        {
            internal NativeSkinPresentation Owner;
            internal uint Expected;
            internal uint Network;
            internal bool Consumed;
            internal NativeSoundDecision Decision;
        }

        /// <summary>
        /// An entry counts only until Until, measured in unscaled time, and only while Owner is
        /// alive with the same Id it had when it was stored.
        /// </summary>
        private sealed class Pending
        {
            internal EffectIndex Index;
            internal Vector3 Position;
            internal NativeSkinPresentation Owner;
            internal string Id;
            internal float Until;
        }

        /// <summary>
        /// These are thread-static, so each hook saves the previous value and restores it
        /// afterwards, which keeps nested spawns and nested native calls from seeing each other's
        /// owner.
        /// </summary>
        [ThreadStatic] private static Context current;
        [ThreadStatic] private static SoundScope soundScope;
        [ThreadStatic] private static NativeSkinPresentation spawnOwner;
        /// <summary>
        /// knownEffects and projectileTypes only grow as Effects inspects new sources; Dispose
        /// clears them.
        /// </summary>
        private static readonly Dictionary<Type, FieldInfo[]> fields = new Dictionary<Type, FieldInfo[]>();
        private static readonly HashSet<GameObject> knownEffects = new HashSet<GameObject>();
        private static readonly HashSet<int> projectileTypes = new HashSet<int>();
        private static readonly List<Pending> pending = new List<Pending>();
        /// <summary>
        /// Makes Cosmetic log only its first failure.
        /// </summary>
        private static bool warned;
        private bool disposed;

        /// <summary>
        /// Scans newest to oldest and drops expired or stale entries as it goes. A match needs the
        /// same index and an origin within 0.01 units, because the squared distance must be under
        /// .0001. If two different owners match, the result is ambiguous and null is returned. For
        /// example, entries from A and B at the same spot give null, while two entries from A give
        /// A.
        /// </summary>
        private static NativeSkinPresentation PendingOwner(EffectIndex index, EffectData data)
        {
            if (data == null) return null;
            NativeSkinPresentation result = null;
            for (int i = pending.Count - 1; i >= 0; i--)
            {
                Pending p = pending[i];
                if (p.Until < Time.unscaledTime || !p.Owner || p.Owner.Id != p.Id) { pending.RemoveAt(i); continue; }
                if (p.Index != index || (p.Position - data.origin).sqrMagnitude >= .0001f) continue;
                if (result && result != p.Owner) return null;
                result = p.Owner;
            }
            return result;
        }

        /// <summary>
        /// The PendingOwner call is made only to prune. The list is capped at 128 by dropping the
        /// oldest entry at index 0, and each entry expires 0.5 s after it is stored.
        /// </summary>
        private static void Remember(EffectIndex index, EffectData data, NativeSkinPresentation owner)
        {
            if (data == null || !owner) return;
            PendingOwner(index, data);
            if (pending.Count >= 128) pending.RemoveAt(0);
            pending.Add(new Pending { Index = index, Position = data.origin, Owner = owner, Id = owner.Id, Until = Time.unscaledTime + .5f });
        }

        /// <summary>
        /// If any subscription throws, Dispose unsubscribes every handler before the exception is
        /// rethrown.
        /// </summary>
        internal MercenaryNativeEffects()
        {
            try
            {
                On.RoR2.EffectManager.SpawnEffect_EffectIndex_EffectData_bool += SpawnSound;
                On.RoR2.Audio.PointSoundManager.EmitSoundLocal_AkEventIdArg_Vector3 += PointSound;
                On.RoR2.EffectComponent.Reset += EffectReset;
                On.RoR2.OverlapAttack.Fire += MeleeFire;
                On.RoR2.EntityStateMachine.SetState += SetState;
                On.RoR2.EntityStateMachine.ManagedUpdate += Update;
                On.RoR2.EntityStateMachine.ManagedFixedUpdate += Fixed;
                On.RoR2.EffectManager.GetAndActivatePooledEffect_GameObject_Vector3_Quaternion += PoolPose;
                On.RoR2.EffectManager.GetAndActivatePooledEffect_GameObject_EffectData += PoolData;
                On.RoR2.EffectManager.GetAndActivatePooledEffect_GameObject_Transform_bool += PoolParent;
                On.RoR2.EffectManager.GetAndActivatePooledEffect_GameObject_Vector3_Quaternion_Transform += PoolPoseParent;
                On.RoR2.Projectile.ProjectileController.Start += ProjectileStart;
                On.RoR2.Projectile.ProjectileController.SetOwner += ProjectileOwner;
                On.RoR2.Projectile.ProjectileOverlapAttack.FixedUpdate += Overlap;
                On.RoR2.Projectile.ProjectileImpactExplosion.Detonate += Detonate;
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Swallows exceptions so a cosmetic failure never stops the native game path it wraps;
        /// only the first failure is logged.
        /// </summary>
        private static void Cosmetic(Action action) { try { action(); } catch (Exception e) { if (!warned) { warned = true; Debug.LogError("MERCENARY_NATIVE_VFX_FALLBACK " + e); } } }

        /// <summary>
        /// Walks the type and its base types up to object and collects every declared GameObject
        /// field, instance or static, public or not. The result is cached per type.
        /// </summary>
        private static FieldInfo[] Fields(Type type)
        {
            if (fields.TryGetValue(type, out FieldInfo[] cached)) return cached;
            List<FieldInfo> list = new List<FieldInfo>();
            for (Type current = type; current != null && current != typeof(object); current = current.BaseType)
                foreach (FieldInfo field in current.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static))
                    if (field.FieldType == typeof(GameObject)) list.Add(field);
            cached = list.ToArray();
            fields.Add(type, cached);
            return cached;
        }

        /// <summary>
        /// Sorts GameObject fields by their lowercased name. Names containing "instance" are
        /// skipped. Names with both "projectile" and "prefab" register the prefab's catalog index
        /// and are not returned. Names with "effect", "dashprefab" or "blinkprefab" are returned
        /// and remembered as known effects. For example, hitEffectPrefab is returned and
        /// projectilePrefab is registered, while swingEffectInstance is skipped. Null or destroyed
        /// values are ignored.
        /// </summary>
        private static HashSet<GameObject> Effects(object source)
        {
            HashSet<GameObject> result = new HashSet<GameObject>();
            if (source == null) return result;
            foreach (FieldInfo field in Fields(source.GetType()))
            {
                string name = field.Name.ToLowerInvariant();
                if (name.Contains("instance")) continue;
                if (!(field.GetValue(field.IsStatic ? null : source) is GameObject effect) || !effect) continue;
                if (name.Contains("projectile") && name.Contains("prefab"))
                {
                    ProjectileController projectile = effect.GetComponent<ProjectileController>();
                    if (projectile && projectile.catalogIndex >= 0) projectileTypes.Add(projectile.catalogIndex);
                    continue;
                }
                if (name.Contains("effect") || name.Contains("dashprefab") || name.Contains("blinkprefab"))
                {
                    result.Add(effect);
                    knownEffects.Add(effect);
                }
            }
            return result;
        }

        /// <summary>
        /// Resolves the presentation of the projectile's owner; a component without a
        /// ProjectileController gives null.
        /// </summary>
        private static NativeSkinPresentation Owner(Component c)
        {
            ProjectileController pc = c ? c.GetComponent<ProjectileController>() : null;
            return pc ? MercenaryPresentation.Find(pc.owner) : null;
        }

        /// <summary>
        /// Clears current before setup, so a null owner or a failed setup runs the native call with
        /// no context instead of the outer one. After the native call, it tints effect instances
        /// the source now holds. The previous context comes back even if the native call throws.
        /// </summary>
        private static void Within(NativeSkinPresentation owner, object source, Action native)
        {
            Context previous = current;
            current = null;
            Cosmetic(() => { if (owner && owner.Id != null) { Effects(source); current = new Context { Owner = owner, Source = source }; } });
            try { native(); }
            finally
            {
                Cosmetic(() => { if (current != null) StyleStateInstances(current); });
                current = previous;
            }
        }

        /// <summary>
        /// Only states whose type lies under EntityStates.Merc. get an owner and source. Any other
        /// state runs with no context at all.
        /// </summary>
        private static void State(EntityStateMachine machine, EntityState state, Action native)
        {
            bool mercenary = state != null && (state.GetType().FullName ?? "").StartsWith("EntityStates.Merc.", StringComparison.Ordinal);
            Within(mercenary ? MercenaryPresentation.Find(machine.gameObject) : null, mercenary ? state : null, native);
        }

        /// <summary>
        /// SetState styles against the incoming state, while the update hooks use the state already
        /// running.
        /// </summary>
        private static void SetState(On.RoR2.EntityStateMachine.orig_SetState orig, EntityStateMachine self, EntityState state) { State(self, state, () => orig(self, state)); }
        private static void Update(On.RoR2.EntityStateMachine.orig_ManagedUpdate orig, EntityStateMachine self) { State(self, self.state, () => orig(self)); }
        private static void Fixed(On.RoR2.EntityStateMachine.orig_ManagedFixedUpdate orig, EntityStateMachine self, float dt) { State(self, self.state, () => orig(self, dt)); }

        /// <summary>
        /// Tints only instance fields whose names contain "effectInstance" in any case. The scene
        /// check limits this to objects in a loaded scene.
        /// </summary>
        private static void StyleStateInstances(Context context)
        {
            if (!context.Owner || context.Source == null) return;
            foreach (FieldInfo field in Fields(context.Source.GetType()))
            {
                if (field.IsStatic || field.Name.IndexOf("effectInstance", StringComparison.OrdinalIgnoreCase) < 0) continue;
                if (field.GetValue(context.Source) is GameObject instance && instance && instance.scene.IsValid()) MercenaryTint.Apply(instance, context.Owner);
            }
        }

        /// <summary>
        /// The owner comes first from the running context, when the prefab is one of its source's
        /// effect fields. Otherwise it comes from data.rootObject, when the prefab is a known
        /// effect. An unowned instance has any tint restored, since pooled objects are reused and a
        /// tint could carry over from an earlier owner.
        /// </summary>
        private static void Style(GameObject prefab, EffectManagerHelper result, EffectData data = null)
        {
            Cosmetic(() =>
            {
                if (!result || !prefab) return;
                NativeSkinPresentation owner = null;
                if (current != null && Effects(current.Source).Contains(prefab)) owner = current.Owner;
                if (!owner && data != null && knownEffects.Contains(prefab)) owner = MercenaryPresentation.Find(data.rootObject);
                if (owner) MercenaryTint.Apply(result.gameObject, owner);
                else { MercenaryTint restored = result.GetComponent<MercenaryTint>(); if (restored) restored.Restore(); }
            });
        }

        /// <summary>
        /// Only the EffectData overload passes data, so only it can fall back to rootObject.
        /// </summary>
        private static EffectManagerHelper PoolPose(On.RoR2.EffectManager.orig_GetAndActivatePooledEffect_GameObject_Vector3_Quaternion orig, GameObject prefab, Vector3 pos, Quaternion rot) { EffectManagerHelper r = orig(prefab, pos, rot); Style(prefab, r); return r; }
        private static EffectManagerHelper PoolData(On.RoR2.EffectManager.orig_GetAndActivatePooledEffect_GameObject_EffectData orig, GameObject prefab, EffectData data) { EffectManagerHelper r = orig(prefab, data); Style(prefab, r, data); return r; }
        private static EffectManagerHelper PoolParent(On.RoR2.EffectManager.orig_GetAndActivatePooledEffect_GameObject_Transform_bool orig, GameObject prefab, Transform parent, bool world) { EffectManagerHelper r = orig(prefab, parent, world); Style(prefab, r); return r; }
        private static EffectManagerHelper PoolPoseParent(On.RoR2.EffectManager.orig_GetAndActivatePooledEffect_GameObject_Vector3_Quaternion_Transform orig, GameObject prefab, Vector3 pos, Quaternion rot, Transform parent) { EffectManagerHelper r = orig(prefab, pos, rot, parent); Style(prefab, r); return r; }

        /// <summary>
        /// Binds only projectiles whose catalog index was registered through Effects and that have
        /// an owning presentation. An existing visual component is reused. Running after both Start
        /// and SetOwner rebinds when the owner changes.
        /// </summary>
        private static void BindProjectile(ProjectileController self)
        {
            Cosmetic(() => { if (self && projectileTypes.Contains(self.catalogIndex) && Owner(self)) (self.GetComponent<MercenaryProjectileVisual>() ?? self.gameObject.AddComponent<MercenaryProjectileVisual>()).Bind(self, Owner(self)); });
        }

        private static void ProjectileStart(On.RoR2.Projectile.ProjectileController.orig_Start orig, ProjectileController self) { orig(self); BindProjectile(self); }
        private static void ProjectileOwner(On.RoR2.Projectile.ProjectileController.orig_SetOwner orig, ProjectileController self, GameObject owner) { orig(self, owner); BindProjectile(self); }

        /// <summary>
        /// The projectile component itself is the source, so its own effect fields decide which
        /// spawned prefabs are tinted.
        /// </summary>
        private static void Overlap(On.RoR2.Projectile.ProjectileOverlapAttack.orig_FixedUpdate orig, ProjectileOverlapAttack self)
        {
            ProjectileController controller = self.GetComponent<ProjectileController>();
            Within(controller && projectileTypes.Contains(controller.catalogIndex) ? Owner(self) : null, self, () => orig(self));
        }

        private static void Detonate(On.RoR2.Projectile.ProjectileImpactExplosion.orig_Detonate orig, ProjectileImpactExplosion self)
        {
            ProjectileController controller = self.GetComponent<ProjectileController>();
            Within(controller && projectileTypes.Contains(controller.catalogIndex) ? Owner(self) : null, self, () => orig(self));
        }

        /// <summary>
        /// Within takes an Action, so the native return value is captured through the closure.
        /// </summary>
        private static bool MeleeFire(On.RoR2.OverlapAttack.orig_Fire orig, OverlapAttack self, List<HurtBox> hits)
        {
            bool result = false;
            Within(MercenaryPresentation.Find(self.attacker), self, () => result = orig(self, hits));
            return result;
        }

        /// <summary>
        /// Returns Forward unless an owned OverlapAttack is running and the target is a hurt box
        /// whose surface impact sound string equals name; only then does the owner decide.
        /// </summary>
        internal static NativeSoundDecision SurfaceHit(string name, GameObject target)
        {
            if (current == null || !(current.Source is OverlapAttack) || !current.Owner || !target) return NativeSoundDecision.Forward;
            SurfaceDefProvider provider = target.GetComponent<SurfaceDefProvider>();
            if (!target.GetComponent<HurtBox>() || !provider || !provider.surfaceDef || provider.surfaceDef.impactSoundString != name) return NativeSoundDecision.Forward;
            return current.Owner.TryReplaceNative("MERCENARY_OWNED_IMPACT");
        }

        /// <summary>
        /// Runs after the native reset. The owner set by SpawnSound wins. Otherwise a known prefab
        /// falls back first to rootObject and then to the pending list. Unowned effects have any
        /// earlier tint restored.
        /// </summary>
        private static void EffectReset(On.RoR2.EffectComponent.orig_Reset orig, EffectComponent self)
        {
            orig(self);
            Cosmetic(() =>
            {
                NativeSkinPresentation owner = spawnOwner;
                EffectDef def = EffectCatalog.GetEffectDef(self.effectIndex);
                if (!owner && def != null && knownEffects.Contains(def.prefab))
                {
                    owner = MercenaryPresentation.Find(self.effectData?.rootObject);
                    if (!owner) owner = PendingOwner(self.effectIndex, self.effectData);
                }
                if (owner) MercenaryTint.Apply(self.gameObject, owner);
                else { MercenaryTint restored = self.GetComponent<MercenaryTint>(); if (restored) restored.Restore(); }
            });
        }

        /// <summary>
        /// Clears the scope and owner before resolving, so nested spawns never inherit them. The
        /// owner comes from the running context, then rootObject, then the pending list. A scope is
        /// made only for known effect prefabs. A setup failure is logged and the native spawn still
        /// runs.
        /// </summary>
        private static void SpawnSound(On.RoR2.EffectManager.orig_SpawnEffect_EffectIndex_EffectData_bool orig, EffectIndex index, EffectData data, bool transmit)
        {
            SoundScope previous = soundScope;
            NativeSkinPresentation previousOwner = spawnOwner;
            soundScope = null; spawnOwner = null;
            try
            {
                EffectDef def = EffectCatalog.GetEffectDef(index);
                NativeSkinPresentation owner = current?.Owner;
                if (!owner && data != null) owner = MercenaryPresentation.Find(data.rootObject);
                if (!owner) owner = PendingOwner(index, data);
                if (owner && def != null && knownEffects.Contains(def.prefab))
                {
                    spawnOwner = owner; Remember(index, data, owner);
                    // A missing sound name or a negative network index gives 0, which PointSound
                    // never matches.
                    soundScope = new SoundScope { Owner = owner, Expected = string.IsNullOrEmpty(def.spawnSoundEventName) ? 0 : AkSoundEngine.GetIDFromString(def.spawnSoundEventName), Network = data == null || (int)data.networkSoundEventIndex < 0 ? 0 : NetworkSoundEventCatalog.GetAkIdFromNetworkSoundEventIndex(data.networkSoundEventIndex) };
                }
            }
            catch (Exception e) { Debug.LogError("MERCENARY_IMPACT_SCOPE_FALLBACK " + e.Message); }
            try { orig(index, data, transmit); }
            finally { soundScope = previous; spawnOwner = previousOwner; }
        }

        /// <summary>
        /// A sound matches when its ID equals the scope's spawn or network ID. The first match asks
        /// the owner whether to replace the sound. While suppressed, this and any later match
        /// return the replacement's playing ID instead of playing natively. Errors fall back to
        /// native playback.
        /// </summary>
        private static uint PointSound(On.RoR2.Audio.PointSoundManager.orig_EmitSoundLocal_AkEventIdArg_Vector3 orig, AkEventIdArg id, Vector3 position)
        {
            SoundScope scope = soundScope;
            if (scope != null && (uint)id != 0 && (scope.Expected == (uint)id || scope.Network == (uint)id))
            {
                try
                {
                    if (!scope.Consumed)
                    {
                        scope.Consumed = true;
                        scope.Decision = scope.Owner.TryReplaceNative("MERCENARY_OWNED_IMPACT");
                    }
                    if (scope.Decision.SuppressNative) return scope.Decision.PlayingId;
                }
                catch (Exception e) { Debug.LogError("MERCENARY_IMPACT_AUDIO_FALLBACK " + e.Message); }
            }
            return orig(id, position);
        }

        /// <summary>
        /// Guarded so that repeat calls do nothing. Resetting the thread-static fields affects only
        /// the calling thread.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            On.RoR2.EffectManager.SpawnEffect_EffectIndex_EffectData_bool -= SpawnSound;
            On.RoR2.Audio.PointSoundManager.EmitSoundLocal_AkEventIdArg_Vector3 -= PointSound;
            On.RoR2.EffectComponent.Reset -= EffectReset;
            On.RoR2.OverlapAttack.Fire -= MeleeFire;
            On.RoR2.EntityStateMachine.SetState -= SetState;
            On.RoR2.EntityStateMachine.ManagedUpdate -= Update;
            On.RoR2.EntityStateMachine.ManagedFixedUpdate -= Fixed;
            On.RoR2.EffectManager.GetAndActivatePooledEffect_GameObject_Vector3_Quaternion -= PoolPose;
            On.RoR2.EffectManager.GetAndActivatePooledEffect_GameObject_EffectData -= PoolData;
            On.RoR2.EffectManager.GetAndActivatePooledEffect_GameObject_Transform_bool -= PoolParent;
            On.RoR2.EffectManager.GetAndActivatePooledEffect_GameObject_Vector3_Quaternion_Transform -= PoolPoseParent;
            On.RoR2.Projectile.ProjectileController.Start -= ProjectileStart;
            On.RoR2.Projectile.ProjectileController.SetOwner -= ProjectileOwner;
            On.RoR2.Projectile.ProjectileOverlapAttack.FixedUpdate -= Overlap;
            On.RoR2.Projectile.ProjectileImpactExplosion.Detonate -= Detonate;
            MercenaryTint.RestoreAll();
            pending.Clear();
            spawnOwner = null; soundScope = null; knownEffects.Clear(); projectileTypes.Clear(); fields.Clear(); current = null;
        }
    }

    /// <summary>
    /// Tints a projectile's ghost for a bound owner. The tint is restored when the owner is
    /// destroyed, when its Id changes, or when this component is disabled.
    /// </summary>
    public sealed class MercenaryProjectileVisual : MonoBehaviour
    {
        private ProjectileController projectile;
        private NativeSkinPresentation owner;
        private MercenaryTint tint;
        private string id;
        /// <summary>
        /// Restores any earlier tint before rebinding so the new owner applies afresh. It also
        /// records the owner's Id at the time of binding.
        /// </summary>
        internal void Bind(ProjectileController p, NativeSkinPresentation o)
        {
            if (tint) tint.Restore();
            tint = null; projectile = p; owner = o; id = o.Id;
        }
        /// <summary>
        /// The ghost may appear after binding, so each frame checks again; once a tint exists, it
        /// is not applied a second time.
        /// </summary>
        private void LateUpdate()
        {
            if (!owner || owner.Id != id) { if (tint) tint.Restore(); return; }
            if (projectile && projectile.ghost && !tint) tint = MercenaryTint.Apply(projectile.ghost.gameObject, owner);
        }
        private void OnDisable() { if (tint) tint.Restore(); tint = null; }
    }
}
