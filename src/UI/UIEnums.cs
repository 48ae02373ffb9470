namespace Brarinix.UI
{
    public enum OverlayMode
    {
        None,
        Rooms,
        Oxygen,
        Water,
        Waste,
        Power
    }

    // Order matches the dock's panels and the SetTab(int) buttons.
    public enum DockTab
    {
        Build,
        Orders,
        Zones,
        Missions,
        Overlays,
        Manage
    }
}
