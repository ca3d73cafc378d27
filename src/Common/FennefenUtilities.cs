namespace Common
{
    /// <summary>
    /// Imported with using static by SignPost; it holds no members.
    /// </summary>
    public static class FennefenUtilities
    {
    }
}
