/*
 * Holds one world pile of a single resource definition on a grid cell, and shows its amount on a
 * floating text label. Take and TakeReserved destroy the GameObject once the amount reaches zero.
 * OnDestroy then asks the scene's ResourceWorld to drop this pile from its cell index.
 * Reservations let a caller claim units with ReserveUpTo so that other searches see fewer
 * AvailableUnits, and later consume those units with TakeReserved or release them with Unreserve.
 */
using UnityEngine;

using TMPro;

namespace Brarinix.Core.Resources
{
    public class ResourceStack : MonoBehaviour
    {
        [SerializeField] private SpriteRenderer sr;

        [SerializeField] private TMPro.TextMeshPro amountText;

        [SerializeField] private Vector3 textLocalOffset = new Vector3(0f, 0.35f, 0f);

        public ResourceDefSO Def { get; private set; }
        public int Amount { get; private set; }
        public Vector3Int Cell { get; private set; }

        public void Initialise(ResourceDefSO def, int amount, Vector3Int cell)
        {
            Def = def;
            Amount = Mathf.Max(0, amount);
            Cell = cell;

            if (sr != null)
            {
                sr.sprite = (def != null) ? def.icon : null;
                sr.color = (def != null) ? def.tint : Color.white;
            }

            // The object name encodes the id and the current amount, and Take and Add rebuild it
            // whenever the amount changes.
            name = (def != null) ? $"Stack_{def.id}_{Amount}" : $"Stack_{Amount}";
            RefreshLabel();
        }

        private void Awake()
        {
            if (amountText != null)
                amountText.transform.localPosition = textLocalOffset;

            RefreshLabel();
        }

        public int Take(int amount)
        {
            // A request larger than the pile is cut to what is there. With Amount 10, Take(15)
            // returns 10 and destroys the pile.
            int take = Mathf.Clamp(amount, 0, Amount);
            Amount -= take;

            if (Amount <= 0)
                Destroy(gameObject);
            else
                name = $"Stack_{Def.id}_{Amount}";

            RefreshLabel();
            return take;
        }

        public int Add(int amount)
        {
            if (Def == null) return 0;

            int limit = Def.stackable ? Def.stackLimit : 1;
            // The space left is the limit minus the current amount. With a limit of 50 and an
            // Amount of 45, Add(10) accepts 5 and returns 5, leaving the caller to place the other
            // 5.
            int canAdd = Mathf.Clamp(amount, 0, limit - Amount);

            Amount += canAdd;
            name = $"Stack_{Def.id}_{Amount}";
            RefreshLabel();

            return canAdd;
        }

        private void OnDestroy()
        {
            // The stack holds no reference to its world, so it looks up the first ResourceWorld in
            // the scene when it is destroyed.
            var rw = Object.FindFirstObjectByType<ResourceWorld>();
            if (rw != null)
                rw.NotifyStackDestroyed(this);
        }

        public void SetAmount(int amount)
        {
            // Unlike Take, this does not destroy the pile at zero or rename it.
            Amount = Mathf.Max(0, amount);
            RefreshLabel();
        }

        private void RefreshLabel()
        {
            if (amountText == null) return;

            // An empty pile shows a blank label instead of "0".
            if (Amount <= 0)
            {
                amountText.text = "";
                return;
            }

            amountText.text = Amount.ToString();
        }
        // Reservation support so multiple NPCs don't grab the same units
        public int ReservedUnits { get; private set; }

        public int AvailableUnits => Mathf.Max(0, Amount - ReservedUnits);

        public int ReserveUpTo(int units)
        {
            // The grant never exceeds the unreserved units. With Amount 20 and 15 already
            // reserved, ReserveUpTo(10) grants 5.
            int grant = Mathf.Min(units, AvailableUnits);
            ReservedUnits += grant;
            return grant;
        }

        public void Unreserve(int units)
        {
            ReservedUnits = Mathf.Max(0, ReservedUnits - units);
        }

        public int TakeReserved(int units)
        {
            // This is capped by Amount rather than by the reservation, and the reservation shrinks
            // by the units actually taken, never going below zero.
            int take = Mathf.Min(units, Amount);
            Amount -= take;
            ReservedUnits = Mathf.Max(0, ReservedUnits - take);

            if (Amount <= 0)
            {
                // The method returns before refreshing the label, because the object is already
                // queued for destruction.
                Destroy(gameObject);
                return take;
            }

            RefreshLabel();
            return take;
        }
    }
}
