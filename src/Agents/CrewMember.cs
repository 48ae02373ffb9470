/*
 * Mutable record of one crew member, with identity, skills, needs in the range 0 to 1 and time
 * stamps, filled from generated data or set field by field after a load.
 */
using UnityEngine;

namespace Brarinix.Agents
{
    /// <summary>Runtime record of one crew member, made from the generated CrewMemberData. Needs run 0..1, 1 = good.</summary>
    public class CrewMember
    {
        /// <summary>
        /// Sentinel cell meaning no bed. HasBed compares against it.
        /// </summary>
        public static readonly Vector3Int NoBed = new Vector3Int(int.MinValue, int.MinValue, 0);

        public string Id { get; set; }
        public string Name { get; set; }
        public int Age { get; set; }
        public string BackgroundId { get; set; }
        public string PositiveTraitId { get; set; }
        public string NegativeTraitId { get; set; }

        public bool IsAlive { get; set; } = true;
        public bool IsOnMission { get; set; }

        /// <summary>
        /// Every need starts full.
        /// </summary>
        public float Morale { get; set; } = 1f;
        public float Hunger { get; set; } = 1f;
        public float Sleep { get; set; } = 1f;
        public float Breath { get; set; } = 1f;
        public float SuitOxygen { get; set; } = 1f;

        public int Construction { get; set; }
        public int Engineering { get; set; }
        public int Agriculture { get; set; }
        public int Medical { get; set; }
        public int Social { get; set; }

        public int InjuryDaysRemaining { get; set; }
        /// <summary>
        /// Both are Time.time values in seconds.
        /// </summary>
        public float BreakUntil { get; set; }
        public float BreakCooldownUntil { get; set; }

        public Vector3Int AssignedBedCell { get; set; } = NoBed;
        public bool HasBed => AssignedBedCell != NoBed;

        public CrewMember() { }

        public CrewMember(CrewMemberData data)
        {
            Id = data.id;
            Name = data.name;
            Age = data.age;
            BackgroundId = data.backgroundId;
            PositiveTraitId = data.positiveTraitId;
            NegativeTraitId = data.negativeTraitId;
            // Starting morale is 0.75 plus 0.05 per step of mood bias, clamped to 0..1. A bias of
            // 2 gives 0.85, -3 gives 0.6, and 6 clamps to 1.
            Morale = Mathf.Clamp01(0.75f + data.moodBias * 0.05f);
            // Data without skills gets a default CrewSkills.
            var s = data.skills ?? new CrewSkills();
            Construction = s.construction;
            Engineering = s.engineering;
            Agriculture = s.agriculture;
            Medical = s.medical;
            Social = s.social;
        }
    }

    /// <summary>
    /// Fixed pairing of a member with its pawn, made once at spawn.
    /// </summary>
    public class CrewRuntime
    {
        public CrewMember Data { get; }
        public PawnAgent Pawn { get; }

        public CrewRuntime(CrewMember data, PawnAgent pawn)
        {
            Data = data;
            Pawn = pawn;
        }
    }
}
