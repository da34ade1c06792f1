using System;
using System.Collections.Generic;

namespace Studio.Search.Analytics;

/// <summary>Diff status of one run of words.</summary>
public enum DiffKind { Same, OnlyFirst, OnlySecond }

/// <summary>A maximal run of consecutive words sharing one kind, anchored at offsets in both
/// sequences so the UI can reconstruct aligned word positions.</summary>
public struct DiffRun
{
    public DiffKind Kind;
    public int FirstStart;
    public int SecondStart;
    public int Count;
}

/// <summary>
/// Myers greedy insert/delete edit distance over word-id sequences, plus an alignment diff
/// built on top of it. The diff anchors the shared prefix and suffix, then aligns only the
/// middle, so pages that are largely unchanged cost proportionally to how much actually changed.
/// </summary>
public static class WordDiff
{
    /// <summary>
    /// Middle keeps one V snapshot per step, so memory grows roughly with the square of this bound;
    /// past it the middle is reported as one OnlyFirst run followed by one OnlySecond run.
    /// </summary>
    private const int MaxSteps = 6000; // bound for the middle alignment; exceeding it falls back to a full rewrite

    /// <summary>
    /// Normalized similarity in [0,1] (1 = identical), bounded by <paramref name="minimum"/>:
    /// any pair that could not reach it is scored 0 without finishing, which is what the
    /// edge-construction threshold wants.
    /// </summary>
    public static double Similarity(ReadOnlySpan<uint> a, ReadOnlySpan<uint> b, double minimum = 0)
    {
        int total = a.Length + b.Length;
        if (total == 0) return 1.0;

        int prefix = 0;
        while (prefix < a.Length && prefix < b.Length && a[prefix] == b[prefix]) prefix++;
        int suffix = 0;
        while (suffix < a.Length - prefix && suffix < b.Length - prefix && a[a.Length - 1 - suffix] == b[b.Length - 1 - suffix]) suffix++;

        var ma = a.Slice(prefix, a.Length - suffix - prefix);
        var mb = b.Slice(prefix, b.Length - suffix - prefix);

        // Largest distance that still scores at least minimum; the epsilon keeps float error from
        // dropping a reachable bound. Example: total 20, minimum 0.75 gives limit 5.
        int limit = (int)Math.Floor((1.0 - minimum) * total + 1e-9);
        int d = EditDistance(ma, mb, limit);
        // Pairs that cannot reach minimum score 0, not their true similarity.
        if (d < 0) return 0;
        return 1.0 - (double)d / total;
    }

    /// <summary>Myers greedy insert/delete edit distance, capped at <paramref name="limit"/>;
    /// returns -1 if the distance would exceed it.</summary>
    private static int EditDistance(ReadOnlySpan<uint> a, ReadOnlySpan<uint> b, int limit)
    {
        int m = a.Length, n = b.Length;
        if (m == 0) return n <= limit ? n : -1;
        if (n == 0) return m <= limit ? m : -1;

        int kmax = Math.Min(m + n, limit);
        // Every path needs at least |m - n| one-sided steps, so a length gap beyond the cap can be
        // rejected before allocating V.
        if (Math.Abs(m - n) > kmax) return -1;

        // The offset keeps v[off + k - 1] and v[off + k + 1] in range for k from -kmax to kmax; V
        // starts all zero, which is the origin for d = 0.
        int off = kmax + 1;
        var v = new int[2 * kmax + 3];
        for (int d = 0; d <= kmax; d++)
        {
            for (int k = -d; k <= d; k += 2)
            {
                // Myers step: take the down move (a word only in b) from diagonal k+1 when it
                // reaches further, otherwise the right move (a word only in a) from k-1.
                int x = (k == -d || (k != d && v[off + k - 1] < v[off + k + 1])) ? v[off + k + 1] : v[off + k - 1] + 1;
                int y = x - k;
                while (x < m && y < n && a[x] == b[y]) { x++; y++; }
                v[off + k] = x;
                if (x >= m && y >= n) return d;
            }
        }
        return -1;
    }

    /// <summary>Alignment diff of two word-id sequences: maximal same/only-first/only-second runs
    /// in order, covering both sequences completely.</summary>
    public static List<DiffRun> Compare(uint[] a, uint[] b)
    {
        int m = a.Length, n = b.Length;
        var runs = new List<DiffRun>();

        int prefix = 0;
        while (prefix < m && prefix < n && a[prefix] == b[prefix]) prefix++;
        int suffix = 0;
        while (suffix < m - prefix && suffix < n - prefix && a[m - 1 - suffix] == b[n - 1 - suffix]) suffix++;

        if (prefix > 0) runs.Add(new DiffRun { Kind = DiffKind.Same, FirstStart = 0, SecondStart = 0, Count = prefix });

        int ia = prefix, ib = prefix;
        int ma = m - prefix - suffix, mb = n - prefix - suffix;
        if (ma > 0 || mb > 0)
        {
            if (ma == 0) runs.Add(new DiffRun { Kind = DiffKind.OnlySecond, FirstStart = ia, SecondStart = ib, Count = mb });
            else if (mb == 0) runs.Add(new DiffRun { Kind = DiffKind.OnlyFirst, FirstStart = ia, SecondStart = ib, Count = ma });
            else Middle(a.AsSpan(ia, ma), b.AsSpan(ib, mb), ia, ib, runs);
        }

        if (suffix > 0) runs.Add(new DiffRun { Kind = DiffKind.Same, FirstStart = m - suffix, SecondStart = n - suffix, Count = suffix });

        return Merge(runs);
    }

    private static void Middle(ReadOnlySpan<uint> a, ReadOnlySpan<uint> b, int ax, int by, List<DiffRun> runs)
    {
        int m = a.Length, n = b.Length;
        int kmax = Math.Min(m + n, MaxSteps);
        int off = kmax + 1;
        var v = new int[2 * kmax + 3];
        var trace = new List<int[]>();
        bool reached = false;

        for (int d = 0; d <= kmax && !reached; d++)
        {
            // Snapshot V as it was before step d, covering diagonals -d-1 to d+1, which the
            // backtrack reads to find each predecessor diagonal.
            var snap = new int[2 * d + 3];
            Array.Copy(v, off - d - 1, snap, 0, 2 * d + 3);
            trace.Add(snap);
            for (int k = -d; k <= d; k += 2)
            {
                int x = (k == -d || (k != d && v[off + k - 1] < v[off + k + 1])) ? v[off + k + 1] : v[off + k - 1] + 1;
                int y = x - k;
                while (x < m && y < n && a[x] == b[y]) { x++; y++; }
                v[off + k] = x;
                if (x >= m && y >= n) { reached = true; break; }
            }
        }

        if (!reached)
        {
            runs.Add(new DiffRun { Kind = DiffKind.OnlyFirst, FirstStart = ax, SecondStart = by, Count = m });
            // FirstStart sits past the removed block so the second-side run joins on at the end of
            // the first-side run.
            runs.Add(new DiffRun { Kind = DiffKind.OnlySecond, FirstStart = ax + m, SecondStart = by, Count = n });
            return;
        }

        var steps = new List<DiffRun>();
        int cx = m, cy = n;
        // Walk back from (m, n): each step emits its snake as a Same run, then one single-word
        // insert or delete; runs are collected in reverse and flipped afterwards.
        for (int d = trace.Count - 1; d > 0; d--)
        {
            var pv = trace[d]; int pd = d;
            // Maps diagonal kk to its index in snapshot d, whose origin is diagonal -d-1.
            int FV(int kk) => pv[kk + pd + 1];
            int k = cx - cy;
            // Repeats the forward rule on the stored snapshot so the backtrack picks the same move
            // the forward pass made.
            bool down = k == -d || (k != d && FV(k - 1) < FV(k + 1));
            int pk = down ? k + 1 : k - 1;
            int px = FV(pk), py = px - pk;
            int snakeStart = down ? px : px + 1;
            int snakeY = snakeStart - k;
            if (cx > snakeStart) steps.Add(new DiffRun { Kind = DiffKind.Same, FirstStart = ax + snakeStart, SecondStart = by + snakeY, Count = cx - snakeStart });
            if (down) steps.Add(new DiffRun { Kind = DiffKind.OnlySecond, FirstStart = ax + px, SecondStart = by + py, Count = 1 });
            else steps.Add(new DiffRun { Kind = DiffKind.OnlyFirst, FirstStart = ax + px, SecondStart = by + py, Count = 1 });
            cx = px; cy = py;
        }
        if (cx > 0) steps.Add(new DiffRun { Kind = DiffKind.Same, FirstStart = ax, SecondStart = by, Count = cx });
        steps.Reverse();
        runs.AddRange(steps);
    }

    /// <summary>Coalesce adjacent steps of the same kind that continue each other positionally
    /// (deletions continue on the first side, insertions on the second, matches on both).</summary>
    private static List<DiffRun> Merge(List<DiffRun> runs)
    {
        var merged = new List<DiffRun>(runs.Count);
        foreach (var r in runs)
        {
            // Drops empty runs, so empty inputs yield an empty list.
            if (r.Count <= 0) continue;
            if (merged.Count > 0)
            {
                var p = merged[^1];
                // Only-second runs continue on the second side alone, only-first runs on the first
                // side alone, and Same runs must continue on both.
                if (p.Kind == r.Kind
                    && (r.Kind == DiffKind.OnlySecond || p.FirstStart + p.Count == r.FirstStart)
                    && (r.Kind == DiffKind.OnlyFirst || p.SecondStart + p.Count == r.SecondStart))
                {
                    p.Count += r.Count;
                    merged[^1] = p;
                    continue;
                }
            }
            merged.Add(r);
        }
        return merged;
    }
}
