using System;
using System.Collections.Generic;

namespace BrateNo
{
    /// <summary>
    /// The run's money: one currency, earned through named moments and repeatable
    /// catches, and spent by choice on upgrades.
    /// <para>Income is EARNED through named moments and SPENT by choice; nothing pays
    /// passively. Pure: no Unity, no I/O.</para>
    /// </summary>
    public sealed class CashLedger
    {
        /// <summary>
        /// Cash only changes through Award, Earn and Purchase, and no shown path takes it below
        /// zero.
        /// </summary>
        public long Cash { get; private set; }

        /// <summary>Lifetime totals, for the wallet line: EARNED and SPENT, never a net.</summary>
        public long Earned { get; private set; }

        public long Spent { get; private set; }

        /// <summary>
        /// Keys of moments already paid; a key is recorded only when its award actually pays.
        /// </summary>
        readonly HashSet<string> paid = new HashSet<string>();

        /// <summary>
        /// One-time award for a named moment, idempotent by key. Returns the amount
        /// paid now.
        /// </summary>
        public int Award(string key, int amount)
        {
            // A non-positive amount returns before the key is recorded, so the same key can still
            // pay later with a positive amount.
            if (amount <= 0 || !paid.Add(key))
            {
                return 0;
            }
            Cash += amount;
            Earned += amount;
            return amount;
        }

        /// <summary>Repeatable earnings (a caught root) — always to the ledger.</summary>
        public int Earn(int amount)
        {
            // Zero or negative earnings are ignored, so Earned never decreases.
            if (amount <= 0)
            {
                return 0;
            }
            Cash += amount;
            Earned += amount;
            return amount;
        }

        /// <summary>
        /// The one spend path. <paramref name="apply"/> does the upgrade and reports
        /// whether its gates allowed it; only a price in hand and a gate that passed
        /// move the ledger.
        /// </summary>
        public bool Purchase(int price, Func<bool> apply)
        {
            // A price equal to Cash is allowed and leaves Cash at zero; a zero price can succeed
            // without moving any total.
            if (price < 0 || price > Cash || apply == null)
            {
                return false;
            }
            // The gate runs before any charge, so a refused upgrade costs nothing; if the upgrade
            // applies, the charge follows with no further check.
            if (!apply())
            {
                return false;
            }
            Cash -= price;
            Spent += price;
            return true;
        }
    }
}
