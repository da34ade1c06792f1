using System.Collections;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using Studio.Core.Storage;

namespace Studio.App;

/// <summary>Where a row sits within its parent/child family, for the hierarchy strip in the grid.
/// A flat project has every field <see langword="false"/>.</summary>
public readonly record struct FamilyMark(bool InFamily, bool IsParent, bool Up, bool Down);

/// <summary>One display row. The cells and the icon are computed once when the block is loaded.</summary>
public sealed class RowView : INotifyPropertyChanged
{
	private readonly VirtualRows _owner;
	private bool _highlighted;

	internal RowView(VirtualRows owner, int index, GridRow row, string[] cells, (string Glyph, Brush Brush) icon, FamilyMark family)
	{
		_owner = owner;
		Index = index;
		Row = row;
		Cells = cells;
		Glyph = icon.Glyph;
		GlyphBrush = icon.Brush;
		Family = family;
	}

	public int Index { get; }
	public GridRow Row { get; private set; }

	public string[] Cells { get; private set; }
	public string Glyph { get; }
	public Brush GlyphBrush { get; }
	public FamilyMark Family { get; }

	public bool FamilyUp => Family.Up;
	public bool FamilyDown => Family.Down;
	public bool FamilyParent => Family.InFamily && Family.IsParent;
	public bool FamilyChild => Family.InFamily && !Family.IsParent;

	/// <summary>True while this row is a member of the family of the currently selected row.</summary>
	public bool InSelectedFamily
	{
		get => _highlighted;
		internal set
		{
			if (_highlighted == value) return;
			_highlighted = value;
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(InSelectedFamily)));
		}
	}

	/// <summary>The Doc-ID column's check box.</summary>
	public bool IsChecked
	{
		get => _owner.IsChecked(Row.RowId);
		set
		{
			_owner.SetChecked(Row.RowId, value);
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
		}
	}

	internal void Update(GridRow row, string[] cells)
	{
		Row = row;
		Cells = cells;
		// The RowId is unchanged, so the frozen column and the check box read the same row.
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Cells)));
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Row)));
	}

	public event PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>Rows materialised on demand, in aligned blocks, with a bounded recent-block cache.
/// A row missing from a loaded block is shown as a removed-row placeholder.</summary>
public sealed class VirtualRows : IList, INotifyCollectionChanged
{
	private const int BlockSize = 200;
	private const int MaxBlocks = 60;

	private readonly long[] _ids;
	private readonly Func<IReadOnlyList<long>, IReadOnlyList<GridRow>> _load;
	private readonly Func<GridRow, string[]> _format;
	private readonly Func<GridRow, (string Glyph, Brush Brush)> _icon;
	private readonly IReadOnlyDictionary<long, long> _familyRoots;
	private readonly HashSet<long> _checked;
	private readonly Dictionary<int, RowView[]> _blocks = new();
	private readonly LinkedList<int> _recent = new();
	private long? _highlightRoot;

	public VirtualRows(long[] ids, Func<IReadOnlyList<long>, IReadOnlyList<GridRow>> load,
		Func<GridRow, string[]> format, Func<GridRow, (string, Brush)> icon, HashSet<long> checkedIds,
		IReadOnlyDictionary<long, long>? familyRoots = null)
	{
		_ids = ids;
		_load = load;
		_format = format;
		_icon = icon;
		_checked = checkedIds;
		_familyRoots = familyRoots ?? new Dictionary<long, long>();
	}

	public int Count => _ids.Length;

	/// <summary>The document ids in grid order.</summary>
	public IReadOnlyList<long> Ids => _ids;

	/// <summary>The family strip for the row at <paramref name="index"/>. A neighbour counts only when
	/// it belongs to the same family, so the strip stops at a family boundary.</summary>
	public FamilyMark FamilyAt(int index)
	{
		long root;
		bool Same(int i) =>
			i >= 0 && i < _ids.Length
			&& _familyRoots.TryGetValue(_ids[i], out long other)
			&& other == root;

		if (!_familyRoots.TryGetValue(_ids[index], out root))
			return default;
		return new FamilyMark(true, _ids[index] == root, Same(index - 1), Same(index + 1));
	}

	/// <summary>Highlights every row of the family that <paramref name="rowId"/> belongs to, or none.</summary>
	public void HighlightFamilyOf(long? rowId)
	{
		// A row with no family root clears the highlight rather than marking a one-row family.
		_highlightRoot = rowId is { } id && _familyRoots.TryGetValue(id, out long root) ? root : null;
		// Loaded blocks only; rows not yet loaded pick up the highlight when their block loads.
		foreach (RowView[] block in _blocks.Values)
		foreach (RowView row in block)
			row.InSelectedFamily = IsHighlighted(row.Row.RowId);
	}

	private bool IsHighlighted(long rowId) =>
		_highlightRoot is { } root && _familyRoots.TryGetValue(rowId, out long r) && r == root;

	/// <summary>The position of a document id in the current order, or <c>-1</c>.</summary>
	public int IndexOfRow(long rowId) => Array.IndexOf(_ids, rowId);

	/// <summary>Re-reads a row after a cell edit and repaints it where it is on screen.</summary>
	public void Refresh(GridRow row)
	{
		// Every loaded copy of the id is updated, since a row not on screen is formatted again
		// when its block loads.
		foreach (RowView[] block in _blocks.Values)
		foreach (RowView v in block)
			if (v.Row.RowId == row.RowId)
				v.Update(row, _format(row));
	}

	public object this[int index]
	{
		get
		{
			// The unsigned cast rejects negative indexes and indexes past the end in one
			// comparison.
			if ((uint)index >= (uint)_ids.Length) throw new ArgumentOutOfRangeException(nameof(index));
			// Blocks are aligned, so row 450 lies in block 2 at slot 450 % 200 = 50.
			int block = index / BlockSize;
			if (!_blocks.TryGetValue(block, out RowView[]? views))
				views = LoadBlock(block);
			else
				Promote(block);
			// A promote or load always leaves the block at the front of the recent list, so it is
			// kept.
			return views[index % BlockSize];
		}
		set => throw new NotSupportedException();
	}

	/// <summary>
	/// A view counts as a member only while its slot still holds the same id in the current order.
	/// </summary>
	public int IndexOf(object value) => value is RowView v && v.Index < _ids.Length && _ids[v.Index] == v.Row.RowId
		? v.Index : -1;

	public bool Contains(object value) => IndexOf(value) >= 0;

	internal bool IsChecked(long rowId) => _checked.Contains(rowId);
	internal void SetChecked(long rowId, bool value)
	{
		if (value) _checked.Add(rowId); else _checked.Remove(rowId);
	}

	private RowView[] LoadBlock(int block)
	{
		int from = block * BlockSize;
		// The last block may be short; with 1050 ids, block 5 holds 1050 - 1000 = 50 rows.
		int length = Math.Min(BlockSize, _ids.Length - from);
		ArraySegment<long> wanted = new(_ids, from, length);
		// Rows are matched by id, so the loader may return them in any order or omit some.
		Dictionary<long, GridRow> loaded = _load(wanted).ToDictionary(r => r.RowId);
		RowView[] views = new RowView[length];
		for (int i = 0; i < length; i++)
		{
			GridRow row = loaded.TryGetValue(wanted[i], out GridRow? r)
				? r
				// The row disappeared since the view opened. One removed row must not take the
				// whole grid down.
				: new GridRow(wanted[i], "(removed)", null, null, null, Array.Empty<object>());
			// The family strip compares against neighbours by position in the id array, so it is
			// right even at a block edge.
			views[i] = new RowView(this, from + i, row, _format(row), _icon(row), FamilyAt(from + i))
			{
				InSelectedFamily = IsHighlighted(wanted[i]),
			};
		}
		_blocks[block] = views;
		// The newest block goes to the front; once more than 60 are held the least recently used
		// block is dropped, bounding memory to 60 × 200 = 12000 rows.
		_recent.AddFirst(block);
		while (_recent.Count > MaxBlocks)
		{
			_blocks.Remove(_recent.Last!.Value);
			_recent.RemoveLast();
		}
		return views;
	}

	private void Promote(int block)
	{
		// The common case of reading the block just used skips the linear list removal.
		if (_recent.First?.Value == block) return;
		_recent.Remove(block);
		_recent.AddFirst(block);
	}

	/// <summary>
	/// The id list is fixed for the life of the collection, so no change is ever raised and
	/// handlers are not kept.
	/// </summary>
	public event NotifyCollectionChangedEventHandler? CollectionChanged { add { } remove { } }
	public bool IsFixedSize => true;
	public bool IsReadOnly => true;
	public bool IsSynchronized => false;
	public object SyncRoot => this;
	public int Add(object? value) => throw new NotSupportedException();
	public void Clear() => throw new NotSupportedException();
	public void Insert(int index, object? value) => throw new NotSupportedException();
	public void Remove(object? value) => throw new NotSupportedException();
	public void RemoveAt(int index) => throw new NotSupportedException();
	public void CopyTo(Array array, int index) => throw new NotSupportedException();
	/// <summary>
	/// Enumeration loads every block in turn, so it reads the whole list through the cache.
	/// </summary>
	public IEnumerator GetEnumerator()
	{
		for (int i = 0; i < _ids.Length; i++)
			yield return this[i];
	}
}
