/*
 * Builds a pool of eight crew candidates from a seed and a reroll index. Every candidate is rolled
 * from one shared System.Random in a fixed order: tier, skill budget, template, skill allocation,
 * clamp, background bonus, clamp, traits, mood bias, then name, age and visual variant. Because
 * all draws consume the same stream, adding, removing or reordering any draw changes every later
 * candidate for the same seed. Ids come from a fresh Guid, so they differ between calls even when
 * the seed is the same. Once the pool is filled, the weakest candidate is replaced until minimum
 * skill counts are met or fifty attempts have been used.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

// ==========================
// RNG helpers + weighted picks
// ==========================
public static class RngExtensions
{
    /// <summary>
    /// Adding one to the bound makes the maximum reachable, so RangeInclusive(0, 15) can return 15.
    /// If maxInclusive is int.MaxValue, the bound wraps negative and Next throws.
    /// </summary>
    public static int RangeInclusive(this System.Random rng, int min, int maxInclusive)
    {
        // System.Random.Next returns [min, maxExclusive)
        return rng.Next(min, maxInclusive + 1);
    }

    /// <summary>
    /// NextDouble returns values in [0, 1), so the result can reach 0 but not 1 (apart from float
    /// rounding).
    /// </summary>
    public static float NextFloat01(this System.Random rng)
    {
        // 0.0 .. 1.0
        return (float)rng.NextDouble();
    }

    /// <summary>
    /// This is a cumulative-weight pick. The roll falls in [0, total), and the first item whose
    /// running sum reaches the roll wins. Example with weights 20, 20, 15: total is 55, and a roll
    /// of 30 passes 20, reaches 40 and returns the second item. A leading zero-weight item can
    /// still win when the roll is exactly 0.
    /// </summary>
    public static T PickWeighted<T>(this System.Random rng, (T item, float weight)[] items)
    {
        float total = 0f;
        for (int i = 0; i < items.Length; i++) total += items[i].weight;

        float roll = rng.NextFloat01() * total;
        float acc = 0f;
        for (int i = 0; i < items.Length; i++)
        {
            acc += items[i].weight;
            if (roll <= acc) return items[i].item;
        }

        // This line is reached only when float rounding leaves the running sum just under the
        // roll. An empty array throws here.
        return items[items.Length - 1].item;
    }
}

// ==========================
// Crew generator + viability guarantees
// ==========================
public static class CrewGenerator
{
    // Trait pools (IDs -> later mapped to JSON modifiers)
    private static readonly string[] PositiveTraits =
    {
        "industrious", "mechanically_inclined", "green_thumb", "steady_nerves",
        "well_rested", "lightfoot", "team_oriented", "frugal"
    };

    /// <summary>
    /// PickNegativeTrait compares against the literal ids "work_shy" and "glutton", so renaming
    /// either id here turns its check off.
    /// </summary>
    private static readonly string[] NegativeTraits =
    {
        "claustrophobic", "glutton", "hothead", "light_sleeper",
        "pyrophobic", "messy", "isolationist", "work_shy"
    };

    // Backgrounds (IDs + small skill bonuses)
    private static readonly BackgroundDef[] Backgrounds =
    {
        new BackgroundDef("orbital_welder",     "Orbital Welder",     con: +1, eng:  0, agr:  0, med:  0, soc: -1),
        new BackgroundDef("systems_technician", "Systems Technician", con:  0, eng: +1, agr: -1, med:  0, soc:  0),
        new BackgroundDef("hydro_apprentice",   "Hydro Apprentice",   con: -1, eng:  0, agr: +1, med:  0, soc:  0),
        new BackgroundDef("emergency_medic",    "Emergency Medic",    con: -1, eng:  0, agr:  0, med: +1, soc:  0),
        new BackgroundDef("logistics_clerk",    "Logistics Clerk",    con:  0, eng:  0, agr: -1, med: -1, soc: +1),
        new BackgroundDef("dockworker",         "Dockworker",         con: +1, eng:  0, agr:  0, med: -1, soc:  0),
        new BackgroundDef("riot_responder",     "Riot Responder",     con:  0, eng: -1, agr:  0, med:  0, soc: +1),
        new BackgroundDef("factory_qa",         "Factory QA",         con:  0, eng: +1, agr:  0, med:  0, soc: -1),
        new BackgroundDef("community_volunteer","Community Volunteer",con: -1, eng:  0, agr:  0, med:  0, soc: +1),
        new BackgroundDef("private_contractor", "Private Contractor", con: +1, eng:  0, agr:  0, med:  0, soc: -1, moodBias: +2), // rare wildcard
    };

    /// <summary>
    /// Each row is added to the skills unchanged by ApplyBackground. A positive field doubles the
    /// background's pick weight for the matching template. Only private_contractor sets moodBias
    /// (+2), which shifts RollMoodBias before its clamp.
    /// </summary>
    private struct BackgroundDef
    {
        public readonly string id;
        public readonly string displayName;

        // bonus (+/-), applied to a small handful of skills
        public readonly int con, eng, agr, med, soc;

        // optional “vibe bias”
        public readonly int moodBias;

        public BackgroundDef(string id, string displayName,
            int con, int eng, int agr, int med, int soc,
            int moodBias = 0)
        {
            this.id = id;
            this.displayName = displayName;
            this.con = con;
            this.eng = eng;
            this.agr = agr;
            this.med = med;
            this.soc = soc;
            this.moodBias = moodBias;
        }
    }

    /// <summary>
    /// RollTier picks these with probabilities of 15%, 55%, 25% and 5%, in declaration order.
    /// </summary>
    private enum CrewTier { HighSpecialist, Competent, Rough, Wildcard }

    private enum SkillTemplate { Builder, Engineer, Grower, Medic, Officer, Generalist, LopsidedWildcard }

    // Name pools
    private static readonly string[] FirstNames =
{
    "Aria","Marek","Leila","Jonah","Iris","Tomasz","Sana","Rafael","Mina","Elian",
    "Noor","Darius","Yara","Caleb","Anika","Hiro","Zara","Matteo","Aisha","Luca",
    "Elena","Kian","Sofia","Jasper","Amara","Theo","Nadia","Isaac","Freya","Omar",
    "Maya","Adrian","Samira","Victor","Chloe","Rami","Ines","Daniel","Lina","Sebastian",
    "Tariq","Helena","Marcus","Avery","Rowan","Kaia","Emil","Niko","Selene","Cassian",
    "Lyra","Arjun","Mei","Zane","Isla","Elias","Rhea","Malik","Talia", "Corin", "Balasana", 
    "Rocky", "Cassius", "Chronicler", "Harmony", "Jalen", "Linnaeas", "Liturgist", 
    "Morwenna", "Omkara", "Sunny", "Sacristan", "Scrat", "Sophie", "Staccato", 
    "Thaddeus", "Adamant", "Tiberius", "Trinket", "Warren", "Z'ryx"
};

    private static readonly string[] LastNames =
    {
    // Core originals
    "Solano","Volkov","Haddad","Mercer","Okonkwo","Zielinski","Iqbal","Duarte","Park","Kovács",
    "Rahman","Hale","Benitez","Morrow","Svensson","Tanaka","Al-Sayed","Rinaldi","Ndlovu","Petrovic",
    "Moreau","O’Connell","Alvarez","Nguyen","Diallo","Laurent","Farouk","Mbaye","Lindholm","Castillo",
    "Rousseau","Novak","Khan","Ionescu","Bennett","Carvalho","Okafor","Sato","Weiss","El-Amin",
    "Bakker","Silva","Chen","Kaur","Hernandez","Jensen","Costa","Dubois","Kowalski","Popescu",
    "Andersson","Patel","Garcia","Yamamoto","Fischer","Santos","Kim","Murphy","Ivanov","Rahimi",

    // Monikers / distinctive surnames from the new pool
    "Trashpaw",
    "Invictus",
    "Nadprana",
    "Hale",
    "Savasana",
    "Cassia",
    "Curiosity",
    "Verdant",
    "Vrkasana",
    "Gertrude",
    "Calm",
    "Krieg",
    "Frenetic",
};
    // Difficulty knobs
    private const int MinSkill = 0;
    /// <summary>
    /// This cap is applied after the background bonus, so no starting skill exceeds 8, even though
    /// CrewSkills allows 0 to 10. The viability thresholds of 5 and 4 lie below this cap.
    /// </summary>
    private const int MaxSkillStart = 8; // keeps start pool “hireable”, not god-tier

    // ---- PUBLIC API ----
    public static List<CrewMemberData> GenerateStartPool(int seed, int rerollIndex)
    {
        // Each reroll shifts the seed by 9973, so rerolls 0, 1 and 2 use seeds s, s+9973 and
        // s+19946. In unchecked arithmetic, large sums wrap silently.
        var rng = new System.Random(seed + rerollIndex * 9973);

        // The pool size is fixed at eight, and SatisfiesConstraints counts over this whole list.
        var pool = new List<CrewMemberData>(8);
        while (pool.Count < 8)
        {
            pool.Add(GenerateCandidate(rng));
        }

        // Replacement candidates draw from the same rng, continuing the stream right after the
        // eighth candidate.
        EnsureViabilityConstraints(pool, rng);

        return pool;
    }

    // Generates a single candidate (used for both pool gen & re-rolls)
    private static CrewMemberData GenerateCandidate(System.Random rng)
    {
        // The order of these calls is part of the seed's output. Tier feeds both budget and
        // template, and template feeds the skill sinks and the background weights.
        var tier = RollTier(rng);
        int skillBudget = RollSkillBudget(tier, rng);
        var template = RollTemplate(tier, rng);

        var skills = AllocateSkills(skillBudget, template, rng);

        // Clamp early so background bonuses can’t create broken numbers
        ClampSkills(skills, MinSkill, MaxSkillStart);

        // Background: nudge some skills
        var bg = PickBackgroundWeighted(template, rng);
        // Background deltas are -1, 0 or +1, so after the first clamp a skill can briefly be 9 or
        // -1 here.
        ApplyBackground(skills, bg);

        // The final clamp to 0..8 removes that overshoot. Traits and viability checks see only
        // these clamped values.
        ClampSkills(skills, MinSkill, MaxSkillStart);

        // Traits (content IDs first, modifiers later via JSON)
        string pos = PickPositiveTrait(skills, bg, tier, rng);
        string neg = PickNegativeTrait(skills, bg, tier, rng, pos);

        // Morale bias: background has slight influence
        int moodBias = RollMoodBias(bg, pos, neg, rng);

        // The substring keeps "crew_" plus the first 7 hex digits of a new Guid, giving 12
        // characters. These ids are not reproduced by the seed.
        return new CrewMemberData
        {
            id = $"crew_{Guid.NewGuid():N}".Substring(0, 12),
            name = GenerateName(rng),
            age = rng.RangeInclusive(20, 55),
            skills = skills,
            positiveTraitId = pos,
            negativeTraitId = neg,
            backgroundId = bg.id,
            moodBias = moodBias,
            visualVariantId = GenerateVisualVariantId(rng)
        };
    }

    /// <summary>
    /// For example, r = 0.80 fails the first two tests and returns Rough.
    /// </summary>
    private static CrewTier RollTier(System.Random rng)
    {
        float r = rng.NextFloat01();
        if (r < 0.15f) return CrewTier.HighSpecialist;
        if (r < 0.70f) return CrewTier.Competent;
        if (r < 0.95f) return CrewTier.Rough;
        return CrewTier.Wildcard; // 5%
    }

    /// <summary>
    /// Budgets overlap between tiers (a Wildcard can roll 14 to 24). The default branch is reached
    /// only for values outside the four enum members.
    /// </summary>
    private static int RollSkillBudget(CrewTier tier, System.Random rng)
    {
        // "0-40 total" but starting candidates shouldn't be trivial
        switch (tier)
        {
            case CrewTier.HighSpecialist:
                return rng.RangeInclusive(22, 28); // total ~0-40 but starts low-ish
            case CrewTier.Competent:
                return rng.RangeInclusive(16, 22);
            case CrewTier.Rough:
                return rng.RangeInclusive(10, 16);
            case CrewTier.Wildcard:
                return rng.RangeInclusive(14, 24); // can jump higher, but not always
            default:
                return rng.RangeInclusive(16, 22);
        }
    }

    /// <summary>
    /// Both weight tables sum to 100, so each weight reads directly as a percent. Only the Wildcard
    /// tier changes the odds, and all other tiers share the base table.
    /// </summary>
    private static SkillTemplate RollTemplate(CrewTier tier, System.Random rng)
    {
        // Template weights influenced by tier
        var baseWeights = new (SkillTemplate, float)[]
        {
            (SkillTemplate.Builder,    20),
            (SkillTemplate.Engineer,   20),
            (SkillTemplate.Grower,     15),
            (SkillTemplate.Medic,      10),
            (SkillTemplate.Officer,    10),
            (SkillTemplate.Generalist, 20),
            (SkillTemplate.LopsidedWildcard, 5),
        };

        if (tier == CrewTier.Wildcard)
        {
            // Wildcards strongly prefer spiky builds
            var w = new (SkillTemplate, float)[]
            {
                (SkillTemplate.LopsidedWildcard, 55),
                (SkillTemplate.Generalist, 10),
                (SkillTemplate.Builder, 10),
                (SkillTemplate.Engineer, 10),
                (SkillTemplate.Grower, 7),
                (SkillTemplate.Medic, 4),
                (SkillTemplate.Officer, 4),
            };
            return rng.PickWeighted(w);
        }

        return rng.PickWeighted(baseWeights);
    }

    /// <summary>
    /// Worked example: budget 20 with both floats at 0.5 gives primary 20×0.40 = 8 and secondary
    /// 20×0.25 = 5. That leaves 7 points, spread in chunks of 1 to 3 over the three weak skills.
    /// </summary>
    private static CrewSkills AllocateSkills(int budget, SkillTemplate template, System.Random rng)
    {
        var s = new CrewSkills();

        // Template biases define “primary/secondary/weak” sinks
        var (primarySink, secondarySink, weakSinks) = GetSkillSinks(s, template);

        // Two-thirds + one-third allocation idea, but packaged for template control
        // primary gets 35–45% of budget, secondary gets 20–30%, rest distributed randomly-ish
        int primary = Mathf.RoundToInt(budget * Mathf.Lerp(0.35f, 0.45f, rng.NextFloat01()));
        int secondary = Mathf.RoundToInt(budget * Mathf.Lerp(0.20f, 0.30f, rng.NextFloat01()));

        // Primary plus secondary is at most about 75% of the budget, so this only guards against
        // rounding.
        int remaining = Mathf.Max(0, budget - primary - secondary);

        // The sinks are closures that write into s, so these calls fill the returned skills.
        primarySink(primary);
        secondarySink(secondary);

        // Distribute remaining into the weak pool in small chunks
        while (remaining > 0)
        {
            // Capping the chunk at remaining makes the total allocated equal the budget exactly.
            // The 1..3 draw is consumed even when remaining is 1.
            int chunk = Mathf.Min(remaining, rng.RangeInclusive(1, 3));
            remaining -= chunk;

            // Each chunk goes to one weak skill picked uniformly, so one skill may get most of the
            // leftover points.
            var bucket = weakSinks[rng.RangeInclusive(0, weakSinks.Count - 1)];
            bucket(chunk);
        }

        // Wildcard-only: chance to exaggerate a spike skill afterwards (adds extremes)
        if (template == SkillTemplate.LopsidedWildcard)
        {
            // Index order matches AddToSkillIndex: 0 construction, 1 engineering, 2 agriculture, 3
            // medical, 4 social.
            int spikeIndex = rng.RangeInclusive(0, 4);
            int spikeBonus = rng.RangeInclusive(2, 5);
            AddToSkillIndex(s, spikeIndex, spikeBonus);

            // Also pluck a sibling down a bit
            for (int i = 0; i < 2; i++)
            {
                // Either penalty can land on the spiked skill itself, or push a skill below zero.
                // Negatives are removed by the clamp below.
                AddToSkillIndex(s, rng.RangeInclusive(0, 4), -rng.RangeInclusive(1, 2));
            }
        }

        // At this point the clamp only lifts negatives to 0. The cap of 8 is applied in
        // GenerateCandidate.
        ClampSkills(s, 0, 99); // clamp before modifiers apply; later you’ll clamp again
        return s;
    }

    /// <summary>
    /// Generalist, LopsidedWildcard and the default branch all use the Builder split here:
    /// construction first, engineering second. They differ from Builder only through the
    /// LopsidedWildcard spike and through background weighting.
    /// </summary>
    private static (System.Action<int> primary, System.Action<int> secondary, List<System.Action<int>> rest)
        GetSkillSinks(CrewSkills s, SkillTemplate template)
    {
        // Return a set of ways to add points to skills.
        // Primary/secondary are explicit “this person is defined by X”.
        System.Action<int> addCon = v => s.construction += v;
        System.Action<int> addEng = v => s.engineering  += v;
        System.Action<int> addAgr = v => s.agriculture  += v;
        System.Action<int> addMed = v => s.medical      += v;
        System.Action<int> addSoc = v => s.social       += v;

        switch (template)
        {
            case SkillTemplate.Builder:    return (addCon, addEng, new List<System.Action<int>>{addAgr, addMed, addSoc});
            case SkillTemplate.Engineer:   return (addEng, addCon, new List<System.Action<int>>{addAgr, addMed, addSoc});
            case SkillTemplate.Grower:     return (addAgr, addSoc, new List<System.Action<int>>{addCon, addEng, addMed});
            case SkillTemplate.Medic:      return (addMed, addSoc, new List<System.Action<int>>{addCon, addEng, addAgr});
            case SkillTemplate.Officer:    return (addSoc, addCon, new List<System.Action<int>>{addEng, addAgr, addMed});
            case SkillTemplate.Generalist: return (addCon, addEng, new List<System.Action<int>>{addAgr, addMed, addSoc});
            case SkillTemplate.LopsidedWildcard:
                return (addCon, addEng, new List<System.Action<int>>{addAgr, addMed, addSoc});
            default:
                return (addCon, addEng, new List<System.Action<int>>{addAgr, addMed, addSoc});
        }
    }

    /// <summary>
    /// An index outside 0..4 matches no case and leaves the skills unchanged.
    /// </summary>
    private static void AddToSkillIndex(CrewSkills s, int idx, int delta)
    {
        switch (idx)
        {
            case 0: s.construction += delta; break;
            case 1: s.engineering  += delta; break;
            case 2: s.agriculture  += delta; break;
            case 3: s.medical      += delta; break;
            case 4: s.social       += delta; break;
        }
    }

    private static void ClampSkills(CrewSkills s, int min, int max)
    {
        s.construction = Mathf.Clamp(s.construction, min, max);
        s.engineering  = Mathf.Clamp(s.engineering,  min, max);
        s.agriculture  = Mathf.Clamp(s.agriculture,  min, max);
        s.medical      = Mathf.Clamp(s.medical,      min, max);
        s.social       = Mathf.Clamp(s.social,       min, max);
    }

    /// <summary>
    /// Worked example for Builder: orbital_welder, dockworker and private_contractor have con &gt;
    /// 0 and get weight 2, while the other seven get 1. That is 13 in total, so each of the three
    /// has a 2/13 chance. Generalist and LopsidedWildcard weight all ten equally, at 10% each.
    /// </summary>
    private static BackgroundDef PickBackgroundWeighted(SkillTemplate template, System.Random rng)
    {
        // Slight synergy bias (Builder leans welder/dockworker, Medic leans medic, etc.)
        var weighted = new List<(BackgroundDef, float)>();
        foreach (var bg in Backgrounds)
        {
            float w = 1f;

            // tiny synergy nudges
            switch (template)
            {
                case SkillTemplate.Builder:
                    w *= (bg.con > 0 ? 2.0f : 1.0f);
                    break;
                case SkillTemplate.Engineer:
                    w *= (bg.eng > 0 ? 2.0f : 1.0f);
                    break;
                case SkillTemplate.Grower:
                    w *= (bg.agr > 0 ? 2.0f : 1.0f);
                    break;
                case SkillTemplate.Medic:
                    w *= (bg.med > 0 ? 2.0f : 1.0f);
                    break;
                case SkillTemplate.Officer:
                    w *= (bg.soc > 0 ? 2.0f : 1.0f);
                    break;
            }

            weighted.Add((bg, w));
        }

        return rng.PickWeighted(weighted.ToArray());
    }

    private static void ApplyBackground(CrewSkills s, BackgroundDef bg)
    {
        s.construction += bg.con;
        s.engineering  += bg.eng;
        s.agriculture  += bg.agr;
        s.medical      += bg.med;
        s.social       += bg.soc;
    }

    /// <summary>
    /// The choice is uniform over the eight positive ids.
    /// </summary>
    private static string PickPositiveTrait(CrewSkills skills, BackgroundDef bg, CrewTier tier, System.Random rng)
    {
        return PositiveTraits[rng.RangeInclusive(0, PositiveTraits.Length - 1)];
    }

    /// <summary>
    /// The negative trait is drawn up to 12 times. For every tier except Wildcard, a draw of
    /// work_shy is rejected when construction is 7 or 8, and glutton when agriculture is 7 or 8.
    /// </summary>
    private static string PickNegativeTrait(CrewSkills skills, BackgroundDef bg, CrewTier tier, System.Random rng, string posTrait)
    {
        // Small anti-weirdness checks
        for (int i = 0; i < 12; i++)
        {
            string neg = NegativeTraits[rng.RangeInclusive(0, NegativeTraits.Length - 1)];

            // Don't let “perfect worker” tanks happen unless it's the wildcard tier
            if (tier != CrewTier.Wildcard)
            {
                if (skills.construction > 6 && neg == "work_shy") continue;
                if (skills.agriculture > 6 && neg == "glutton") continue;
            }

            return neg;
        }

        // After 12 rejected draws, one more draw is taken without the checks, so a rejected
        // pairing can still appear.
        return NegativeTraits[rng.RangeInclusive(0, NegativeTraits.Length - 1)];
    }

    /// <summary>
    /// The jitter of -5..5 is added before the clamp. With private_contractor (+2), jitters of 3, 4
    /// and 5 all end at 5, so that background ranges from -3 to 5, with 5 most likely.
    /// </summary>
    private static int RollMoodBias(BackgroundDef bg, string posTrait, string negTrait, System.Random rng)
    {
        // Random jitter then background bias
        int j = rng.RangeInclusive(-5, 5);
        return Mathf.Clamp(j + bg.moodBias, -5, 5);
    }

    private static string GenerateName(System.Random rng)
    {
        // The first name is drawn before the last name. "Hale" appears twice in LastNames, so it
        // is twice as likely as any other surname.
        return $"{FirstNames[rng.RangeInclusive(0, FirstNames.Length - 1)]} {LastNames[rng.RangeInclusive(0, LastNames.Length - 1)]}";
    }

    private static string GenerateVisualVariantId(System.Random rng)
    {
        // This yields one of 16 ids, "v00" to "v15", zero-padded to two digits.
        int id = rng.RangeInclusive(0, 15);
        return $"v{id:00}";
    }

    // ---- Viability guarantees ----
    private static void EnsureViabilityConstraints(List<CrewMemberData> candidates, System.Random rng)
    {
        // Hard constraints we care about:
        // - 2+ strong construction
        // - 1+ strong engineering
        // - 1+ strong agriculture
        // - 1+ person not a social liability
        //
        // If the random pool fails, replace weakest candidates until it passes (up to 50 attempts).

        for (int attempt = 0; attempt < 50; attempt++)
        {
            // The pool is checked before each replacement. The result of the 50th replacement is
            // never checked, so the pool can come back without meeting the constraints.
            if (SatisfiesConstraints(candidates)) return;

            // Replace the worst-by-total-skills with a new candidate
            int replaceIdx = FindReplaceCandidateIndex(candidates);
            // A fresh roll can be weaker still, in which case the same slot is picked again on the
            // next attempt.
            candidates[replaceIdx] = GenerateCandidate(rng);
        }
    }

    /// <summary>
    /// Each member is counted per skill separately. For example, one person with construction 6 and
    /// agriculture 5 adds to both counts.
    /// </summary>
    private static bool SatisfiesConstraints(List<CrewMemberData> c)
    {
        int con = 0, eng = 0, agr = 0, soc = 0;

        for (int i = 0; i < c.Count; i++)
        {
            if (c[i].skills.construction >= 5) con++;
            if (c[i].skills.engineering  >= 5) eng++;
            if (c[i].skills.agriculture  >= 5) agr++;
            if (c[i].skills.social       >= 4) soc++;
        }

        return con >= 2 && eng >= 1 && agr >= 1 && soc >= 1;
    }

    /// <summary>
    /// The score is the sum of all five skills. It ignores which constraint is failing, so the only
    /// strong grower can be replaced if their total is lowest. Because the comparison is strict, a
    /// tie keeps the earliest index.
    /// </summary>
    private static int FindReplaceCandidateIndex(List<CrewMemberData> candidates)
    {
        int worstIdx = 0;
        int worstScore = int.MaxValue;

        for (int i = 0; i < candidates.Count; i++)
        {
            int score =
                candidates[i].skills.construction +
                candidates[i].skills.engineering +
                candidates[i].skills.agriculture +
                candidates[i].skills.medical +
                candidates[i].skills.social;

            if (score < worstScore)
            {
                worstScore = score;
                worstIdx = i;
            }
        }

        return worstIdx;
    }
}
