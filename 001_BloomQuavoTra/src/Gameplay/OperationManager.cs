/*
 * Registry of named operations that ExecuteOperation runs by name. An operation is either a plain
 * action or an async operation whose task yields a success flag. Registering the same name twice
 * for the same kind throws, as Dictionary.Add does, and synchronous operations are looked up
 * first.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Bloom.QuavoTra.Common;

namespace Bloom.QuavoTra.Gameplay
{
    public class OperationManager : Singleton<OperationManager>
    {
        private Dictionary<string, System.Action> operations = new Dictionary<string, System.Action>();
        private Dictionary<string, System.Func<Task<bool>>> requestAsyncOperations = new Dictionary<string, System.Func<Task<bool>>>();

        public void Register(string name, System.Action operation) {
            operations.Add(name, operation);
        }

        public void Register(string name, System.Func<Task<bool>> asyncReqOperation) {
            requestAsyncOperations.Add(name, asyncReqOperation);
        }

        public async Task<bool> ExecuteOperation(string name) {
            // A synchronous action reports true even if it threw, because SafeInvoke logs the
            // exception and swallows it.
            if (operations.TryGetValue(name, out var action)) {
                action.SafeInvoke();
                return true;
            }

            if (requestAsyncOperations.TryGetValue(name, out var asyncOperation)) {
                // If the delegate throws before returning a task, SafeInvoke gives a null task,
                // and the operation reports false.
                return await (asyncOperation.SafeInvoke() ?? Task.FromResult(false));
            }

            // A name registered under neither kind reports false.
            return false;
        }
    }
}
