// Stand-in for the Unity engine's asset loading: AssetBundle reading the plain-text placeholder bundle,
// and Addressables with resource locators, blocking loads and asset references. No files on disk.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Reads a placeholder bundle of one asset a line: "Type: name", and for a prefab
    /// "GameObject: name: Root/Child/Grandchild", a bone chain. Lines starting with '#' are comments.
    /// </summary>
    public class AssetBundle : Object
    {
        private readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        public static AssetBundle LoadFromStream(Stream stream)
        {
            var bundle = new AssetBundle();
            // The bundle's prefabs are kept dormant, as assets are.
            var holder = new GameObject("AssetBundle");
            holder.SetActive(false);
            var placeholderShader = new Shader("Standard", ("_Color", ShaderPropertyType.Color), ("_MainTex", ShaderPropertyType.Texture));
            using var reader = new StreamReader(stream);
            for (string line = reader.ReadLine(); line != null; line = reader.ReadLine())
            {
                string[] parts = line.Split(": ");
                if (line.StartsWith("#") || parts.Length < 2)
                    continue;
                string name = parts[1];
                Object asset = parts[0] switch
                {
                    "Material" => new Material(placeholderShader),
                    "Mesh" => new Mesh(),
                    "Sprite" => new Sprite(),
                    "GameObject" => Chain(parts[2].Split('/'), holder.transform),
                    _ => throw new InvalidDataException("unknown asset type in bundle: " + parts[0])
                };
                if (!(asset is GameObject))
                    asset.name = Path.GetFileNameWithoutExtension(name.Replace('\\', '/'));
                bundle.assets[name] = asset;
            }
            return bundle;
        }

        private static GameObject Chain(string[] names, Transform parent)
        {
            GameObject root = null;
            foreach (string boneName in names)
            {
                var bone = new GameObject(boneName);
                bone.transform.SetParent(parent, false);
                parent = bone.transform;
                root = root ?? bone;
            }
            return root;
        }

        /// <summary>The same instance each time; null for a name the bundle does not hold.</summary>
        public T LoadAsset<T>(string name) where T : Object => assets.TryGetValue(name, out Object asset) ? asset as T : null;
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<TObject>
    {
        private readonly TObject result;

        internal AsyncOperationHandle(TObject result) => this.result = result;

        public TObject WaitForCompletion() => result;
    }
}

namespace UnityEngine.AddressableAssets.ResourceLocators
{
    public interface IResourceLocator
    {
        IEnumerable<object> Keys { get; }
    }
}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        private static readonly Locator locator = new Locator();

        public static IEnumerable<IResourceLocator> ResourceLocators => new IResourceLocator[] { locator };

        /// <summary>The stand-in's way for the game's content to make an asset addressable.</summary>
        public static void AddAsset(string key, Object asset) => locator.assets[key] = asset;

        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
        {
            // In this stub, a key that is not held throws right here. Addressables instead hands
            // back a failed handle, whose WaitForCompletion gives null.
            if (!(key is string path) || !locator.assets.TryGetValue(path, out Object asset))
                throw new InvalidOperationException("InvalidKeyException: no asset under the key " + key);
            return new AsyncOperationHandle<TObject>(asset is TObject typed ? typed : default);
        }

        private class Locator : IResourceLocator
        {
            internal readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

            public IEnumerable<object> Keys => assets.Keys.ToList();
        }
    }

    public class AssetReference
    {
        private readonly string assetKey;

        public AssetReference(string key) => assetKey = key;

        public object RuntimeKey => assetKey;

        /// <summary>
        /// This stub counts any non-empty key as valid, so a plain address passes. Addressables'
        /// own check accepts only a key that parses as a GUID.
        /// </summary>
        public bool RuntimeKeyIsValid() => !string.IsNullOrEmpty(assetKey);
    }

    public class AssetReferenceT<TObject> : AssetReference where TObject : Object
    {
        public AssetReferenceT(string key) : base(key)
        {
        }
    }

    public class AssetReferenceGameObject : AssetReferenceT<GameObject>
    {
        public AssetReferenceGameObject(string key) : base(key)
        {
        }
    }
}
