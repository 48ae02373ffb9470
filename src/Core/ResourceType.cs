/*
 * Names the resource kinds used as keys for materials and world stock.
 */
namespace Brarinix.Core
{
    public enum ResourceType
    {
        Alloys,
        Electronics,
        Substrate,
        Fuel,
        RawFood
    }
}
