using System;

namespace Common {
    /// <summary>
    /// Runs every pair whose condition is true, in argument order. Unlike a switch, several actions
    /// can fire.
    /// </summary>
    internal class On {

        /// <summary>
        /// Accepts 1+ tuples of <see cref="bool"/> -- <see cref="Action"/> pairs. For each pair that has a true value, invokes the <see cref="Action"/>.
        /// Similar to Case statements in other languages.
        /// </summary>
        /// <param name="args"></param>
        public static void True(params (bool, Action)[] args) {
            foreach ((bool, Action) pair in args)
                if (pair.Item1)
                    pair.Item2();
        }
        /// <summary>
        /// Accepts 1+ tuples of <see cref="bool"/> -- <see cref="Func"/> pairs. For each pair that has a true value, invokes the <see cref="Action"/>.
        /// Similar to Case statements in other languages.
        /// </summary>
        /// <param name="args"></param>
        public static void True(params (Func<bool>, Action)[] args) {
            // Conditions are evaluated one at a time, just before their own action, so a later
            // condition sees the effects of earlier actions.
            foreach ((Func<bool>, Action) pair in args)
                if (pair.Item1())
                    pair.Item2();
        }
    }
}
