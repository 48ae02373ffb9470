namespace Brarinix.Grid
{
    /// <summary>A room: a 4-connected set of floor cells bounded by walls and doors.</summary>
    public class RoomData
    {
        public int Id;
        public int Volume;
        public float Oxygen;
        public int LeakEdges;

        public float OxygenPerTile => Volume > 0 ? Oxygen / Volume : 0f;
    }
}
