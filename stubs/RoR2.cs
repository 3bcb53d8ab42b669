// Stand-in for the game's own types that the plug-in uses: skins and their catalogs, the body catalog,
// models, language strings, content packs, effects, projectiles, spawning, and the DynamicBone
// components (settings only, no physics). Plain stand-ins that let the plug-in's code run.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;

namespace RoR2
{
    public enum BodyIndex
    {
        None = -1
    }

    public class UnlockableDef : ScriptableObject
    {
    }

    public class SkinDef : ScriptableObject
    {
        public Sprite icon;
        public string nameToken;
        public UnlockableDef unlockableDef;
        public GameObject rootObject;
        public SkinDef[] baseSkins = Array.Empty<SkinDef>();
        public CharacterModel.RendererInfo[] rendererInfos = Array.Empty<CharacterModel.RendererInfo>();
        public GameObjectActivation[] gameObjectActivations = Array.Empty<GameObjectActivation>();
        public MeshReplacement[] meshReplacements = Array.Empty<MeshReplacement>();
        public ProjectileGhostReplacement[] projectileGhostReplacements = Array.Empty<ProjectileGhostReplacement>();
        public MinionSkinReplacement[] minionSkinReplacements = Array.Empty<MinionSkinReplacement>();

        public struct GameObjectActivation
        {
            public GameObject gameObject;
            public bool shouldActivate;
        }

        public struct MeshReplacement
        {
            public Renderer renderer;
            public Mesh mesh;
        }

        public struct MinionSkinReplacement
        {
            public GameObject minionBodyPrefab;
            public SkinDef minionSkin;
        }

        public struct ProjectileGhostReplacement
        {
            public GameObject projectilePrefab;
            public GameObject projectileGhostReplacementPrefab;
        }

        /// <summary>The game bakes a skin here when it is created; the stand-in has nothing to bake.</summary>
        private void Awake()
        {
        }

        /// <summary>
        /// Puts the skin's materials, meshes and activations on the model, finding each part by its path
        /// from rootObject, so a skin built on a prefab applies to its instances.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Apply(GameObject modelObject)
        {
            foreach (CharacterModel.RendererInfo info in rendererInfos)
            {
                Renderer renderer = FindOnModel<Renderer>(modelObject, info.renderer);
                if (!renderer)
                    continue;
                // An address wins over the direct reference.
                Material material = info.defaultMaterialAddress != null && info.defaultMaterialAddress.RuntimeKeyIsValid()
                    ? Addressables.LoadAssetAsync<Material>(info.defaultMaterialAddress.RuntimeKey).WaitForCompletion()
                    : info.defaultMaterial;
                if (material)
                    renderer.sharedMaterial = material;
                renderer.shadowCastingMode = info.defaultShadowCastingMode;
            }
            foreach (GameObjectActivation activation in gameObjectActivations)
                FindOnModel<Transform>(modelObject, activation.gameObject ? activation.gameObject.transform : null)?.gameObject.SetActive(activation.shouldActivate);
            foreach (MeshReplacement replacement in meshReplacements)
            {
                Renderer renderer = FindOnModel<Renderer>(modelObject, replacement.renderer);
                if (renderer is SkinnedMeshRenderer skinned)
                    skinned.sharedMesh = replacement.mesh;
                else if (renderer && renderer.GetComponent<MeshFilter>() is MeshFilter filter)
                    filter.sharedMesh = replacement.mesh;
            }
            SkinCatalog.appliedSkins.AddOrUpdate(modelObject, this);
        }

        /// <summary>The component on the model that sits at the same path from the model as the part does from rootObject.</summary>
        private T FindOnModel<T>(GameObject modelObject, Component part) where T : Component
        {
            if (!part || !rootObject)
                return null;
            var path = new List<string>();
            for (Transform t = part.transform; t != rootObject.transform; t = t.parent)
            {
                if (!t)
                    return null;
                path.Insert(0, t.name);
            }
            Transform found = path.Count == 0 ? modelObject.transform : modelObject.transform.Find(string.Join("/", path));
            return found ? found.GetComponent<T>() : null;
        }
    }

    public static class SkinCatalog
    {
        /// <summary>
        /// The stub remembers the last skin applied to each model here, whereas the game derives
        /// the current skin from the model's ModelSkinController and its current skin index.
        /// </summary>
        internal static readonly ConditionalWeakTable<GameObject, SkinDef> appliedSkins = new ConditionalWeakTable<GameObject, SkinDef>();

        /// <summary>The skin last applied to the body's model.</summary>
        public static SkinDef FindCurrentSkinDefForBodyInstance(GameObject bodyObject)
        {
            ModelLocator locator = bodyObject ? bodyObject.GetComponent<ModelLocator>() : null;
            Transform model = locator ? locator.modelTransform : null;
            return model && appliedSkins.TryGetValue(model.gameObject, out SkinDef skin) ? skin : null;
        }
    }

    public class ResourceAvailability
    {
        private Action onAvailable;
        private bool available;

        /// <summary>Runs at once when already available.</summary>
        public void CallWhenAvailable(Action callback)
        {
            if (available)
                callback();
            else
                onAvailable += callback;
        }

        public void MakeAvailable()
        {
            available = true;
            Action callbacks = onAvailable;
            onAvailable = null;
            callbacks?.Invoke();
        }
    }

    public static class BodyCatalog
    {
        private static GameObject[] bodyPrefabs = Array.Empty<GameObject>();
        public static SkinDef[][] skins = Array.Empty<SkinDef[]>();
        public static readonly ResourceAvailability availability = new ResourceAvailability();

        /// <summary>The game's loading hands the catalog its bodies; each starts with its model's skins.</summary>
        public static void SetBodyPrefabs(GameObject[] prefabs)
        {
            bodyPrefabs = prefabs;
            skins = prefabs.Select(p => p.GetComponent<ModelLocator>()?.modelTransform.GetComponent<ModelSkinController>()?.skins ?? Array.Empty<SkinDef>()).ToArray();
        }

        public static BodyIndex FindBodyIndex(string bodyName) => (BodyIndex)Array.FindIndex(bodyPrefabs, p => p.name == bodyName);

        public static BodyIndex FindBodyIndex(GameObject bodyPrefab) => (BodyIndex)Array.IndexOf(bodyPrefabs, bodyPrefab);

        public static GameObject FindBodyPrefab(string bodyName)
        {
            int index = (int)FindBodyIndex(bodyName);
            return index >= 0 ? bodyPrefabs[index] : null;
        }

        public static SkinDef[] GetBodySkins(BodyIndex bodyIndex)
        {
            int index = (int)bodyIndex;
            return index >= 0 && index < skins.Length ? skins[index] : Array.Empty<SkinDef>();
        }
    }

    public class CharacterModel : MonoBehaviour
    {
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public AssetReferenceT<Material> defaultMaterialAddress;
            public ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
        }
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = Array.Empty<SkinDef>();

        public void ApplySkin(int skinIndex) => skins[skinIndex].Apply(gameObject);
    }

    public class ChildLocator : MonoBehaviour
    {
        public NameTransformPair[] transformPairs = Array.Empty<NameTransformPair>();

        public struct NameTransformPair
        {
            public string name;
            public Transform transform;
        }

        public Transform FindChild(string childName) => transformPairs.FirstOrDefault(p => p.name == childName).transform;
    }

    public class Language
    {
        private readonly Dictionary<string, string> strings = new Dictionary<string, string>();

        /// <summary>The game's own strings.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadStrings()
        {
            strings["SKIN_DEFAULT"] = "Default";
        }

        public void SetStringByToken(string token, string localizedString) => strings[token] = localizedString;

        public string GetLocalizedStringByToken(string token) => strings.TryGetValue(token, out string text) ? text : token;
    }

    public class EffectDef
    {
        public EffectDef(GameObject prefab) => this.prefab = prefab;

        public GameObject prefab { get; }
    }

    public class EffectComponent : MonoBehaviour
    {
    }

    /// <summary>Spawns effects and keeps what was spawned, so that the host can show it.</summary>
    public static class EffectManager
    {
        public static readonly List<GameObject> spawned = new List<GameObject>();

        /// <summary>
        /// The game's SpawnEffect takes EffectData and a transmit flag and looks up the prefab's
        /// EffectDef. This stub just instantiates the prefab under parent and records it.
        /// </summary>
        public static GameObject SpawnEffect(GameObject prefab, Transform parent)
        {
            if (!prefab)
                return null;
            GameObject effect = UnityEngine.Object.Instantiate(prefab, parent);
            spawned.Add(effect);
            return effect;
        }
    }

    public class EntityStateMachine : MonoBehaviour
    {
        public EntityStates.EntityState state { get; private set; }

        /// <summary>Leaves the current state and enters the next one at once.</summary>
        public void SetState(EntityStates.EntityState next)
        {
            EntityStates.EntityState previous = state;
            state = next;
            previous?.OnExit();
            if (next == null)
                return;
            next.outer = this;
            next.OnEnter();
        }

        private void FixedUpdate() => state?.FixedUpdate();

        private void Update() => state?.Update();
    }

    /// <summary>The game's part in placing bodies: a body in a skin, and a minion in the skin its owner's skin names.</summary>
    public static class BodySpawner
    {
        public static GameObject SpawnBody(string bodyName, int skinIndex)
        {
            GameObject body = UnityEngine.Object.Instantiate(BodyCatalog.FindBodyPrefab(bodyName));
            body.GetComponent<ModelLocator>().modelTransform.GetComponent<ModelSkinController>().ApplySkin(skinIndex);
            return body;
        }

        public static GameObject SpawnMinion(GameObject ownerBody, string minionBodyName)
        {
            GameObject prefab = BodyCatalog.FindBodyPrefab(minionBodyName);
            SkinDef ownerSkin = SkinCatalog.FindCurrentSkinDefForBodyInstance(ownerBody);
            SkinDef minionSkin = ownerSkin ? ownerSkin.minionSkinReplacements.FirstOrDefault(r => r.minionBodyPrefab == prefab).minionSkin : null;
            SkinDef[] skins = BodyCatalog.GetBodySkins(BodyCatalog.FindBodyIndex(prefab));
            int index = Math.Max(0, Array.IndexOf(skins, minionSkin));
            return SpawnBody(minionBodyName, index);
        }
    }
}

namespace RoR2.Projectile
{
    /// <summary>Takes its ghost from the owner's skin's projectileGhostReplacements when it starts.</summary>
    public class ProjectileController : MonoBehaviour
    {
        public GameObject owner;
        public GameObject ghostPrefab;
        public GameObject ghost;
        internal GameObject sourcePrefab;

        private void Start()
        {
            GameObject chosen = ghostPrefab;
            SkinDef ownerSkin = SkinCatalog.FindCurrentSkinDefForBodyInstance(owner);
            foreach (SkinDef.ProjectileGhostReplacement replacement in ownerSkin ? ownerSkin.projectileGhostReplacements : Array.Empty<SkinDef.ProjectileGhostReplacement>())
            {
                if (replacement.projectilePrefab == sourcePrefab)
                    chosen = replacement.projectileGhostReplacementPrefab;
            }
            if (chosen)
                ghost = UnityEngine.Object.Instantiate(chosen);
        }
    }

    public class ProjectileImpactExplosion : MonoBehaviour
    {
        public GameObject explosionEffect;
    }

    public static class ProjectileManager
    {
        /// <summary>
        /// The game's FireProjectile also takes position, rotation and damage. This stub only
        /// instantiates the prefab, sets owner and source, and returns the instance.
        /// </summary>
        public static GameObject FireProjectile(GameObject prefab, GameObject owner)
        {
            GameObject projectile = UnityEngine.Object.Instantiate(prefab);
            ProjectileController controller = projectile.GetComponent<ProjectileController>();
            controller.owner = owner;
            controller.sourcePrefab = prefab;
            return projectile;
        }
    }
}

namespace RoR2.ContentManagement
{
    public delegate void AddContentPackProviderDelegate(IContentPackProvider contentPackProvider);

    public interface IContentPackProvider
    {
        string identifier { get; }

        IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);

        IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);

        IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
    }

    public class ContentPackLoadArgs
    {
        public void ReportProgress(float value)
        {
            // The stand-in's loading shows no progress bar.
        }
    }

    public class LoadStaticContentAsyncArgs : ContentPackLoadArgs
    {
    }

    public class GetContentPackAsyncArgs : ContentPackLoadArgs
    {
        public ContentPack output { get; } = new ContentPack();
    }

    public class FinalizeAsyncArgs : ContentPackLoadArgs
    {
    }

    public class NamedAssetCollection<T> : IEnumerable<T>
    {
        private readonly List<T> assets = new List<T>();

        public int Count => assets.Count;

        public void Add(T[] newAssets) => assets.AddRange(newAssets);

        public IEnumerator<T> GetEnumerator() => assets.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ContentPack
    {
        public string identifier;
        public NamedAssetCollection<EffectDef> effectDefs = new NamedAssetCollection<EffectDef>();

        public static void Copy(ContentPack src, ContentPack dest)
        {
            dest.identifier = src.identifier;
            dest.effectDefs = new NamedAssetCollection<EffectDef>();
            dest.effectDefs.Add(src.effectDefs.ToArray());
        }
    }

    public static class ContentManager
    {
        public static event Action<AddContentPackProviderDelegate> collectContentPackProviders;

        public static readonly List<ContentPack> loadedContentPacks = new List<ContentPack>();

        /// <summary>The game's content loading: collect the providers, then load, generate and finalize each.</summary>
        public static void LoadContentPacks()
        {
            var providers = new List<IContentPackProvider>();
            collectContentPackProviders?.Invoke(providers.Add);
            foreach (IContentPackProvider provider in providers)
            {
                Drain(provider.LoadStaticContentAsync(new LoadStaticContentAsyncArgs()));
                var args = new GetContentPackAsyncArgs();
                Drain(provider.GenerateContentPackAsync(args));
                loadedContentPacks.Add(args.output);
                Drain(provider.FinalizeAsync(new FinalizeAsyncArgs()));
            }
        }

        private static void Drain(IEnumerator steps)
        {
            // Runs each enumerator to its end at once, whereas the game steps content loading
            // across frames while reporting progress.
            while (steps.MoveNext())
            {
            }
        }
    }
}

public class DynamicBoneCollider : MonoBehaviour
{
    public enum Direction
    {
        X,
        Y,
        Z
    }

    public enum Bound
    {
        Outside,
        Inside
    }

    public Direction m_Direction = Direction.Y;
    public Vector3 m_Center;
    public Bound m_Bound;
    public float m_Radius = 0.5f;
    public float m_Height;
}

public class DynamicBone : MonoBehaviour
{
    public enum FreezeAxis
    {
        None,
        X,
        Y,
        Z
    }

    public Transform m_Root;
    public float m_Damping = 0.1f;
    public AnimationCurve m_DampingDistrib;
    public float m_Elasticity = 0.1f;
    public AnimationCurve m_ElasticityDistrib;
    public float m_Stiffness = 0.1f;
    public AnimationCurve m_StiffnessDistrib;
    public float m_Inert;
    public AnimationCurve m_InertDistrib;
    public float m_Radius;
    public AnimationCurve m_RadiusDistrib;
    public float m_EndLength;
    public Vector3 m_EndOffset;
    public Vector3 m_Gravity;
    public Vector3 m_Force;
    public List<DynamicBoneCollider> m_Colliders = new List<DynamicBoneCollider>();
    public List<Transform> m_Exclusions = new List<Transform>();
    public FreezeAxis m_FreezeAxis;
}
