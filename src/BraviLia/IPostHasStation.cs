/*
 * Contract for testing whether a post object carries a station item-type value.
 */
namespace BraviLia
{
    public interface IPostHasStation
    {
        bool PostHasStationItemTypeValue(object post);
    }
}
