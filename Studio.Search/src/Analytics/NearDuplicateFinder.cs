using System.Numerics;
using System.Runtime.CompilerServices;

namespace Studio.Search.Analytics;

/// <summary>Groups documents whose extracted text says the same thing.</summary>
/// <remarks>
/// 128 slots keep the standard error of the estimate under four percentage points
/// at 0.85.
/// </remarks>
public static class NearDuplicateFinder
{
	/// <summary>Slots in a signature.</summary>
	public const int Bins = 128;

	/// <summary>
	/// The pairwise comparison reads at most this many words from each side.
	/// </summary>
	public const int MaxCompareWords = 20_000;

	/// <summary>Computes the sketch of one document's token stream.</summary>
	/// <remarks>
	/// <para>Shingles of three words, so shared vocabulary alone does not make two texts alike.</para>
	/// <para>
	/// The <c>Mix</c> runs once per shingle, not once per slot; <see cref="Densify"/>
	/// fills the slots no shingle reached.
	/// </para>
	/// </remarks>
	public static NearDupeSignature Sign(ReadOnlySpan<uint> words)
	{
		// Every slot starts at uint.MaxValue, which doubles as the "empty" marker; Put only ever
		// lowers a slot, so a slot still at MaxValue was never reached.
		var d = new uint[Bins];
		d.AsSpan().Fill(uint.MaxValue);
		if (words.Length == 0)
		{
			// An empty stream yields Words = 0 and an all-empty sketch, which Group always drops
			// by its minWords filter when minWords is above zero.
			return new NearDupeSignature(0, d);
		}

		// One or two words cannot form a three-word shingle, so each word is hashed alone instead
		// of leaving the sketch empty.
		if (words.Length < 3)
		{
			for (var i = 0; i < words.Length; i++)
			{
				Put(d, Mix(words[i]));
			}
		}
		else
		{
			for (var i = 0; i + 2 < words.Length; i++)
				Put(d, Mix(((ulong)words[i] << 32 | words[i + 1]) ^ words[i + 2] * 11400714819323198485UL));
		}

		Densify(d);
		return new NearDupeSignature(words.Length, d);

		static void Put(uint[] mins, ulong h)
		{
			// Bins is 128, so seven bits cover every slot; changing Bins without changing this
			// shift would index outside the array.
			var j = (int)(h >> 57); // the top seven bits pick the slot
			var v = (uint)h;
			if (v < mins[j])
			{
				mins[j] = v;
			}
		}
	}

	/// <summary>
	/// Shrivastava's walk: each empty bin borrows from the first occupied bin after
	/// it, offset by the distance walked.
	/// </summary>
	private static void Densify(uint[] mins)
	{
		// With every slot empty there is no occupied bin to borrow from, and the walk below would
		// find nothing.
		if (Array.FindIndex(mins, static v => v != uint.MaxValue) < 0)
		{
			return; // nothing occupied, nothing to borrow from
		}

		// Copied only once an empty bin is found, so a full signature skips the clone.
		uint[]? source = null;
		for (var bin = 0; bin < Bins; bin++)
		{
			if (mins[bin] != uint.MaxValue)
			{
				continue;
			}

			// The walk reads from the clone so a bin filled earlier in this pass is never borrowed
			// again; borrowing from mins would chain offsets.
			source ??= (uint[])mins.Clone();
			for (var step = 1; step < Bins; step++)
			{
				var j = (bin + step) % Bins;
				if (source[j] != uint.MaxValue)
				{
					// The offset grows with the distance walked, so two empty bins borrowing from
					// the same source still get different values; the addition wraps on overflow.
					mins[bin] = source[j] + (uint)step * 2654435761U;
					break;
				}
			}
		}
	}

	/// <summary>
	/// MurmurHash3's 64-bit finalizer: a bijection, so two distinct shingles never
	/// collide on the full hash.
	/// </summary>
	private static ulong Mix(ulong x)
	{
		x ^= x >> 33;
		x *= 0xFF51AFD7ED558CCDUL;
		x ^= x >> 33;
		x *= 0xC4CEB9FE1A85EC53UL;
		x ^= x >> 33;
		return x;
	}

	/// <summary>Fraction of slots that agree, which estimates the Jaccard similarity.</summary>
	public static double Estimate(uint[] a, uint[] b)
	{
		var matches = 0;
		var i = 0;
		if (Vector.IsHardwareAccelerated)
		{
			var width = Vector<uint>.Count;
			// Whole vectors only; the scalar loop below picks up any remainder when Bins is not a
			// multiple of the vector width.
			for (; i + width <= Bins; i += width)
			{
				var eq = Vector.Equals(new Vector<uint>(a, i), new Vector<uint>(b, i));
				for (var k = 0; k < width; k++)
				{
					if (eq[k] != 0)
					{
						matches++;
					}
				}
			}
		}

		for (; i < Bins; i++)
		{
			if (a[i] == b[i])
			{
				matches++;
			}
		}

		// For example, 109 agreeing slots out of 128 gives about 0.85.
		return matches / (double)Bins;
	}

	/// <summary>
	/// Groups signatures around pivot documents whose compared text is at least
	/// <paramref name="threshold"/> similar.
	/// </summary>
	public static NearDupePlacement[] Group(IReadOnlyList<NearDupeSignature> signatures,
		Func<int, uint[]> words, double threshold, int minWords = 10,
		IProgress<(long, long)>? progress = null, CancellationToken cancel = default,
		// Receives the documents the verify may read, before any of them is read.
		Action<IReadOnlyList<int>>? prepare = null,
		// Scores already known are recalled instead of recomputed; new ones are learned.
		PairMemory? memory = null)
	{
		var n = signatures.Count;
		var result = new NearDupePlacement[n];
		for (var i = 0; i < n; i++)
		{
			result[i] = new NearDupePlacement(-1, 0);
		}

		// A signature under minWords words estimates noisily and would group headers or
		// boilerplate fragments.
		var usable = Enumerable.Range(0, n).Where(i => signatures[i].Words >= minWords).ToArray();
		if (usable.Length == 0)
		{
			return result;
		}

		// More rows per band make a bucket match rarer, so only pairs with higher estimates
		// collide; for example, a threshold of 0.85 gives 3 rows and 42 bands, and the last two
		// slots fall in no band.
		var rows = 2;
		if (threshold >= 0.9) rows = 4;
		else if (threshold >= 0.85) rows = 3;
		var bands = Bins / rows;
		// Estimates below this floor skip the word comparison.
		var mass = threshold * threshold * threshold;
		// For example, a threshold of 0.85 gives mass ≈ 0.614, so floor ≈ 0.6 × 0.614 / 1.386 ≈
		// 0.266.
		var floor = Math.Max(0.02, 0.6 * mass / (2 - mass));

		// Banding key per document: this band's rows folded through Mix, then sorted
		// so that equal keys sit next to each other.
		var keys = new ulong[bands][];
		var sorted = new int[bands][];
		var where = new int[bands][];
		Parallel.For(0, bands, new ParallelOptions { CancellationToken = cancel }, band =>
		{
			var k = new ulong[usable.Length];
			for (var i = 0; i < usable.Length; i++)
			{
				var hashes = signatures[usable[i]].Hashes;
				var key = 1469598103934665603UL ^ (ulong)band; // seeded with the band, so equal rows in different bands differ
				for (var r = 0; r < rows; r++)
				{
					key = Mix(key ^ hashes[band * rows + r]);
				}

				k[i] = key;
			}

			var sortedIdx = Enumerable.Range(0, usable.Length).ToArray();
			// The keys are sorted on a clone so that keys[band] stays indexed by usable position,
			// which later lookups rely on.
			Array.Sort((ulong[])k.Clone(), sortedIdx);
			var whereIdx = new int[usable.Length];
			for (var i = 0; i < sortedIdx.Length; i++)
				whereIdx[sortedIdx[i]] = i;
			keys[band] = k;
			sorted[band] = sortedIdx;
			where[band] = whereIdx;
		});

		// Flags every document that shares a band with one of comparable length, so
		// the caller can load their words up front.
		if (prepare != null)
		{
			var wanted = new bool[usable.Length];
			Parallel.For(0, bands, new ParallelOptions { CancellationToken = cancel }, band =>
			{
				var k = keys[band];
				var o = sorted[band];
				for (var s = 0; s < o.Length;)
				{
					var e = s + 1;
					while (e < o.Length && k[o[e]] == k[o[s]]) e++;
					// With a memory, a run is only worth flagging when one of its members changed.
					var compare = e - s > 1;
					if (compare && memory != null)
					{
						compare = false;
						for (var m = s; m < e && !compare; m++)
							compare = memory!.Changed(usable[o[m]]);
					}

					if (compare)
					for (var m = s; m < e; m++)
					{
						if (Volatile.Read(ref wanted[o[m]]))
						{
							continue;
						}

						var la = Math.Min(signatures[usable[o[m]]].Words, MaxCompareWords);
						for (var n = s; n < e; n++)
						{
							if (n == m) continue;
							var lb = Math.Min(signatures[usable[o[n]]].Words, MaxCompareWords);
							// This is the same length test Consider applies, so a flagged document
							// is one the grouping loop could actually compare.
							if (!(2d * Math.Min(la, lb) / (la + lb) + 1e-9 < threshold))
							{
								Volatile.Write(ref wanted[o[m]], true);
								break;
							}
						}
					}

					s = e;
				}
			});
			prepare(Enumerable.Range(0, usable.Length).Where(u => wanted[u]).Select(u => usable[u]).ToList());
		}

		// Pivots by words, so the largest document seeds its group. Ties fall in
		// document order.
		var order = Enumerable.Range(0, usable.Length)
			.Select(u => (Doc: usable[u], U: u))
			.OrderByDescending(x => signatures[x.Doc].Words)
			.ThenBy(x => x.Doc)
			.ToArray();

		var assigned = new bool[usable.Length];
		// Marked per round rather than collected with Distinct, so a candidate that
		// repeats across bands is considered once.
		var stamp = new int[usable.Length];
		var round = 0;
		long done = 0, lastTick = Environment.TickCount64;
		// Sized once and cleared per round.
		var candidates = new List<int>();
		foreach (var item in order)
		{
			cancel.ThrowIfCancellationRequested();
			done++;
			// done counts skipped documents too, so progress reaches order.Length.
			if (assigned[item.U])
			{
				continue; // already placed in a group
			}

			assigned[item.U] = true;
			var pivot = item.Doc;
			var pivotSig = signatures[pivot];

			round++;
			candidates.Clear();

			for (var band = 0; band < bands; band++)
			{
				var k = keys[band];
				var o = sorted[band];
				var key = k[item.U];

				// The members of the pivot's bucket sit next to it, since the keys are sorted.
				var at = where[band][item.U];
				for (var i = at - 1; i >= 0 && k[o[i]] == key; i--)
				{
					Consider(o[i]);
				}

				for (var i = at + 1; i < o.Length && k[o[i]] == key; i++)
				{
					Consider(o[i]);
				}
			}

			void Consider(int u)
			{
				// Documents already in a group are never reconsidered, so each document belongs to
				// at most one group.
				if (assigned[u] || stamp[u] == round)
				{
					return;
				}

				stamp[u] = round;
				var cand = signatures[usable[u]];
				// Both lengths are capped exactly as Trim caps the compared words, so the bound
				// matches what is compared.
				var a = Math.Min(cand.Words, MaxCompareWords);
				var b = Math.Min(pivotSig.Words, MaxCompareWords);
				// The length ratio bounds the similarity a pair can reach.
				if (2d * Math.Min(a, b) / (a + b) + 1e-9 < threshold)
				{
					return;
				}

				// Signatures that agree too little are not worth a word comparison.
				if (Estimate(cand.Hashes, pivotSig.Hashes) < floor)
				{
					return;
				}

				candidates.Add(u);
			}

			if (candidates.Count > 0)
			{
				// Scores the memory already holds are not recomputed.
				var found = new (int Pos, double Score)[candidates.Count];
				var unknown = new List<int>();
				for (var k = 0; k < candidates.Count; k++)
				{
					// Recall and Learn are keyed with the pivot first, so the order of the pair is
					// fixed by which document is the pivot.
					var hit = memory?.Recall(pivot, usable[candidates[k]], threshold);
					if (hit is double sim)
						found[k] = (candidates[k], sim);
					else
						unknown.Add(k);
				}
				if (unknown.Count > 0)
				{
					// The pivot's words are read once for all of its candidates.
					var pivotWords = Trim(words(pivot));
					Parallel.For(0, unknown.Count, new ParallelOptions { CancellationToken = cancel }, k =>
					{
						var u = unknown[k];
						var cand = candidates[u];
						var candWords = Trim(words(usable[cand]));
						var s = WordDiff.Similarity(pivotWords, candWords, threshold);
						memory?.Learn(pivot, usable[cand], s, threshold);
						// Each index u is written by exactly one iteration, so found needs no
						// locking.
						found[u] = (cand, s);
					});
				}

				var matched = 0;
				foreach (var (pos, score) in found)
				{
					// 1e-9 absorbs rounding in the computed ratio.
					if (score + 1e-9 < threshold)
					{
						continue;
					}

					// pos is a usable index, so assigned is indexed by it while result is indexed
					// by document.
					assigned[pos] = true;
					result[usable[pos]] = new NearDupePlacement(pivot, score);
					matched++;
				}

				// The pivot is placed in its own group once a member matched.
				if (matched > 0)
				{
					// A pivot with no match keeps the placement (-1, 0) and so stays ungrouped.
					result[pivot] = new NearDupePlacement(pivot, 1);
				}
			}

			// Reported at most every 200 ms.
			var now = Environment.TickCount64;
			if (progress is not null && now - lastTick > 200)
			{
				lastTick = now;
				progress.Report((done, order.Length));
			}
		}

		if (progress is not null)
		{
			// A final report is always sent so a listener sees completion even when the 200 ms
			// interval never elapsed.
			progress.Report((order.Length, order.Length));
		}

		return result;
	}

	/// <summary>
	/// Caps a document's words at <see cref="MaxCompareWords"/> for comparison.
	/// </summary>
	private static uint[] Trim(uint[] words) =>
		words.Length > MaxCompareWords ? words[..MaxCompareWords] : words;
}
