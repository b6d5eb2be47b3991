/*
 * Holds an exit action that is set after construction. Exit runs that action and throws if it has
 * not been set yet, so SetExitAction must be called first.
 */
using System;

namespace Galroza.Services
{
    public class ExitWrapper
    {
        private Action _exitAction;

        public void SetExitAction(Action exitAction)
        {
            _exitAction = exitAction;
        }

        public void Exit()
        {
            if (_exitAction == null)
            {
                throw new Exception("Exiting before exit action was set!");
            }

            _exitAction.Invoke();
        }
    }
}
