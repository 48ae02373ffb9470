/*
 * Lists the focus a mission can have, as stored on mission tasks.
 */
namespace Brarinix.Sim
{
    public enum MissionFocus
    {
        Industrial,
        Electronics,
        Bio,
        PersonnelExtraction,
        FuelRaid
    }
}
