/*
 * Abstract base for upgrade steps; each subclass does all of its work in ExecutePlan.
 */
namespace BraviLia.VersionTools
{
    public abstract class TransitionPlan
    {
        public abstract void ExecutePlan();
    }
}
