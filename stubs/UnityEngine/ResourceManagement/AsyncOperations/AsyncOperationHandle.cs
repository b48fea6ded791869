// Stand-in for the game engine's asset loader (UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationHandle<T>): a load in progress.
namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<T>
    {
        private readonly T _result;

        public AsyncOperationHandle(T result)
        {
            _result = result;
        }

        public T WaitForCompletion() => _result;
    }
}
