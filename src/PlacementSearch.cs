/*
 * Picks a sign position by testing fixed 10-unit grid offsets around an anchor, nearest first.
 * Select stops at the first offset whose probe is Unknown or Clear.
 */
namespace MerchantSignposts;

using System;
using System.Collections.Generic;

using UnityEngine;

internal static class PlacementSearch
{
    internal enum Probe
    {
        Rejected,
        Obstructed,
        Unknown,
        Clear,
    }

    internal enum Outcome
    {
        Placed,
        Pending,
        Omitted,
    }

    internal struct Result
    {
        internal Outcome Outcome;
        internal Vector3 Position;
    }

    internal static Result Select(Vector3 anchor, float radius,
        Func<Vector3, Probe> evaluate)
    {
        foreach (Vector3 offset in Offsets(radius, true))
        {
            Vector3 candidate = anchor + offset;
            Probe probe = evaluate(candidate);
            // An undecided nearer spot wins over any farther one, so the search waits instead of
            // skipping ahead.
            if (probe == Probe.Unknown)
                return new Result { Outcome = Outcome.Pending, Position = candidate };
            if (probe != Probe.Clear) continue;
            return new Result { Outcome = Outcome.Placed, Position = candidate };
        }
        // Also reached when the radius is invalid, since Offsets then returns nothing.
        return new Result { Outcome = Outcome.Omitted, Position = anchor };
    }

    /// <summary>
    /// Radii that are NaN, infinite, negative or above 50 give an empty list. Example: radius 15
    /// keeps the origin, four offsets at distance 10 and four diagonals at about 14.1 (200 ≤ 225),
    /// but not (20,0).
    /// </summary>
    internal static List<Vector3> Offsets(float radius, bool includeOrigin)
    {
        List<Vector3> offsets = new List<Vector3>();
        if (!FiniteNonNegative(radius) || radius > 50f) return offsets;
        if (includeOrigin) offsets.Add(Vector3.zero);
        for (int x = -50; x <= 50; x += 10)
        {
            for (int z = -50; z <= 50; z += 10)
            {
                if (x == 0 && z == 0) continue;
                if (x * x + z * z > radius * radius) continue;
                offsets.Add(new Vector3(x, 0f, z));
            }
        }
        // Origin first, then by distance; ties are broken by x and then by z, so the order is
        // deterministic.
        offsets.Sort((a, b) =>
        {
            if (a == Vector3.zero) return b == Vector3.zero ? 0 : -1;
            if (b == Vector3.zero) return 1;
            int squared = (a.x * a.x + a.z * a.z).CompareTo(b.x * b.x + b.z * b.z);
            if (squared != 0) return squared;
            int x = a.x.CompareTo(b.x);
            return x != 0 ? x : a.z.CompareTo(b.z);
        });
        return offsets;
    }

    private static bool FiniteNonNegative(float value) =>
        !float.IsNaN(value) && !float.IsInfinity(value) && value >= 0f;
}
