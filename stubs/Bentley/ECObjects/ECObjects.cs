// Stand-in for the CAD host's API (ECObjects): the property-value, class and property interfaces item types expose.
namespace Bentley.ECObjects.Instance
{
    public interface IECPropertyValue
    {
        string AccessString { get; }
        string StringValue { get; set; }
        double DoubleValue { get; set; }
        bool IsNull { get; }
        void SetArrayIndex(int index);
    }
    public interface IECArrayValue
    {
        int Count { get; }
        void RemoveAt(int index);
    }
    public interface IECStructArrayValue
    {
        int Count { get; }
        void Add();
    }
}
namespace Bentley.ECObjects.Schema
{
    public interface IECProperty
    {
        bool IsReadOnly { get; set; }
    }
    public interface IECClass
    {
        IECProperty this[string name] { get; }
    }
}
namespace Bentley.ECObjects.UI
{
    public static class ECPropertyPane
    {
        public static void HideProperty(Bentley.ECObjects.Schema.IECProperty property)
        {
            // Only custom properties are hidden here. The library hides any property.
            if (property is Bentley.DgnPlatformNET.CustomProperty p) p.HostHidden = true;
        }
    }
}
namespace Bentley.ECObjects.Formatting { internal static class NamespaceMarker { } }
namespace Bentley.ECObjects.XML { internal static class NamespaceMarker { } }
