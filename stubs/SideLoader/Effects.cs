// Stand-in for SideLoader's effect templates: shooter data copied onto the game's ShootProjectile and ShootBlast, and the VFX lookup.
using UnityEngine;

namespace SideLoader
{
    public enum EditBehaviours
    {
        Override,
        Destroy,
    }

    /// <summary>
    /// An effect on a child transform; the mod only passes empty lists of them.
    /// </summary>
    public class SL_EffectTransform
    {
    }

    /// <summary>
    /// The members both shooter templates share.
    /// </summary>
    public abstract class SL_Shooter
    {
        public Effect.SyncTypes SyncType;
        public Shooter.CastPositionType CastPosition;
        public Vector3 LocalPositionAdd;
        public bool NoAim;
        public Shooter.TargetTypes TargetType;
        public string TransformName;
        public int InstantiatedAmount = 1;
        public EditBehaviours EffectBehaviour;

        protected void ApplyShooter(Shooter comp)
        {
            comp.LocalPositionAdd = LocalPositionAdd;
        }
    }

    public class SL_ShootProjectile : SL_Shooter
    {
        public enum ProjectilePrefabs
        {
            SparkBolt,
            None,
        }

        public ProjectilePrefabs BaseProjectile;
        public float Lifespan, LateShootTime;
        public bool Unblockable, EffectsOnlyIfHitCharacter, DisableOnHit, IgnoreShooterCollision;
        public Projectile.EndLifeMode EndMode;
        public ShootProjectile.TargetMode TargetingMode;
        public int TargetCountPerProjectile;
        public float TargetRange;
        public bool AutoTarget;
        public float AutoTargetMaxAngle, AutoTargetRange, ProjectileForce, DefenseLength, DefenseRange;
        public bool TrailEnabled;
        public float TrailTime;
        public Vector2 LightIntensityFade;
        public Vector3 PointOffset, AddDirection, AddRotationForce;
        public float YMagnitudeAffect, YMagnitudeForce, CameraAddYDirection;
        public SL_EffectTransform[] ProjectileEffects;

        /// <summary>
        /// The members the game's ShootProjectile has, and its base projectile from the prefab table.
        /// </summary>
        public void ApplyToComponent(ShootProjectile comp)
        {
            ApplyShooter(comp);
            comp.BaseProjectile = Prefabs.Projectile(BaseProjectile);
            comp.Lifespan = Lifespan;
            comp.ProjectileForce = ProjectileForce;
            comp.TargetRange = TargetRange;
        }
    }

    public class SL_ShootBlast : SL_Shooter
    {
        public enum BlastPrefabs
        {
            None = 0,
            SparkBurst = 63,
        }

        public BlastPrefabs BaseBlast;
        public float Radius, RefreshTime, BlastLifespan;
        public bool Interruptible;
        public int MaxHitTargetCount;
        public bool AffectHitTargetCenter, HitOnShoot, IgnoreShooter, IgnoreStop;
        public float NoTargetForwardMultiplier;
        public bool ParentToShootTransform, UseTargetCharacterPositionType, DontPlayHitSound, FXIsWorld, PlaySounOnRefresh;
        public float DelayFirstShoot;
        public bool PlayFXOnRefresh;
        public SL_EffectTransform[] BlastEffects;

        /// <summary>
        /// The members the game's ShootBlast has, and its base blast from the prefab table.
        /// </summary>
        public void ApplyToComponent(ShootBlast comp)
        {
            ApplyShooter(comp);
            comp.BaseBlast = Prefabs.Blast(BaseBlast);
            comp.BlastLifespan = BlastLifespan;
            comp.IgnoreStop = IgnoreStop;
            comp.ParentToShootTransform = ParentToShootTransform;
        }
    }
}
