using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace TallaFen.Views.Controls;

/// <summary>
/// Panel that packs its tiles into a grid and moves them smoothly between slots when
/// their arrangement changes. <see cref="UsedWidth"/> reports the width the tiles need.
/// </summary>
public sealed partial class TileLayoutPanel : Panel
{
    private const double Gap = 8d;
    private static readonly Duration MoveTime = new(TimeSpan.FromMilliseconds(180));

    private readonly Dictionary<UIElement, Rect> _slots = [];
    private IReadOnlyList<UIElement> _ordered = [];

    /// <summary>Width over height of a slot's box.</summary>
    public double Aspect { get; set; } = 1.6;

    /// <summary>Height of the tile header above the slot's box.</summary>
    public double HeaderHeight { get; set; } = 61;

    public int Columns { get; private set; }
    public int Rows { get; private set; }

    /// <summary>The arrangement to lay out.</summary>
    public IReadOnlyList<UIElement> Ordered
    {
        get => _ordered;
        set
        {
            // The glide starts before the new order is stored, while _shown still holds the old
            // positions. It is skipped while dragging, when AnimateMoves handles the moves, and
            // before anything was shown.
            if (!value.SequenceEqual(_ordered) && _dragged is null && !AnimateMoves && _shown.Count > 0)
                StartGlide();
            _ordered = value;
            InvalidateMeasure();
        }
    }

    // When the order changes, tiles glide from where they were shown to their new slots,
    // re-arranged every rendered frame until the glide is over.
    private readonly Dictionary<UIElement, Rect> _shown = [];
    private Dictionary<UIElement, Rect> _glideFrom = [];
    private DateTime _glideStart;
    private bool _gliding;

    private void StartGlide()
    {
        // This is a copy because arrange keeps rewriting _shown. Restarting mid-glide begins from
        // the in-between rects actually on screen.
        _glideFrom = new(_shown);
        _glideStart = DateTime.UtcNow;
        if (!_gliding)
        {
            _gliding = true;
            CompositionTarget.Rendering += GlideFrame;
        }
    }

    private void StopGlide()
    {
        if (_gliding)
        {
            _gliding = false;
            CompositionTarget.Rendering -= GlideFrame;
        }
    }

    private double GlideProgress()
    {
        // t runs from 0 to 1 over GlideTime. The cubic ease-out gives 0.875 at t = 0.5.
        var t = Math.Clamp((DateTime.UtcNow - _glideStart).TotalMilliseconds / GlideTime.TotalMilliseconds, 0, 1);
        return 1 - Math.Pow(1 - t, 3); // ease out
    }

    private void GlideFrame(object? sender, EventArgs e)
    {
        InvalidateArrange();
        // Stopping happens after invalidating, so the last arrange runs with progress 1 and lands
        // exactly on the slots.
        if (GlideProgress() >= 1)
            StopGlide();
    }

    private static readonly TimeSpan GlideTime = TimeSpan.FromMilliseconds(220);

    private static Rect Lerp(Rect a, Rect b, double t) => new(
        a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t,
        Math.Max(0, a.Width + (b.Width - a.Width) * t),
        Math.Max(0, a.Height + (b.Height - a.Height) * t));

    /// <summary>Whether a child spans two columns.</summary>
    public Func<UIElement, bool> IsWide { get; set; } = _ => false;

    private double _stripRoom;

    /// <summary>Width the packing may use; a change of more than half a pixel re-measures.</summary>
    public double StripRoom
    {
        get => _stripRoom;
        set
        {
            if (Math.Abs(value - _stripRoom) > .5)
            {
                _stripRoom = value;
                InvalidateMeasure();
            }
        }
    }

    /// <summary>Actual width of the tiles.</summary>
    public double UsedWidth { get; private set; }
    public bool StripPacked { get; private set; }

    /// <summary>Width a tile needs for a given height.</summary>
    public Func<UIElement, double, double>? StripWidth { get; set; }

    private UIElement? _peek;
    public UIElement? Peek
    {
        get => _peek;
        set
        {
            _peek = value;
            InvalidateMeasure();
        }
    }

    protected override Size MeasureOverride(Size available)
    {
        // An unbounded side falls back to 800 by 600; the size returned is this one.
        var size = new Size(
            double.IsInfinity(available.Width) ? 800 : available.Width,
            double.IsInfinity(available.Height) ? 600 : available.Height);

        foreach (var (child, slot) in Layout(size))
            child.Measure(slot.Size);

        // Children the layout leaves out are still measured, so none keeps a dirty flag.
        foreach (UIElement rest in InternalChildren)
            if (!rest.IsMeasureValid)
                rest.Measure(new(0, 0));

        return size;
    }

    /// <summary>
    /// When enabled, layout changes animate child positions instead of snapping.
    /// </summary>
    public bool AnimateMoves { get; set; }

    /// <summary>
    /// <c>true</c> while tiles animate, a tile is dragged or a glide is running.
    /// </summary>
    public bool IsMoving => _moving.Count > 0 || _dragged is not null || _gliding;

    /// <summary>
    /// A child's slot from the last arrange.
    /// </summary>
    public Rect? SlotOf(UIElement child) => _slots.TryGetValue(child, out var slot) ? slot : null;

    private UIElement? _dragged; // followed by the drag offset instead of animating
    private Vector _dragOffset;

    /// <summary>
    /// Lifts a tile under the cursor: it follows the drag offset, drawn on top of the rest.
    /// Any glide in flight stops and the tile's own animations are dropped.
    /// </summary>
    public void Drag(UIElement child, Vector offset)
    {
        if (!ReferenceEquals(_dragged, child))
        {
            StopGlide();
            _dragged = child;
            SetZIndex(child, 100);
        }
        _dragOffset = offset;
        var move = Transform(child);
        // Clearing the animations lets the local X and Y set below take effect. Their callback
        // goes with them: Settle gives the tile a new one.
        _moving.Remove(move);
        move.BeginAnimation(TranslateTransform.XProperty, null);
        move.BeginAnimation(TranslateTransform.YProperty, null);
        move.X = offset.X;
        move.Y = offset.Y;
    }

    /// <summary>
    /// The tile was dropped and its slot is final: it glides from the drop point the rest
    /// of the way there, then drops behind the others again.
    /// </summary>
    public void Settle()
    {
        if (_dragged is not { } child) return;
        _dragged = null;
        var move = Transform(child);
        // The tile animates from its current offset back to zero, and its z-index is restored only
        // when that finishes.
        Animate(child, move, new(move.X, move.Y), () => SetZIndex(child, 0));
    }

    protected override Size ArrangeOverride(Size final)
    {
        var arranged = new HashSet<UIElement>();
        var t = _gliding ? GlideProgress() : 1;
        foreach (var (child, slot) in Layout(final))
        {
            // A dragged tile is never interpolated, because it follows its offset instead.
            var to = t < 1 && !ReferenceEquals(child, _dragged) && _glideFrom.TryGetValue(child, out var from)
                ? Lerp(from, slot, t)
                : slot;
            child.Arrange(to);
            // The rect actually used is stored, not the slot, so a new glide continues from where
            // the tile is drawn.
            _shown[child] = to;
            arranged.Add(child);
            // Read the previous slot before it is overwritten; `seen` is false for a tile's first
            // arrange.
            var seen = _slots.TryGetValue(child, out var was);
            _slots[child] = slot;

            if (ReferenceEquals(child, _dragged))
            {
                // Never animated: its slot changes under it as it moves into another tile's
                // region, and its transform has to balance the new slot to stay under the cursor.
                var shift = seen ? was.TopLeft - slot.TopLeft : new Vector();
                // The offset absorbs the slot change so the tile stays put on screen. If the slot
                // moves from x 0 to x 108, the shift is -108 and the drawn position is unchanged.
                _dragOffset += shift;
                var move = Transform(child);
                move.X = _dragOffset.X;
                move.Y = _dragOffset.Y;
            }
            else if (AnimateMoves && seen && was.TopLeft != slot.TopLeft)
            {
                var move = Transform(child);
                // This starts from the old slot, plus any offset still in flight, relative to the
                // new slot, and goes to zero. Moving from x 0 to x 108 with no offset animates X
                // from -108 to 0.
                Animate(child, move, was.TopLeft - slot.TopLeft + new Vector(move.X, move.Y), null);
            }
        }
        foreach (UIElement rest in InternalChildren)
            if (!arranged.Contains(rest))
            {
                // Never laid out, but still a child: left alone its visual keeps whatever
                // rect it had from the last layout that could show it.
                rest.Arrange(new(0, 0, 0, 0));
                // Forgetting the slot means a tile that comes back has no earlier slot, so it
                // snaps into place instead of animating from a stale one.
                _slots.Remove(rest);
                _shown.Remove(rest);
            }
        return final;
    }

    private static TranslateTransform Transform(UIElement child)
    {
        // A frozen transform cannot be changed, so it is replaced.
        if (child.RenderTransform is TranslateTransform t && !t.IsFrozen)
            return t;
        t = new();
        child.RenderTransform = t;
        return t;
    }

    // The animation in flight on each transform, with what runs when it ends.
    private readonly Dictionary<TranslateTransform, (AnimationTimeline anim, Action? done)> _moving = [];

    private void Animate(UIElement child, TranslateTransform move, Vector from, Action? done)
    {
        var easing = new CubicEase { EasingMode = EasingMode.EaseOut };
        var animX = new DoubleAnimation(from.X, 0, MoveTime) { EasingFunction = easing };
        var animY = new DoubleAnimation(from.Y, 0, MoveTime) { EasingFunction = easing };
        // A replaced animation never completes, so the new one takes over its callback.
        if (_moving.Remove(move, out var before))
            done = before.done + done;
        _moving[move] = (animX, done);
        animX.Completed += (_, _) =>
        {
            // Only X reports completion, and only while it is still the transform's animation.
            if (_moving.GetValueOrDefault(move).anim == animX && _moving.Remove(move))
                done?.Invoke();
        };
        move.BeginAnimation(TranslateTransform.XProperty, animX);
        move.BeginAnimation(TranslateTransform.YProperty, animY);
    }

    /// <summary>
    /// The slot of each tile in <see cref="Ordered"/>. A peeked tile takes the whole panel alone;
    /// with <see cref="StripWidth"/> the tiles stand in one row at full height, otherwise in the
    /// grid <see cref="Best"/> picks.
    /// </summary>
    private List<(UIElement child, Rect slot)> Layout(Size size)
    {
        var tiles = _ordered;
        var slots = new List<(UIElement child, Rect slot)>();
        StripPacked = false;
        if (_peek is { } peek && tiles.Contains(peek))
        {
            Columns = Rows = 1;
            UsedWidth = size.Width;
            slots.Add((peek, new Rect(size)));
            return slots;
        }
        if (tiles.Count == 0)
        {
            Columns = Rows = 0;
            UsedWidth = 0;
            return slots;
        }

        if (StripWidth is { } stripWidth)
        {
            var widths = tiles.Select(t => Math.Max(0, stripWidth(t, size.Height))).ToList();
            var gaps = Gap * (tiles.Count - 1);
            // Before the window reports its room, the panel's own width is all there is.
            var room = StripRoom > 0 ? StripRoom : size.Width;
            StripPacked = widths.Sum() + gaps <= room;
            // Tiles that do not fit at their own widths all narrow by one factor to the panel.
            var k = StripPacked || widths.Sum() <= 0 ? 1 : Math.Max(0, size.Width - gaps) / widths.Sum();
            var x = 0d;
            for (var i = 0; i < tiles.Count; i++)
            {
                slots.Add((tiles[i], new Rect(x, 0, widths[i] * k, size.Height)));
                x += widths[i] * k + Gap;
            }
            Columns = tiles.Count;
            Rows = 1;
            UsedWidth = x - Gap;
            return slots;
        }

        var wide = tiles.Select(IsWide).ToList();
        // Best gives the cell: the width of the box under the header, which keeps Aspect.
        var (cols, rows, box, placed) = Best(wide, size);
        var height = box / Aspect + HeaderHeight;
        // The grid is centred across the panel.
        var left = Math.Max(0, (size.Width - (box * cols + Gap * (cols - 1))) / 2);
        for (var i = 0; i < tiles.Count; i++)
        {
            var (row, col, span) = placed[i];
            slots.Add((tiles[i], new Rect(left + col * (box + Gap), row * (height + Gap),
                box * span + Gap * (span - 1), height)));
        }
        Columns = cols;
        Rows = rows;
        UsedWidth = left + box * cols + Gap * (cols - 1);
        return slots;
    }

    // Grids from one column up to as many as there are slots, each packed greedily. The
    // cell is as large as both the column width and the row height allow; every empty slot
    // costs a little, and the best grid wins - on a tie the one with fewer columns.
    private (int cols, int rows, double cell, (int row, int col, int span)[] placed) Best(List<bool> wide, Size size)
    {
        // Wide tiles count twice. With no tiles the loop does not run and the default result is
        // returned.
        var items = wide.Count + wide.Count(w => w);
        (int cols, int rows, double cell, (int row, int col, int span)[] placed, double hugging) best =
            (1, 1, 0.0, Array.Empty<(int, int, int)>(), double.MinValue);
        for (var cols = 1; cols <= items; cols++)
        {
            var (rows, placed) = Pack(wide, cols);
            var cellW = (size.Width - Gap * (cols - 1)) / cols;
            var cellH = (size.Height - Gap * (rows - 1)) / rows;
            // The cell is limited by the column width and by the row height left under the header,
            // scaled by Aspect.
            var cell = Math.Min(cellW, Math.Max(0, cellH - HeaderHeight) * Aspect);
            var used = placed.Sum(c => c.span);
            // Each empty slot costs 2 pixels of cell. With 3 columns, 2 rows and 5 spans used, one
            // slot is empty and the score drops by 2.
            var hugging = cell - (rows * cols - used) * 2;
            if (hugging > best.hugging)
                best = (cols, rows, cell, placed, hugging);
        }
        return (best.cols, best.rows, best.cell, best.placed);
    }

    /// <summary>
    /// Greedy packing into a grid of <paramref name="cols"/> columns; a wide tile spans two
    /// columns when the grid has at least two. Returns row count and cells.
    /// </summary>
    private static (int rows, (int row, int col, int span)[] cells) Pack(List<bool> wide, int cols)
    {
        // In a single column a wide tile spans one.
        int Span(int i) => wide[i] && cols >= 2 ? 2 : 1;
        var cells = new (int row, int col, int span)[wide.Count];
        var pending = Enumerable.Range(0, wide.Count).ToList();
        var row = 0;
        var col = 0;
        while (pending.Count > 0)
        {
            // The first pending tile that fits the room left in the row is taken, so a later
            // narrow tile can fill a gap that a wide one cannot. On a fresh row every tile fits,
            // because a span never exceeds cols, so the loop always ends.
            var next = pending.FindIndex(i => Span(i) <= cols - col);
            if (next < 0)
            {
                row++;
                col = 0;
                continue;
            }
            var i = pending[next];
            pending.RemoveAt(next);
            var span = Span(i);
            cells[i] = (row, col, span);
            col += span;
            if (col >= cols)
            {
                row++;
                col = 0;
            }
        }
        // A partly filled last row still counts. Three narrow tiles in 2 columns give 2 rows.
        return (col == 0 ? row : row + 1, cells);
    }
}
