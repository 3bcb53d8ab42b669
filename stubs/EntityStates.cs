// Stand-in for the game's entity states that the plug-in hooks. Each spawns the effect prefab that its
// field holds at that moment, as the game does, so that what a hook swapped in is what shows. The
// hooked methods are kept out of line so that their detours always run.
using System.Runtime.CompilerServices;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace EntityStates
{
    public class EntityState
    {
        public EntityStateMachine outer;

        public virtual void OnEnter()
        {
        }

        public virtual void FixedUpdate()
        {
        }

        public virtual void Update()
        {
        }

        public virtual void OnExit()
        {
        }

        /// <summary>The transform of that name in the body's model, from its child locator.</summary>
        protected Transform FindModelChild(string childName)
        {
            Transform model = outer.GetComponent<ModelLocator>()?.modelTransform;
            ChildLocator locator = model ? model.GetComponent<ChildLocator>() : null;
            return locator ? locator.FindChild(childName) : null;
        }

        protected static GameObject SpawnEffect(GameObject prefab, Transform parent = null) => EffectManager.SpawnEffect(prefab, parent);
    }

    /// <summary>A prefab a state holds either directly or by its address.</summary>
    public class EntityStateGameObject
    {
        public AssetReferenceGameObject addressableReference;

        public EntityStateGameObject(string address) => addressableReference = new AssetReferenceGameObject(address);

        public GameObject directReference { get; private set; }

        public GameObject gameObject => directReference
            ? directReference
            : addressableReference != null && addressableReference.RuntimeKeyIsValid() ? Addressables.LoadAssetAsync<GameObject>(addressableReference.RuntimeKey).WaitForCompletion() : null;

        public void SetDirectRef(GameObject value, bool clearAddressableReference)
        {
            directReference = value;
            if (clearAddressableReference)
                addressableReference = null;
        }
    }
}

namespace EntityStates.EngiTurret.EngiTurretWeapon
{
    public class FireGauss : EntityState
    {
        public static GameObject effectPrefab;
        public static GameObject hitEffectPrefab;
        public static GameObject tracerEffectPrefab;

        /// <summary>One shot: the muzzle flash at the muzzle, the tracer and the impact.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            Transform muzzle = FindModelChild("Muzzle");
            SpawnEffect(effectPrefab, muzzle);
            SpawnEffect(tracerEffectPrefab, muzzle);
            SpawnEffect(hitEffectPrefab);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void FixedUpdate()
        {
        }
    }

    public class FireBeam : EntityState
    {
        public GameObject effectPrefab = StandInContent.Prefab("MuzzleflashEngiTurret");
        public GameObject hitEffectPrefab = StandInContent.Prefab("ImpactEngiTurret");
        public GameObject laserPrefab = StandInContent.Prefab("LaserEngiTurret");
        public string muzzleString = "MuzzleLaser";

        /// <summary>The muzzle flash and the laser at the muzzle that muzzleString names, and the impact.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            Transform muzzle = FindModelChild(muzzleString);
            SpawnEffect(effectPrefab, muzzle);
            SpawnEffect(laserPrefab, muzzle);
            SpawnEffect(hitEffectPrefab);
        }
    }
}

namespace EntityStates.Engi.Mine
{
    public class Detonate : EntityState
    {
        public static GameObject explosionEffectPrefab;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter() => SpawnEffect(explosionEffectPrefab);
    }
}

namespace EntityStates.Engi.SpiderMine
{
    public class Detonate : EntityState
    {
        public static GameObject blastEffectPrefab;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter() => SpawnEffect(blastEffectPrefab);
    }
}

namespace EntityStates.Engi.EngiBubbleShield
{
    /// <summary>The shield stands for a few fixed steps, then ends and spawns its end effect.</summary>
    public class Deployed : EntityState
    {
        // One holder, shared by every shield, as the game's state configuration hands out.
        private static readonly EntityStateGameObject sharedDestroyEffect = new EntityStateGameObject(StandInContent.Address("BubbleShieldEndEffect"));
        public static int lifetimeSteps = 3;
        public EntityStateGameObject destroyEffectPrefab = sharedDestroyEffect;
        private int steps;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            steps = 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void FixedUpdate()
        {
            if (++steps >= lifetimeSteps)
                outer.SetState(new EntityState());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnExit() => SpawnEffect(destroyEffectPrefab.gameObject);
    }
}

namespace EntityStates.Engi.EngiWeapon
{
    public class EnterEngiLaserCutter : EntityState
    {
        public static GameObject chargeEffectPrefab;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter() => SpawnEffect(chargeEffectPrefab, FindModelChild("MuzzleCutter"));
    }

    /// <summary>The large beam: the beam on entering, a hit each fixed step, lightning each frame.</summary>
    public class EngiLaserCutter : EntityState
    {
        public static GameObject hitEffectPrefab;
        public EntityStateGameObject beamEffectPrefab = new EntityStateGameObject(StandInContent.Address("LaserCutterBeamLarge"));
        public GameObject lightningEffectPrefab = StandInContent.Prefab("LaserCutterLightningVFX");
        private Transform beam;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter() => beam = SpawnEffect(beamEffectPrefab.gameObject, FindModelChild("MuzzleCutter"))?.transform;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void FixedUpdate() => SpawnEffect(hitEffectPrefab);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Update() => SpawnEffect(lightningEffectPrefab, beam);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnExit() => Object.Destroy(beam ? beam.gameObject : null);
    }

    /// <summary>The medium beam, its hits through a holder of its own.</summary>
    public class EngiLaserCutter2 : EntityState
    {
        public static EntityStateGameObject hitEffectPrefab = new EntityStateGameObject(StandInContent.Address("LaserCutterHitVFX"));
        public GameObject beamEffectPrefab = StandInContent.Prefab("LaserCutterBeamMedium");
        private Transform beam;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter() => beam = SpawnEffect(beamEffectPrefab, FindModelChild("MuzzleCutter"))?.transform;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void FixedUpdate() => SpawnEffect(hitEffectPrefab.gameObject);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Update()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnExit() => Object.Destroy(beam ? beam.gameObject : null);
    }

    /// <summary>The small beam.</summary>
    public class EngiLaserCutter3 : EntityState
    {
        public static GameObject beamEffectPrefab;
        private Transform beam;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter() => beam = SpawnEffect(beamEffectPrefab, FindModelChild("MuzzleCutter"))?.transform;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void FixedUpdate()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Update()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnExit() => Object.Destroy(beam ? beam.gameObject : null);
    }
}
