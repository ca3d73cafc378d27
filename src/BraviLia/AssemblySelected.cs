/*
 * Callback signature for passing the name of a chosen assembly.
 */
namespace BraviLia {
    public delegate void AssemblySelected(string assemblyName);
}
