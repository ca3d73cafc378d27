/*
 * Reads a post element's Station item value and reports true when it has non-whitespace text; an
 * argument that is not an Element makes the cast throw.
 */
using Bentley.DgnPlatformNET.Elements;

namespace BraviLia
{
    public class PostHasStation : IPostHasStation
    {
        public PostHasStation() { }

        public bool PostHasStationItemTypeValue(object post)
        {
            PostItemType postItemType = new PostItemType((Element)post);
            return postItemType.Station.Trim().Length > 0;
        }
    }
}
