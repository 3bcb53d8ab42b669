/*
 * Checks that effects from a Snep Engineer's laser cutter, mines, bubble shield and projectiles
 * are the blue copies, while anyone else's are stock. Every static prefab field and shared
 * EntityStateGameObject holder must read stock again after each call, even when spawning a blue
 * copy throws. WithThrower makes a shared blue copy throw on spawn and removes that again
 * afterwards. EndShield deploys a shield and collects the effects spawned during its lifetime. The
 * projectile tests also check the star ghost meshes and the frame window in which an owner set
 * late still counts.
 */
using EntityStates;
using EntityStates.Engi.EngiBubbleShield;
using EntityStates.Engi.EngiWeapon;
using RoR2;
using RoR2.Projectile;
using SnowLeopardEngineer.Example;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using MineDetonate = EntityStates.Engi.Mine.Detonate;
using SpiderMineDetonate = EntityStates.Engi.SpiderMine.Detonate;

namespace SnowLeopardEngineer.Tests
{
    /// <summary>The laser cutter, mines, shield and projectiles of a Snep Engineer against anyone else's.</summary>
    public class OwnerEffectTests
    {
        /// <summary>
        /// The spawn order across the four cutter states. The hit effect appears twice, once after
        /// the large beam and once after the medium beam.
        /// </summary>
        private static readonly string[] cutterEffects = { "ChargeLaserCutter", "LaserCutterBeamLarge", "LaserCutterHitVFX", "LaserCutterLightningVFX", "LaserCutterBeamMedium", "LaserCutterHitVFX", "LaserCutterBeamSmall" };

        /// <summary>
        /// Adds ThrowOnSpawn to the shared blue copy and requires the run to throw
        /// InvalidOperationException. The component is destroyed in finally so that later tests
        /// spawn the copy normally.
        /// </summary>
        private static void WithThrower(string stockName, Action run)
        {
            ThrowOnSpawn thrower = Game.Blue(stockName).AddComponent<ThrowOnSpawn>();
            try
            {
                Assert.Throws<InvalidOperationException>(run);
            }
            finally
            {
                UnityEngine.Object.Destroy(thrower);
            }
        }

        /// <summary>
        /// Counts the spawned effects first and returns only those added since. A shield thrown by
        /// the owner is set to Deployed and run for its lifetime frames, so effects from earlier
        /// tests are left out.
        /// </summary>
        private static List<GameObject> EndShield(GameObject owner)
        {
            int before = EffectManager.spawned.Count;
            Host.Throw(owner, "EngiBubbleShield").GetComponent<EntityStateMachine>().SetState(new Deployed());
            for (int i = 0; i < Deployed.lifetimeSteps; i++)
                PlayerLoop.RunFrame();
            return EffectManager.spawned.Skip(before).ToList();
        }

        [Fact]
        public void LaserCutter_OfASnepEngineerIsBlue_AnyoneElsesStock_AndEveryFieldStockAfterEachCall()
        {
            Game.Start();
            // The static fields and EngiLaserCutter2's shared holder are captured before the run.
            // Afterwards the holder must have no direct reference and the same address object as
            // before.
            var statics = (EnterEngiLaserCutter.chargeEffectPrefab, EngiLaserCutter.hitEffectPrefab, EngiLaserCutter3.beamEffectPrefab);
            EntityStateGameObject holder = EngiLaserCutter2.hitEffectPrefab;
            object address = holder.addressableReference;
            // The large state instance is kept so that its instance fields can be checked after
            // the run: no direct beam reference, and stock-named beam and lightning prefabs.
            var large = new EngiLaserCutter();
            var names = Host.Run(Host.Engineer("Snep"), new EnterEngiLaserCutter(), large, new EngiLaserCutter2(), new EngiLaserCutter3()).Select(e => e.name);
            Assert.Equal(cutterEffects.Select(n => n + "SnowLeopard(Clone)"), names);
            Assert.Equal(statics, (EnterEngiLaserCutter.chargeEffectPrefab, EngiLaserCutter.hitEffectPrefab, EngiLaserCutter3.beamEffectPrefab));
            Assert.Null(holder.directReference);
            Assert.Same(address, holder.addressableReference);
            Assert.Null(large.beamEffectPrefab.directReference);
            Assert.Equal("LaserCutterBeamLarge", large.beamEffectPrefab.gameObject.name);
            Assert.Equal("LaserCutterLightningVFX", large.lightningEffectPrefab.name);
            names = Host.Run(Host.Engineer("skinEngiDefault"), new EnterEngiLaserCutter(), new EngiLaserCutter(), new EngiLaserCutter2(), new EngiLaserCutter3()).Select(e => e.name);
            Assert.Equal(cutterEffects.Select(n => n + "(Clone)"), names);
        }

        [Fact]
        public void LaserCutter_FieldsAndHoldersAreStockAgain_WhenTheOriginalThrows()
        {
            Game.Start();
            GameObject engineer = Host.Engineer("Snep");
            EntityStateGameObject holder = EngiLaserCutter2.hitEffectPrefab;
            object address = holder.addressableReference;
            GameObject stockHit = EngiLaserCutter.hitEffectPrefab;
            // Each cutter state's original throws on the blue hit effect. The state machine is
            // then moved on to a plain EntityState, after which the holder and the static field
            // must read stock.
            WithThrower("LaserCutterHitVFX", () => Host.Run(engineer, new EngiLaserCutter2()));
            WithThrower("LaserCutterHitVFX", () => Host.Run(engineer, new EngiLaserCutter()));
            engineer.GetComponent<EntityStateMachine>().SetState(new EntityState());
            Assert.Null(holder.directReference);
            Assert.Same(address, holder.addressableReference);
            Assert.Same(stockHit, EngiLaserCutter.hitEffectPrefab);
        }

        [Fact]
        public void MineExplosions_OfASnepOwnerAreBlue_OthersStock_AndTheFieldsStockAfterwards()
        {
            Game.Start();
            GameObject snep = Host.Engineer("Snep"), stock = Host.Engineer("skinEngiDefault");
            var fields = (MineDetonate.explosionEffectPrefab, SpiderMineDetonate.blastEffectPrefab);
            // Both mine kinds spawn the same explosion copy, and Assert.Single requires exactly
            // one effect per detonation.
            Assert.Equal("EngiMineExplosionSnowLeopard(Clone)", Assert.Single(Host.Run(Host.Throw(snep, "EngiMine"), new MineDetonate())).name);
            Assert.Equal("EngiMineExplosionSnowLeopard(Clone)", Assert.Single(Host.Run(Host.Throw(snep, "SpiderMine"), new SpiderMineDetonate())).name);
            Assert.Equal("EngiMineExplosion(Clone)", Assert.Single(Host.Run(Host.Throw(stock, "EngiMine"), new MineDetonate())).name);
            Assert.Equal("EngiMineExplosion(Clone)", Assert.Single(Host.Run(Host.Throw(stock, "SpiderMine"), new SpiderMineDetonate())).name);
            // A throwing detonation of either kind must still leave both static fields stock.
            WithThrower("EngiMineExplosion", () => Host.Run(Host.Throw(snep, "EngiMine"), new MineDetonate()));
            WithThrower("EngiMineExplosion", () => Host.Run(Host.Throw(snep, "SpiderMine"), new SpiderMineDetonate()));
            Assert.Equal(fields, (MineDetonate.explosionEffectPrefab, SpiderMineDetonate.blastEffectPrefab));
        }

        [Fact]
        public void ShieldEnd_OfASnepOwnerIsBlue_OthersStock_AndTheSharedHolderStockAfterwards()
        {
            Game.Start();
            // The test name treats this holder as the one every shield shares, so it is captured
            // here and checked after the runs.
            EntityStateGameObject holder = new Deployed().destroyEffectPrefab;
            object address = holder.addressableReference;
            Assert.Equal("BubbleShieldEndEffectSnowLeopard(Clone)", Assert.Single(EndShield(Host.Engineer("Snep"))).name);
            Assert.Equal("BubbleShieldEndEffect(Clone)", Assert.Single(EndShield(Host.Engineer("skinEngiDefault"))).name);
            WithThrower("BubbleShieldEndEffect", () => EndShield(Host.Engineer("Snep")));
            Assert.Null(holder.directReference);
            Assert.Same(address, holder.addressableReference);
        }

        [Fact]
        public void CrystalGhosts_SnepProjectilesWearBlueEmissiveGhosts_AndPointTheirEffectsAtTheBlueCopies()
        {
            Game.Start();
            SkinDef.ProjectileGhostReplacement[] replacements = Host.Skin("EngiBody", "Snep").projectileGhostReplacements;
            // Five projectiles, in this order, get replacement ghosts. Each replacement is named
            // after that projectile's stock ghost plus SnowLeopard.
            Assert.Equal(new[] { "EngiGrenadeProjectile", "EngiMine", "EngiBubbleShield", "SpiderMine", "EngiHarpoon" }, replacements.Select(r => r.projectilePrefab.name));
            Assert.All(replacements, r => Assert.Equal(r.projectilePrefab.GetComponent<ProjectileController>().ghostPrefab.name + "SnowLeopard", r.projectileGhostReplacementPrefab.name));
            GameObject grenade = Host.Throw(Host.Engineer("Snep"), "EngiGrenadeProjectile");
            GameObject ghost = grenade.GetComponent<ProjectileController>().ghost;
            Assert.Equal("EngiGrenadeGhostSnowLeopard(Clone)", ghost.name);
            Assert.Equal("SnowLeopardStar", ghost.GetComponentsInChildren<MeshFilter>(true)[0].sharedMesh.name);
            Material crystal = ghost.GetComponentsInChildren<MeshRenderer>(true)[0].sharedMaterial;
            // The crystal ghost's emission colour, power and white emission texture, and its main
            // texture's first pixel, are fixed values. The stock grenade ghost's emission stays
            // orange.
            Assert.Equal(new Color(0f, 0.42f, 0.91f), crystal.GetColor("_EmColor"));
            Assert.Equal(2.6f, crystal.GetFloat("_EmPower"));
            Assert.Same(Texture2D.whiteTexture, crystal.GetTexture("_EmTex"));
            Assert.Equal(new Color(0.308f, 0.390f, 0.485f), ((Texture2D)crystal.GetTexture("_MainTex")).GetPixels()[0]);
            // The live grenade's explosion points at the blue copy, and both trail keys sit at hue
            // 0.58. The SnowLeopardProjectile component, found by name, is already disabled right
            // after the throw.
            Assert.Equal("EngiGrenadeExplosionSnowLeopard", grenade.GetComponent<ProjectileImpactExplosion>().explosionEffect.name);
            GradientColorKey[] trail = grenade.GetComponentsInChildren<TrailRenderer>(true)[0].colorGradient.colorKeys;
            Assert.Equal((0.58f, 0.58f), (MathF.Round(Game.Hue(trail[0].color), 3), MathF.Round(Game.Hue(trail[1].color), 3)));
            Assert.False(((Behaviour)grenade.GetComponent("SnowLeopardProjectile")).enabled);
            GameObject stock = Host.Throw(Host.Engineer("skinEngiDefault"), "EngiGrenadeProjectile");
            Assert.Equal("EngiGrenadeGhost(Clone)", stock.GetComponent<ProjectileController>().ghost.name);
            Assert.Equal("EngiGrenadeExplosion", stock.GetComponent<ProjectileImpactExplosion>().explosionEffect.name);
            Assert.Equal(StandInContent.Orange, stock.GetComponentsInChildren<TrailRenderer>(true)[0].colorGradient.colorKeys[0].color);
            Assert.Equal(StandInContent.Orange, StandInContent.Prefab("EngiGrenadeGhost").GetComponentsInChildren<MeshRenderer>(true)[0].sharedMaterial.GetColor("_EmColor"));
        }

        [Fact]
        public void StarMeshes_HaveAClosedSeam_AreSizedByTheRadiusRule_AndTheHarpoonCollapsesToOne()
        {
            Game.Start();
            GameObject Ghost(string projectile) => Host.Skin("EngiBody", "Snep").projectileGhostReplacements.Single(r => r.projectilePrefab.name == projectile).projectileGhostReplacementPrefab;
            Mesh star = Ghost("EngiGrenadeProjectile").GetComponentsInChildren<MeshFilter>(true)[0].sharedMesh;
            Vector3[] normals = star.normals;
            // A grid of 81 vertices by 29 rows. In each row the first and last vertex have equal
            // normals, which closes the seam.
            Assert.Equal(81 * 29, normals.Length);
            Assert.All(Enumerable.Range(0, 29), i => Assert.True(normals[i * 81] == normals[i * 81 + 80]));
            // Extents (0.1, 0.2, 0.3): the largest times 1.2 is the radius, a tip's reach; the star is 0.55 as thick.
            Assert.Equal(0.36f, star.bounds.center.x + star.bounds.extents.x, 4);
            Assert.Equal(0.55f * 0.36f, star.bounds.extents.z, 4);
            // The harpoon ghost has two filters: the star, whose renderer is on, and the fins,
            // whose renderer is off. The star's furthest x is 0.5 / 3 × 1.6 ≈ 0.2667.
            MeshFilter[] harpoon = Ghost("EngiHarpoon").GetComponentsInChildren<MeshFilter>(true);
            Assert.Equal(("SnowLeopardStar", "EngiHarpoonGhostFins"), (harpoon[0].sharedMesh.name, harpoon[1].sharedMesh.name));
            Assert.Equal(0.5f / 3f * 1.6f, harpoon[0].sharedMesh.bounds.center.x + harpoon[0].sharedMesh.bounds.extents.x, 4);
            Assert.Equal((true, false), (harpoon[0].GetComponent<Renderer>().enabled, harpoon[1].GetComponent<Renderer>().enabled));
        }

        [Fact]
        public void Projectile_TakesAnOwnerSetLate_ButAfter120FramesWithoutOneStaysStock()
        {
            Game.Start();
            GameObject snep = Host.Engineer("Snep");
            // A projectile thrown with 5 as its last argument and no owner takes an owner set
            // afterwards, and is blue after one more frame.
            GameObject late = Host.Throw(null, "EngiGrenadeProjectile", 5);
            late.GetComponent<ProjectileController>().owner = snep;
            PlayerLoop.RunFrame();
            Assert.Equal("EngiGrenadeExplosionSnowLeopard", late.GetComponent<ProjectileImpactExplosion>().explosionEffect.name);
            // With 119 as its last argument, the component is still enabled. One more frame
            // reaches the 120 frames of the test name, and the component disables itself. An owner
            // set after that leaves the explosion and the ghost stock.
            GameObject ownerless = Host.Throw(null, "EngiGrenadeProjectile", 119);
            var waiting = (Behaviour)ownerless.GetComponent("SnowLeopardProjectile");
            Assert.True(waiting.enabled);
            PlayerLoop.RunFrame();
            Assert.False(waiting.enabled);
            ownerless.GetComponent<ProjectileController>().owner = snep;
            PlayerLoop.RunFrame();
            Assert.Equal("EngiGrenadeExplosion", ownerless.GetComponent<ProjectileImpactExplosion>().explosionEffect.name);
            Assert.Equal("EngiGrenadeGhost(Clone)", ownerless.GetComponent<ProjectileController>().ghost.name);
        }
    }
}
