/*
 * Enums for the build system: item categories, what a placement targets, utility network kinds,
 * build versus deconstruct, and quarter-turn rotations.
 */
namespace Brarinix.Build
{
    public enum BuildCategory
    {
        Structure,
        Power,
        LifeSupport,
        Crew,
        Storage,
        CoreSystems
    }

    public enum BuildPlacementKind
    {
        Cell,
        Object,
        Utility
    }

    public enum UtilityType
    {
        None,
        Power,
        Water,
        Waste
    }

    public enum BuildMode
    {
        Build,
        Deconstruct
    }

    public enum Rotation4
    {
        R0,
        R90,
        R180,
        R270
    }
}
