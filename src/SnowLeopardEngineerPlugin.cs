/*
 * Adds a snow leopard skin to the Engineer body and crystal skins to its two turret bodies, and
 * gives what those skins fire a blue look. During content loading a provider builds hidden,
 * hue-shifted copies of stock turret, mine, shield, harpoon and laser cutter effects. MonoMod
 * hooks on the turret, mine, shield and laser cutter states point each state's effect references
 * at those copies only while a state owned by a matching skin runs, then restore the stock values.
 * Skins are created once the body catalog is available, in a fixed order because later steps look
 * up earlier skins by name; further catalog callbacks add crystal projectile ghosts, blue jet
 * materials, the walker turret skin and the walker muzzle reference. A shared static tintWhites
 * flag steers the hue shift, and Snep dynamic bone modifications go to a separate skin manager
 * that hooks SkinDef.Apply.
 */
using BepInEx;
using EntityStates;
using MonoMod.RuntimeDetour;
using MonoMod.RuntimeDetour.HookGen;
using RoR2;
using RoR2.ContentManagement;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.Rendering;

namespace SnowLeopardEngineer
{
    /// <summary>
    /// BepInEx reads this attribute to load the class as a plugin component. The hooks and skin
    /// helpers below are static and share the class's static state, while Instance gives them the
    /// plugin's logger.
    /// </summary>
    [BepInPlugin("com.LanroDor.SnowLeopardEngineer", "SnowLeopardEngineer", "1.0.0")]
    public class SnowLeopardEngineerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Used with GetMethod so that only a method declared on the exact state type is found, not
        /// one inherited from a base state; the hooks in Awake therefore attach to that type's own
        /// override.
        /// </summary>
        private const BindingFlags DeclaredInstanceMembers = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        #region Blue Turret Effect Recolor

        /// <summary>
        /// The single provider handed to the content manager in Awake. Its LoadStaticContentAsync
        /// fills the blue effect fields and blueEffectsByName below.
        /// </summary>
        private static readonly BlueEffectsProvider blueEffectsProvider = new BlueEffectsProvider();

        /// <summary>
        /// Tried first by LoadEffectPrefab, with the effect name and ".prefab" appended.
        /// </summary>
        private const string EffectsFolder = "RoR2/Base/Characters/Engi/EngiTurret/Skills/";
        // A readable shade of blue. Hue-shifting keeps each effect's own light/dark shading.
        private const float BlueHue = 0.58f;

        /// <summary>
        /// Blue copies of the gauss and beam effects, read by RunWithBlueEffects and
        /// FireBeamOnEnter. Each stays null if its stock prefab couldn't be loaded, and callers
        /// check them before swapping.
        /// </summary>
        private static GameObject blueMuzzleflash;
        private static GameObject blueTracer;
        private static GameObject blueImpact;
        private static GameObject blueLaser;
        /// <summary>
        /// The same object as blueEffectsByName["EngiMineExplosion"], kept in its own field for
        /// MineDetonateOnEnter.
        /// </summary>
        private static GameObject blueMineExplosion;
        /// <summary>
        /// Inactive, scene-persistent parent of every blue effect and crystal ghost copy, created
        /// lazily by CreateBlueEffect or GetEffectRoot. Because it is inactive, the copies under it
        /// stay dormant while they serve as prefabs.
        /// </summary>
        private static GameObject effectRoot;
        /// <summary>
        /// Read by ShiftHue and ShiftTextureHue. Callers set it around a single copy or recolor
        /// call and put it back to false in a finally block, so an exception can't leave later
        /// recolors tinting whites.
        /// </summary>
        private static bool tintWhites;

        /// <summary>
        /// FireGauss states that belong to a crystal turret, marked in OnEnter; only the presence
        /// of the key matters. The weak table lets entries disappear when a state object is
        /// collected.
        /// </summary>
        private static readonly ConditionalWeakTable<EntityStates.EngiTurret.EngiTurretWeapon.FireGauss, object> snepGaussStates =
            new ConditionalWeakTable<EntityStates.EngiTurret.EngiTurretWeapon.FireGauss, object>();
        /// <summary>
        /// Looked up once by reflection. If the method isn't found this is null, and IsSnepTurret
        /// and IsSnepOwner answer false, which leaves the stock effects in place.
        /// </summary>
        private static readonly MethodInfo findCurrentSkinDef =
            typeof(SkinCatalog).GetMethod("FindCurrentSkinDefForBodyInstance", BindingFlags.Static | BindingFlags.Public);

        // Blue copies of the projectile and laser cutter effects, keyed by the stock prefab's name,
        // filled in BlueEffectsProvider.LoadStaticContentAsync.
        private static readonly Dictionary<string, GameObject> blueEffectsByName = new Dictionary<string, GameObject>();

        // Hue-shifted copies of the textures the blue effects reference.
        private static readonly Dictionary<Texture, Texture2D> shiftedTextures = new Dictionary<Texture, Texture2D>();
        /// <summary>
        /// Kept apart from shiftedTextures because one source texture gives different pixels with
        /// and without tintWhites, and both versions may be needed.
        /// </summary>
        private static readonly Dictionary<Texture, Texture2D> shiftedTexturesTintedWhites = new Dictionary<Texture, Texture2D>();

        /// <summary>
        /// Keeps saturation, value and alpha and replaces only the hue, so a red (1, 0, 0) becomes
        /// HSV(0.58, 1, 1), a blue of the same strength. Passing hdr true to HSVToRGB keeps values
        /// above 1, so bright HDR colors keep their intensity. Example of the low-saturation
        /// branch: (0.90, 0.90, 0.92) has a saturation of about 0.02. Without tintWhites it comes
        /// back unchanged; with it, it becomes HSV(0.58, 0.6, 0.92). Colors with a value below 0.15
        /// are left alone in either case.
        /// </summary>
        private static Color ShiftHue(Color color)
        {
            Color.RGBToHSV(color, out _, out float saturation, out float value);
            // True whites would stay white no matter how much the hue moves,
            // so where asked for they are pushed bluer instead.
            if (saturation < 0.08f)
            {
                if (!tintWhites || value < 0.15f)
                    return color;
                Color tinted = Color.HSVToRGB(BlueHue, 0.6f, value, true);
                tinted.a = color.a;
                return tinted;
            }
            Color shifted = Color.HSVToRGB(BlueHue, saturation, value, true);
            shifted.a = color.a;
            return shifted;
        }

        /// <summary>
        /// Builds a new Gradient instead of editing the one passed in. colorKeys returns an array
        /// that is edited and handed to SetKeys on the new gradient, with the alpha keys and blend
        /// mode copied unchanged, so a gradient shared with the stock prefab keeps its colors.
        /// </summary>
        private static Gradient ShiftGradient(Gradient gradient)
        {
            Gradient shifted = new Gradient();
            GradientColorKey[] colorKeys = gradient.colorKeys;
            for (int i = 0; i < colorKeys.Length; i++)
            {
                colorKeys[i].color = ShiftHue(colorKeys[i].color);
            }
            shifted.SetKeys(colorKeys, gradient.alphaKeys);
            shifted.mode = gradient.mode;
            return shifted;
        }

        /// <summary>
        /// Rebuilds a particle color value in its own mode. Single and two-color modes shift each
        /// color, gradient modes shift each gradient, and any other mode is returned as given.
        /// </summary>
        private static ParticleSystem.MinMaxGradient ShiftMinMax(ParticleSystem.MinMaxGradient value)
        {
            switch (value.mode)
            {
                case ParticleSystemGradientMode.Color:
                    return new ParticleSystem.MinMaxGradient(ShiftHue(value.color));
                case ParticleSystemGradientMode.TwoColors:
                    return new ParticleSystem.MinMaxGradient(ShiftHue(value.colorMin), ShiftHue(value.colorMax));
                case ParticleSystemGradientMode.Gradient:
                    return new ParticleSystem.MinMaxGradient(ShiftGradient(value.gradient));
                case ParticleSystemGradientMode.TwoGradients:
                    return new ParticleSystem.MinMaxGradient(ShiftGradient(value.gradientMin), ShiftGradient(value.gradientMax));
                case ParticleSystemGradientMode.RandomColor:
                    // Random color mode picks colors from this gradient.
                    return new ParticleSystem.MinMaxGradient(ShiftGradient(value.gradient)) { mode = ParticleSystemGradientMode.RandomColor };
                default:
                    return value;
            }
        }

        /// <summary>
        /// Returns a new readable RGBA32 copy of source with every pixel passed through ShiftHue.
        /// Results are cached per source and per tintWhites setting, so each texture is converted
        /// at most once per setting. The copy keeps the source's size, wrap mode and filter mode
        /// but has no mipmaps.
        /// </summary>
        private static Texture ShiftTextureHue(Texture source)
        {
            Dictionary<Texture, Texture2D> cache = tintWhites ? shiftedTexturesTintedWhites : shiftedTextures;
            if (cache.TryGetValue(source, out Texture2D shifted))
                return shifted;
            // Blit through a render texture so even unreadable or compressed textures can be read back.
            RenderTexture temporary = RenderTexture.GetTemporary(source.width, source.height, 0, RenderTextureFormat.ARGB32);
            // The active render target is saved here and restored afterwards, because ReadPixels
            // reads from whichever render texture is active and the rest of rendering expects its
            // own target back.
            RenderTexture previousActive = RenderTexture.active;
            Graphics.Blit(source, temporary);
            RenderTexture.active = temporary;
            Texture2D readable = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false);
            // ReadPixels copies from RenderTexture.active, which is why the temporary texture was
            // made active first.
            readable.ReadPixels(new Rect(0f, 0f, source.width, source.height), 0, 0);
            Color[] pixels = readable.GetPixels();
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = ShiftHue(pixels[i]);
            }
            readable.SetPixels(pixels);
            // Apply uploads the edited pixels to the GPU; without it the texture would render with
            // the pixels it held before SetPixels.
            readable.Apply();
            readable.wrapMode = source.wrapMode;
            readable.filterMode = source.filterMode;
            readable.name = source.name + "_SnowLeopard";
            RenderTexture.active = previousActive;
            RenderTexture.ReleaseTemporary(temporary);
            cache[source] = readable;
            return readable;
        }

        /// <summary>
        /// Returns the blue copy of source from the cache, or makes one. new Material(source)
        /// copies the shader and properties, then each color property is hue-shifted, and a set
        /// _RemapTex is replaced by its shifted copy. The copy is cached before its properties are
        /// edited. Because the caller supplies the cache, materials shared by several renderers of
        /// one effect map to a single copy.
        /// </summary>
        private static Material BlueMaterial(Material source, Dictionary<Material, Material> cache)
        {
            if (cache.TryGetValue(source, out Material material))
                return material;
            material = new Material(source);
            material.name = source.name + "_SnowLeopard";
            cache[source] = material;
            // Every color property is shifted; of the textures only the remap ramp is.
            Shader shader = material.shader;
            for (int i = 0; i < shader.GetPropertyCount(); i++)
            {
                string property = shader.GetPropertyName(i);
                switch (shader.GetPropertyType(i))
                {
                    case ShaderPropertyType.Color:
                        material.SetColor(property, ShiftHue(material.GetColor(property)));
                        break;
                    case ShaderPropertyType.Texture:
                        Texture texture = material.GetTexture(property);
                        // A material whose _RemapTex is empty or absent keeps every texture as it
                        // was.
                        if (texture && property == "_RemapTex")
                        {
                            material.SetTexture(property, ShiftTextureHue(texture));
                        }
                        break;
                }
            }
            return material;
        }

        /// <summary>Shifts every effect's materials, particle colors and lights to the blue hue.</summary>
        private static void RecolorBlue(GameObject root)
        {
            // Each call gets its own material cache, so separate effects never share material
            // copies; ApplyProjectileLook passes a long-lived cache instead.
            RecolorBlue(root, new Dictionary<Material, Material>());
        }

        /// <summary>
        /// Walks the whole hierarchy, inactive children included. Renderer materials are swapped
        /// for blue copies; line and trail renderer gradients and particle start, lifetime and
        /// trail colors are shifted; lights are recolored. It edits root in place, and every caller
        /// hands it an instantiated copy or a live projectile, not a stock prefab.
        /// </summary>
        private static void RecolorBlue(GameObject root, Dictionary<Material, Material> materialCache)
        {
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                Material[] materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    if (materials[i])
                        materials[i] = BlueMaterial(materials[i], materialCache);
                }
                // sharedMaterials returns a copy of the array, so the edited array has to be
                // assigned back for the renderer to use the blue materials.
                renderer.sharedMaterials = materials;
                if (renderer is LineRenderer line)
                {
                    line.colorGradient = ShiftGradient(line.colorGradient);
                }
                else if (renderer is TrailRenderer trail)
                {
                    trail.colorGradient = ShiftGradient(trail.colorGradient);
                }
            }
            foreach (ParticleSystem particleSystem in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Particle system modules are structs that write straight through to their system,
                // so assigning to these locals changes the particle system itself.
                ParticleSystem.MainModule main = particleSystem.main;
                main.startColor = ShiftMinMax(main.startColor);
                ParticleSystem.ColorOverLifetimeModule colorOverLifetime = particleSystem.colorOverLifetime;
                // Disabled color-over-lifetime and trail modules are skipped and keep their stock
                // colors.
                if (colorOverLifetime.enabled)
                    colorOverLifetime.color = ShiftMinMax(colorOverLifetime.color);
                ParticleSystem.TrailModule trails = particleSystem.trails;
                if (trails.enabled)
                {
                    trails.colorOverLifetime = ShiftMinMax(trails.colorOverLifetime);
                    trails.colorOverTrail = ShiftMinMax(trails.colorOverTrail);
                }
            }
            foreach (Light light in root.GetComponentsInChildren<Light>(true))
            {
                light.color = ShiftHue(light.color);
            }
        }

        /// <summary>
        /// Decides once, on entering the state, whether this FireGauss belongs to a crystal turret
        /// and records the answer; later FixedUpdate calls only look the state up. Removing before
        /// adding keeps a re-entered state object from throwing, since ConditionalWeakTable.Add
        /// rejects a key that is already present.
        /// </summary>
        private static void FireGaussOnEnter(Action<EntityStates.EngiTurret.EngiTurretWeapon.FireGauss> orig, EntityStates.EngiTurret.EngiTurretWeapon.FireGauss self)
        {
            if (IsSnepTurret(self.outer ? self.outer.gameObject : null))
            {
                snepGaussStates.Remove(self);
                snepGaussStates.Add(self, new object());
            }
            RunWithBlueEffects(orig, self);
        }

        /// <summary>
        /// Runs FixedUpdate under the same temporary swap, so any effect the state spawns there
        /// also uses the blue copies for marked states.
        /// </summary>
        private static void FireGaussFixedUpdate(Action<EntityStates.EngiTurret.EngiTurretWeapon.FireGauss> orig, EntityStates.EngiTurret.EngiTurretWeapon.FireGauss self)
        {
            RunWithBlueEffects(orig, self);
        }

        /// <summary>
        /// While a crystal turret's gauss state runs, its static effect prefabs point at the blue copies;
        /// the stock ones are put back afterwards.
        /// </summary>
        private static void RunWithBlueEffects(Action<EntityStates.EngiTurret.EngiTurretWeapon.FireGauss> orig, EntityStates.EngiTurret.EngiTurretWeapon.FireGauss self)
        {
            // Without the blue tracer, or for a state that wasn't marked in OnEnter, the original
            // runs untouched. The muzzle flash and impact copies are optional and are swapped only
            // when present.
            if (!blueTracer || !snepGaussStates.TryGetValue(self, out _))
            {
                orig.Invoke(self);
                return;
            }
            // These effect prefabs are static fields on FireGauss and are shared by every turret.
            // The stock values are kept here and written back in finally, so other turrets' shots
            // and a thrown exception both leave the stock prefabs in place.
            GameObject stockMuzzleflash = EntityStates.EngiTurret.EngiTurretWeapon.FireGauss.effectPrefab;
            GameObject stockImpact = EntityStates.EngiTurret.EngiTurretWeapon.FireGauss.hitEffectPrefab;
            GameObject stockTracer = EntityStates.EngiTurret.EngiTurretWeapon.FireGauss.tracerEffectPrefab;
            try
            {
                if (blueMuzzleflash)
                    EntityStates.EngiTurret.EngiTurretWeapon.FireGauss.effectPrefab = blueMuzzleflash;
                if (blueImpact)
                    EntityStates.EngiTurret.EngiTurretWeapon.FireGauss.hitEffectPrefab = blueImpact;
                EntityStates.EngiTurret.EngiTurretWeapon.FireGauss.tracerEffectPrefab = blueTracer;
                orig.Invoke(self);
            }
            finally
            {
                EntityStates.EngiTurret.EngiTurretWeapon.FireGauss.effectPrefab = stockMuzzleflash;
                EntityStates.EngiTurret.EngiTurretWeapon.FireGauss.hitEffectPrefab = stockImpact;
                EntityStates.EngiTurret.EngiTurretWeapon.FireGauss.tracerEffectPrefab = stockTracer;
            }
        }

        /// <summary>
        /// Changes this state's instance fields (muzzle name, muzzle and hit effects, laser prefab)
        /// before the stock OnEnter runs. Because the fields belong to this one state object,
        /// nothing has to be restored afterwards. A reflection failure is logged, and the stock
        /// OnEnter still runs with whatever fields were already set.
        /// </summary>
        private static void FireBeamOnEnter(Action<EntityStates.EngiTurret.EngiTurretWeapon.FireBeam> orig, EntityStates.EngiTurret.EngiTurretWeapon.FireBeam self)
        {
            try
            {
                if (IsSnepTurret(self.outer ? self.outer.gameObject : null))
                {
                    ApplyCrystalMuzzle(self);
                }
                if (blueLaser && IsSnepTurret(self.outer ? self.outer.gameObject : null))
                {
                    // The fields are looked up on each entry. If one is missing, GetField returns
                    // null and using it throws, which the catch below turns into a warning.
                    FieldInfo effectPrefabField = typeof(EntityStates.EngiTurret.EngiTurretWeapon.FireBeam).GetField("effectPrefab", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    FieldInfo hitEffectPrefabField = typeof(EntityStates.EngiTurret.EngiTurretWeapon.FireBeam).GetField("hitEffectPrefab", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    FieldInfo laserPrefabField = typeof(EntityStates.EngiTurret.EngiTurretWeapon.FireBeam).GetField("laserPrefab", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    // Only the stock turret effects are swapped; the laser always is.
                    if (blueMuzzleflash && NameStartsWith(effectPrefabField.GetValue(self), "MuzzleflashEngiTurret"))
                        effectPrefabField.SetValue(self, blueMuzzleflash);
                    if (blueImpact && NameStartsWith(hitEffectPrefabField.GetValue(self), "ImpactEngiTurret"))
                        hitEffectPrefabField.SetValue(self, blueImpact);
                    laserPrefabField.SetValue(self, blueLaser);
                }
            }
            catch (Exception e)
            {
                InstanceLogger?.LogWarning("[BlueFx] couldn't swap beam effects: " + e.Message);
            }
            orig.Invoke(self);
        }

        /// <summary>
        /// Matches a case-insensitive prefix, so an instantiated name such as one ending in
        /// "(Clone)" still counts. A null, destroyed or non-GameObject value gives false.
        /// </summary>
        private static bool NameStartsWith(object prefab, string name)
        {
            GameObject gameObject = prefab as GameObject;
            return gameObject && gameObject.name.StartsWith(name, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Asks the skin catalog which skin the body instance wears and accepts the two crystal
        /// turret skins added by this plugin, matched by SkinDef name. A null body, a missing
        /// catalog method or an exception while invoking it all give false, so the caller falls
        /// back to stock effects.
        /// </summary>
        private static bool IsSnepTurret(GameObject bodyObject)
        {
            if (!bodyObject || findCurrentSkinDef == null)
                return false;
            try
            {
                SkinDef skinDef = findCurrentSkinDef.Invoke(null, new object[] { bodyObject }) as SkinDef;
                return skinDef && (skinDef.name == "CrystalTurret" || skinDef.name == "CrystalWalkerTurret");
            }
            catch (Exception e)
            {
                InstanceLogger?.LogWarning("Couldn't read turret skin: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Loads a stock prefab synchronously by name and returns the first candidate address that
        /// yields an object, or logs every address tried and returns null. Example: for
        /// "TracerEngiTurret" the first candidate is the turret skills folder path ending in
        /// TracerEngiTurret.prefab, followed by any other key ending in "/TracerEngiTurret.prefab".
        /// Projectile and ghost prefabs are loaded through the same lookup.
        /// </summary>
        private static GameObject LoadEffectPrefab(string effectName)
        {
            // The turret skills folder is tried first, then every addressable key ending in the prefab's name.
            List<string> resourcePaths = new List<string> { EffectsFolder + effectName + ".prefab" };
            string suffix = "/" + effectName + ".prefab";
            // Up to 25 other EngiTurret prefab keys are gathered, and they are used only in the
            // warning written when nothing loads.
            List<string> nearbyPaths = new List<string>();
            foreach (IResourceLocator locator in Addressables.ResourceLocators)
            {
                foreach (object key in locator.Keys)
                {
                    // Only string keys can be matched against paths; other keys are skipped.
                    if (!(key is string path))
                        continue;
                    // The Contains check keeps the folder path from being tried twice when the
                    // scan finds it again.
                    if (path.EndsWith(suffix, StringComparison.OrdinalIgnoreCase) && !resourcePaths.Contains(path))
                        resourcePaths.Add(path);
                    else if (nearbyPaths.Count < 25 && path.IndexOf("EngiTurret", StringComparison.OrdinalIgnoreCase) >= 0 && path.EndsWith(".prefab", StringComparison.OrdinalIgnoreCase))
                        nearbyPaths.Add(path);
                }
            }
            foreach (string resourcePath in resourcePaths)
            {
                try
                {
                    // WaitForCompletion blocks until the load finishes. A failing key throws or
                    // gives null, and either way the next candidate is tried.
                    GameObject loaded = Addressables.LoadAssetAsync<GameObject>(resourcePath).WaitForCompletion();
                    if (loaded)
                    {
                        return loaded;
                    }
                }
                catch (Exception)
                {
                    // Try the next known location.
                }
            }
            InstanceLogger?.LogWarning("[BlueFx] tried " + string.Join(", ", resourcePaths.ToArray()) + "; other EngiTurret prefab keys: " + string.Join(", ", nearbyPaths.ToArray()));
            return null;
        }

        /// <summary>
        /// Instantiates a stock prefab under the inactive effect root, names it after the stock
        /// effect plus "SnowLeopard" and recolors it. When the stock prefab can't be loaded it logs
        /// a warning and returns null. The copy carries every component of the stock prefab with
        /// only its colors changed.
        /// </summary>
        private static GameObject CreateBlueEffect(string effectName)
        {
            GameObject sourcePrefab = LoadEffectPrefab(effectName);
            if (!sourcePrefab)
            {
                InstanceLogger?.LogWarning("[BlueFx] couldn't load " + effectName);
                return null;
            }
            // Same lazy creation as GetEffectRoot: the root is inactive and marked
            // DontDestroyOnLoad, so the copies survive scene changes and stay dormant.
            if (!effectRoot)
            {
                effectRoot = new GameObject("SnowLeopardEngineerEffects");
                effectRoot.SetActive(false);
                DontDestroyOnLoad(effectRoot);
            }
            GameObject blueEffect = UnityEngine.Object.Instantiate(sourcePrefab, effectRoot.transform);
            blueEffect.name = effectName + "SnowLeopard";
            RecolorBlue(blueEffect);
            return blueEffect;
        }

        /// <summary>
        /// The content manager calls LoadStaticContentAsync, then GenerateContentPackAsync, then
        /// FinalizeAsync. All the work happens in the first call, which builds the blue copies and
        /// their EffectDefs; the second copies the finished pack into the output.
        /// </summary>
        private class BlueEffectsProvider : IContentPackProvider
        {
            private readonly ContentPack contentPack = new ContentPack();

            public string identifier => "com.LanroDor.SnowLeopardEngineer.Effects";

            public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
            {
                try
                {
                    contentPack.identifier = identifier;
                    // Each of the four gauss and beam copies goes into its own field, and a null
                    // result switches off the swap that uses it.
                    blueMuzzleflash = CreateBlueEffect("MuzzleflashEngiTurret");
                    blueTracer = CreateBlueEffect("TracerEngiTurret");
                    blueImpact = CreateBlueEffect("ImpactEngiTurret");
                    blueLaser = CreateBlueEffect("LaserEngiTurret");
                    List<GameObject> projectileEffects = new List<GameObject>();
                    foreach (string vanillaName in new[] { "EngiGrenadeExplosion", "EngiMineExplosion", "BubbleShieldEndEffect", "EngiHarpoonExplosion", "ChargeLaserCutter", "LaserCutterBeamLarge", "LaserCutterBeamMedium", "LaserCutterBeamSmall", "LaserCutterHitVFX", "LaserCutterLightningVFX" })
                    {
                        // Example: "LaserCutterHitVFX" contains "LaserCutter", so its near-white
                        // colors and pixels turn blue, while "EngiMineExplosion" keeps its whites.
                        tintWhites = vanillaName == "BubbleShieldEndEffect" || vanillaName.Contains("LaserCutter");
                        GameObject blue;
                        try
                        {
                            blue = CreateBlueEffect(vanillaName);
                        }
                        finally
                        {
                            tintWhites = false;
                        }
                        if (!blue)
                            continue;
                        // Keyed by the stock prefab name, which is what SwapEffectFields,
                        // ApplyProjectileLook and SpiderMineDetonateOnEnter compare against when
                        // looking for a blue copy.
                        blueEffectsByName[vanillaName] = blue;
                        projectileEffects.Add(blue);
                    }
                    blueMineExplosion = blueEffectsByName.ContainsKey("EngiMineExplosion") ? blueEffectsByName["EngiMineExplosion"] : null;
                    List<EffectDef> defs = new List<EffectDef>();
                    List<GameObject> allEffects = new List<GameObject> { blueMuzzleflash, blueTracer, blueImpact, blueLaser };
                    allEffects.AddRange(projectileEffects);
                    foreach (GameObject prefab in allEffects)
                    {
                        // Only copies carrying an EffectComponent get an EffectDef. Null entries
                        // left by failed loads fail this check and are skipped too.
                        if (prefab && prefab.GetComponent("EffectComponent"))
                            defs.Add(new EffectDef(prefab));
                    }
                    // All the definitions are added in one call once the list is complete.
                    contentPack.effectDefs.Add(defs.ToArray());
                    InstanceLogger?.LogInfo($"[BlueFx] registered {defs.Count} blue turret effects");
                }
                catch (Exception e)
                {
                    // On any failure the gauss copies are cleared, so RunWithBlueEffects finds no
                    // blue tracer and turrets fire with the stock effects.
                    InstanceLogger?.LogWarning("[BlueFx] failed to create blue turret effects, turrets will keep default effects");
                    InstanceLogger?.LogError(e);
                    blueImpact = null;
                    blueTracer = null;
                    blueMuzzleflash = null;
                }
                // Progress is reported as complete whether or not the copies were built, so
                // content loading moves on either way.
                args.ReportProgress(1f);
                yield break;
            }

            /// <summary>
            /// Copies the pack that LoadStaticContentAsync filled into the output the content
            /// manager collects.
            /// </summary>
            public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
            {
                ContentPack.Copy(contentPack, args.output);
                args.ReportProgress(1f);
                yield break;
            }

            public IEnumerator FinalizeAsync(FinalizeAsyncArgs args)
            {
                args.ReportProgress(1f);
                yield break;
            }
        }
        #endregion

        #region event fields
        /// <summary>
        /// Raised after a skin is added. The Snep event is subscribed in
        /// DynamicSkinExtension.BeforeBodyCatalogInit, which runs before that skin is created.
        /// </summary>
        static event EventHandler<SkinAddedArgs> EngiBodySnepSkinAddedEvent;
        static event EventHandler<SkinAddedArgs> EngiTurretBodyCrystalTurretSkinAddedEvent;
        #endregion

        #region Snep jets

        /// <summary>
        /// Gives the Snep skin's particle renderers (the jets) blue copies of their materials.
        /// </summary>
        static void AddBlueJets()
        {
            try
            {
                // Runs from AfterBodyCatalogDelegate, after AddEngiBodySnepSkin has put the Snep
                // skin into the catalog.
                var bodyIndex = BodyCatalog.FindBodyIndex("EngiBody");
                var bodySkins = BodyCatalog.GetBodySkins(bodyIndex);
                var snepSkinDef = bodySkins.FirstOrDefault(s => s.name == "Snep");

                if (!snepSkinDef)
                {
                    InstanceLogger.LogWarning("[Jets] couldn't find the Snep skin to recolor the jets on");
                    return;
                }

                CharacterModel.RendererInfo[] rendererInfos = snepSkinDef.rendererInfos;
                var cache = new Dictionary<Material, Material>();
                int jets = 0;

                for (int i = 0; i < rendererInfos.Length; i++)
                {
                    CharacterModel.RendererInfo rendererInfo = rendererInfos[i];
                    // Only particle system renderers are recolored; the body's mesh renderers keep
                    // the Snep materials.
                    if (!(rendererInfo.renderer is ParticleSystemRenderer))
                        continue;

                    // The direct material is preferred, with the addressable one as a fallback. An
                    // entry with neither is logged and skipped.
                    var source = rendererInfo.defaultMaterial
                        ? rendererInfo.defaultMaterial
                        : LoadDefaultMaterial(rendererInfo);

                    if (!source)
                    {
                        InstanceLogger.LogWarning($"[Jets] no material found for \"{rendererInfo.renderer.name}\"");
                        continue;
                    }

                    // The cache is shared across this loop, so several jets using one stock
                    // material get a single blue copy.
                    rendererInfo.defaultMaterial = BlueMaterial(source, cache);
                    // The address wins over the direct reference when a skin is applied, so forget it.
                    object boxed = rendererInfo;
                    typeof(CharacterModel.RendererInfo).GetField("defaultMaterialAddress", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.SetValue(boxed, null);
                    rendererInfos[i] = (CharacterModel.RendererInfo)boxed;
                    jets++;
                }
                // The edited array is assigned back so that the skin definition holds the blue
                // materials.
                snepSkinDef.rendererInfos = rendererInfos;
                InstanceLogger.LogInfo($"[Jets] {jets} jet materials made blue");
            }
            catch (Exception e)
            {
                InstanceLogger.LogWarning("[Jets] failed to recolor the jets");
                InstanceLogger.LogError(e);
            }
        }

        /// <summary>Some renderers only keep their material behind an asset reference.</summary>
        static Material LoadDefaultMaterial(CharacterModel.RendererInfo info)
        {
            // Returns null when the field is missing, empty or holds an invalid key.
            var materialAddress = typeof(CharacterModel.RendererInfo).GetField("defaultMaterialAddress", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(info) as AssetReference;
            if (materialAddress == null || !materialAddress.RuntimeKeyIsValid())
                return null;
            // Blocks until the material has loaded.
            return Addressables.LoadAssetAsync<Material>(materialAddress.RuntimeKey).WaitForCompletion();
        }
        #endregion

        #region Laser cutter
        // For Snep owners, the laser cutter states' effect fields point at the blue copies while the state runs.
        private static readonly ConditionalWeakTable<object, object> laserStateOwners =
            new ConditionalWeakTable<object, object>();
        /// <summary>
        /// Keys already written by LogLaserEffect, so each pairing of state field and effect is
        /// reported only once.
        /// </summary>
        private static readonly HashSet<string> loggedLaserEffects = new HashSet<string>();

        /// <summary>
        /// The entry state is hooked on OnEnter only, and the three cutter states on OnEnter,
        /// FixedUpdate, Update and OnExit, all through LaserCutterHook. States are found by full
        /// name, so a missing one is only logged.
        /// </summary>
        private static void HookLaserCutterStates()
        {
            HookLaserState("EntityStates.Engi.EngiWeapon.EnterEngiLaserCutter", "OnEnter");
            foreach (string name in new[] { "EngiLaserCutter", "EngiLaserCutter2", "EngiLaserCutter3" })
            {
                HookLaserState("EntityStates.Engi.EngiWeapon." + name, "OnEnter", "FixedUpdate", "Update", "OnExit");
            }
        }

        /// <summary>
        /// Looks up the state type in the game assembly that defines FireGauss, closes
        /// LaserCutterHook&lt;T&gt; over it and hooks each named method the type itself declares,
        /// skipping names it doesn't declare. The hook delegate must be Action&lt;Action&lt;T&gt;,
        /// T&gt; for that exact T, which is why both generic types are built at runtime. Example:
        /// for EngiLaserCutter2 the hook becomes LaserCutterHook&lt;EngiLaserCutter2&gt;, wrapped
        /// as Action&lt;Action&lt;EngiLaserCutter2&gt;, EngiLaserCutter2&gt;.
        /// </summary>
        private static void HookLaserState(string typeName, params string[] methodNames)
        {
            try
            {
                Type stateType = typeof(EntityStates.EngiTurret.EngiTurretWeapon.FireGauss).Assembly.GetType(typeName);
                if (stateType == null)
                {
                    InstanceLogger?.LogWarning("[Laser] state " + typeName + " not found");
                    return;
                }
                MethodInfo hook = typeof(SnowLeopardEngineerPlugin)
                    .GetMethod("LaserCutterHook", BindingFlags.Static | BindingFlags.NonPublic)
                    .MakeGenericMethod(stateType);
                Type actionType = typeof(Action<>).MakeGenericType(stateType);
                Type hookType = typeof(Action<,>).MakeGenericType(actionType, stateType);
                foreach (string methodName in methodNames)
                {
                    MethodInfo method = stateType.GetMethod(methodName, DeclaredInstanceMembers);
                    if (method == null)
                        continue;
                    HookEndpointManager.Add(method, Delegate.CreateDelegate(hookType, hook));
                }
            }
            catch (Exception e)
            {
                InstanceLogger?.LogWarning("[Laser] couldn't hook " + typeName);
                InstanceLogger?.LogError(e);
            }
        }

        /// <summary>
        /// Decides on the first hooked call for a state object whether its owner wears Snep, and
        /// stores the answer as a boxed bool in the weak table so later calls on the same state
        /// skip the skin lookup. For a Snep owner, the state's effect fields are swapped only for
        /// the length of the original call and restored in finally, even if that call throws.
        /// </summary>
        private static void LaserCutterHook<T>(Action<T> orig, T self) where T : EntityState
        {
            if (!laserStateOwners.TryGetValue(self, out object isSnep))
            {
                isSnep = IsSnepOwner(self.outer ? self.outer.gameObject : null);
                laserStateOwners.Add(self, isSnep);
            }
            if (!(bool)isSnep)
            {
                orig(self);
                return;
            }
            Action restore = SwapEffectFields(typeof(T), self);
            try
            {
                orig(self);
            }
            finally
            {
                restore();
            }
        }

        /// <summary>
        /// Points every field of a laser cutter state that holds a stock effect at its blue copy:
        /// plain GameObject fields directly, EntityStateGameObject holders through their SetDirectRef.
        /// Returns an action that puts the stock values back.
        /// </summary>
        private static Action SwapEffectFields(Type stateType, object state)
        {
            List<Action> undo = new List<Action>();
            // DeclaredOnly limits the swap to fields the state type declares itself. Static fields
            // are included and set with a null target, so for them the swap is seen by every
            // instance until restore runs.
            FieldInfo[] fields = stateType.GetFields(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
            foreach (FieldInfo field in fields)
            {
                object target = field.IsStatic ? null : state;
                if (field.FieldType == typeof(GameObject))
                {
                    // Null or destroyed prefab references are skipped.
                    if (!(field.GetValue(target) is GameObject prefab) || !prefab)
                        continue;
                    // A prefab whose name has no blue copy is logged and left as it is.
                    blueEffectsByName.TryGetValue(prefab.name, out GameObject blue);
                    LogLaserEffect(stateType, field, prefab.name, blue);
                    if (!blue)
                        continue;
                    field.SetValue(target, blue);
                    // Each undo captures this iteration's field, target and stock prefab, so it
                    // restores exactly what was replaced.
                    undo.Add(() => field.SetValue(target, prefab));
                }
                else if (field.FieldType.Name == "EntityStateGameObject")
                {
                    // Holder types are matched by type name. The current object comes from their
                    // gameObject property, and the swap goes through SetDirectRef(blue, true).
                    object holder = field.GetValue(target);
                    if (holder == null)
                        continue;
                    var current = holder.GetType().GetProperty("gameObject", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(holder, null) as GameObject;
                    if (!current)
                        continue;
                    blueEffectsByName.TryGetValue(current.name, out GameObject blue);
                    LogLaserEffect(stateType, field, current.name, blue);
                    if (!blue)
                        continue;
                    MethodInfo setDirectRef = holder.GetType().GetMethod("SetDirectRef", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    FieldInfo directField = holder.GetType().GetField("<directReference>k__BackingField", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    FieldInfo addressField = holder.GetType().GetField("addressableReference", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    // Without SetDirectRef the holder can't be pointed at the copy, so it is left
                    // alone.
                    if (setDirectRef == null)
                        continue;
                    // The direct reference's backing field and the addressable reference are saved
                    // before SetDirectRef runs, and the undo writes both back directly. A field
                    // that isn't found is skipped on both sides.
                    var originalDirect = directField?.GetValue(holder);
                    var originalAddress = addressField?.GetValue(holder);
                    setDirectRef.Invoke(holder, new object[] { blue, true });
                    undo.Add(() =>
                    {
                        directField?.SetValue(holder, originalDirect);
                        addressField?.SetValue(holder, originalAddress);
                    });
                }
            }
            // The returned action runs the undos in the order they were recorded.
            return () =>
            {
                foreach (Action restore in undo)
                {
                    restore();
                }
            };
        }

        /// <summary>
        /// The key is the state type name, a dot, the field name, "=" and the effect name.
        /// HashSet.Add returns false for a repeat, so the line is written only the first time.
        /// </summary>
        private static void LogLaserEffect(Type stateType, FieldInfo field, string effectName, GameObject blue)
        {
            var key = stateType.Name + "." + field.Name + "=" + effectName;
            if (loggedLaserEffects.Add(key))
            {
                InstanceLogger?.LogInfo("[Laser] " + stateType.Name + "." + field.Name
                    + " (" + (field.IsStatic ? "static" : "instance") + ") holds \"" + effectName + "\" -> "
                    + (blue ? "blue copy" : "no blue copy available"));
            }
        }
        #endregion

        #region Plugin boilerplate

        /// <summary>
        /// Signature of the before and after startup hooks below.
        /// </summary>
        public delegate void VoidDelegate();

        /// <summary>
        /// Multicast lists that each matching Before or After method extends with the dynamic skin
        /// handler and then invokes. Handlers added earlier, as Awake does for
        /// AfterBodyCatalogDelegate, run first.
        /// </summary>
        private static VoidDelegate BeforeStartDelegate;
        private static VoidDelegate AfterStartDelegate;
        private static VoidDelegate BeforeBodyCatalogDelegate;
        private static VoidDelegate AfterBodyCatalogDelegate;

        /// <summary>
        /// Loaded from the plugin's embedded resource in Start. The skin, mesh, material, icon and
        /// dynamic bone code all read from it, so they must run after Start has set it.
        /// </summary>
        private static AssetBundle assetBundle;
        /// <summary>
        /// Bundle materials whose shader was replaced by ReplaceShaders.
        /// </summary>
        private static readonly List<Material> materialsWithRoRShader = new List<Material>();

        internal static SnowLeopardEngineerPlugin Instance { get; private set; }

        /// <summary>
        /// Null until Awake sets Instance, so callers that may run earlier use ?. on it.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource InstanceLogger => Instance?.Logger;

        /// <summary>
        /// Registers the content provider, hooks the turret, mine, shield and laser cutter states,
        /// and queues the after-body-catalog steps. Nothing here needs the asset bundle, which
        /// Start loads later. The queued steps run in the order listed, after the skins have been
        /// created in BodyCatalogInit.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            ContentManager.collectContentPackProviders += addProvider => addProvider(blueEffectsProvider);
            HookEndpointManager.Add(typeof(EntityStates.EngiTurret.EngiTurretWeapon.FireGauss).GetMethod("OnEnter", DeclaredInstanceMembers), new Action<Action<EntityStates.EngiTurret.EngiTurretWeapon.FireGauss>, EntityStates.EngiTurret.EngiTurretWeapon.FireGauss>(FireGaussOnEnter));
            HookEndpointManager.Add(typeof(EntityStates.EngiTurret.EngiTurretWeapon.FireGauss).GetMethod("FixedUpdate", DeclaredInstanceMembers), new Action<Action<EntityStates.EngiTurret.EngiTurretWeapon.FireGauss>, EntityStates.EngiTurret.EngiTurretWeapon.FireGauss>(FireGaussFixedUpdate));
            HookEndpointManager.Add(typeof(EntityStates.EngiTurret.EngiTurretWeapon.FireBeam).GetMethod("OnEnter", DeclaredInstanceMembers), new Action<Action<EntityStates.EngiTurret.EngiTurretWeapon.FireBeam>, EntityStates.EngiTurret.EngiTurretWeapon.FireBeam>(FireBeamOnEnter));
            HookEndpointManager.Add(typeof(EntityStates.Engi.Mine.Detonate).GetMethod("OnEnter", DeclaredInstanceMembers), new Action<Action<EntityStates.Engi.Mine.Detonate>, EntityStates.Engi.Mine.Detonate>(MineDetonateOnEnter));
            HookEndpointManager.Add(typeof(EntityStates.Engi.SpiderMine.Detonate).GetMethod("OnEnter", DeclaredInstanceMembers), new Action<Action<EntityStates.Engi.SpiderMine.Detonate>, EntityStates.Engi.SpiderMine.Detonate>(SpiderMineDetonateOnEnter));
            Type shieldState = typeof(EntityStates.Engi.EngiBubbleShield.Deployed);
            HookEndpointManager.Add(shieldState.GetMethod("OnEnter", DeclaredInstanceMembers), new Action<Action<EntityStates.Engi.EngiBubbleShield.Deployed>, EntityStates.Engi.EngiBubbleShield.Deployed>(ShieldDeployedOnEnter));
            HookEndpointManager.Add(shieldState.GetMethod("FixedUpdate", DeclaredInstanceMembers), new Action<Action<EntityStates.Engi.EngiBubbleShield.Deployed>, EntityStates.Engi.EngiBubbleShield.Deployed>(ShieldDeployedUpdate));
            // OnExit is wrapped by the same method as FixedUpdate, so the destroy effect reference
            // is swapped during both calls for Snep shields.
            HookEndpointManager.Add(shieldState.GetMethod("OnExit", DeclaredInstanceMembers), new Action<Action<EntityStates.Engi.EngiBubbleShield.Deployed>, EntityStates.Engi.EngiBubbleShield.Deployed>(ShieldDeployedUpdate));
            HookLaserCutterStates();
            // AddEngiProjectileGhosts and AddBlueJets read the Snep skin, and AddWalkerTurretSkin
            // edits it through LinkSnepToWalkerSkin, so all three depend on AddEngiBodySnepSkin
            // having run in BodyCatalogInit.
            AfterBodyCatalogDelegate += AddWalkerTurretSkin;
            AfterBodyCatalogDelegate += AddEngiProjectileGhosts;
            AfterBodyCatalogDelegate += AddBlueJets;
            AfterBodyCatalogDelegate += CacheCrystalMuzzle;
        }

        /// <summary>
        /// Sets Instance again, runs the before-start handlers, loads the embedded asset bundle,
        /// defers skin creation until the body catalog is ready, hooks language loading and swaps
        /// shaders, then runs the after-start handlers. The after-start handlers need the bundle,
        /// which is why they come last.
        /// </summary>
        private void Start()
        {
            Instance = this;
            BeforeStart();
            // The resource name has to match the embedded bundle's manifest name;
            // GetManifestResourceStream returns null when no resource has that name.
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("SnowLeopardEngineer.avacatsnowleopardengineer"))
            {
                assetBundle = AssetBundle.LoadFromStream(stream);
            }
            // BodyCatalogInit needs the body prefabs, so it waits for the catalog to become
            // available.
            BodyCatalog.availability.CallWhenAvailable(BodyCatalogInit);
            HookEndpointManager.Add(typeof(RoR2.Language).GetMethod("LoadStrings"), new Action<Action<RoR2.Language>, RoR2.Language>(LanguageLoadStrings));
            ReplaceShaders();
            AfterStart();
        }

        /// <summary>
        /// The extension's BeforeStart gives the skin manager the logger and hooks SkinDef.Apply.
        /// </summary>
        private void BeforeStart()
        {
            BeforeStartDelegate += _DynamicSkinExtension.BeforeStart;
            BeforeStartDelegate?.Invoke();
        }

        private void AfterStart()
        {
            AfterStartDelegate += _DynamicSkinExtension.AfterStart;
            AfterStartDelegate?.Invoke();
        }

        private static void BeforeBodyCatalogInit()
        {
            BeforeBodyCatalogDelegate += _DynamicSkinExtension.BeforeBodyCatalogInit;
            BeforeBodyCatalogDelegate?.Invoke();
        }

        /// <summary>
        /// The extension's handler is added after the steps queued in Awake, so it runs last.
        /// </summary>
        private static void AfterBodyCatalogInit()
        {
            AfterBodyCatalogDelegate += _DynamicSkinExtension.AfterBodyCatalogInit;
            AfterBodyCatalogDelegate?.Invoke();
        }

        /// <summary>
        /// Gives the two bundle materials the game's HGStandard shader, loaded synchronously by
        /// address.
        /// </summary>
        private static void ReplaceShaders()
        {
            LoadMaterialsWithReplacedShader("RoR2/Base/Shaders/HGStandard.shader", "Assets/Resources/snepv2.mat", "Assets/Resources/CrystalTurret.mat");
        }

        /// <summary>
        /// Loads each material from the bundle, assigns the shader and records the material in
        /// materialsWithRoRShader; assetBundle must already be loaded.
        /// </summary>
        private static void LoadMaterialsWithReplacedShader(string shaderPath, params string[] materialPaths)
        {
            Shader shader = Addressables.LoadAssetAsync<Shader>(shaderPath).WaitForCompletion();
            foreach (string materialPath in materialPaths)
            {
                Material material = assetBundle.LoadAsset<Material>(materialPath);
                material.shader = shader;
                materialsWithRoRShader.Add(material);
            }
        }

        /// <summary>
        /// Runs after orig, so the Snep name string is set once the stock strings have loaded.
        /// </summary>
        private static void LanguageLoadStrings(Action<RoR2.Language> orig, RoR2.Language self)
        {
            orig(self);
            self.SetStringByToken("LANRODOR_SKIN_SNEP_NAME", "Snow Leopard");
        }

        /// <summary>
        /// Empty replacement for SkinDef.Awake. orig is never called, so while this hook is
        /// attached every SkinDef Awake does nothing, including the one that
        /// ScriptableObject.CreateInstance triggers.
        /// </summary>
        private static void Nothing(Action<SkinDef> orig, SkinDef self)
        {
        }

        /// <summary>
        /// The Awake hook surrounds skin creation, so the new SkinDefs are created and filled
        /// without running their Awake. The crystal turret skin is added before Snep because Snep's
        /// minion replacement looks it up with First, which throws when it is missing. The hook is
        /// removed before the after-catalog steps, and AddWalkerTurretSkin attaches its own.
        /// </summary>
        private static void BodyCatalogInit()
        {
            BeforeBodyCatalogInit();
            MethodInfo awake = typeof(SkinDef).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic);
            HookEndpointManager.Add(awake, new Action<Action<SkinDef>, SkinDef>(Nothing));
            AddEngiTurretBodyCrystalTurretSkin();
            AddEngiBodySnepSkin();
            HookEndpointManager.Remove(awake, new Action<Action<SkinDef>, SkinDef>(Nothing));
            AfterBodyCatalogInit();
        }
        #endregion

        #region Projectile ghosts

        /// <summary>
        /// Recolors a projectile instance and points the effect prefabs its components hold at the blue copies.
        /// </summary>
        private static void ApplyProjectileLook(GameObject projectile)
        {
            // Whites are tinted for every projectile. The shared projectileMaterialCache means
            // each stock material gets one blue copy that every Snep projectile reuses.
            tintWhites = true;
            try
            {
                RecolorBlue(projectile, projectileMaterialCache);
            }
            finally
            {
                tintWhites = false;
            }
            // After recoloring, each GameObject field on the projectile's own components, public
            // or not, that points at a prefab with a blue copy is redirected to that copy. This
            // changes only this projectile instance's components.
            foreach (Component component in projectile.GetComponents<Component>())
            {
                if (!component)
                    continue;
                foreach (FieldInfo field in component.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (field.FieldType != typeof(GameObject))
                        continue;
                    if (!(field.GetValue(component) is GameObject reference) || !reference)
                        continue;
                    if (!blueEffectsByName.TryGetValue(reference.name, out GameObject blueReference))
                        continue;
                    field.SetValue(component, blueReference);
                }
            }
        }

        /// <summary>
        /// Lives for the whole run and grows as Snep projectiles appear; the keys are stock
        /// materials and the values are their blue copies.
        /// </summary>
        private static readonly Dictionary<Material, Material> projectileMaterialCache = new Dictionary<Material, Material>();

        /// <summary>
        /// Used by MakeCrystalEmissive: crystalMainAverage becomes the 1x1 main texture, and
        /// crystalGlowColor and CrystalGlowPower are written to _EmColor and _EmPower.
        /// </summary>
        private const float CrystalGlowPower = 2.6f;
        private static readonly Color crystalMainAverage = new Color(0.308f, 0.390f, 0.485f, 1f);
        private static readonly Color crystalEmissionAverage = new Color(0f, 0.082f, 0.177f, 1f);
        private static readonly Color crystalGlowColor = new Color(0f, 0.420f, 0.910f, 1f);
        /// <summary>
        /// Created on first use and then reused.
        /// </summary>
        private static Texture2D crystalMainFlat;
        private static Texture2D crystalEmissionFlat;

        /// <summary>A 1x1 texture of a single color.</summary>
        private static Texture2D FlatTexture(Color color)
        {
            // linear false makes this an sRGB texture, and at 1x1 every UV samples the same color.
            var texture = new Texture2D(1, 1, TextureFormat.RGBA32, false, false);
            texture.SetPixel(0, 0, color);
            texture.Apply();
            return texture;
        }

        /// <summary>
        /// Gives the Snep skin blue crystal ghosts for the grenade, mines, shield and harpoon.
        /// </summary>
        private static void AddEngiProjectileGhosts()
        {
            // Appends to the Snep skin's existing ghost replacements and assigns the array back.
            // Each projectile is handled separately, so one missing prefab drops only its own
            // entry.
            try
            {
                var bodyIndex = BodyCatalog.FindBodyIndex("EngiBody");
                var bodySkins = BodyCatalog.GetBodySkins(bodyIndex);
                var snepSkinDef = bodySkins.FirstOrDefault(s => s.name == "Snep");
                if (!snepSkinDef)
                {
                    InstanceLogger.LogWarning("[Crystal] couldn't find the Snep skin to add projectile ghosts to");
                    return;
                }
                var replacements = snepSkinDef.projectileGhostReplacements.ToList();
                AddCrystalGhost(replacements, "EngiGrenadeProjectile", "EngiGrenadeGhost");
                AddCrystalGhost(replacements, "EngiMine", "EngiMineGhost");
                AddCrystalGhost(replacements, "EngiBubbleShield", "EngiBubbleShieldGhost");
                AddCrystalGhost(replacements, "SpiderMine", "SpiderMineGhost");
                AddCrystalGhost(replacements, "EngiHarpoon", "EngiHarpoonGhost");
                snepSkinDef.projectileGhostReplacements = replacements.ToArray();
                InstanceLogger.LogInfo($"[Crystal] Snep skin now has {replacements.Count} projectile ghost replacements");
            }
            catch (Exception e)
            {
                InstanceLogger.LogWarning("[Crystal] failed to add projectile ghosts");
                InstanceLogger.LogError(e);
            }
        }

        private static void AddCrystalGhost(List<SkinDef.ProjectileGhostReplacement> replacements, string projectileName, string ghostName)
        {
            // The projectile prefab is found by the same lookup as the effects. The marker
            // component goes on the stock projectile prefab itself, so every spawned copy carries
            // it whoever fired it, and the GetComponent check keeps a second run from adding it
            // twice. The component is added even when the ghost can't be made, in which case no
            // replacement is recorded.
            GameObject projectilePrefab = LoadEffectPrefab(projectileName);
            if (projectilePrefab && !projectilePrefab.GetComponent<SnowLeopardProjectile>())
            {
                // Waits for the projectile's owner and recolors the projectile if that owner wears Snep.
                projectilePrefab.AddComponent<SnowLeopardProjectile>();
            }
            GameObject ghostPrefab = CreateCrystalGhost(ghostName);
            if (!projectilePrefab || !ghostPrefab)
            {
                InstanceLogger.LogWarning($"[Crystal] skipping {projectileName}: projectile={(projectilePrefab ? "ok" : "missing")} ghost={(ghostPrefab ? "ok" : "missing")}");
                return;
            }
            replacements.Add(new SkinDef.ProjectileGhostReplacement { projectilePrefab = projectilePrefab, projectileGhostReplacementPrefab = ghostPrefab });
        }

        private static GameObject CreateCrystalGhost(string ghostName)
        {
            // Builds the crystal ghost as a hidden copy of the stock ghost: colors are shifted
            // first, then crystal emissive materials are applied, then star meshes are added for
            // the grenade and the harpoon. RecolorBlue has to come before MakeCrystalEmissive
            // because it gives the copy new material objects; MakeCrystalEmissive edits whatever
            // materials the renderers hold, which would otherwise still be the stock shared ones.
            GameObject sourceGhost = LoadEffectPrefab(ghostName);
            if (!sourceGhost)
                return null;
            GameObject ghost = Instantiate(sourceGhost, GetEffectRoot().transform);
            ghost.name = ghostName + "SnowLeopard";
            // The harpoon's white glow is tinted blue as well.
            tintWhites = ghostName == "EngiHarpoonGhost";
            try
            {
                RecolorBlue(ghost);
            }
            finally
            {
                tintWhites = false;
            }
            MakeCrystalEmissive(ghost);
            // Each grenade mesh becomes a star of its own size, while the harpoon collapses to a
            // single star.
            if (ghostName == "EngiGrenadeGhost")
                ReplaceMeshesWithStars(ghost, false);
            if (ghostName == "EngiHarpoonGhost")
                ReplaceMeshesWithStars(ghost, true);
            return ghost;
        }

        /// <summary>
        /// Replaces every visible mesh with a star sized to it; when collapsing, only the largest mesh
        /// becomes a star and the other renderers are switched off.
        /// </summary>
        private static void ReplaceMeshesWithStars(GameObject root, bool collapseToOne)
        {
            // Only filters that have a mesh are used. With collapseToOne, the largest is chosen by
            // the length of its bounds extents.
            var filters = root.GetComponentsInChildren<MeshFilter>(true).Where(f => f.sharedMesh).ToList();
            MeshFilter largestFilter = collapseToOne && filters.Count > 0
                ? filters.OrderByDescending(f => f.sharedMesh.bounds.extents.magnitude).First()
                : null;
            foreach (MeshFilter filter in filters)
            {
                if (collapseToOne && filter != largestFilter)
                {
                    Renderer unused = filter.GetComponent<Renderer>();
                    if (unused)
                        unused.enabled = false;
                    continue;
                }
                Mesh original = filter.sharedMesh;
                Vector3 extents = original.bounds.extents;
                // Example: extents (0.1, 0.2, 0.3) give a radius of 0.2 × 1.6 = 0.32 when
                // collapsing (mean extent times StarPointiness) and 0.3 × 1.2 = 0.36 otherwise
                // (largest extent with a 20% margin). Assigning sharedMesh on the copy's filter
                // leaves the stock ghost's filters untouched.
                float radius = collapseToOne ? (extents.x + extents.y + extents.z) / 3f * StarPointiness : Mathf.Max(extents.x, extents.y, extents.z) * 1.2f;
                filter.sharedMesh = CreateStarMesh(radius);
            }
            // Skinned meshes have no MeshFilter, so they can't be swapped this way and are only
            // logged.
            foreach (SkinnedMeshRenderer skinned in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                InstanceLogger.LogWarning($"[Crystal] \"{skinned.name}\" is a skinned mesh, leaving it as is");
            }
        }

        /// <summary>
        /// Shape settings for CreateStarMesh; StarPointiness also scales the collapsed star's
        /// radius in ReplaceMeshesWithStars.
        /// </summary>
        private const int StarPoints = 5;
        private const float StarInnerRatio = 0.55f;
        private const float StarPointiness = 1.6f;
        private const float StarThickness = 0.55f;

        /// <summary>A rounded five-pointed star: a flattened sphere whose outline bulges out into the points.</summary>
        private static Mesh CreateStarMesh(float radius)
        {
            // One welded latitude/longitude grid; the radius follows a sharpened cosine around the star's axis.
            const int u = StarPoints * 16, v = 28;
            // u = 80 columns and v = 28 rows give 81 × 29 = 2349 vertices, well under the 65535
            // limit of 16-bit mesh indices. Column u repeats column 0 so that the UVs can run from
            // 0 to 1.
            var vertices = new Vector3[(u + 1) * (v + 1)];
            var uv = new Vector2[vertices.Length];
            for (int i = 0; i <= v; i++)
            {
                float phi = Mathf.PI * i / v;
                for (int j = 0; j <= u; j++)
                {
                    float theta = 2f * Mathf.PI * j / u;
                    // cos(5θ) peaks five times around the circle. At θ = 0 the base is 1, so
                    // pointy is 1 and the point reaches the full radius; at θ = 36° the base is 0
                    // and pointy falls to StarInnerRatio, 0.55. The exponent of 1.6 narrows the
                    // peaks.
                    float pointy = Mathf.Lerp(StarInnerRatio, 1f, Mathf.Pow(0.5f + 0.5f * Mathf.Cos(StarPoints * theta), StarPointiness));
                    float sinPhi = Mathf.Sin(phi);
                    // phi runs from pole to pole along z, which StarThickness scales, so the star
                    // is 0.55 times as thick as its widest point.
                    vertices[i * (u + 1) + j] = new Vector3(
                        sinPhi * Mathf.Cos(theta) * pointy,
                        sinPhi * Mathf.Sin(theta) * pointy,
                        Mathf.Cos(phi) * StarThickness) * radius;
                    uv[i * (u + 1) + j] = new Vector2((float)j / u, (float)i / v);
                }
            }
            var triangles = new List<int>();
            // Each grid cell gives two triangles, 80 × 28 × 2 = 4480 in all.
            for (int i = 0; i < v; i++)
            {
                for (int j = 0; j < u; j++)
                {
                    int a = i * (u + 1) + j, b = (i + 1) * (u + 1) + j;
                    triangles.Add(a);
                    triangles.Add(b);
                    triangles.Add(a + 1);
                    triangles.Add(a + 1);
                    triangles.Add(b);
                    triangles.Add(b + 1);
                }
            }
            var mesh = new Mesh { name = "SnowLeopardStar" };
            mesh.vertices = vertices;
            mesh.uv = uv;
            mesh.triangles = triangles.ToArray();
            mesh.RecalculateNormals();
            // Average the normals along the seam so it doesn't show.
            var normals = mesh.normals;
            for (int i = 0; i <= v; i++)
            {
                // Columns 0 and u share positions but are separate vertices, so RecalculateNormals
                // sees only one side of the seam at each; averaging the pair gives both the same
                // normal.
                int seam = i * (u + 1), wrap = seam + u;
                Vector3 averaged = (normals[seam] + normals[wrap]).normalized;
                normals[seam] = averaged;
                normals[wrap] = averaged;
            }
            mesh.normals = normals;
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Every mesh material with an emission color takes the crystal turret material's settings,
        /// flat crystal colors and a blue glow.
        /// </summary>
        private static int MakeCrystalEmissive(GameObject root)
        {
            // The material is loaded from the bundle on every call. Without it nothing is changed
            // and 0 is returned; otherwise the result counts the materials converted.
            Material crystalMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/CrystalTurret.mat");
            if (!crystalMaterial)
            {
                InstanceLogger.LogWarning("[Crystal] couldn't load CrystalTurret.mat to copy its settings from");
                return 0;
            }
            if (!crystalMainFlat)
                crystalMainFlat = FlatTexture(crystalMainAverage);
            if (!crystalEmissionFlat)
                crystalEmissionFlat = FlatTexture(crystalEmissionAverage);
            int emissives = 0;
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                // Particle, line and trail renderers are skipped; only mesh and skinned mesh
                // renderers get the crystal look.
                if (!(renderer is MeshRenderer) && !(renderer is SkinnedMeshRenderer))
                    continue;
                foreach (Material material in renderer.sharedMaterials)
                {
                    // Materials without _EmColor keep their recolored look. Those that have it
                    // take all of the crystal material's properties and keywords, then a flat main
                    // texture, a white emission texture and the blue glow color and power.
                    if (!material || !material.HasProperty("_EmColor"))
                        continue;
                    material.CopyPropertiesFromMaterial(crystalMaterial);
                    material.shaderKeywords = crystalMaterial.shaderKeywords;
                    material.SetTexture("_MainTex", crystalMainFlat);
                    material.SetTexture("_EmTex", Texture2D.whiteTexture);
                    material.SetColor("_EmColor", crystalGlowColor);
                    material.SetFloat("_EmPower", CrystalGlowPower);
                    emissives++;
                }
            }
            return emissives;
        }

        /// <summary>Waits up to 120 frames for a projectile's owner and gives it the blue look if the owner wears Snep.</summary>
        private class SnowLeopardProjectile : MonoBehaviour
        {
            /// <summary>
            /// Counts down only on frames with no owner; after 120 such frames the component
            /// switches itself off and the projectile stays stock.
            /// </summary>
            private int framesLeft = 120;

            /// <summary>
            /// Checks for an owner on each frame until one is found. The decision is made once: the
            /// component disables itself and recolors only if that owner wears Snep, so a
            /// projectile is never recolored twice.
            /// </summary>
            private void Update()
            {
                GameObject owner = GetProjectileOwner(gameObject);
                if (!owner)
                {
                    framesLeft--;
                    if (framesLeft <= 0)
                        enabled = false;
                    return;
                }
                enabled = false;
                if (IsSnepOwner(owner))
                    ApplyProjectileLook(gameObject);
            }
        }
        #endregion

        #region Utility functions

        /// <summary>The regular turret's muzzle, used to place the crystal walker turret's beam start.</summary>
        private static Transform crystalMuzzleReference;

        /// <summary>
        /// Remembers the regular turret's muzzle transform so the crystal walker turret's beam can start from the same bone.
        /// </summary>
        private static void CacheCrystalMuzzle()
        {
            // Each step of the lookup chain is null-checked, so a body prefab without a model or
            // child locator only logs a warning. The first child locator entry whose name contains
            // "Muzzle", ignoring case, is kept, and ApplyCrystalMuzzle returns early until it is
            // set.
            try
            {
                var bodyPrefab = BodyCatalog.FindBodyPrefab("EngiTurretBody");
                var modelLocator = bodyPrefab ? bodyPrefab.GetComponent<ModelLocator>() : null;
                var modelTransform = modelLocator ? modelLocator.modelTransform : null;
                var childLocator = modelTransform ? modelTransform.GetComponent<ChildLocator>() : null;
                if (!childLocator)
                {
                    InstanceLogger.LogWarning("[Muzzle] couldn't find the regular turret's child locator");
                    return;
                }
                var muzzleEntry = childLocator.transformPairs.FirstOrDefault(p => p.name.IndexOf("Muzzle", StringComparison.OrdinalIgnoreCase) >= 0);
                crystalMuzzleReference = muzzleEntry.transform;
            }
            catch (Exception e)
            {
                InstanceLogger.LogWarning("[Muzzle] failed to read the regular turret's muzzle");
                InstanceLogger.LogError(e);
            }
        }

        /// <summary>
        /// Added to the crystal muzzle's local position after the muzzle is placed.
        /// </summary>
        private static readonly Vector3 walkerMuzzleOffset = Vector3.zero;
        private const string CrystalMuzzleName = "MuzzleCrystal";

        /// <summary>
        /// Gives the crystal walker turret a muzzle placed like the regular turret's (on the bone of the same
        /// name when it has one) and makes the beam start there.
        /// </summary>
        private static void ApplyCrystalMuzzle(EntityStates.EngiTurret.EngiTurretWeapon.FireBeam self)
        {
            // Only walker turret bodies get the crystal muzzle, matched by the body object's name
            // prefix, and nothing happens until CacheCrystalMuzzle has stored the reference.
            if (!crystalMuzzleReference || !self.outer || !self.outer.gameObject.name.StartsWith("EngiWalkerTurretBody"))
                return;
            try
            {
                FieldInfo muzzleStringField = typeof(EntityStates.EngiTurret.EngiTurretWeapon.FireBeam).GetField("muzzleString", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                string originalMuzzleName = muzzleStringField.GetValue(self) as string;
                var modelLocator = self.outer.gameObject.GetComponent<ModelLocator>();
                var modelTransform = modelLocator ? modelLocator.modelTransform : null;
                var childLocator = modelTransform ? modelTransform.GetComponent<ChildLocator>() : null;
                if (!childLocator)
                    return;
                // The muzzle object is made once per model. On later entries FindChild finds it
                // through the child locator, and only muzzleString is set.
                Transform muzzle = childLocator.FindChild(CrystalMuzzleName);
                if (!muzzle)
                {
                    // The parent is chosen in order: a bone in the walker's model named like the
                    // reference muzzle's parent, then the parent of the walker's own muzzle, then
                    // the model root. The reference's local position and rotation are copied only
                    // when the matching bone exists, since they are relative to that bone;
                    // otherwise the muzzle sits at its parent's origin.
                    var boneName = crystalMuzzleReference.parent ? crystalMuzzleReference.parent.name : null;
                    var attachBone = modelTransform.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == boneName);
                    var regularMuzzle = childLocator.FindChild(originalMuzzleName);
                    Transform parent = attachBone ? attachBone : (regularMuzzle ? regularMuzzle.parent : null);
                    if (!parent)
                        parent = modelTransform;
                    var crystalMuzzle = new GameObject(CrystalMuzzleName).transform;
                    crystalMuzzle.SetParent(parent, false);
                    crystalMuzzle.localPosition = (attachBone ? crystalMuzzleReference.localPosition : Vector3.zero) + walkerMuzzleOffset;
                    crystalMuzzle.localRotation = attachBone ? crystalMuzzleReference.localRotation : Quaternion.identity;
                    crystalMuzzle.localScale = Vector3.one;
                    // The new entry is appended to a copy of the pairs and the array is
                    // reassigned, so later FindChild calls by CrystalMuzzleName find it.
                    var pairs = childLocator.transformPairs.ToList();
                    pairs.Add(new ChildLocator.NameTransformPair { name = CrystalMuzzleName, transform = crystalMuzzle });
                    childLocator.transformPairs = pairs.ToArray();
                }
                // Points this state at the crystal muzzle; FireBeamOnEnter calls this before the
                // stock OnEnter runs.
                muzzleStringField.SetValue(self, CrystalMuzzleName);
            }
            catch (Exception e)
            {
                InstanceLogger.LogWarning("[Muzzle] couldn't move the walker's beam start: " + e.Message);
            }
        }

        /// <summary>
        /// Builds a slash-separated path from just below root down to target. If root is not an
        /// ancestor, the walk goes to the top of the hierarchy. Example: with root R and target
        /// R/A/B/Muzzle, the result is "A/B/Muzzle".
        /// </summary>
        private static string PathFrom(Transform root, Transform target)
        {
            string path = target.name;
            for (Transform t = target.parent; t && t != root; t = t.parent)
                path = t.name + "/" + path;
            return path;
        }

        /// <summary>
        /// Adds a "CrystalWalkerTurret" skin with the crystal turret mesh and material to EngiWalkerTurretBody
        /// and links it to the Snep skin.
        /// </summary>
        static void AddWalkerTurretSkin()
        {
            string bodyPrefabName = "EngiWalkerTurretBody";
            string skinDefName = "CrystalWalkerTurret";
            // Runs after BodyCatalogInit has removed its Awake hook, so it attaches the same empty
            // hook itself and removes it in finally, however the method exits.
            MethodInfo skinAwake = typeof(SkinDef).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic);
            HookEndpointManager.Add(skinAwake, new Action<Action<SkinDef>, SkinDef>(Nothing));
            try
            {
                GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(bodyPrefabName);
                if (!bodyPrefab)
                {
                    InstanceLogger.LogWarning("Failed to add \"" + skinDefName + "\" skin because \"" + bodyPrefabName + "\" doesn't exist");
                    return;
                }

                ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();
                GameObject modelObject = modelLocator && modelLocator.modelTransform ? modelLocator.modelTransform.gameObject : null;
                ModelSkinController skinController = modelObject ? modelObject.GetComponent<ModelSkinController>() : null;
                if (!skinController)
                {
                    InstanceLogger.LogWarning("Failed to add \"" + skinDefName + "\" skin to \"" + bodyPrefabName + "\" because it has no model skin controller");
                    return;
                }
                // The first skinned mesh renderer in the model, inactive ones included, receives
                // the crystal mesh and material.
                SkinnedMeshRenderer target = modelObject.GetComponentsInChildren<SkinnedMeshRenderer>(true).FirstOrDefault();
                if (!target)
                {
                    InstanceLogger.LogWarning("Failed to add \"" + skinDefName + "\" skin to \"" + bodyPrefabName + "\" because it has no skinned mesh renderer");
                    return;
                }
                Mesh newMesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\SnowLeopardEngineer\\Meshes\\Crystal Turret.mesh");
                Material newMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/CrystalTurret.mat");
                SkinDef skinDef = ScriptableObject.CreateInstance<SkinDef>();
                skinDef.name = skinDefName;
                skinDef.nameToken = "LANRODOR_SKIN_CRYSTALWALKERTURRET_NAME";
                // Requires at least one skin on the controller; with none, indexing throws and the
                // catch logs the failure. The default skin's root object is reused when set,
                // otherwise the model itself.
                GameObject defaultRoot = skinController.skins[0].rootObject;
                skinDef.rootObject = defaultRoot ? defaultRoot : modelObject;
                skinDef.icon = null;
                skinDef.baseSkins = Array.Empty<SkinDef>();
                skinDef.unlockableDef = null;
                skinDef.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>();
                skinDef.rendererInfos = BuildRendererInfos(skinController, target, newMaterial);
                skinDef.meshReplacements = new[] { new SkinDef.MeshReplacement { renderer = target, mesh = newMesh } };
                skinDef.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>();
                skinDef.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>();
                // Array.Resize allocates a new array, so the catalog's entry for this body is
                // replaced with it to keep BodyCatalog.GetBodySkins in step with the controller.
                Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
                skinController.skins[skinController.skins.Length - 1] = skinDef;
                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = skinController.skins;
                // Links the new skin to Snep so that a Snep owner's walker turrets wear it; this
                // needs the Snep skin to exist already.
                LinkSnepToWalkerSkin(bodyPrefab, skinDef);
                InstanceLogger.LogInfo("[Walker] added \"" + skinDefName + "\"");
            }
            catch (Exception e)
            {
                InstanceLogger.LogWarning("Failed to add \"" + skinDefName + "\" skin to \"" + bodyPrefabName + "\"");
                InstanceLogger.LogError(e);
            }
            finally
            {
                HookEndpointManager.Remove(skinAwake, new Action<Action<SkinDef>, SkinDef>(Nothing));
            }
        }

        /// <summary>Makes the Snep skin's walker turrets wear the matching walker skin.</summary>
        static void LinkSnepToWalkerSkin(GameObject walkerPrefab, SkinDef walkerSkin)
        {
            // Appends to Snep's existing minion replacements instead of replacing them, which
            // keeps the crystal turret entry set in AddEngiBodySnepSkin.
            var bodySkins = BodyCatalog.GetBodySkins(BodyCatalog.FindBodyIndex("EngiBody"));
            var snepSkinDef = bodySkins.FirstOrDefault(s => s.name == "Snep");
            if (!snepSkinDef)
            {
                InstanceLogger.LogWarning("[Walker] couldn't find the Snep skin to link the walker turret skin to");
                return;
            }
            var replacements = snepSkinDef.minionSkinReplacements.ToList();
            replacements.Add(new SkinDef.MinionSkinReplacement { minionBodyPrefab = walkerPrefab, minionSkin = walkerSkin });
            snepSkinDef.minionSkinReplacements = replacements.ToArray();
        }

        /// <summary>
        /// Copies the default skin's renderer infos and gives the target renderer the new material
        /// (adding an entry for it when the default skin has none).
        /// </summary>
        /// <param name="skinController">The character's model skin controller</param>
        /// <param name="target">The renderer for the skinDef to use</param>
        /// <param name="material">The material to use for the skinDef</param>
        /// <returns>An array of RendererInfo to be set to SkinDef.rendererInfos</returns>
        private static CharacterModel.RendererInfo[] BuildRendererInfos(ModelSkinController skinController, Renderer target, Material material)
        {
            // The default infos come from the default skin's params when available. Copying them
            // into a List leaves the source array untouched, and because RendererInfo is a struct
            // each edit below changes only the list entry.
            CharacterModel.RendererInfo[] defaultInfos = GetDefaultRendererInfos(skinController.skins[0]);
            List<CharacterModel.RendererInfo> infos = new List<CharacterModel.RendererInfo>(defaultInfos);
            bool found = false;
            for (int i = 0; i < infos.Count; i++)
            {
                // Every entry for the target renderer gets the material, shadows off and overlays
                // on; other renderers keep their default settings.
                if (infos[i].renderer != target)
                    continue;
                CharacterModel.RendererInfo info = infos[i];
                info.defaultMaterial = material;
                info.defaultShadowCastingMode = ShadowCastingMode.Off;
                info.ignoreOverlays = false;
                // Boxed so reflection can clear defaultMaterialAddress on the struct, as in
                // AddBlueJets; the unboxed copy is written back into the list.
                object boxed = info;
                typeof(CharacterModel.RendererInfo).GetField("defaultMaterialAddress", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.SetValue(boxed, null);
                infos[i] = (CharacterModel.RendererInfo)boxed;
                found = true;
            }
            // If the default skin lists no info for the target, a new entry with the same settings
            // is appended.
            if (!found)
            {
                infos.Add(new CharacterModel.RendererInfo { defaultMaterial = material, defaultShadowCastingMode = ShadowCastingMode.Off, ignoreOverlays = false, renderer = target });
            }
            return infos.ToArray();
        }

        /// <summary>
        /// Looks for the default skin's params object: first the direct skinDefParams and
        /// optimizedSkinDefParams fields, then their addressable references, loaded synchronously.
        /// Fields that don't exist are skipped by the null-conditional GetField, and null is
        /// returned when nothing is found.
        /// </summary>
        private static object GetDefaultSkinParams(SkinDef defaultSkin)
        {
            foreach (string fieldName in new[] { "skinDefParams", "optimizedSkinDefParams" })
            {
                UnityEngine.Object skinParams = typeof(SkinDef).GetField(fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(defaultSkin) as UnityEngine.Object;
                if (skinParams)
                    return skinParams;
            }
            foreach (string fieldName in new[] { "skinDefParamsAddress", "optimizedSkinDefParamsAddress" })
            {
                AssetReference address = typeof(SkinDef).GetField(fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(defaultSkin) as AssetReference;
                if (address == null || !address.RuntimeKeyIsValid())
                    continue;
                UnityEngine.Object loaded = Addressables.LoadAssetAsync<UnityEngine.Object>(address.RuntimeKey).WaitForCompletion();
                if (loaded)
                    return loaded;
            }
            return null;
        }

        /// <summary>
        /// Falls back step by step: the params object found above, then a GetSkinParams method if
        /// SkinDef has one, then the skin's own rendererInfos, and finally an empty array. An empty
        /// infos array from the params also counts as not found, and reflection errors are logged
        /// before the last fallbacks are used.
        /// </summary>
        private static CharacterModel.RendererInfo[] GetDefaultRendererInfos(SkinDef defaultSkin)
        {
            try
            {
                object skinParams = GetDefaultSkinParams(defaultSkin);
                if (skinParams == null)
                    skinParams = typeof(SkinDef).GetMethod("GetSkinParams", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(defaultSkin, null);
                var rendererInfos = skinParams?.GetType().GetField("rendererInfos", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(skinParams) as CharacterModel.RendererInfo[];
                if (rendererInfos != null && rendererInfos.Length != 0)
                    return rendererInfos;
            }
            catch (Exception e)
            {
                InstanceLogger.LogWarning("Couldn't read default skin params: " + e.Message);
            }
            return defaultSkin.rendererInfos ?? Array.Empty<CharacterModel.RendererInfo>();
        }

        /// <summary>
        /// Runs one field assignment and rethrows any failure as a FieldException carrying the
        /// field's label and the original exception, so the skin methods can log which field
        /// failed.
        /// </summary>
        private static void TryCatchThrow(string message, Action action)
        {
            try
            {
                action?.Invoke();
            }
            catch (Exception e)
            {
                throw new FieldException(message, e);
            }
        }

        /// <summary>
        /// Lets the catch clauses in the skin methods log the failing field's label separately from
        /// other errors.
        /// </summary>
        private class FieldException : Exception
        {
            public FieldException(string message, Exception innerException) : base(message, innerException)
            {
            }
        }
        #endregion

        #region Skin Logic

        /// <summary>
        /// Raises the crystal turret event with the plugin instance as sender.
        /// </summary>
        private static void EngiTurretBodyCrystalTurretSkinAdded(SkinDef skinDef, GameObject bodyPrefab)
        {
            EngiTurretBodyCrystalTurretSkinAddedEvent?.Invoke(Instance, new SkinAddedArgs(skinDef, bodyPrefab));
        }

        /// <summary>
        /// Adds the crystal turret skin to EngiTurretBody and appends it to both the controller and
        /// the body catalog. Each missing component is logged and stops the method, and a failing
        /// field assignment is reported by its label.
        /// </summary>
        private static void AddEngiTurretBodyCrystalTurretSkin()
        {
            string bodyName = "EngiTurretBody";
            string skinName = "CrystalTurret";
            try
            {
                GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);
                if (!bodyPrefab)
                {
                    InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin because \"" + bodyName + "\" doesn't exist");
                    return;
                }
                ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();
                if (!modelLocator)
                {
                    InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin to \"" + bodyName + "\" because it doesn't have \"ModelLocator\" component");
                    return;
                }
                GameObject mdl = modelLocator.modelTransform.gameObject;
                ModelSkinController skinController = mdl ? mdl.GetComponent<ModelSkinController>() : null;
                if (!skinController)
                {
                    InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin to \"" + bodyName + "\" because it doesn't have \"ModelSkinController\" component");
                    return;
                }
                // renderers[0], the first renderer in GetComponentsInChildren order, receives the
                // crystal mesh and material.
                Renderer[] renderers = mdl.GetComponentsInChildren<Renderer>(true);
                SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();
                TryCatchThrow("Icon", () => skin.icon = null);
                skin.name = skinName;
                skin.nameToken = "LANRODOR_SKIN_CRYSTALTURRET_NAME";
                skin.rootObject = mdl;
                TryCatchThrow("Base Skins", () => skin.baseSkins = Array.Empty<SkinDef>());
                TryCatchThrow("Unlockable Name", () => skin.unlockableDef = null);
                TryCatchThrow("Game Object Activations", () => skin.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>());
                TryCatchThrow("Renderer Infos", () => skin.rendererInfos = BuildRendererInfos(skinController, renderers[0], assetBundle.LoadAsset<Material>("Assets/Resources/CrystalTurret.mat")));
                TryCatchThrow("Mesh Replacements", () => skin.meshReplacements = new[]
                {
                    new SkinDef.MeshReplacement { mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\SnowLeopardEngineer\\Meshes\\Crystal Turret.mesh"), renderer = renderers[0] }
                });
                TryCatchThrow("Minion Skin Replacements", () => skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>());
                TryCatchThrow("Projectile Ghost Replacements", () => skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>());
                // Appending keeps existing skin indices unchanged; the new skin's index is the old
                // skin count.
                Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
                skinController.skins[skinController.skins.Length - 1] = skin;
                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = skinController.skins;
                // The event is raised only after the skin is in the catalog.
                EngiTurretBodyCrystalTurretSkinAdded(skin, bodyPrefab);
            }
            catch (FieldException e)
            {
                InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin to \"" + bodyName + "\"");
                InstanceLogger.LogWarning("Field causing issue: " + e.Message);
                InstanceLogger.LogError(e.InnerException);
            }
            catch (Exception e)
            {
                InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin to \"" + bodyName + "\"");
                InstanceLogger.LogError(e);
            }
        }

        /// <summary>
        /// Raises the Snep event; its handler passes the skin to the dynamic skin manager.
        /// </summary>
        private static void EngiBodySnepSkinAdded(SkinDef skinDef, GameObject bodyPrefab)
        {
            EngiBodySnepSkinAddedEvent.Invoke(Instance, new SkinAddedArgs(skinDef, bodyPrefab));
        }

        /// <summary>
        /// Same steps as the crystal turret skin, with renderers[4] as the renderer that gets the
        /// Snep body mesh and material, an icon from the bundle and the crystal turret skin as a
        /// minion replacement for EngiTurretBody. At least five renderers are needed; with fewer,
        /// the renderer infos step fails and is reported under its label.
        /// </summary>
        private static void AddEngiBodySnepSkin()
        {
            string bodyName = "EngiBody";
            string skinName = "Snep";
            try
            {
                GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);
                if (!bodyPrefab)
                {
                    InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin because \"" + bodyName + "\" doesn't exist");
                    return;
                }
                ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();
                if (!modelLocator)
                {
                    InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin to \"" + bodyName + "\" because it doesn't have \"ModelLocator\" component");
                    return;
                }
                GameObject mdl = modelLocator.modelTransform.gameObject;
                ModelSkinController skinController = mdl ? mdl.GetComponent<ModelSkinController>() : null;
                if (!skinController)
                {
                    InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin to \"" + bodyName + "\" because it doesn't have \"ModelSkinController\" component");
                    return;
                }
                Renderer[] renderers = mdl.GetComponentsInChildren<Renderer>(true);
                SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();
                TryCatchThrow("Icon", () => skin.icon = assetBundle.LoadAsset<Sprite>("Assets\\SkinMods\\SnowLeopardEngineer\\Icons\\SnepIcon.png"));
                skin.name = skinName;
                skin.nameToken = "LANRODOR_SKIN_SNEP_NAME";
                skin.rootObject = mdl;
                TryCatchThrow("Base Skins", () => skin.baseSkins = Array.Empty<SkinDef>());
                TryCatchThrow("Unlockable Name", () => skin.unlockableDef = null);
                TryCatchThrow("Game Object Activations", () => skin.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>());
                TryCatchThrow("Renderer Infos", () => skin.rendererInfos = BuildRendererInfos(skinController, renderers[4], assetBundle.LoadAsset<Material>("Assets/Resources/snepv2.mat")));
                TryCatchThrow("Mesh Replacements", () => skin.meshReplacements = new[]
                {
                    new SkinDef.MeshReplacement { mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\SnowLeopardEngineer\\Meshes\\SnepBody.mesh"), renderer = renderers[4] }
                });
                TryCatchThrow("Minion Skin Replacements", () => skin.minionSkinReplacements = new[]
                {
                    new SkinDef.MinionSkinReplacement
                    {
                        // First throws if the CrystalTurret skin wasn't added, which fails this
                        // step and so the whole Snep skin; this is why BodyCatalogInit must add
                        // the turret skin first.
                        minionBodyPrefab = BodyCatalog.FindBodyPrefab("EngiTurretBody"),
                        minionSkin = BodyCatalog.GetBodySkins(BodyCatalog.FindBodyIndex("EngiTurretBody")).First(s => s.name == "CrystalTurret")
                    }
                });
                TryCatchThrow("Projectile Ghost Replacements", () => skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>());
                Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
                skinController.skins[skinController.skins.Length - 1] = skin;
                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = skinController.skins;
                // Raising the event hands the skin to the dynamic skin manager through the handler
                // subscribed in BeforeBodyCatalogInit.
                EngiBodySnepSkinAdded(skin, bodyPrefab);
            }
            catch (FieldException e)
            {
                InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin to \"" + bodyName + "\"");
                InstanceLogger.LogWarning("Field causing issue: " + e.Message);
                InstanceLogger.LogError(e.InnerException);
            }
            catch (Exception e)
            {
                InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin to \"" + bodyName + "\"");
                InstanceLogger.LogError(e);
            }
        }

        /// <summary>
        /// Immutable: both values are set once in the constructor.
        /// </summary>
        public class SkinAddedArgs : EventArgs
        {
            /// <summary>
            /// The SkinDef that was added during the event.
            /// </summary>
            public SkinDef skinDef { get; }

            /// <summary>
            /// the bodyPrefab that the SkinDef was added to
            /// </summary>
            public GameObject bodyPrefab { get; }

            /// <summary>
            /// creates a SkinAddedArgs object.
            /// </summary>
            /// <param name="newSkinDef">the SkinDef that was added.</param>
            /// <param name="newGameObject">The bodyPrefab that the SkinDef was added to</param>
            public SkinAddedArgs(SkinDef newSkinDef, GameObject newGameObject)
            {
                skinDef = newSkinDef;
                bodyPrefab = newGameObject;
            }
        }
        #endregion

        #region Dynamic bones

        /// <summary>
        /// One extension and one manager shared by every handler below. The manager is created with
        /// the class, before Start gives it the logger.
        /// </summary>
        static DynamicSkinExtension _DynamicSkinExtension = new DynamicSkinExtension();
        static RuneFoxMods.DynamicSkins.DynamicSkinManager _DynamicSkinManager = new RuneFoxMods.DynamicSkins.DynamicSkinManager();

        public class DynamicSkinExtension
        {
            #region modifications

            #region Snep
            /// <summary>
            /// Created in InitializeModifications and given dynamic bone data in
            /// InitializeDynamicBones; null until AfterStart.
            /// </summary>
            RuneFoxMods.DynamicSkins.Modification SnepHairrootModification;
            RuneFoxMods.DynamicSkins.Modification SnepTailBaseModification;
            RuneFoxMods.DynamicSkins.Modification SnepArm1_LModification;
            RuneFoxMods.DynamicSkins.Modification SnepArm1_RModification;
            #endregion

            #endregion

            /// <summary>
            /// Gives the manager the plugin's logger and installs a MonoMod hook on SkinDef.Apply
            /// routed to the manager. Apply is called right away, so the hook is live from Start
            /// onward.
            /// </summary>
            internal void BeforeStart()
            {
                _DynamicSkinManager.InstanceLogger = Instance.Logger;
                new Hook(typeof(SkinDef).GetMethod("Apply"), new Action<Action<SkinDef, GameObject>, SkinDef, GameObject>(_DynamicSkinManager.SkinDefApply)).Apply();
            }

            /// <summary>
            /// InitializeModifications must come before InitializeDynamicBones, which writes to the
            /// modifications it creates, and both must come before AddModificationsToList.
            /// AfterStart runs after Start has loaded assetBundle, which the modifications receive.
            /// </summary>
            internal void AfterStart()
            {
                InitializeModifications();
                InitializeDynamicBones();

                AddModificationsToList();
            }

            /// <summary>
            /// Subscribes before AddEngiBodySnepSkin raises the event, so the new Snep skin reaches
            /// the manager.
            /// </summary>
            internal void BeforeBodyCatalogInit()
            {
                EngiBodySnepSkinAddedEvent += onSkinAdded;
            }

            /// <summary>
            /// Empty handler, invoked last by AfterBodyCatalogInit.
            /// </summary>
            internal void AfterBodyCatalogInit()
            {
            }

            #region loading assets from bundle and creating mods

            /// <summary>
            /// Each modification takes a prefab name from the bundle, a second name ("chest" or
            /// "stomach"), the body name, the Snep skin's name token, a number, a flag and the
            /// bundle. The same number is repeated as the key in AddModificationsToList.
            /// </summary>
            private void InitializeModifications()
            {
                #region Snep

                // hairroot
                SnepHairrootModification = new RuneFoxMods.DynamicSkins.Modification(
                    "Hairroot.prefab"
                , "chest"
                , "EngiBody"
                , "LANRODOR_SKIN_SNEP_NAME"
                , 64
                , true
                , assetBundle
                );
                // tailBase
                SnepTailBaseModification = new RuneFoxMods.DynamicSkins.Modification(
                    "TailBase.prefab"
                , "stomach"
                , "EngiBody"
                , "LANRODOR_SKIN_SNEP_NAME"
                , 186
                , true
                , assetBundle
                );
                // Arm1_L
                SnepArm1_LModification = new RuneFoxMods.DynamicSkins.Modification(
                    "Arm1_L.prefab"
                , "chest"
                , "EngiBody"
                , "LANRODOR_SKIN_SNEP_NAME"
                , 182
                , true
                , assetBundle
                );
                // Arm1_R
                SnepArm1_RModification = new RuneFoxMods.DynamicSkins.Modification(
                    "Arm1_R.prefab"
                , "chest"
                , "EngiBody"
                , "LANRODOR_SKIN_SNEP_NAME"
                , 184
                , true
                , assetBundle
                );

                #endregion
            }

            /// <summary>
            /// Attaches dynamic bone data to each modification. The hair and both arm entries carry
            /// one collider entry on "chest", and the tail carries none.
            /// </summary>
            private void InitializeDynamicBones()
            {
                #region Snep
                SnepHairrootModification.dynamicBoneData = new RuneFoxMods.DynamicSkins.DynamicBoneData(
                    "Hairroot"
                , 0.39f
                , null
                , 0.1f
                , null
                , 0.39f
                , null
                , 0.0f
                , null
                , 0.03f
                , null
                , 0.0f
                , new Vector3(0.0f, 0.0f, 0.0f)
                , new Vector3(0.0f, 0.0f, 0.0f)
                , new Vector3(0.0f, 0.0f, 0.0f)
                , new List<RuneFoxMods.DynamicSkins.DynamicBoneColliderData>()
                {
                    new RuneFoxMods.DynamicSkins.DynamicBoneColliderData(
                        "chest"
                        , DynamicBoneCollider.Direction.Y
                        , new Vector3(0.0f, 0.0f, 0.0f)
                        , DynamicBoneCollider.Bound.Outside
                        , 0.2f
                        , 1.2f
                    )
                }
                , new List<string>() { }
                , DynamicBone.FreezeAxis.None
                );

                SnepTailBaseModification.dynamicBoneData = new RuneFoxMods.DynamicSkins.DynamicBoneData(
                    "TailSegment1"
                    , 0.1f
                    , null
                    , 0.1f
                    , null
                    , 0.1f
                    , null
                    , 0.0f
                    , null
                    , 0.0f
                    , null
                    , 0.0f
                    , new Vector3(0.0f, 0.0f, 0.0f)
                    , new Vector3(0.0f, 0.0f, 0.0f)
                    , new Vector3(0.0f, 0.0f, 0.0f)
                    , new List<RuneFoxMods.DynamicSkins.DynamicBoneColliderData>()
                    , new List<string>() { }
                    , DynamicBone.FreezeAxis.None
                );

                // Same values as the Arm1_R entry below; only the name differs.
                SnepArm1_LModification.dynamicBoneData = new RuneFoxMods.DynamicSkins.DynamicBoneData(
                    "Arm1_L"
                    , 0.8f
                    , null
                    , 0.1f
                    , null
                    , 0.75f
                    , null
                    , 0.0f
                    , null
                    , 0.08f
                    , null
                    , 0.0f
                    , new Vector3(0.0f, 0.0f, 0.0f)
                    , new Vector3(0.0f, 0.0f, 0.0f)
                    , new Vector3(0.0f, 0.0f, 0.0f)
                    , new List<RuneFoxMods.DynamicSkins.DynamicBoneColliderData>()
                    {
                        new RuneFoxMods.DynamicSkins.DynamicBoneColliderData(
                        "chest"
                        , DynamicBoneCollider.Direction.Y
                        , new Vector3(0.0f, 0.0f, 0.0f)
                        , DynamicBoneCollider.Bound.Outside
                        , 0.2f
                        , 1.2f
                        )
                    }
                    , new List<string>() { }
                    , DynamicBone.FreezeAxis.None
                );

                SnepArm1_RModification.dynamicBoneData = new RuneFoxMods.DynamicSkins.DynamicBoneData(
                    "Arm1_R"
                    , 0.8f
                    , null
                    , 0.1f
                    , null
                    , 0.75f
                    , null
                    , 0.0f
                    , null
                    , 0.08f
                    , null
                    , 0.0f
                    , new Vector3(0.0f, 0.0f, 0.0f)
                    , new Vector3(0.0f, 0.0f, 0.0f)
                    , new Vector3(0.0f, 0.0f, 0.0f)
                    , new List<RuneFoxMods.DynamicSkins.DynamicBoneColliderData>()
                    {
                        new RuneFoxMods.DynamicSkins.DynamicBoneColliderData(
                        "chest"
                        , DynamicBoneCollider.Direction.Y
                        , new Vector3(0.0f, 0.0f, 0.0f)
                        , DynamicBoneCollider.Bound.Outside
                        , 0.2f
                        , 1.2f
                        )
                    }
                    , new List<string>() { }
                    , DynamicBone.FreezeAxis.None
                );

                #endregion
            }

            private void AddModificationsToList()
            {
                // This means that they will be added to their respective skins when they are created
                #region snep
                _DynamicSkinManager.AddModification("LANRODOR_SKIN_SNEP_NAME", 64, SnepHairrootModification);
                _DynamicSkinManager.AddModification("LANRODOR_SKIN_SNEP_NAME", 186, SnepTailBaseModification);
                _DynamicSkinManager.AddModification("LANRODOR_SKIN_SNEP_NAME", 182, SnepArm1_LModification);
                _DynamicSkinManager.AddModification("LANRODOR_SKIN_SNEP_NAME", 184, SnepArm1_RModification);
                #endregion
            }

            #endregion loading asssets from bundle and creating mods

            #region event method
            /// <summary>
            /// Hands the newly added Snep SkinDef to the manager.
            /// </summary>
            private static void onSkinAdded(object sender, SkinAddedArgs e)
            {
                _DynamicSkinManager.AddSkinDef(e.skinDef);
            }
            #endregion event method
        }
        #endregion dynamic bones

        #region Owner checks

        /// <summary>The projectile's owner, read from its ProjectileController by name.</summary>
        static GameObject GetProjectileOwner(GameObject projectile)
        {
            if (!projectile)
                return null;
            // The controller is fetched by type name and its owner read by reflection, first as a
            // field named owner, then as a property. A missing controller, or an owner that isn't
            // a GameObject, gives null.
            Component controller = projectile.GetComponent("ProjectileController");
            if (!controller)
                return null;
            Type controllerType = controller.GetType();
            object owner = controllerType.GetField("owner", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(controller);
            if (owner == null)
                owner = controllerType.GetProperty("owner", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(controller, null);
            return owner as GameObject;
        }

        /// <summary>
        /// Same skin lookup as IsSnepTurret, but it accepts only a skin named "Snep". Null input, a
        /// missing lookup method or an exception all give false.
        /// </summary>
        static bool IsSnepOwner(GameObject ownerBody)
        {
            if (!ownerBody || findCurrentSkinDef == null)
                return false;
            try
            {
                SkinDef skinDef = findCurrentSkinDef.Invoke(null, new object[] { ownerBody }) as SkinDef;
                return skinDef && skinDef.name == "Snep";
            }
            catch (Exception e)
            {
                InstanceLogger?.LogWarning("Couldn't read owner skin: " + e.Message);
                return false;
            }
        }
        #endregion

        #region Shield end swap

        /// <summary>Shield states deployed by a Snep owner.</summary>
        static readonly ConditionalWeakTable<EntityStates.Engi.EngiBubbleShield.Deployed, object> snepShieldStates =
            new ConditionalWeakTable<EntityStates.Engi.EngiBubbleShield.Deployed, object>();

        /// <summary>
        /// The state's own object is treated as a projectile and its owner checked. Matching states
        /// are marked here so that the FixedUpdate and OnExit calls can find them.
        /// </summary>
        static void ShieldDeployedOnEnter(Action<EntityStates.Engi.EngiBubbleShield.Deployed> orig, EntityStates.Engi.EngiBubbleShield.Deployed self)
        {
            if (IsSnepOwner(GetProjectileOwner(self.outer ? self.outer.gameObject : null)))
            {
                snepShieldStates.Remove(self);
                snepShieldStates.Add(self, new object());
            }
            RunWithBlueShieldEnd(orig, self);
        }

        static void ShieldDeployedUpdate(Action<EntityStates.Engi.EngiBubbleShield.Deployed> orig, EntityStates.Engi.EngiBubbleShield.Deployed self)
        {
            RunWithBlueShieldEnd(orig, self);
        }

        /// <summary>
        /// Points the shield's destroy effect at the blue end effect while a Snep shield's state runs,
        /// then restores the stock reference.
        /// </summary>
        static void RunWithBlueShieldEnd(Action<EntityStates.Engi.EngiBubbleShield.Deployed> orig, EntityStates.Engi.EngiBubbleShield.Deployed self)
        {
            // Falls straight through to the stock call when the blue end effect wasn't built, when
            // the state wasn't marked, or when the destroyEffectPrefab holder or its SetDirectRef
            // can't be found.
            if (!(blueEffectsByName.TryGetValue("BubbleShieldEndEffect", out GameObject blueEnd) && blueEnd) || !snepShieldStates.TryGetValue(self, out _))
            {
                orig(self);
                return;
            }
            FieldInfo destroyEffectField = typeof(EntityStates.Engi.EngiBubbleShield.Deployed).GetField("destroyEffectPrefab", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            object holder = destroyEffectField?.GetValue(self);
            MethodInfo setDirectRef = holder?.GetType().GetMethod("SetDirectRef", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
            if (holder == null || setDirectRef == null)
            {
                orig(self);
                return;
            }
            // The direct reference's backing field and the addressable reference are saved before
            // SetDirectRef and written back in finally, so after each call the holder has its
            // stock values again.
            FieldInfo directField = holder.GetType().GetField("<directReference>k__BackingField", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            FieldInfo addressField = holder.GetType().GetField("addressableReference", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            object originalDirect = directField != null ? directField.GetValue(holder) : null;
            object originalAddress = addressField != null ? addressField.GetValue(holder) : null;
            try
            {
                setDirectRef.Invoke(holder, new object[] { blueEnd, true });
                orig(self);
            }
            finally
            {
                directField?.SetValue(holder, originalDirect);
                addressField?.SetValue(holder, originalAddress);
            }
        }
        #endregion

        #region Mine / spider-mine detonate swap

        /// <summary>
        /// blastEffectPrefab is static and shared by every spider mine, so it is swapped only
        /// around this one call and put back in finally. The blue copy is found by the stock
        /// prefab's name; a non-Snep mine or a missing copy leaves blue null, and the original runs
        /// with the stock effect.
        /// </summary>
        static void SpiderMineDetonateOnEnter(Action<EntityStates.Engi.SpiderMine.Detonate> orig, EntityStates.Engi.SpiderMine.Detonate self)
        {
            GameObject vanilla = EntityStates.Engi.SpiderMine.Detonate.blastEffectPrefab;
            GameObject blue = null;
            bool snepMine = vanilla && IsSnepOwner(GetProjectileOwner(self.outer ? self.outer.gameObject : null));
            if (snepMine)
            {
                blueEffectsByName.TryGetValue(vanilla.name, out blue);
            }
            try
            {
                if (blue)
                    EntityStates.Engi.SpiderMine.Detonate.blastEffectPrefab = blue;
                orig(self);
            }
            finally
            {
                EntityStates.Engi.SpiderMine.Detonate.blastEffectPrefab = vanilla;
            }
        }

        /// <summary>
        /// Same scoped swap for the regular mine, using blueMineExplosion directly. The finally
        /// block writes the saved stock value back even when no swap took place.
        /// </summary>
        static void MineDetonateOnEnter(Action<EntityStates.Engi.Mine.Detonate> orig, EntityStates.Engi.Mine.Detonate self)
        {
            GameObject vanilla = EntityStates.Engi.Mine.Detonate.explosionEffectPrefab;
            bool applies = blueMineExplosion && IsSnepOwner(GetProjectileOwner(self.outer ? self.outer.gameObject : null));
            try
            {
                if (applies)
                    EntityStates.Engi.Mine.Detonate.explosionEffectPrefab = blueMineExplosion;
                orig(self);
            }
            finally
            {
                EntityStates.Engi.Mine.Detonate.explosionEffectPrefab = vanilla;
            }
        }
        #endregion

        /// <summary>
        /// Returns the shared inactive, scene-persistent parent for hidden copies and creates it on
        /// first use. CreateBlueEffect builds the same object inline, and whichever runs first
        /// creates it.
        /// </summary>
        static GameObject GetEffectRoot()
        {
            if (!effectRoot)
            {
                effectRoot = new GameObject("SnowLeopardEngineerEffects");
                effectRoot.SetActive(false);
                DontDestroyOnLoad(effectRoot);
            }
            return effectRoot;
        }
    }
}
