// The start: does the host's part (builds the game's stand-in content, creates the plug-in as BepInEx's
// chainloader does, runs the game's loading), then plays each job once as a player would and prints
// what the game ended up using.
using EntityStates;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Projectile;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SnowLeopardEngineer.Example
{
    public static class Host
    {
        public static Language Language { get; private set; }

        /// <summary>The host's part, once a run: the plug-in's state is static.</summary>
        public static void Load()
        {
            // A second call returns here, so the plug-in component is added and content packs are
            // loaded only once per process.
            if (Language != null)
                return;
            StandInContent.Build();
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            manager.AddComponent<SnowLeopardEngineerPlugin>();
            PlayerLoop.RunFrame();
            // LoadContentPacks gathers providers through collectContentPackProviders, so only
            // providers registered by now are loaded. MakeAvailable then runs the callbacks queued
            // with BodyCatalog.availability.CallWhenAvailable, and later callers run at once.
            ContentManager.LoadContentPacks();
            BodyCatalog.availability.MakeAvailable();
            // The Language is made after the catalog is available. A token that no one sets reads
            // back as the token itself, since GetLocalizedStringByToken falls back to it.
            Language = new Language();
            Language.LoadStrings();
        }

        public static SkinDef Skin(string bodyName, string skinName) =>
            BodyCatalog.GetBodySkins(BodyCatalog.FindBodyIndex(bodyName)).FirstOrDefault(s => s.name == skinName);

        /// <summary>
        /// The skin's position in the body's list is its skin index. A name that matches no skin
        /// gives -1, which ApplySkin uses as an array index, so it throws.
        /// </summary>
        public static GameObject Engineer(string skinName) =>
            BodySpawner.SpawnBody("EngiBody", Array.IndexOf(BodyCatalog.GetBodySkins(BodyCatalog.FindBodyIndex("EngiBody")), Skin("EngiBody", skinName)));

        public static GameObject Model(GameObject body) => body.GetComponent<ModelLocator>().modelTransform.gameObject;

        /// <summary>Runs the states one after another on the body's state machine, a frame each; returns what they spawned.</summary>
        public static List<GameObject> Run(GameObject body, params EntityState[] states)
        {
            int before = EffectManager.spawned.Count;
            EntityStateMachine machine = body.GetComponent<EntityStateMachine>();
            foreach (EntityState state in states)
            {
                // SetState runs the previous state's OnExit and then this state's OnEnter at once,
                // so OnEnter effects are listed before the frame runs.
                machine.SetState(state);
                PlayerLoop.RunFrame();
            }
            // A bare state replaces the last one so that its OnExit runs too. The laser cutters
            // destroy their beam there.
            machine.SetState(new EntityState());
            // Spawn order is kept. For FireBeam with all three prefabs set, [0] is the muzzle
            // flash, [1] the laser and [2] the impact. A null prefab spawns nothing and shifts the
            // later ones down.
            return EffectManager.spawned.Skip(before).ToList();
        }

        public static GameObject Throw(GameObject owner, string projectileName, int frames = 3)
        {
            // FireProjectile records the owner and the source prefab, which
            // ProjectileController.Start matches against the owner skin's ghost replacements.
            GameObject projectile = ProjectileManager.FireProjectile(StandInContent.Prefab(projectileName), owner);
            // The frames let ProjectileController.Start, which picks the ghost, run before the
            // caller reads it.
            for (int i = 0; i < frames; i++)
                PlayerLoop.RunFrame();
            return projectile;
        }

        public static float Hue(Color color)
        {
            // Hue runs from 0 to 1: pure red gives 0, pure green about 0.33 and pure blue about
            // 0.67.
            Color.RGBToHSV(color, out float hue, out _, out _);
            return hue;
        }

        public static string Describe(IEnumerable<GameObject> effects) =>
            string.Join(", ", effects.Select(e => $"{e.name} (hue {Hue(e.GetComponentsInChildren<Renderer>(true)[0].sharedMaterial.GetColor("_TintColor")):F2})"));
    }

    public static class Program
    {
        public static void Main()
        {
            Host.Load();
            Console.WriteLine("== Load");
            // An unset token prints as itself, so this shows whether the Snep name text reached
            // the Language.
            Console.WriteLine("LANRODOR_SKIN_SNEP_NAME: " + Host.Language.GetLocalizedStringByToken("LANRODOR_SKIN_SNEP_NAME"));
            // Fixed renderer slots: [4] of the Snep skin and [0] of the CrystalTurret skin must
            // exist, and a missing skin throws on null.
            foreach (Material material in new[] { Host.Skin("EngiBody", "Snep").rendererInfos[4].defaultMaterial, Host.Skin("EngiTurretBody", "CrystalTurret").rendererInfos[0].defaultMaterial })
                Console.WriteLine($"bundle material {material.name}: shader {material.shader.name}");

            Console.WriteLine("== Skins");
            foreach (string body in new[] { "EngiBody", "EngiTurretBody", "EngiWalkerTurretBody" })
                Console.WriteLine(body + " skins: " + string.Join(", ", BodyCatalog.GetBodySkins(BodyCatalog.FindBodyIndex(body)).Select(s => $"{s.name} (\"{Host.Language.GetLocalizedStringByToken(s.nameToken)}\")")));
            GameObject snep = Host.Engineer("Snep"), stock = Host.Engineer("skinEngiDefault");
            // Renderer [4] in GetComponentsInChildren order, inactive ones included, is taken as
            // the body's skinned mesh. PrintDynamicBones uses the same slot.
            var snepBody = (SkinnedMeshRenderer)Host.Model(snep).GetComponentsInChildren<Renderer>(true)[4];
            Console.WriteLine($"Snep Engineer's body renderer {snepBody.name}: mesh {snepBody.sharedMesh.name}, material {snepBody.sharedMaterial.name}");
            var turrets = new Dictionary<GameObject, (GameObject turret, GameObject walker)>();
            foreach (GameObject engineer in new[] { snep, stock })
            {
                // SpawnMinion takes the minion skin from the owner skin's minionSkinReplacements.
                // With no match the lookup gives -1, and Math.Max turns it into 0, the minion's
                // first skin.
                turrets[engineer] = (BodySpawner.SpawnMinion(engineer, "EngiTurretBody"), BodySpawner.SpawnMinion(engineer, "EngiWalkerTurretBody"));
                Console.WriteLine($"{SkinName(engineer)} Engineer's turret wears {SkinName(turrets[engineer].turret)}, its walker turret {SkinName(turrets[engineer].walker)}");
            }

            Console.WriteLine("== Dynamic bones");
            PrintDynamicBones(snep, "after Snep");
            // Index 1 is taken to be Snep. Swapping to skin 0 and back shows the bone setup after
            // a round trip and leaves snep in Snep for the later sections.
            Host.Model(snep).GetComponent<ModelSkinController>().ApplySkin(0);
            PrintDynamicBones(snep, "after the default skin");
            Host.Model(snep).GetComponent<ModelSkinController>().ApplySkin(1);

            Console.WriteLine("== Blue effects");
            foreach (ContentPack pack in ContentManager.loadedContentPacks)
                Console.WriteLine($"content pack {pack.identifier}: {pack.effectDefs.Count} EffectDefs");
            foreach (GameObject engineer in new[] { snep, stock })
            {
                Console.WriteLine($"{SkinName(engineer)} turret gauss shot: " + Host.Describe(Host.Run(turrets[engineer].turret, new EntityStates.EngiTurret.EngiTurretWeapon.FireGauss())));
                List<GameObject> beam = Host.Run(turrets[engineer].walker, new EntityStates.EngiTurret.EngiTurretWeapon.FireBeam());
                // beam[1] is the laser, spawned under the MuzzleLaser child.
                Console.WriteLine($"{SkinName(engineer)} walker turret beam: {Host.Describe(beam)}; the laser sits under {beam[1].transform.parent.name}");
            }
            foreach (CharacterModel.RendererInfo jet in Host.Skin("EngiBody", "Snep").rendererInfos.Where(i => i.renderer is ParticleSystemRenderer))
                Console.WriteLine($"Snep jet {jet.renderer.name}: material {jet.defaultMaterial.name} (hue {Host.Hue(jet.defaultMaterial.GetColor("_TintColor")):F2})");

            Console.WriteLine("== Laser cutter, mines and shield");
            foreach (GameObject engineer in new[] { snep, stock })
            {
                Console.WriteLine($"{SkinName(engineer)} laser cutter: " + Host.Describe(Host.Run(engineer, new EntityStates.Engi.EngiWeapon.EnterEngiLaserCutter(),
                    new EntityStates.Engi.EngiWeapon.EngiLaserCutter(), new EntityStates.Engi.EngiWeapon.EngiLaserCutter2(), new EntityStates.Engi.EngiWeapon.EngiLaserCutter3())));
                // Run drives the thrown projectile's own EntityStateMachine, so Detonate spawns
                // whatever explosionEffectPrefab holds at that moment.
                Console.WriteLine($"{SkinName(engineer)} mine: " + Host.Describe(Host.Run(Host.Throw(engineer, "EngiMine"), new EntityStates.Engi.Mine.Detonate())));
                Console.WriteLine($"{SkinName(engineer)} spider mine: " + Host.Describe(Host.Run(Host.Throw(engineer, "SpiderMine"), new EntityStates.Engi.SpiderMine.Detonate())));
                int before = EffectManager.spawned.Count;
                GameObject shield = Host.Throw(engineer, "EngiBubbleShield");
                shield.GetComponent<EntityStateMachine>().SetState(new EntityStates.Engi.EngiBubbleShield.Deployed());
                // Deployed leaves its state once its step count reaches lifetimeSteps (3) and
                // spawns the end effect in OnExit. The count is taken by hand because no Run is
                // involved.
                for (int i = 0; i < EntityStates.Engi.EngiBubbleShield.Deployed.lifetimeSteps; i++)
                    PlayerLoop.RunFrame();
                Console.WriteLine($"{SkinName(engineer)} bubble shield end: " + Host.Describe(EffectManager.spawned.Skip(before)));
            }

            Console.WriteLine("== Projectiles");
            foreach (GameObject engineer in new[] { snep, stock })
            {
                foreach (string name in new[] { "EngiGrenadeProjectile", "EngiHarpoon", "EngiMine" })
                {
                    GameObject projectile = Host.Throw(engineer, name);
                    // ghost stays null when Start chose no prefab, and the next line then throws.
                    GameObject ghost = projectile.GetComponent<ProjectileController>().ghost;
                    string meshes = string.Join(", ", ghost.GetComponentsInChildren<MeshFilter>(true).Select(f =>
                    {
                        Material material = f.GetComponent<Renderer>().sharedMaterial;
                        return $"{f.sharedMesh.name}{(f.GetComponent<Renderer>().enabled ? "" : " (off)")} _EmColor hue {Host.Hue(material.GetColor("_EmColor")):F2}";
                    }));
                    Console.WriteLine($"{SkinName(engineer)} {name}: ghost {ghost.name} [{meshes}]; explosion field {projectile.GetComponent<ProjectileImpactExplosion>().explosionEffect.name}");
                }
            }
            // A null owner has no skin, so ProjectileController keeps its own ghostPrefab.
            GameObject ownerless = Host.Throw(null, "EngiGrenadeProjectile", 120);
            // The component is looked up by type name. If it is absent the cast gives null, and
            // reading enabled throws.
            Console.WriteLine($"ownerless grenade after 120 frames: ghost {ownerless.GetComponent<ProjectileController>().ghost.name}; explosion field {ownerless.GetComponent<ProjectileImpactExplosion>().explosionEffect.name}; SnowLeopardProjectile enabled: {((Behaviour)ownerless.GetComponent("SnowLeopardProjectile")).enabled}");
        }

        /// <summary>
        /// Throws when no skin has been applied to the body's model, since the catalog then returns
        /// null.
        /// </summary>
        private static string SkinName(GameObject body) => SkinCatalog.FindCurrentSkinDefForBodyInstance(body).name;

        private static void PrintDynamicBones(GameObject engineer, string when)
        {
            GameObject model = Host.Model(engineer);
            // m_Root must be set on each DynamicBone, or the line below throws.
            foreach (DynamicBone part in model.GetComponentsInChildren<DynamicBone>(true))
            {
                Console.WriteLine($"{when}: part {part.name} under {part.transform.parent.name}: root {part.m_Root.name}, damping {part.m_Damping}, elasticity {part.m_Elasticity}, " +
                    $"stiffness {part.m_Stiffness}, inert {part.m_Inert}, radius {part.m_Radius}, colliders on {string.Join(", ", part.m_Colliders.Select(c => c.name))}");
            }
            var body = (SkinnedMeshRenderer)model.GetComponentsInChildren<Renderer>(true)[4];
            Transform[] bones = body.bones;
            // Only the slots that exist are printed: with 183 bones, 64 and 182 show, while 184
            // and 186 are skipped.
            string inserted = string.Join(", ", new[] { 64, 182, 184, 186 }.Where(i => i < bones.Length).Select(i => $"[{i}] {bones[i].name}"));
            Console.WriteLine($"{when}: {model.GetComponentsInChildren<DynamicBoneCollider>(true).Length} colliders on the model, body renderer has {bones.Length} bones: {inserted}");
        }
    }
}
