// Stand-in for Unity (UnityEngine): Addressables. Plain own code written from the plug-in's calls.
// Nothing is addressable here: every load completes with nothing.
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.AddressableAssets
{
    public class Addressables
    {
        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key) => default;
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<TObject>
    {
        public TObject WaitForCompletion() => default;
    }
}
