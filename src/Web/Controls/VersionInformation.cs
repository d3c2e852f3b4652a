/*
 * Selects one of two assembly version attributes: the assembly version or the assembly file
 * version.
 */
namespace TorviVia.Web.Controls
{
    public enum VersionInformation
    {
        AssemblyVersion,
        AssemblyFileVersion
    }
}
