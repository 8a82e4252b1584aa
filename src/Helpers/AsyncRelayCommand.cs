using System;
using System.Threading.Tasks;

namespace TorleVex.Helpers
{
    // A RelayCommand whose work returns a task; the command awaits it.
    public class AsyncRelayCommand : RelayCommand
    {
        public AsyncRelayCommand(Func<object, Task> execute, Func<object, bool> canExecute = null)
            : base(execute == null ? null : (Action<object>)(async p => await execute(p)), canExecute)
        {
        }
    }
}
