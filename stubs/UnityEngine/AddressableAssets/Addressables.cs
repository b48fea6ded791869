// Stand-in for the game engine's asset loader (UnityEngine.AddressableAssets.Addressables): loads an
// asset by its address; the assets are what content loading (or a test) registered under that address.
using System.Collections.Generic;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        private static readonly Dictionary<string, Object> Assets = new Dictionary<string, Object>();

        /// <summary>What content loading does: puts an asset under its address.</summary>
        public static void Register(string key, Object asset) => Assets[key] = asset;

        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object
        {
            return new AsyncOperationHandle<T>(key is string k && Assets.TryGetValue(k, out Object asset) ? asset as T : null);
        }
    }
}
