using System;

namespace Target.AxUnit
{
    /**
     * Provides to have an action that fires only once.
     */
    internal class FireOnce
    {
        public static Action Action(Action action)
        {
            // The flag is captured by the closure, so each call to Action gets its own independent
            // flag.
            bool fired = false;

            return (() => {
                if(fired)
                    return;

                // Set before running the action, so a reentrant call from inside it does nothing,
                // and a throwing action is not retried.
                fired = true;
                action();
            });
        }
    }
}
