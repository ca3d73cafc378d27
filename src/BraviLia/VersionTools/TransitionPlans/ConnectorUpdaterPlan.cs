/*
 * Collects the connector items in the active model, sorts them by fault with ConnectorValidator,
 * and passes that result to ConnectorUpdater.Update in one call.
 */
using BraviLia.VersionTools.Updaters;
using BraviLia.VersionTools.Validators;

namespace BraviLia.VersionTools.TransitionPlans
{
    public class ConnectorUpdaterPlan : TransitionPlan
    {
        public override void ExecutePlan() =>
            ConnectorUpdater.Update(ConnectorValidator.ValidateAndGetResult(TalsaNex.FindConnectorItemTypeInActiveDgnModel()));
    }
}
