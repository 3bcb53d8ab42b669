/*
 * Checks what loading the plug-in adds to the Engineer and its turrets. Bundle materials end up on
 * the game's HGStandard shader, and the Snep skin brings its name token, mesh, material and
 * renderer infos. A Snep Engineer's turret and walker wear crystal skins, and dynamic bone parts
 * are added to the body model, then removed or re-added when skins are switched. The console
 * output captured by Game during the load is searched for the expected lines and for the absence
 * of warning and error lines. Each test calls Game.Start first and then works on models taken from
 * Host.
 */
using RoR2;
using SnowLeopardEngineer.Example;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;
using Xunit;

namespace SnowLeopardEngineer.Tests
{
    public class LoadAndSkinTests
    {
        [Fact]
        public void Load_HooksIn_AndGivesTheBundleMaterialsTheGameShader()
        {
            Game.Start();
            // The shader loaded by address must be the same object used by the Snep body entry and
            // by the crystal turret's material.
            Shader hgStandard = Addressables.LoadAssetAsync<Shader>("RoR2/Base/Shaders/HGStandard.shader").WaitForCompletion();
            Assert.Same(hgStandard, Host.Skin("EngiBody", "Snep").rendererInfos[4].defaultMaterial.shader);
            Assert.Same(hgStandard, Host.Skin("EngiTurretBody", "CrystalTurret").rendererInfos[0].defaultMaterial.shader);
            // The load log must report ten registered effects, matching the content pack count in
            // BlueEffectTests, and the added walker skin.
            Assert.Contains("[BlueFx] registered 10 blue turret effects", Game.Log);
            Assert.Contains("[Walker] added \"CrystalWalkerTurret\"", Game.Log);
            // Plain substring searches of the captured console text for any warning or error
            // prefix.
            Assert.DoesNotContain("[Warning", Game.Log);
            Assert.DoesNotContain("[Error", Game.Log);
        }

        [Fact]
        public void SkinName_ReadsSnowLeopard_AfterTheGameLoadsItsStrings()
        {
            Game.Start();
            // A fresh Language loads its strings after the plug-in has loaded, and the Snep token
            // must still resolve next to a stock one.
            var language = new Language();
            language.LoadStrings();
            Assert.Equal("Snow Leopard", language.GetLocalizedStringByToken("LANRODOR_SKIN_SNEP_NAME"));
            Assert.Equal("Default", language.GetLocalizedStringByToken("SKIN_DEFAULT"));
        }

        [Fact]
        public void SnepSkin_PutsItsMeshAndMaterialOnTheBodyRenderer_AndTheDefaultSkinTakesThemOff()
        {
            Game.Start();
            // The Snep skin is the last one in the Engineer's list, which is why the tests below
            // call ApplySkin(1) to put it back on.
            SkinDef snep = BodyCatalog.GetBodySkins(BodyCatalog.FindBodyIndex("EngiBody")).Last();
            Assert.Equal("Snep", snep.name);
            Assert.Equal("LANRODOR_SKIN_SNEP_NAME", snep.nameToken);
            Assert.Equal("SnepIcon", snep.icon.name);
            GameObject engineer = Host.Engineer("Snep");
            Renderer[] renderers = Host.Model(engineer).GetComponentsInChildren<Renderer>(true);
            // Renderer 4 is the body. The Snep skin gives it its own mesh and material and turns
            // its shadows off, while renderer 2 keeps matEngi.
            var body = (SkinnedMeshRenderer)renderers[4];
            Assert.Equal("SnepBody", body.sharedMesh.name);
            Assert.Equal("snepv2", body.sharedMaterial.name);
            Assert.Equal(ShadowCastingMode.Off, body.shadowCastingMode);
            Assert.Equal("matEngi", renderers[2].sharedMaterial.name);
            // Applying skin 0 on the same model must put the stock mesh and material back on that
            // same renderer.
            Host.Model(engineer).GetComponent<ModelSkinController>().ApplySkin(0);
            Assert.Equal("EngiMesh", body.sharedMesh.name);
            Assert.Equal("matEngi", body.sharedMaterial.name);
        }

        [Fact]
        public void SnepSkin_CopiesTheDefaultRendererInfos_ReplacingOnlyTheBodyEntry()
        {
            Game.Start();
            CharacterModel.RendererInfo[] stock = Host.Skin("EngiBody", "skinEngiDefault").rendererInfos;
            CharacterModel.RendererInfo[] snep = Host.Skin("EngiBody", "Snep").rendererInfos;
            // Both skins list the same renderers in the same order. Entry 2 shares its material
            // object, and only entry 4 differs: it has no address and does not ignore overlays.
            // The stock entry 4 keeps shadows on.
            Assert.Equal(stock.Select(i => i.renderer), snep.Select(i => i.renderer));
            Assert.Same(stock[2].defaultMaterial, snep[2].defaultMaterial);
            Assert.Null(snep[4].defaultMaterialAddress);
            Assert.False(snep[4].ignoreOverlays);
            Assert.Equal(ShadowCastingMode.On, stock[4].defaultShadowCastingMode);
        }

        [Fact]
        public void CrystalTurretSkin_IsWornByTheSnepEngineersTurret_AndNotByAStockOnes()
        {
            Game.Start();
            GameObject snepTurret = BodySpawner.SpawnMinion(Host.Engineer("Snep"), "EngiTurretBody");
            GameObject stockTurret = BodySpawner.SpawnMinion(Host.Engineer("skinEngiDefault"), "EngiTurretBody");
            // The skin is chosen by the owning Engineer's skin: the Snep owner's turret gets
            // CrystalTurret, and a default owner's turret gets the default.
            Assert.Equal("CrystalTurret", SkinCatalog.FindCurrentSkinDefForBodyInstance(snepTurret).name);
            Assert.Equal("skinEngiTurretDefault", SkinCatalog.FindCurrentSkinDefForBodyInstance(stockTurret).name);
            var mesh = (SkinnedMeshRenderer)Host.Model(snepTurret).GetComponentsInChildren<Renderer>(true)[0];
            Assert.Equal("Crystal Turret", mesh.sharedMesh.name);
            Assert.Equal("CrystalTurret", mesh.sharedMaterial.name);
            Assert.Equal("EngiTurretMesh", ((SkinnedMeshRenderer)Host.Model(stockTurret).GetComponentsInChildren<Renderer>(true)[0]).sharedMesh.name);
        }

        [Fact]
        public void CrystalWalkerTurretSkin_IsLinkedToSnep_AndAppendsAnEntryTheDefaultSkinLacks()
        {
            Game.Start();
            SkinDef walkerSkin = Host.Skin("EngiWalkerTurretBody", "CrystalWalkerTurret");
            // The default walker skin has no renderer infos at all, so the crystal walker skin
            // appends a single entry instead of replacing one.
            Assert.Empty(Host.Skin("EngiWalkerTurretBody", "skinEngiWalkerTurretDefault").rendererInfos);
            CharacterModel.RendererInfo appended = Assert.Single(walkerSkin.rendererInfos);
            Assert.Equal("CrystalTurret", appended.defaultMaterial.name);
            Assert.Equal(ShadowCastingMode.Off, appended.defaultShadowCastingMode);
            // The Snep skin carries two minion skin replacements.
            Assert.Equal(2, Host.Skin("EngiBody", "Snep").minionSkinReplacements.Length);
            GameObject walker = BodySpawner.SpawnMinion(Host.Engineer("Snep"), "EngiWalkerTurretBody");
            Assert.Same(walkerSkin, SkinCatalog.FindCurrentSkinDefForBodyInstance(walker));
            var mesh = (SkinnedMeshRenderer)Host.Model(walker).GetComponentsInChildren<Renderer>(true)[0];
            Assert.Equal("Crystal Turret", mesh.sharedMesh.name);
            Assert.Equal("CrystalTurret", mesh.sharedMaterial.name);
            GameObject stockWalker = BodySpawner.SpawnMinion(Host.Engineer("skinEngiDefault"), "EngiWalkerTurretBody");
            Assert.Equal("skinEngiWalkerTurretDefault", SkinCatalog.FindCurrentSkinDefForBodyInstance(stockWalker).name);
        }

        [Fact]
        public void DynamicBones_SnepAddsItsPartsWithTheirSettings_InTheBodysBoneList()
        {
            Game.Start();
            GameObject model = Host.Model(Host.Engineer("Snep"));
            DynamicBone[] parts = model.GetComponentsInChildren<DynamicBone>(true);
            // Four parts, each parented to chest or stomach. The hair and arm parts use their own
            // transform as root, and the tail part, named TailBase, has TailSegment1 as its root.
            Assert.Equal(new[] { "Hairroot:chest:Hairroot", "Arm1_L:chest:Arm1_L", "Arm1_R:chest:Arm1_R", "TailBase:stomach:TailSegment1" },
                parts.Select(p => p.name + ":" + p.transform.parent.name + ":" + p.m_Root.name));
            DynamicBone hair = parts[0];
            Assert.Equal((0.39f, 0.1f, 0.39f, 0f, 0.03f), (hair.m_Damping, hair.m_Elasticity, hair.m_Stiffness, hair.m_Inert, hair.m_Radius));
            Assert.Equal((0.8f, 0.75f, 0.08f), (parts[1].m_Damping, parts[1].m_Stiffness, parts[1].m_Radius));
            // The tail has no colliders. The hair has one, on the chest, set to Y direction with
            // an outside bound, radius 0.2 and height 1.2.
            Assert.Empty(parts[3].m_Colliders);
            DynamicBoneCollider collider = Assert.Single(hair.m_Colliders);
            Assert.Equal("chest", collider.name);
            Assert.Equal((DynamicBoneCollider.Direction.Y, DynamicBoneCollider.Bound.Outside, 0.2f, 1.2f), (collider.m_Direction, collider.m_Bound, collider.m_Radius, collider.m_Height));
            // Three colliders exist in the whole model.
            Assert.Equal(3, model.GetComponentsInChildren<DynamicBoneCollider>(true).Length);
            Transform[] bones = ((SkinnedMeshRenderer)model.GetComponentsInChildren<Renderer>(true)[4]).bones;
            // The body's bone list grows from 190 to 201 entries, with the part objects at indices
            // 64, 182, 184 and 186.
            Assert.Equal(190 + 3 + 2 + 2 + 4, bones.Length);
            Assert.Equal(new[] { "Hairroot", "Arm1_L", "Arm1_R", "TailBase" }, new[] { 64, 182, 184, 186 }.Select(i => bones[i].name));
        }

        [Fact]
        public void DynamicBones_AnotherSkinTakesThePartsAway_AndSnepAgainAddsThemOnce()
        {
            Game.Start();
            GameObject model = Host.Model(Host.Engineer("Snep"));
            var controller = model.GetComponent<ModelSkinController>();
            var body = (SkinnedMeshRenderer)model.GetComponentsInChildren<Renderer>(true)[4];
            Transform[] stockBones = ((SkinnedMeshRenderer)Host.Model(Host.Engineer("skinEngiDefault")).GetComponentsInChildren<Renderer>(true)[4]).bones;
            // Skin 0 must remove every part and collider and leave bone names identical, in order,
            // to a default Engineer's.
            controller.ApplySkin(0);
            Assert.Empty(model.GetComponentsInChildren<DynamicBone>(true));
            Assert.Empty(model.GetComponentsInChildren<DynamicBoneCollider>(true));
            Assert.Equal(stockBones.Select(b => b.name), body.bones.Select(b => b.name));
            // Applying Snep twice in a row must still give four parts, three colliders and 201
            // bones, so a repeated apply adds nothing.
            controller.ApplySkin(1);
            controller.ApplySkin(1);
            Assert.Equal(4, model.GetComponentsInChildren<DynamicBone>(true).Length);
            Assert.Equal(3, model.GetComponentsInChildren<DynamicBoneCollider>(true).Length);
            Assert.Equal(201, body.bones.Length);
        }
    }
}
