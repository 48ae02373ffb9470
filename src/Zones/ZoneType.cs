namespace Brarinix.Zones
{
    // Bit index into a cell's zone mask; order matches SetActiveZone(int) buttons.
    public enum ZoneType
    {
        None,
        Cargo,
        RestrictedAccess,
        FoodStorage,
        Dormitory,
        DiningArea,
        WorkPriority,
        Clean,
        Muster
    }
}
