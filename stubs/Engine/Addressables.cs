// Stand-in for Unity's Addressables: assets that the game registers by key, loaded through handles
// that finish on a later frame and fail for an unknown key.
using System.Collections.Generic;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        internal static readonly Dictionary<object, Object> assets = new Dictionary<object, Object>();

        /// <summary>
        /// An unknown key gives a handle whose Status turns Failed once done and logs nothing,
        /// whereas Unity's Addressables reports an InvalidKeyException.
        /// </summary>
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object
        {
            assets.TryGetValue(key, out var asset);
            return new AsyncOperationHandle<T>(new AsyncOperation { result = asset as T, started = Time.unscaledTime });
        }
    }

    public class AssetReferenceT<T> where T : Object
    {
        public AssetReferenceT(string guid)
        {
            RuntimeKey = guid;
        }

        public object RuntimeKey { get; }

        public bool RuntimeKeyIsValid() => !string.IsNullOrEmpty((string)RuntimeKey);
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus
    {
        None,
        Succeeded,
        Failed
    }

    internal sealed class AsyncOperation
    {
        internal Object result;
        internal float started;

        internal bool IsDone => Time.unscaledTime > started;
    }

    public struct AsyncOperationHandle
    {
        internal AsyncOperation operation;
    }

    public struct AsyncOperationHandle<T> where T : Object
    {
        private readonly AsyncOperation operation;

        internal AsyncOperationHandle(AsyncOperation operation)
        {
            this.operation = operation;
        }

        public bool IsDone => operation.IsDone;

        public AsyncOperationStatus Status => !IsDone ? AsyncOperationStatus.None : operation.result ? AsyncOperationStatus.Succeeded : AsyncOperationStatus.Failed;

        public T Result => IsDone ? (T)operation.result : null;

        public static implicit operator AsyncOperationHandle(AsyncOperationHandle<T> handle) => new AsyncOperationHandle { operation = handle.operation };
    }
}
