using Bentley.DgnPlatformNET;

namespace Utility
{
    public static class Parse
    {
        /// <summary>
        /// An element id written as a number; empty when the text is not one.
        /// </summary>
        public static Common.Optional<ElementId> ElementId(string text)
        {
            return long.TryParse(text, out long id) ? new Common.Optional<ElementId>((ElementId)id) : new Common.Optional<ElementId>();
        }
    }
}
