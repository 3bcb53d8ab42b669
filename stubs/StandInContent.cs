// Stand-in for the game's content: the Engineer and its two turrets with their models, default skins
// and child locators; the turret, projectile and laser cutter effects, projectiles and ghosts that the
// plug-in names, orange as in the stock look; the shaders; and the states' configured prefabs. Built by
// the host before the plug-in loads. Every prefab is addressable under "RoR2/Base/Engi/<Name>.prefab".
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates.Engi.EngiWeapon;
using EntityStates.EngiTurret.EngiTurretWeapon;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;
using MinMaxGradient = UnityEngine.ParticleSystem.MinMaxGradient;

namespace RoR2
{
    public static class StandInContent
    {
        public const string JetMaterialAddress = "RoR2/Base/Engi/matEngiJet.mat";
        public static readonly Color Orange = new Color(1f, 0.5f, 0.1f);
        public static readonly Color NearWhite = new Color(1f, 0.97f, 0.95f);
        private static readonly Color darkOrange = new Color(0.4f, 0.15f, 0.02f);
        private static readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
        private static Transform prefabRoot;
        private static Shader standard, cloudRemap;
        private static Texture2D remapRamp;

        public static string Address(string name) => "RoR2/Base/Engi/" + name + ".prefab";

        public static GameObject Prefab(string name) => prefabs.TryGetValue(name, out GameObject prefab) ? prefab : null;

        public static void Build()
        {
            var root = new GameObject("Prefabs");
            // The game keeps its prefabs dormant.
            root.SetActive(false);
            prefabRoot = root.transform;
            // Unity has no public constructor for Shader, which it loads from built assets or
            // finds by name; here each shader is made directly from its name and a list of
            // property names and types.
            standard = new Shader("HGStandard", ("_Color", ShaderPropertyType.Color), ("_MainTex", ShaderPropertyType.Texture),
                ("_EmColor", ShaderPropertyType.Color), ("_EmTex", ShaderPropertyType.Texture), ("_EmPower", ShaderPropertyType.Float));
            cloudRemap = new Shader("HGCloudRemap", ("_TintColor", ShaderPropertyType.Color), ("_MainTex", ShaderPropertyType.Texture), ("_RemapTex", ShaderPropertyType.Texture));
            // Unity's Addressables offers no call that registers an asset while running, since its
            // keys resolve through the content catalog built with the game; here each asset is put
            // under its address directly, before the plug-in loads.
            Addressables.AddAsset("RoR2/Base/Shaders/HGStandard.shader", standard);
            remapRamp = new Texture2D(5, 1) { name = "texRampEngi", wrapMode = TextureWrapMode.Clamp };
            remapRamp.SetPixels(new[] { new Color(0f, 0f, 0f, 0f), darkOrange, Orange, new Color(1f, 0.8f, 0.5f), Color.white });

            // Name, particle colour mode, whether it is spawned as an effect, a line, a white core.
            AddEffect("MuzzleflashEngiTurret", ParticleSystemGradientMode.Color, true, false, false);
            AddEffect("TracerEngiTurret", ParticleSystemGradientMode.TwoColors, true, true, false);
            AddEffect("ImpactEngiTurret", ParticleSystemGradientMode.Gradient, true, false, false);
            AddEffect("LaserEngiTurret", ParticleSystemGradientMode.TwoGradients, false, true, false);
            AddEffect("EngiGrenadeExplosion", ParticleSystemGradientMode.Color, true, false, false);
            AddEffect("EngiMineExplosion", ParticleSystemGradientMode.Gradient, true, false, false);
            AddEffect("BubbleShieldEndEffect", ParticleSystemGradientMode.TwoColors, true, false, true);
            AddEffect("EngiHarpoonExplosion", ParticleSystemGradientMode.Color, true, false, false);
            AddEffect("ChargeLaserCutter", ParticleSystemGradientMode.RandomColor, true, false, true);
            foreach (string beam in new[] { "LaserCutterBeamLarge", "LaserCutterBeamMedium", "LaserCutterBeamSmall" })
                AddEffect(beam, ParticleSystemGradientMode.TwoGradients, false, true, true);
            AddEffect("LaserCutterHitVFX", ParticleSystemGradientMode.Gradient, true, false, true);
            AddEffect("LaserCutterLightningVFX", ParticleSystemGradientMode.Color, true, true, true);

            AddGhost("EngiGrenadeGhost", ("Mesh", new Vector3(0.1f, 0.2f, 0.3f)));
            AddGhost("EngiMineGhost", ("Mesh", new Vector3(0.2f, 0.1f, 0.2f)));
            AddGhost("EngiBubbleShieldGhost", ("Dome", new Vector3(0.5f, 0.5f, 0.5f)));
            AddGhost("SpiderMineGhost", ("Body", new Vector3(0.15f, 0.1f, 0.15f)));
            Make("Legs", Prefab("SpiderMineGhost").transform, typeof(SkinnedMeshRenderer)).GetComponent<Renderer>().sharedMaterials = new[] { GhostMaterial() };
            AddGhost("EngiHarpoonGhost", ("Body", new Vector3(0.05f, 0.05f, 0.4f)), ("Fins", new Vector3(0.1f, 0.1f, 0.05f)));
            Make("Trail", Prefab("EngiHarpoonGhost").transform, typeof(TrailRenderer)).GetComponent<TrailRenderer>().colorGradient = OrangeGradient();

            AddProjectile("EngiGrenadeProjectile", "EngiGrenadeGhost", "EngiGrenadeExplosion");
            AddProjectile("EngiMine", "EngiMineGhost", "EngiMineExplosion");
            AddProjectile("EngiBubbleShield", "EngiBubbleShieldGhost", null);
            AddProjectile("SpiderMine", "SpiderMineGhost", null);
            AddProjectile("EngiHarpoon", "EngiHarpoonGhost", "EngiHarpoonExplosion");
            Make("Trail", Prefab("EngiGrenadeProjectile").transform, typeof(TrailRenderer)).GetComponent<TrailRenderer>().colorGradient = OrangeGradient();

            BodyCatalog.SetBodyPrefabs(new[] { BuildEngineer(), BuildTurret("EngiTurretBody", "Muzzle", true), BuildTurret("EngiWalkerTurretBody", "MuzzleLaser", false) });

            // What the game's state configuration hands the states.
            FireGauss.effectPrefab = Prefab("MuzzleflashEngiTurret");
            FireGauss.tracerEffectPrefab = Prefab("TracerEngiTurret");
            FireGauss.hitEffectPrefab = Prefab("ImpactEngiTurret");
            EntityStates.Engi.Mine.Detonate.explosionEffectPrefab = Prefab("EngiMineExplosion");
            EntityStates.Engi.SpiderMine.Detonate.blastEffectPrefab = Prefab("EngiMineExplosion");
            EnterEngiLaserCutter.chargeEffectPrefab = Prefab("ChargeLaserCutter");
            EngiLaserCutter.hitEffectPrefab = Prefab("LaserCutterHitVFX");
            EngiLaserCutter3.beamEffectPrefab = Prefab("LaserCutterBeamSmall");
        }

        /// <summary>Orange, a near-white and a dark grey, so that each of the recolour's rules has a key to act on.</summary>
        private static Gradient OrangeGradient()
        {
            var gradient = new Gradient();
            gradient.SetKeys(
                new[] { new GradientColorKey(Orange, 0f), new GradientColorKey(NearWhite, 0.6f), new GradientColorKey(new Color(0.1f, 0.1f, 0.1f), 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
            return gradient;
        }

        private static GameObject Make(string name, Transform parent, params Type[] componentTypes)
        {
            var gameObject = new GameObject(name);
            gameObject.transform.SetParent(parent, false);
            foreach (Type type in componentTypes)
                gameObject.AddComponent(type);
            return gameObject;
        }

        private static GameObject AddPrefab(string name, params Type[] componentTypes)
        {
            GameObject prefab = Make(name, prefabRoot, componentTypes);
            prefabs[name] = prefab;
            Addressables.AddAsset(Address(name), prefab);
            return prefab;
        }

        private static void AddEffect(string name, ParticleSystemGradientMode mode, bool isEffect, bool line, bool whiteCore)
        {
            GameObject effect = AddPrefab(name, isEffect ? new[] { typeof(EffectComponent) } : Type.EmptyTypes);
            Material material = RemapMaterial("mat" + name);
            GameObject particles = Make("Particles", effect.transform, typeof(ParticleSystem), typeof(ParticleSystemRenderer));
            particles.GetComponent<Renderer>().sharedMaterials = new[] { material };
            ParticleSystem system = particles.GetComponent<ParticleSystem>();
            ParticleSystem.MainModule main = system.main;
            main.startColor = mode switch
            {
                ParticleSystemGradientMode.TwoColors => new MinMaxGradient(darkOrange, Orange),
                ParticleSystemGradientMode.Gradient => new MinMaxGradient(OrangeGradient()),
                ParticleSystemGradientMode.TwoGradients => new MinMaxGradient(OrangeGradient(), OrangeGradient()),
                ParticleSystemGradientMode.RandomColor => new MinMaxGradient(OrangeGradient()) { mode = ParticleSystemGradientMode.RandomColor },
                _ => new MinMaxGradient(Orange)
            };
            ParticleSystem.ColorOverLifetimeModule lifetime = system.colorOverLifetime;
            lifetime.enabled = true;
            lifetime.color = new MinMaxGradient(OrangeGradient());
            // The trail module is off; its colours are not shown.
            ParticleSystem.TrailModule trails = system.trails;
            trails.colorOverTrail = new MinMaxGradient(Orange);
            Make("Light", effect.transform, typeof(Light)).GetComponent<Light>().color = whiteCore ? Color.white : Orange;
            if (line)
            {
                var lineRenderer = Make("Line", effect.transform, typeof(LineRenderer)).GetComponent<LineRenderer>();
                lineRenderer.sharedMaterials = new[] { material };
                lineRenderer.colorGradient = OrangeGradient();
            }
        }

        private static Material RemapMaterial(string name)
        {
            var material = new Material(cloudRemap) { name = name };
            material.SetColor("_TintColor", Orange);
            material.SetTexture("_RemapTex", remapRamp);
            return material;
        }

        private static Material GhostMaterial()
        {
            var material = new Material(standard) { name = "matEngiGhost" };
            material.SetColor("_Color", Orange);
            material.SetColor("_EmColor", Orange);
            material.SetFloat("_EmPower", 1f);
            return material;
        }

        private static void AddGhost(string name, params (string part, Vector3 extents)[] parts)
        {
            GameObject ghost = AddPrefab(name);
            foreach ((string part, Vector3 extents) in parts)
            {
                GameObject piece = Make(part, ghost.transform, typeof(MeshFilter), typeof(MeshRenderer));
                piece.GetComponent<MeshFilter>().sharedMesh = Box(name + part, extents);
                piece.GetComponent<Renderer>().sharedMaterials = new[] { GhostMaterial() };
            }
        }

        private static Mesh Box(string name, Vector3 e)
        {
            var mesh = new Mesh { name = name };
            mesh.vertices = Enumerable.Range(0, 8).Select(i => new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)).ToArray();
            mesh.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        private static void AddProjectile(string name, string ghost, string explosion)
        {
            GameObject projectile = AddPrefab(name, typeof(ProjectileController), typeof(EntityStateMachine));
            projectile.GetComponent<ProjectileController>().ghostPrefab = Prefab(ghost);
            if (explosion != null)
                projectile.AddComponent<ProjectileImpactExplosion>().explosionEffect = Prefab(explosion);
        }

        private static (GameObject model, ModelSkinController skins) Body(string bodyName, string modelName)
        {
            GameObject body = AddPrefab(bodyName, typeof(ModelLocator), typeof(EntityStateMachine));
            GameObject model = Make(modelName, body.transform, typeof(ModelSkinController), typeof(ChildLocator));
            body.GetComponent<ModelLocator>().modelTransform = model.transform;
            return (model, model.GetComponent<ModelSkinController>());
        }

        private static Transform Bone(string name, Transform parent, Vector3 localPosition = default)
        {
            Transform bone = Make(name, parent).transform;
            bone.localPosition = localPosition;
            return bone;
        }

        private static SkinDef DefaultSkin(string name, GameObject model, SkinnedMeshRenderer body, CharacterModel.RendererInfo[] rendererInfos)
        {
            SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();
            skin.name = name;
            skin.nameToken = "SKIN_DEFAULT";
            skin.rootObject = model;
            skin.rendererInfos = rendererInfos;
            skin.meshReplacements = new[] { new SkinDef.MeshReplacement { renderer = body, mesh = body.sharedMesh } };
            return skin;
        }

        private static CharacterModel.RendererInfo Info(Renderer renderer, Material material) =>
            new CharacterModel.RendererInfo { renderer = renderer, defaultMaterial = material, defaultShadowCastingMode = ShadowCastingMode.On };

        /// <summary>
        /// Jets, cannons and then the body's skinned mesh as the fifth renderer; an armature whose bone
        /// list has room for the parts the Snep skin inserts.
        /// </summary>
        private static GameObject BuildEngineer()
        {
            (GameObject model, ModelSkinController skins) = Body("EngiBody", "mdlEngi");
            var jet = RemapMaterial("matEngiJet");
            Addressables.AddAsset(JetMaterialAddress, jet);
            var engi = new Material(standard) { name = "matEngi" };
            var renderers = new List<Renderer>();
            foreach (string jetName in new[] { "EngiJetL", "EngiJetR" })
                renderers.Add(Make(jetName, model.transform, typeof(ParticleSystem), typeof(ParticleSystemRenderer)).GetComponent<Renderer>());
            foreach (string cannon in new[] { "EngiCannonL", "EngiCannonR" })
                renderers.Add(Make(cannon, model.transform, typeof(MeshFilter), typeof(MeshRenderer)).GetComponent<Renderer>());
            var body = Make("EngiMesh", model.transform, typeof(SkinnedMeshRenderer)).GetComponent<SkinnedMeshRenderer>();
            body.sharedMesh = new Mesh { name = "EngiMesh" };
            renderers.Add(body);
            foreach (Renderer renderer in renderers)
                renderer.sharedMaterials = new[] { renderer is ParticleSystemRenderer ? jet : engi };
            Transform rootBone = Bone("ROOT", Bone("EngiArmature", model.transform));
            Transform baseBone = Bone("base", rootBone);
            Transform stomach = Bone("stomach", baseBone);
            Transform chest = Bone("chest", stomach, new Vector3(0f, 0.4f, 0f));
            var bones = new List<Transform> { rootBone, baseBone, stomach, chest };
            for (int i = bones.Count; i < 190; i++)
                bones.Add(Bone("bone" + i.ToString("000"), baseBone));
            body.bones = bones.ToArray();
            model.GetComponent<ChildLocator>().transformPairs = new[] { new ChildLocator.NameTransformPair { name = "MuzzleCutter", transform = Bone("MuzzleCutter", chest) } };
            CharacterModel.RendererInfo[] infos = renderers.Select(r => Info(r, r is ParticleSystemRenderer ? jet : engi)).ToArray();
            // The left jet keeps its material behind an address only.
            infos[0].defaultMaterial = null;
            infos[0].defaultMaterialAddress = new AssetReferenceT<Material>(JetMaterialAddress);
            skins.skins = new[] { DefaultSkin("skinEngiDefault", model, body, infos) };
            return model.transform.parent.gameObject;
        }

        /// <summary>
        /// A turret model with its skinned mesh first and a head bone holding the muzzle. The walker's
        /// default skin has no renderer infos of its own.
        /// </summary>
        private static GameObject BuildTurret(string bodyName, string muzzleName, bool isRegularTurret)
        {
            string shortName = bodyName.Replace("Body", "");
            (GameObject model, ModelSkinController skins) = Body(bodyName, "mdl" + shortName);
            var mesh = Make(shortName + "Mesh", model.transform, typeof(SkinnedMeshRenderer)).GetComponent<SkinnedMeshRenderer>();
            mesh.sharedMesh = new Mesh { name = shortName + "Mesh" };
            var material = new Material(standard) { name = "mat" + shortName };
            mesh.sharedMaterials = new[] { material };
            Transform head = Bone("Head", Bone("Base", Bone(shortName + "Armature", model.transform)), new Vector3(0f, 0.8f, 0f));
            Transform muzzle = isRegularTurret ? Bone(muzzleName, head, new Vector3(0f, 0.35f, 1.1f)) : Bone(muzzleName, Bone("LaserBarrel", head), new Vector3(0f, 0.2f, 0.8f));
            mesh.bones = new[] { head.parent, head };
            model.GetComponent<ChildLocator>().transformPairs = new[] { new ChildLocator.NameTransformPair { name = muzzleName, transform = muzzle } };
            CharacterModel.RendererInfo[] infos = isRegularTurret ? new[] { Info(mesh, material) } : Array.Empty<CharacterModel.RendererInfo>();
            skins.skins = new[] { DefaultSkin("skin" + shortName + "Default", model, mesh, infos) };
            return model.transform.parent.gameObject;
        }
    }
}
