/*
 * Attaches extra prefabs from an asset bundle to a character model while particular skins are
 * worn, and takes them off again when another skin is applied. AddModification files each part
 * under a skin name token and an index, and AddSkinDef marks the skins that may receive parts.
 * SkinDefApply wraps SkinDef.Apply. After the original runs, it removes whatever it added to that
 * model before, then instantiates the parts for a marked skin in ascending index order. For each
 * model, an AddedParts record holds the parts, the colliders placed on model bones and the bones
 * spliced into the skinned renderer, so removal undoes exactly those.
 */
using BepInEx.Logging;
using RoR2;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RuneFoxMods.DynamicSkins
{
    /// <summary>A DynamicBoneCollider's settings and the model's bone that it goes on.</summary>
    public class DynamicBoneColliderData
    {
        /// <summary>
        /// The collider goes on the first model transform of this name, searched among the model's
        /// own transforms as they were before any part was added.
        /// </summary>
        internal readonly string boneName;
        internal readonly DynamicBoneCollider.Direction direction;
        internal readonly Vector3 center;
        internal readonly DynamicBoneCollider.Bound bound;
        internal readonly float radius;
        internal readonly float height;

        public DynamicBoneColliderData(string boneName, DynamicBoneCollider.Direction direction, Vector3 center, DynamicBoneCollider.Bound bound, float radius, float height)
        {
            this.boneName = boneName;
            this.direction = direction;
            this.center = center;
            this.bound = bound;
            this.radius = radius;
            this.height = height;
        }
    }

    /// <summary>A DynamicBone's settings, in DynamicBone's own order, with its root and exclusions by name.</summary>
    public class DynamicBoneData
    {
        /// <summary>
        /// rootName is matched against the part's transforms, the part itself included. Exclusions
        /// are matched beneath that root, and names with no match are dropped.
        /// </summary>
        internal readonly string rootName;
        internal readonly float damping, elasticity, stiffness, inert, radius, endLength;
        internal readonly AnimationCurve dampingDistrib, elasticityDistrib, stiffnessDistrib, inertDistrib, radiusDistrib;
        internal readonly Vector3 endOffset, gravity, force;
        internal readonly List<DynamicBoneColliderData> colliders;
        internal readonly List<string> exclusions;
        internal readonly DynamicBone.FreezeAxis freezeAxis;

        public DynamicBoneData(string rootName, float damping, AnimationCurve dampingDistrib, float elasticity, AnimationCurve elasticityDistrib,
            float stiffness, AnimationCurve stiffnessDistrib, float inert, AnimationCurve inertDistrib, float radius, AnimationCurve radiusDistrib,
            float endLength, Vector3 endOffset, Vector3 gravity, Vector3 force, List<DynamicBoneColliderData> colliders, List<string> exclusions,
            DynamicBone.FreezeAxis freezeAxis)
        {
            this.rootName = rootName;
            this.damping = damping;
            this.dampingDistrib = dampingDistrib;
            this.elasticity = elasticity;
            this.elasticityDistrib = elasticityDistrib;
            this.stiffness = stiffness;
            this.stiffnessDistrib = stiffnessDistrib;
            this.inert = inert;
            this.inertDistrib = inertDistrib;
            this.radius = radius;
            this.radiusDistrib = radiusDistrib;
            this.endLength = endLength;
            this.endOffset = endOffset;
            this.gravity = gravity;
            this.force = force;
            this.colliders = colliders;
            this.exclusions = exclusions;
            this.freezeAxis = freezeAxis;
        }
    }

    /// <summary>A part from the bundle that goes under a bone of the model while its skin is worn.</summary>
    public class Modification
    {
        /// <summary>
        /// Null means the part gets no DynamicBone. Unlike the other fields, this one can be set
        /// after construction.
        /// </summary>
        public DynamicBoneData dynamicBoneData;
        internal readonly string prefabName;
        internal readonly string parentName;
        /// <summary>
        /// When true, the part's transforms are spliced into the skinned renderer's bone list at
        /// the index the modification is registered under in AddModification.
        /// </summary>
        internal readonly bool insertBones;
        internal readonly AssetBundle assetBundle;

        public Modification(string prefabName, string parentName, string bodyName, string skinNameToken, int boneIndex, bool insertBones, AssetBundle assetBundle)
        {
            this.prefabName = prefabName;
            this.parentName = parentName;
            this.insertBones = insertBones;
            this.assetBundle = assetBundle;
        }
    }

    /// <summary>
    /// Adds the registered parts when one of its skins is applied to a model, and takes them away again
    /// when any other skin is applied to that model.
    /// </summary>
    public class DynamicSkinManager
    {
        /// <summary>
        /// Every log call is null-conditional, so with no logger set, failures are still caught but
        /// go unreported.
        /// </summary>
        public ManualLogSource InstanceLogger;

        /// <summary>
        /// Maps a skin name token to an index to a part. The sorted inner map fixes the order in
        /// which parts are added and their bones inserted, and a repeated index replaces the
        /// earlier part.
        /// </summary>
        private readonly Dictionary<string, SortedDictionary<int, Modification>> modifications = new Dictionary<string, SortedDictionary<int, Modification>>();
        /// <summary>
        /// A skin receives parts only if it is in this set and its nameToken has entries, so
        /// another skin sharing that token gets none.
        /// </summary>
        private readonly HashSet<SkinDef> skinDefs = new HashSet<SkinDef>();
        private readonly Dictionary<GameObject, AddedParts> addedParts = new Dictionary<GameObject, AddedParts>();

        private class AddedParts
        {
            public readonly List<GameObject> parts = new List<GameObject>();
            public readonly List<DynamicBoneCollider> colliders = new List<DynamicBoneCollider>();
            public readonly List<Transform> bones = new List<Transform>();
            public SkinnedMeshRenderer renderer;
        }

        public void AddModification(string skinNameToken, int index, Modification modification)
        {
            if (!modifications.TryGetValue(skinNameToken, out SortedDictionary<int, Modification> byIndex))
                modifications[skinNameToken] = byIndex = new SortedDictionary<int, Modification>();
            byIndex[index] = modification;
        }

        public void AddSkinDef(SkinDef skinDef)
        {
            skinDefs.Add(skinDef);
        }

        /// <summary>The hook on SkinDef.Apply.</summary>
        public void SkinDefApply(Action<SkinDef, GameObject> orig, SkinDef self, GameObject modelObject)
        {
            // The original runs first, so the skin's mesh is already on the renderer whose bone
            // list AddParts extends.
            orig(self, modelObject);
            try
            {
                // Removal happens on every apply, even of the same skin, so reapplying a
                // registered skin swaps in fresh parts instead of adding a second set.
                RemoveParts(modelObject);
                if (skinDefs.Contains(self) && modifications.TryGetValue(self.nameToken, out SortedDictionary<int, Modification> byIndex))
                    AddParts(self, modelObject, byIndex);
            }
            catch (Exception e)
            {
                // A failure is only logged: the skin applied by orig stays in place, and the
                // exception does not reach the caller.
                InstanceLogger?.LogWarning("[DynamicSkins] couldn't change the parts of \"" + self.name + "\" on " + modelObject.name);
                InstanceLogger?.LogError(e);
            }
        }

        private void RemoveParts(GameObject modelObject)
        {
            if (!addedParts.TryGetValue(modelObject, out AddedParts added))
                return;
            addedParts.Remove(modelObject);
            if (added.renderer)
                added.renderer.bones = added.renderer.bones.Where(b => !added.bones.Contains(b)).ToArray();
            foreach (DynamicBoneCollider collider in added.colliders)
                UnityEngine.Object.Destroy(collider);
            foreach (GameObject part in added.parts)
                UnityEngine.Object.Destroy(part);
        }

        private void AddParts(SkinDef skin, GameObject modelObject, SortedDictionary<int, Modification> byIndex)
        {
            var added = new AddedParts();
            // The record is stored before anything is added, so parts made before a failure are
            // still removed on the next apply.
            addedParts[modelObject] = added;
            // Taken before any part is instantiated, so parent and collider lookups only see the
            // model's own transforms. With duplicate names, the first in hierarchy order wins.
            Transform[] modelBones = modelObject.GetComponentsInChildren<Transform>(true);
            // The bones go into the model's renderer that the skin gives its new mesh.
            Renderer meshTarget = skin.meshReplacements.Length > 0 ? skin.meshReplacements[0].renderer : null;
            // The skin's renderer lives under its rootObject prefab, so it is mapped to the model
            // instance by path. With no mesh replacement, or no SkinnedMeshRenderer there, the
            // renderer stays null and no bones are inserted.
            added.renderer = meshTarget ? FindOnModel(skin.rootObject.transform, modelObject.transform, meshTarget.transform)?.GetComponent<SkinnedMeshRenderer>() : null;
            foreach (KeyValuePair<int, Modification> entry in byIndex)
            {
                Modification modification = entry.Value;
                try
                {
                    GameObject prefab = modification.assetBundle.LoadAsset<GameObject>(modification.prefabName);
                    Transform parent = modelBones.FirstOrDefault(t => t.name == modification.parentName);
                    if (!prefab || !parent)
                    {
                        InstanceLogger?.LogWarning("[DynamicSkins] skipping " + modification.prefabName + ": prefab=" + (prefab ? "ok" : "missing") + " parent=" + (parent ? "ok" : "missing"));
                        continue;
                    }
                    GameObject part = UnityEngine.Object.Instantiate(prefab, parent);
                    // The part keeps the prefab's name, so that its bones are found by the names the data gives.
                    part.name = prefab.name;
                    added.parts.Add(part);
                    if (modification.insertBones && added.renderer)
                    {
                        Transform[] partBones = part.GetComponentsInChildren<Transform>(true);
                        List<Transform> bones = added.renderer.bones.ToList();
                        // Example: with 182 bones and a three-transform part at key 64, the part
                        // fills slots 64 to 66 and the old bone 64 moves to 67. Keys run in
                        // ascending order, so each later key counts the bones inserted before it.
                        // A key past the end throws and is logged below, but the part stays in
                        // added.parts.
                        bones.InsertRange(entry.Key, partBones);
                        added.renderer.bones = bones.ToArray();
                        added.bones.AddRange(partBones);
                    }
                    if (modification.dynamicBoneData != null)
                        SetUpDynamicBone(part, modification.dynamicBoneData, modelBones, added);
                }
                catch (Exception e)
                {
                    InstanceLogger?.LogWarning("[DynamicSkins] couldn't add " + modification.prefabName + " to " + modelObject.name);
                    InstanceLogger?.LogError(e);
                }
            }
        }

        private static Transform FindOnModel(Transform root, Transform model, Transform part)
        {
            string path = null;
            // Walks up from the part to rootObject, excluding the root: root/Armature/Body gives
            // "Armature/Body". If the part is the root itself, the path stays null and the model
            // itself is returned.
            for (Transform t = part; t && t != root; t = t.parent)
                path = path == null ? t.name : t.name + "/" + path;
            return path == null ? model : model.Find(path);
        }

        private static void SetUpDynamicBone(GameObject part, DynamicBoneData data, Transform[] modelBones, AddedParts added)
        {
            // A DynamicBone already on the prefab is reused, and every setting below overwrites
            // it.
            DynamicBone dynamicBone = part.GetComponent<DynamicBone>();
            if (!dynamicBone)
                dynamicBone = part.AddComponent<DynamicBone>();
            Transform root = part.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == data.rootName);
            dynamicBone.m_Root = root;
            dynamicBone.m_Damping = data.damping;
            dynamicBone.m_DampingDistrib = data.dampingDistrib;
            dynamicBone.m_Elasticity = data.elasticity;
            dynamicBone.m_ElasticityDistrib = data.elasticityDistrib;
            dynamicBone.m_Stiffness = data.stiffness;
            dynamicBone.m_StiffnessDistrib = data.stiffnessDistrib;
            dynamicBone.m_Inert = data.inert;
            dynamicBone.m_InertDistrib = data.inertDistrib;
            dynamicBone.m_Radius = data.radius;
            dynamicBone.m_RadiusDistrib = data.radiusDistrib;
            dynamicBone.m_EndLength = data.endLength;
            dynamicBone.m_EndOffset = data.endOffset;
            dynamicBone.m_Gravity = data.gravity;
            dynamicBone.m_Force = data.force;
            dynamicBone.m_FreezeAxis = data.freezeAxis;
            Transform[] underRoot = root ? root.GetComponentsInChildren<Transform>(true) : Array.Empty<Transform>();
            dynamicBone.m_Exclusions = data.exclusions.Select(name => underRoot.FirstOrDefault(t => t.name == name)).Where(t => t).ToList();
            dynamicBone.m_Colliders = new List<DynamicBoneCollider>();
            foreach (DynamicBoneColliderData colliderData in data.colliders)
            {
                // First throws when no model bone has the name. AddParts logs it, and colliders
                // added before then stay in added.colliders for removal.
                Transform bone = modelBones.First(t => t.name == colliderData.boneName);
                // The collider sits on the model's bone, outside the part, so it is tracked
                // separately for RemoveParts to destroy.
                DynamicBoneCollider collider = bone.gameObject.AddComponent<DynamicBoneCollider>();
                collider.m_Direction = colliderData.direction;
                collider.m_Center = colliderData.center;
                collider.m_Bound = colliderData.bound;
                collider.m_Radius = colliderData.radius;
                collider.m_Height = colliderData.height;
                dynamicBone.m_Colliders.Add(collider);
                added.colliders.Add(collider);
            }
        }
    }
}
