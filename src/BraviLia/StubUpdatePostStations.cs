/*
 * Reports every post as having a station without inspecting it.
 */
namespace BraviLia
{
    public class StubUpdatePostStations : IPostHasStation
    {
        public StubUpdatePostStations() { }

        public bool PostHasStationItemTypeValue(object post)
        {
            return true;
        }
    }
}
