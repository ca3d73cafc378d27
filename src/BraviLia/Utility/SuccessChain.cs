/*
 * Calls the predicates in order and returns false at the first false one without calling the rest;
 * with no predicates it returns true.
 */
using System;

namespace BraviLia.Utility
{
    public class SuccessChain
    {
        public static bool BreakOnFirst(params Func<bool>[] predicates)
        {
            foreach (var predicate in predicates)
            {
                if (!predicate()) return false;
            }

            return true;
        }
    }
}
