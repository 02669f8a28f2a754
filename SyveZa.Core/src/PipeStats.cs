/*
 * Counts unknown events keyed by a type string, plus invalid, oversize and early events as plain
 * totals. One lock guards every read and write, so threads can share an instance.
 */
using System;
using System.Collections.Generic;

namespace SyveZa.Core
{
    public sealed class PipeStats
    {
        private readonly object gate = new object();
        private readonly Dictionary<string, long> unknown = new Dictionary<string, long>(StringComparer.Ordinal);
        private long invalid;
        private long oversize;
        private long early;

        public IReadOnlyDictionary<string, long> UnknownByType()
        {
            lock (gate)
            {
                // Returns a copy taken under the lock, so callers can enumerate it while counting
                // goes on.
                return new Dictionary<string, long>(unknown, StringComparer.Ordinal);
            }
        }

        public long UnknownTotal
        {
            get
            {
                lock (gate)
                {
                    // Sums over all types on each read; with counts a=3 and b=2 it returns 5.
                    long total = 0;
                    foreach (var value in unknown.Values)
                    {
                        total += value;
                    }

                    return total;
                }
            }
        }

        public long Invalid
        {
            get { lock (gate) { return invalid; } }
        }

        public long Oversize
        {
            get { lock (gate) { return oversize; } }
        }

        public long Early
        {
            get { lock (gate) { return early; } }
        }

        public void CountUnknown(string sanitizedType)
        {
            // Rejected up front because a Dictionary cannot hold a null key.
            ArgumentNullException.ThrowIfNull(sanitizedType);
            lock (gate)
            {
                // A missing key leaves current at 0, so the first count for a type stores 1.
                unknown.TryGetValue(sanitizedType, out var current);
                unknown[sanitizedType] = current + 1;
            }
        }

        public void CountInvalid()
        {
            lock (gate)
            {
                invalid++;
            }
        }

        public void CountOversize()
        {
            lock (gate)
            {
                oversize++;
            }
        }

        public void CountEarly()
        {
            lock (gate)
            {
                early++;
            }
        }
    }
}
