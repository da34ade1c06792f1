using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using Studio.Core.Model;
using Studio.Search;

namespace Studio.App;

public partial class ViewerPanel : UserControl
{
    /// <summary>One message of a thread, as the thread list shows it.</summary>
    private sealed record Member(long RowId, string DocId, DateTime? Sent, string From, string Subject,
        long Indent, bool? Inclusive, long Similarity, bool Pivot);

    /// <summary>A highlight over every spot in the text box where a found term
    /// shows up — a see-through adorner drawn over the box, so the words stay
    /// the box's own.</summary>
    private sealed class HitMarks : Adorner
    {
        // The text box the highlights are laid over.
        private TextBox _box;

        public HitMarks(TextBox box) : base(box) => _box = box;
        // The found terms, in reading order — Show's argument.
        private IReadOnlyList<TextHit> _hits = [];
        // One highlighter — every wash is this exact brush.
        private static readonly Brush Fill = Freeze(new SolidColorBrush(Color.FromArgb(0x70, 0xFF, 0xD5, 0x4F)));
        // The same ink's most-colored shade — each rule traced along a match's edge.
        private static readonly Pen Edge = Freeze(new Pen(new SolidColorBrush(Color.FromArgb(0xC0, 0xE0, 0xA8, 0x00)), 1));

        /// <summary>
        /// Frozen brushes and pens can't change and can be shared by every instance through the
        /// static fields.
        /// </summary>
        private static T Freeze<T>(T f) where T : Freezable { f.Freeze(); return f; }

        /// <summary>New highlights, in reading order (empty clears them).</summary>
        public void Show(IReadOnlyList<TextHit> hits)
        {
            _hits = hits;
            // The overlay takes no mouse input, so clicks and selection still reach the text box.
            IsHitTestVisible = false;
            InvalidateVisual();
        }

        /// <summary>The found matches' wash and the edge traced around it — across
        /// every line a match runs over. Only the hits that can touch the visible
        /// lines are drawn: search order is reading order, so that's the run from
        /// the first one still showing to the first one past them.</summary>
        protected override void OnRender(DrawingContext dc)
        {
            if (_hits.Count == 0 || _box.Text.Length == 0) return;
            // The visible character range, taken from the box's own first and
            // last visible line indices.
            int firstLine = _box.GetFirstVisibleLineIndex(), lastLine = _box.GetLastVisibleLineIndex();
            if (firstLine < 0 || lastLine < 0) return;
            int firstVisible = _box.GetCharacterIndexFromLineIndex(firstLine);
            // The visible range ends at the start of the line after the last visible one, or at
            // the text's end when that line is the last.
            int lastVisible = lastLine + 1 < _box.LineCount ? _box.GetCharacterIndexFromLineIndex(lastLine + 1) : _box.Text.Length;
            // The first hit that could touch a visible line: search order is
            // reading order, but a match can overlap the one before it ("abab" on
            // "ababab") — so a plain first-with-Start >= firstVisible skips a hit
            // still showing. The first one whose end reaches the visible line is a
            // binary search away, and everything after it is a prefix sweep.
            int lo = 0, hi = _hits.Count;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                // A hit is skipped only if its end falls before the first visible character. A hit
                // at Start 10 with Length 4 ends at 14, so it is still drawn when firstVisible is
                // 14.
                if (_hits[mid].Start + _hits[mid].Length < firstVisible) lo = mid + 1; else hi = mid;
            }
            // The clip keeps washes inside the box. It is popped after the loop.
            dc.PushClip(new RectangleGeometry(new Rect(0, 0, _box.ActualWidth, _box.ActualHeight)));
            // Hits come in reading order, so the first one starting past the visible range ends
            // the sweep.
            for (int i = lo; i < _hits.Count && _hits[i].Start <= lastVisible; i++)
            {
                // End is clamped to the text length, so a hit past the current text never asks for
                // a character index the box lacks.
                int start = _hits[i].Start, end = Math.Min(_box.Text.Length, _hits[i].Start + _hits[i].Length);
                for (int c = start; c < end;)
                {
                    Rect first = _box.GetRectFromCharacterIndex(c);
                    int lineEnd = c + 1;
                    while (lineEnd < end && Math.Abs(_box.GetRectFromCharacterIndex(lineEnd).Top - first.Top) < 0.5) lineEnd++;
                    // The trailing edge of the line's last character gives the right side of the
                    // wash, so that character is covered in full.
                    Rect last = _box.GetRectFromCharacterIndex(lineEnd - 1, true);
                    // Empty rects come from characters without a layout position, and those get no
                    // wash.
                    if (!first.IsEmpty && !last.IsEmpty && last.Right > first.Left)
                        dc.DrawRectangle(Fill, Edge,
                            new Rect(first.Left - 1, first.Top, last.Right - first.Left + 2, Math.Max(first.Height, 1)));
                    // Jump past the line break itself before starting the next line.
                    while (lineEnd < end && _box.Text[lineEnd] is '\n' or '\r') lineEnd++;
                    // lineEnd is always at least c + 1, so every pass moves forward and the loop
                    // ends.
                    c = lineEnd;
                }
            }
            dc.Pop();
        }
    }

    /// <summary>A produced copy of a document, with the production it belongs to.</summary>
    public sealed record ProducedCopy(string Production, Document Document);
}
