// Stand-in for the game's entity states: EntityStateMachine (hooked SetState, ManagedUpdate and
// ManagedFixedUpdate, run every frame), EntityState, and the Mercenary's states with the static sound
// and effect fields that the plug-ins read by name. Only the three states that the host plays act,
// in the plainest way: the second ground slash, the evis throw and the focused-assault wind-up.
using EntityStates;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace RoR2
{
    public sealed class EntityStateMachine : MonoBehaviour
    {
        public string customName;

        public EntityState state { get; private set; }

        public void SetState(EntityState newState)
        {
            On.RoR2.EntityStateMachine.SetStateHooks.Chain((self, next) =>
            {
                self.state?.OnExit();
                self.state = next;
                next.outer = self;
                next.OnEnter();
            })(this, newState);
        }

        public void ManagedUpdate()
        {
            On.RoR2.EntityStateMachine.ManagedUpdateHooks.Chain(self => self.state?.Update())(this);
        }

        public void ManagedFixedUpdate(float deltaTime)
        {
            On.RoR2.EntityStateMachine.ManagedFixedUpdateHooks.Chain((self, dt) => self.state?.FixedUpdate())(this, deltaTime);
        }

        private void Awake()
        {
            // In this stub every machine enters Idle on Awake. The game's machine starts in the
            // state type it is configured with.
            SetState(new EntityStates.Idle());
        }

        private void Update()
        {
            ManagedUpdate();
        }

        private void FixedUpdate()
        {
            ManagedFixedUpdate(Time.fixedDeltaTime);
        }
    }
}

namespace EntityStates
{
    public class EntityState
    {
        public EntityStateMachine outer;
        protected float fixedAge;

        public GameObject gameObject => outer.gameObject;

        protected CharacterBody characterBody => outer.GetComponent<CharacterBody>();

        public virtual void OnEnter()
        {
        }

        public virtual void OnExit()
        {
        }

        public virtual void Update()
        {
        }

        public virtual void FixedUpdate()
        {
            fixedAge += Time.fixedDeltaTime;
        }

        /// <summary>
        /// Returns the machine to Idle once the state has lasted its duration.
        /// </summary>
        protected void EndAfter(float duration)
        {
            if (fixedAge >= duration && outer.state == this) outer.SetState(new Idle());
        }
    }

    public sealed class Idle : EntityState
    {
    }
}

namespace EntityStates.Merc
{
    public class GroundLight : EntityState
    {
        public static string comboAttackSoundString = "Play_merc_sword_swing";
        public static string finisherAttackSoundString = "Play_merc_sword_finisher";
        public static string hitSoundString = "Play_merc_sword_hit";
    }

    public class WhirlwindBase : EntityState
    {
        public static string attackSoundString = "Play_merc_whirlwind";
        public static string hitSoundString = "Play_merc_sword_hit";
    }

    public class Uppercut : EntityState
    {
        public static string attackSoundString = "Play_merc_uppercut";
        public static string hitSoundString = "Play_merc_sword_hit";
        public static string enterSoundString = "Play_merc_uppercut_enter";
    }

    public class Assaulter : EntityState
    {
        public static string beginSoundString = "Play_merc_dash_begin";
        public static string endSoundString = "Play_merc_dash_end";
    }

    public class Assaulter2 : EntityState
    {
        public static string endSoundString = "Play_merc_assault_end";
    }

    public class PrepAssaulter2 : EntityState
    {
        public static string enterSoundString = "Play_merc_assault_prep";
    }

    public class EvisDash : EntityState
    {
        public static string beginSoundString = "Play_merc_evis_dash_begin";
        public static string endSoundString = "Play_merc_evis_dash_end";
    }

    public class Evis : EntityState
    {
        public static string slashSoundString = "Play_merc_evis_slash";
        public static string impactSoundString = "Play_merc_sword_hit";
        public static string dashSoundString = "Play_merc_evis_dash";
        public static string beginSoundString = "Play_merc_evis_begin";
        public static string endSoundString = "Play_merc_evis_end";
    }

    /// <summary>
    /// Keeps the hologram effect on the body from OnEnter until OnExit.
    /// </summary>
    public class FocusedAssaultPrep : EntityState
    {
        public static GameObject chargeEffectPrefab;
        private GameObject chargeEffectInstance;

        public override void OnEnter()
        {
            chargeEffectInstance = Object.Instantiate(chargeEffectPrefab);
            chargeEffectInstance.transform.SetParent(outer.transform, false);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            EndAfter(.3f);
        }

        public override void OnExit()
        {
            Object.Destroy(chargeEffectInstance);
        }
    }
}

namespace EntityStates.Merc.Weapon
{
    /// <summary>
    /// Plays the swing sound, shows the swing effect and fires a melee attack that carries the hit
    /// effect.
    /// </summary>
    public class GroundLight2 : EntityState
    {
        public static string slash1Sound = "Play_merc_sword_swing";
        public static string slash3Sound = "Play_merc_sword_finisher";
        public static GameObject swingEffectPrefab;
        public static GameObject hitEffectPrefab;

        public override void OnEnter()
        {
            Util.PlayAttackSpeedSound(slash1Sound, gameObject, characterBody.attackSpeed);
            EffectManager.GetAndActivatePooledEffect(swingEffectPrefab, outer.transform, true);
            // The stub fires one overlap attack on entry and none afterwards. The game's slash
            // fires its attack over the course of its swing.
            new OverlapAttack { attacker = gameObject, hitEffectPrefab = hitEffectPrefab }.Fire();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            EndAfter(.3f);
        }
    }

    /// <summary>
    /// Throws the evis projectile forward with its body as owner.
    /// </summary>
    public class ThrowEvisProjectile : EntityState
    {
        public static string attackSoundString = "Play_merc_evis_throw";
        public static GameObject projectilePrefab;

        public override void OnEnter()
        {
            Util.PlaySound(attackSoundString, gameObject);
            var projectile = Object.Instantiate(projectilePrefab).GetComponent<ProjectileController>();
            projectile.transform.position = characterBody.corePosition;
            // The stub uses a fixed velocity along world +Z, ignoring aim. The game's throw fires
            // toward the aim direction through the projectile manager.
            projectile.velocity = new Vector3(0, 0, 10);
            projectile.SetOwner(gameObject);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            EndAfter(.2f);
        }
    }
}
