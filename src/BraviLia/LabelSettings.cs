namespace BraviLia
{
    /// <summary>
    /// The label settings the add-in keeps (TalsaNex.labelSettings); nothing reads a member yet.
    /// </summary>
    public class LabelSettings
    {
    }
}
