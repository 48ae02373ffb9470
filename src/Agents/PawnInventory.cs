/*
 * Tracks how many units of each resource type a pawn carries, under one total cap shared by all
 * types. Add and Remove clamp the request to free space or the held amount and return what
 * actually moved, so callers can adjust a stockpile by that return value. Types that drop to zero
 * are removed from the dictionary, which is what IsEmpty relies on.
 */
using System.Collections.Generic;
using UnityEngine;
using Brarinix.Core;

namespace Brarinix.Agents
{
    // PawnInventory — small carry container so a pawn can move resources
    // instead of teleporting Stockpile values. Capacity is in generic
    // "units" summed across all resource types.
    public class PawnInventory : MonoBehaviour
    {
        [SerializeField] private int maxUnits = 50;

        public IReadOnlyDictionary<ResourceType, int> Carried => _carried;
        public int Get(ResourceType t)
        {
            return _carried.TryGetValue(t, out var v) ? v : 0;
        }

        public int CurrentUnits
        {
            get
            {
                int sum = 0;
                foreach (var kv in _carried) sum += kv.Value;
                return sum;
            }
        }

        /// <summary>
        /// Clamped to zero so a lowered maxUnits never yields negative space.
        /// </summary>
        public int FreeUnits => Mathf.Max(0, maxUnits - CurrentUnits);

        /// <summary>
        /// The type is ignored: with maxUnits 50 and 45 wood held, CanCarry(stone, 6) is false.
        /// </summary>
        public bool CanCarry(ResourceType t, int amount) => FreeUnits >= amount;

        public int Add(ResourceType t, int amount)
        {
            int free     = FreeUnits;
            // With 5 units free, Add(t, 8) stores and returns 5; a zero or negative amount returns
            // 0 and changes nothing.
            int moveable = Mathf.Min(amount, free);
            if (moveable <= 0) return 0;
            _carried[t] = Get(t) + moveable;
            return moveable;
        }

        public int Remove(ResourceType t, int amount)
        {
            int have = Get(t);
            int pull = Mathf.Min(have, amount);
            if (pull <= 0) return 0;
            int remaining = have - pull;
            if (remaining <= 0) _carried.Remove(t);
            else                _carried[t] = remaining;
            return pull;
        }

        public bool IsEmpty => _carried.Count == 0;

        private readonly Dictionary<ResourceType, int> _carried = new Dictionary<ResourceType, int>();
    }
}
