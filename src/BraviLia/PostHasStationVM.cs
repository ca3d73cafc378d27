/*
 * Passes a post to the given action and returns that action's yes-or-no answer.
 */
namespace BraviLia
{
    public class PostHasStationVM
    {
        public PostHasStationVM()
        {

        }

        public bool PostHasStation(IPostHasStation concreteAction, object post)
        {
           return concreteAction.PostHasStationItemTypeValue(post);
        }
    }
}
