// Stand-in for Unity's Addressables (plain, written from the plugin's calls; not Unity's code): assets come from the stand-in game.
using System;
using RoR2;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key) => new AsyncOperationHandle<TObject>(key);
    }

    public class InvalidKeyException : Exception
    {
        public InvalidKeyException(object key, Type type) : base("No asset found for Key=" + key + ", Type=" + type)
        {
            Key = key;
            Type = type;
        }

        public object Key { get; }
        public Type Type { get; }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<TObject>
    {
        private readonly object key;

        internal AsyncOperationHandle(object key) => this.key = key;

        /// <summary>
        /// An unknown key throws here; in Addressables the handle fails instead, the
        /// InvalidKeyException is logged and WaitForCompletion gives null.
        /// </summary>
        public TObject WaitForCompletion() =>
            (key is string name ? StandInContent.Load(name) : null) is TObject asset
                ? asset
                : throw new AddressableAssets.InvalidKeyException(key, typeof(TObject));
    }
}
