/*
 * Checks the blue copies the plug-in makes of the turret and bubble shield effects: which copies
 * go into its content pack, how each kind of colour is moved to hue 0.58 while saturation, value
 * and alpha stay, how materials and ramp textures are shared, and which turrets spawn the copies.
 * Every test first calls Game.Start, which loads only once per run, so all tests read the same
 * static content. Anything a test adds to a shared copy, such as ThrowOnSpawn, is removed again in
 * a finally block. AssertBlue is the common check that a shifted colour keeps everything of its
 * stock colour except the hue.
 */
using EntityStates.EngiTurret.EngiTurretWeapon;
using RoR2;
using RoR2.ContentManagement;
using SnowLeopardEngineer.Example;
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace SnowLeopardEngineer.Tests
{
    public class BlueEffectTests
    {
        /// <summary>
        /// Passes only when the shifted colour has hue 0.58 to three decimals and keeps the stock
        /// colour's saturation, value and alpha. The stock hue is discarded. Comparing one tuple
        /// reports all four values at once when any of them differs.
        /// </summary>
        private static void AssertBlue(Color stock, Color shifted)
        {
            Color.RGBToHSV(stock, out _, out float s, out float v);
            Color.RGBToHSV(shifted, out float hue, out float shiftedS, out float shiftedV);
            Assert.Equal((0.58f, s, v, stock.a), (MathF.Round(hue, 3), MathF.Round(shiftedS, 3), MathF.Round(shiftedV, 3), shifted.a));
        }

        [Fact]
        public void ContentPack_RegistersAnEffectDefForEachDormantBlueCopyWithAnEffectComponent()
        {
            Game.Start();
            // Assert.Single fails on zero or on more than one pack with this identifier, so
            // registering the pack twice would show up here.
            ContentPack pack = Assert.Single(ContentManager.loadedContentPacks, p => p.identifier == "com.LanroDor.SnowLeopardEngineer.Effects");
            GameObject[] copies = pack.effectDefs.Select(d => d.prefab).ToArray();
            // Ten copies, the same count that LoadAndSkinTests expects in the load log.
            Assert.Equal(10, copies.Length);
            // Each copy must carry an EffectComponent and be inactive in the hierarchy. Its name
            // must end in the SnowLeopard suffix that Game.Blue searches for.
            Assert.All(copies, c => Assert.True(c.GetComponent<EffectComponent>() && !c.activeInHierarchy && c.name.EndsWith("SnowLeopard")));
            // The turret laser and the cutter beams are spawned in blue in other tests but must be
            // absent from the pack. Because && binds before ||, a LaserCutterBeam name passes the
            // first clause and is caught by the Beam clause.
            Assert.DoesNotContain(copies, c => c.name.Contains("Laser") && !c.name.Contains("LaserCutter") || c.name.Contains("Beam"));
            // The stock prefab must still be orange in its light, its material tint and its
            // particle start colour, so the recolouring worked on copies only.
            GameObject stock = StandInContent.Prefab("MuzzleflashEngiTurret");
            Assert.Equal(StandInContent.Orange, stock.GetComponentsInChildren<Light>(true)[0].color);
            Assert.Equal(StandInContent.Orange, Game.Material(stock).GetColor("_TintColor"));
            Assert.Equal(StandInContent.Orange, stock.GetComponentsInChildren<ParticleSystem>(true)[0].main.startColor.color);
        }

        [Fact]
        public void Recolor_ShiftsSaturatedColoursOnly_WhitesTintedWhereAsked_DarkOnesKept()
        {
            Game.Start();
            // The impact gradient has three keys. Key 0 is saturated and gets shifted. Key 1, near
            // white, is unchanged because this effect does not ask for white tinting. Key 2, grey
            // at 0.1, is kept as a dark colour.
            Gradient impact = Game.Blue("ImpactEngiTurret").GetComponentsInChildren<ParticleSystem>(true)[0].main.startColor.gradient;
            GradientColorKey[] keys = impact.colorKeys;
            AssertBlue(StandInContent.Orange, keys[0].color);
            Assert.Equal(StandInContent.NearWhite, keys[1].color);
            Assert.Equal(new Color(0.1f, 0.1f, 0.1f), keys[2].color);
            // The alpha keys, 1 then 0, must come through the recolouring untouched.
            Assert.Equal(new[] { 1f, 0f }, impact.alphaKeys.Select(k => k.alpha));
            // The shield end effect does ask for tinting. Its near-white key becomes hue 0.58 at
            // saturation 0.6 and full value, its Light gets the same colour, and its dark key
            // still stays.
            ParticleSystem shieldEnd = Game.Blue("BubbleShieldEndEffect").GetComponentsInChildren<ParticleSystem>(true)[0];
            GradientColorKey[] tinted = shieldEnd.colorOverLifetime.color.gradient.colorKeys;
            Assert.Equal(Color.HSVToRGB(0.58f, 0.6f, 1f, true), tinted[1].color);
            Assert.Equal(new Color(0.1f, 0.1f, 0.1f), tinted[2].color);
            Light light = Game.Blue("BubbleShieldEndEffect").GetComponentsInChildren<Light>(true)[0];
            Assert.Equal(Color.HSVToRGB(0.58f, 0.6f, 1f, true), light.color);
        }

        [Fact]
        public void Recolor_KeepsEachGradientMode_AndLeavesDisabledModulesStock()
        {
            Game.Start();
            // Reads the start colour of the first particle system, inactive ones included, in the
            // named blue copy.
            ParticleSystem.MinMaxGradient StartColor(string name) => Game.Blue(name).GetComponentsInChildren<ParticleSystem>(true)[0].main.startColor;
            Assert.Equal(ParticleSystemGradientMode.Color, StartColor("MuzzleflashEngiTurret").mode);
            AssertBlue(StandInContent.Orange, StartColor("MuzzleflashEngiTurret").color);
            // In TwoColors mode both ends are shifted separately, and the darker minimum keeps its
            // own saturation and value.
            ParticleSystem.MinMaxGradient two = StartColor("TracerEngiTurret");
            Assert.Equal(ParticleSystemGradientMode.TwoColors, two.mode);
            AssertBlue(new Color(0.4f, 0.15f, 0.02f), two.colorMin);
            AssertBlue(StandInContent.Orange, two.colorMax);
            // RandomColor mode keeps its gradient, and the gradient's first key is shifted.
            ParticleSystem.MinMaxGradient random = StartColor("ChargeLaserCutter");
            Assert.Equal(ParticleSystemGradientMode.RandomColor, random.mode);
            AssertBlue(StandInContent.Orange, random.gradient.colorKeys[0].color);
            // The trail colour must still be orange, following the rule that disabled modules stay
            // stock, while colour over lifetime on the same system is shifted.
            ParticleSystem muzzle = Game.Blue("MuzzleflashEngiTurret").GetComponentsInChildren<ParticleSystem>(true)[0];
            Assert.Equal(StandInContent.Orange, muzzle.trails.colorOverTrail.color);
            AssertBlue(StandInContent.Orange, muzzle.colorOverLifetime.color.gradient.colorKeys[0].color);
        }

        [Fact]
        public void BlueMaterials_AreSharedWithinAnEffect_AndTheirRampIsShiftedOncePerTintSetting()
        {
            Game.Start();
            GameObject tracer = Game.Blue("TracerEngiTurret");
            // Game.Material returns the first renderer's shared material. The LineRenderer holding
            // that same instance shows that one blue material is made per effect and shared by its
            // renderers.
            Material particles = Game.Material(tracer);
            Assert.Equal("matTracerEngiTurret_SnowLeopard", particles.name);
            Assert.Same(particles, tracer.GetComponentsInChildren<LineRenderer>(true)[0].sharedMaterial);
            AssertBlue(StandInContent.Orange, particles.GetColor("_TintColor"));
            // The impact effect holds the very same ramp texture object, so a ramp shifted for one
            // effect is reused by another with the same tint setting.
            var ramp = (Texture2D)particles.GetTexture("_RemapTex");
            Assert.Same(ramp, Game.Material(Game.Blue("ImpactEngiTurret")).GetTexture("_RemapTex"));
            Assert.Equal("texRampEngi_SnowLeopard", ramp.name);
            // Pixel 2 is orange and gets shifted. Pixel 4 is white and, with no tint asked, stays
            // white.
            Color[] pixels = ramp.GetPixels();
            AssertBlue(StandInContent.Orange, pixels[2]);
            Assert.Equal(Color.white, pixels[4]);
            // The cutter charge asks for tint, so it gets a separate ramp. On it, white pixel 4
            // becomes hue 0.58 at saturation 0.6, and transparent black pixel 0 stays as it was.
            var tintedRamp = (Texture2D)Game.Material(Game.Blue("ChargeLaserCutter")).GetTexture("_RemapTex");
            Assert.NotSame(ramp, tintedRamp);
            Assert.Equal(Color.HSVToRGB(0.58f, 0.6f, 1f, true), tintedRamp.GetPixels()[4]);
            Assert.Equal(new Color(0f, 0f, 0f, 0f), tintedRamp.GetPixels()[0]);
            // The stock material's ramp keeps its orange pixel, so the shift was done on a copied
            // texture.
            var stockRamp = (Texture2D)Game.Material(StandInContent.Prefab("TracerEngiTurret")).GetTexture("_RemapTex");
            Assert.Equal(StandInContent.Orange, stockRamp.GetPixels()[2]);
        }

        [Fact]
        public void GaussShot_OfACrystalTurretIsBlue_AStockTurretsStock_AndTheFieldsStockAfterwards()
        {
            Game.Start();
            GameObject crystal = BodySpawner.SpawnMinion(Host.Engineer("Snep"), "EngiTurretBody");
            GameObject stock = BodySpawner.SpawnMinion(Host.Engineer("skinEngiDefault"), "EngiTurretBody");
            // The static prefab fields are captured before firing so the test can show they read
            // stock after every shot.
            var fields = (FireGauss.effectPrefab, FireGauss.tracerEffectPrefab, FireGauss.hitEffectPrefab);
            // A crystal turret spawns the muzzle flash, tracer and impact copies in that order,
            // and the (Clone) suffix marks each as an instance.
            Assert.Equal(new[] { "MuzzleflashEngiTurretSnowLeopard(Clone)", "TracerEngiTurretSnowLeopard(Clone)", "ImpactEngiTurretSnowLeopard(Clone)" },
                Host.Run(crystal, new FireGauss()).Select(e => e.name));
            Assert.Equal(fields, (FireGauss.effectPrefab, FireGauss.tracerEffectPrefab, FireGauss.hitEffectPrefab));
            Assert.Equal(new[] { "MuzzleflashEngiTurret(Clone)", "TracerEngiTurret(Clone)", "ImpactEngiTurret(Clone)" },
                Host.Run(stock, new FireGauss()).Select(e => e.name));
            // ThrowOnSpawn on the blue tracer makes the shot throw partway through. The exception
            // must reach the caller, and the fields must still read stock afterwards. The
            // component is destroyed in finally because every later test uses the same copy.
            ThrowOnSpawn thrower = Game.Blue("TracerEngiTurret").AddComponent<ThrowOnSpawn>();
            try
            {
                Assert.Throws<InvalidOperationException>(() => Host.Run(crystal, new FireGauss()));
            }
            finally
            {
                UnityEngine.Object.Destroy(thrower);
            }
            Assert.Equal(fields, (FireGauss.effectPrefab, FireGauss.tracerEffectPrefab, FireGauss.hitEffectPrefab));
        }

        [Fact]
        public void WalkerBeam_OfTheCrystalWalkerIsBlue_StartingAtAMuzzlePlacedLikeTheTurrets()
        {
            Game.Start();
            GameObject walker = BodySpawner.SpawnMinion(Host.Engineer("Snep"), "EngiWalkerTurretBody");
            // A crystal walker's FireBeam spawns the muzzle flash, the laser and the impact, in
            // that order.
            var shot = Host.Run(walker, new FireBeam());
            Assert.Equal(new[] { "MuzzleflashEngiTurretSnowLeopard(Clone)", "LaserEngiTurretSnowLeopard(Clone)", "ImpactEngiTurretSnowLeopard(Clone)" }, shot.Select(e => e.name));
            // The laser is parented to a MuzzleCrystal transform under Head. Its local position
            // must equal that of the turret model's Muzzle child.
            Transform muzzle = shot[1].transform.parent;
            Assert.Equal(("MuzzleCrystal", "Head"), (muzzle.name, muzzle.parent.name));
            Transform turretMuzzle = Host.Model(BodyCatalog.FindBodyPrefab("EngiTurretBody")).GetComponent<ChildLocator>().FindChild("Muzzle");
            // Vector3 == compares within Unity's small tolerance, not exactly.
            Assert.True(turretMuzzle.localPosition == muzzle.localPosition);
            ParticleSystem.MinMaxGradient laser = shot[1].GetComponentsInChildren<ParticleSystem>(true)[0].main.startColor;
            // The laser uses TwoGradients mode, and both gradients have their first key shifted.
            Assert.Equal(ParticleSystemGradientMode.TwoGradients, laser.mode);
            AssertBlue(StandInContent.Orange, laser.gradientMin.colorKeys[0].color);
            AssertBlue(StandInContent.Orange, laser.gradientMax.colorKeys[0].color);
            // A muzzle flash that is not the stock turret's stays; the muzzle is made once.
            var second = Host.Run(walker, new FireBeam { effectPrefab = StandInContent.Prefab("EngiGrenadeExplosion") });
            Assert.Equal(new[] { "EngiGrenadeExplosion(Clone)", "LaserEngiTurretSnowLeopard(Clone)" }, second.Take(2).Select(e => e.name));
            // After two shots the ChildLocator still lists exactly one MuzzleCrystal.
            Assert.Single(Host.Model(walker).GetComponent<ChildLocator>().transformPairs, p => p.name == "MuzzleCrystal");
            // A default-skin walker spawns the stock laser at the stock MuzzleLaser transform.
            var stock = Host.Run(BodySpawner.SpawnMinion(Host.Engineer("skinEngiDefault"), "EngiWalkerTurretBody"), new FireBeam());
            Assert.Equal(("LaserEngiTurret(Clone)", "MuzzleLaser"), (stock[1].name, stock[1].transform.parent.name));
        }

        [Fact]
        public void Jets_OfTheSnepSkinGetOneBlueCopy_WornEvenWhereTheStockSkinUsesAnAddress()
        {
            Game.Start();
            // Only the entries with a particle system renderer count as jets. There are two, and
            // both must hold the one blue material.
            CharacterModel.RendererInfo[] jets = Host.Skin("EngiBody", "Snep").rendererInfos.Where(i => i.renderer is ParticleSystemRenderer).ToArray();
            Assert.Equal(2, jets.Length);
            Material blue = jets[0].defaultMaterial;
            Assert.Same(blue, jets[1].defaultMaterial);
            Assert.Equal("matEngiJet_SnowLeopard", blue.name);
            // Neither jet entry carries an address, while the stock skin's first entry has one, so
            // the Snep skin sets the blue material directly.
            Assert.All(jets, j => Assert.Null(j.defaultMaterialAddress));
            AssertBlue(StandInContent.Orange, blue.GetColor("_TintColor"));
            Assert.NotNull(Host.Skin("EngiBody", "skinEngiDefault").rendererInfos[0].defaultMaterialAddress);
            // The Snep model's first renderer wears the blue jet material, and the default model's
            // first renderer keeps matEngiJet.
            Renderer[] renderers = Host.Model(Host.Engineer("Snep")).GetComponentsInChildren<Renderer>(true);
            Assert.Same(blue, renderers[0].sharedMaterial);
            Assert.Equal("matEngiJet", Host.Model(Host.Engineer("skinEngiDefault")).GetComponentsInChildren<Renderer>(true)[0].sharedMaterial.name);
        }
    }
}
