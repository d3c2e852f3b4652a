/*
 * Two modes for obtaining an instance: create a new one or reuse one.
 */
namespace TorviVia
{
    public enum InstanceMode
    {
        CreateNew,
        Reuse
    }
}
