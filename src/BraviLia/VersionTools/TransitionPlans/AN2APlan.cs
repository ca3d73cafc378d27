/*
 * Renames the item type library property AlignmentName to Alignment when any item type still has
 * it. ExecutePlan gets the validator's result, asks the user first only when built with showPrompt
 * true, and then hands the result to the updater. The using block disposes the result, and with it
 * the library, afterwards.
 */
using BraviLia.VersionTools.Updaters;
using BraviLia.VersionTools.Validators;
using System;
using System.Windows;

namespace BraviLia.VersionTools.TransitionPlans
{
    public class AN2APlan : TransitionPlan
    {
        private readonly bool ShowPrompt;

        public AN2APlan(bool showPrompt = false)
        {
            this.ShowPrompt = showPrompt;
        }

        private bool UserWantsUpdate() =>
            MessageBox.Show("The property \"AlignmentName\" exists in the item type library and needs to be renamed to \"Alignment\" in order to continue.\n" +
            "Would you like the property to be renamed now?",
            string.Empty,
            MessageBoxButton.YesNo) == MessageBoxResult.Yes;

        public override void ExecutePlan()
        {
            try
            {
                using (AN2AValidator.Result result = AN2AValidator.ValidateAndGetResult())
                {
                    if (result.UpdateRequired && this.IsUpdateDesired())
                    {
                        AN2AUpdater.UpdateLibraryProperty(result);
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// With ShowPrompt false, no prompt is shown and the rename goes ahead.
        /// </summary>
        private bool IsUpdateDesired() => !this.ShowPrompt || this.UserWantsUpdate();
    }
}
