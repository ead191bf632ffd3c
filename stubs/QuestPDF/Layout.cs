// The stand-in's layout engine: elements measure themselves for a width and draw into a box; the content is cut
// into pieces (column items, table rows) that are laid top to bottom over as many pages as they need.
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace QuestPDF.Layout;

/// <summary>What an element draws with: the graphics (a page's, or a measuring one), the page's text style, the page numbers
/// and the document's measured text widths (layouts run more than once: to measure, to align, to draw).</summary>
internal sealed class Ctx(XGraphics gfx, TextStyle style, Dictionary<(string, XFont), float> widths)
{
    private static readonly ConcurrentDictionary<(string, float, bool), XFont> Fonts = new();

    public XGraphics Gfx { get; } = gfx;
    public TextStyle Style { get; set; } = style;
    public int Page { get; init; }
    public int Total { get; init; }

    public XFont Font(TextStyle style) => Fonts.GetOrAdd(
        (FontFinder.Pick(style.Families ?? Array.Empty<string>()), style.Size ?? 12f, style.Bold == true),
        key => new XFont(key.Item1, key.Item2, key.Item3 ? XFontStyleEx.Bold : XFontStyleEx.Regular,
            new XPdfFontOptions(PdfFontEncoding.Unicode)));

    public float Measure(string text, XFont font)
    {
        if (!widths.TryGetValue((text, font), out float width))
        {
            widths[(text, font)] = width = (float)Gfx.MeasureString(text, font).Width;
        }
        return width;
    }
}

/// <summary>A horizontal strip of the content that is never cut.</summary>
internal sealed record Piece(float Height, Action<Ctx, float, float> Draw)
{
    /// <summary>Blank space (spacing, padding): dropped where a page begins, and never the cause of a new page.</summary>
    public bool Space { get; init; }
    /// <summary>A table header: it goes to the next page with the first row when that row does not fit.</summary>
    public bool KeepWithNext { get; init; }
    /// <summary>The table header drawn again above this row when the row opens a page.</summary>
    public Piece? Header { get; init; }
    /// <summary>Padding that stands above this piece when it opens a page, and below it when it closes one.</summary>
    public float Lead { get; init; }
    public float Trail { get; init; }

    public static Piece Blank(float height) => new(height, (_, _, _) => { }) { Space = true };

    public Piece Shift(float dx) => this with { Draw = (c, x, y) => Draw(c, x + dx, y), Header = Header?.Shift(dx) };
}

/// <summary>Atomic elements override Measure and Draw; those that may run over pages override Split.</summary>
internal abstract class Element
{
    public virtual float Measure(Ctx c, float width) => Split(c, width).Sum(p => p.Height);

    public virtual void Draw(Ctx c, float x, float y, float width, float height)
    {
        foreach (var piece in Split(c, width))
        {
            piece.Draw(c, x, y);
            y += piece.Height;
        }
    }

    public virtual List<Piece> Split(Ctx c, float width)
    {
        float height = Measure(c, width);
        return new List<Piece> { new(height, (c2, x, y) => Draw(c2, x, y, width, height)) };
    }

    /// <summary>The width the content needs, at most <paramref name="max"/>.</summary>
    public virtual float Width(Ctx c, float max) => max;
}

internal sealed class Slot : Element, ITableCellContainer
{
    public Element? Child;
    public Element? Owner;
    public int Span = 1;

    public override float Measure(Ctx c, float width) => Child?.Measure(c, width) ?? 0;
    public override void Draw(Ctx c, float x, float y, float width, float height) => Child?.Draw(c, x, y, width, height);
    public override List<Piece> Split(Ctx c, float width) => Child?.Split(c, width) ?? new List<Piece>();
    public override float Width(Ctx c, float max) => Child?.Width(c, max) ?? 0;
}

internal abstract class Decorator : Element
{
    public readonly Slot Inner;

    protected Decorator() => Inner = new Slot { Owner = this };

    public override float Measure(Ctx c, float width) => Inner.Measure(c, width);
    public override float Width(Ctx c, float max) => Inner.Width(c, max);
}

internal sealed class Padding(float left, float top, float right, float bottom) : Decorator
{
    public override float Measure(Ctx c, float width) => top + Inner.Measure(c, width - left - right) + bottom;

    public override float Width(Ctx c, float max) => left + Inner.Width(c, max - left - right) + right;

    public override void Draw(Ctx c, float x, float y, float width, float height) =>
        Inner.Draw(c, x + left, y + top, width - left - right, height - top - bottom);

    public override List<Piece> Split(Ctx c, float width)
    {
        var inner = Inner.Split(c, width - left - right);
        var pieces = new List<Piece> { Piece.Blank(top) };
        for (int i = 0; i < inner.Count; i++)
        {
            pieces.Add(inner[i].Shift(left) with
            {
                Lead = inner[i].Lead + (i > 0 ? top : 0),
                Trail = inner[i].Trail + (i < inner.Count - 1 ? bottom : 0)
            });
        }
        pieces.Add(Piece.Blank(bottom));
        return pieces;
    }
}

internal sealed class Background(Color color) : Decorator
{
    public override void Draw(Ctx c, float x, float y, float width, float height)
    {
        c.Gfx.DrawRectangle(new XSolidBrush(color.ToX()), x, y, width, height);
        Inner.Draw(c, x, y, width, height);
    }
}

/// <summary>Lines along the top and bottom edges, drawn inside the box; they take no room.</summary>
internal sealed class Border(float top, float bottom) : Decorator
{
    public Color Color;

    public override void Draw(Ctx c, float x, float y, float width, float height)
    {
        Inner.Draw(c, x, y, width, height);
        if (top > 0)
        {
            c.Gfx.DrawLine(new XPen(Color.ToX(), top), x, y + top / 2, x + width, y + top / 2);
        }
        if (bottom > 0)
        {
            c.Gfx.DrawLine(new XPen(Color.ToX(), bottom), x, y + height - bottom / 2, x + width, y + height - bottom / 2);
        }
    }
}

/// <summary>Gives the content only the width it needs (when aligned sideways) or height (when aligned down) and moves it there.</summary>
internal sealed class Align(float? horizontal, bool bottom) : Decorator
{
    public override void Draw(Ctx c, float x, float y, float width, float height)
    {
        float w = horizontal is null ? width : Math.Min(width, Inner.Width(c, width));
        float h = bottom ? Inner.Measure(c, w) : height;
        Inner.Draw(c, x + (width - w) * (horizontal ?? 0), y + height - h, w, h);
    }
}

internal sealed class ColumnElement : Element
{
    public float Spacing;
    public readonly List<Slot> Items = new();

    public override List<Piece> Split(Ctx c, float width)
    {
        var pieces = new List<Piece>();
        foreach (var item in Items)
        {
            if (pieces.Count > 0 && Spacing > 0)
            {
                pieces.Add(Piece.Blank(Spacing));
            }
            pieces.AddRange(item.Split(c, width));
        }
        return pieces;
    }
}

/// <summary>Items side by side: constant items get their width, relative items share what is left.</summary>
internal sealed class RowElement : Element
{
    public float Spacing;
    public readonly List<(float? Constant, Slot Slot)> Items = new();

    private float[] Widths(float width)
    {
        float taken = Items.Sum(i => i.Constant ?? 0) + Spacing * Math.Max(0, Items.Count - 1);
        int relative = Items.Count(i => i.Constant is null);
        return Items.Select(i => i.Constant ?? Math.Max(0, width - taken) / relative).ToArray();
    }

    public override float Measure(Ctx c, float width)
    {
        var widths = Widths(width);
        return Items.Select((item, i) => item.Slot.Measure(c, widths[i])).DefaultIfEmpty(0).Max();
    }

    public override void Draw(Ctx c, float x, float y, float width, float height)
    {
        var widths = Widths(width);
        for (int i = 0; i < Items.Count; i++)
        {
            Items[i].Slot.Draw(c, x, y, widths[i], height);
            x += widths[i] + Spacing;
        }
    }
}

/// <summary>Cells fill the columns left to right, row after row; each row is one piece, under a header repeated on every page.</summary>
internal sealed class TableElement : Element
{
    public readonly List<(bool Constant, float Size)> Columns = new();
    public readonly List<Slot> HeaderCells = new();
    public readonly List<Slot> Cells = new();

    public override List<Piece> Split(Ctx c, float width)
    {
        float taken = Columns.Where(k => k.Constant).Sum(k => k.Size);
        float shares = Columns.Where(k => !k.Constant).Sum(k => k.Size);
        var widths = Columns.Select(k => k.Constant ? k.Size : Math.Max(0, width - taken) * k.Size / shares).ToArray();

        var heads = Rows(HeaderCells).Select(r => RowPiece(c, r, widths)).ToList();
        Piece? header = heads.Count == 0 ? null : new Piece(heads.Sum(h => h.Height), (c2, x, y) =>
        {
            foreach (var head in heads)
            {
                head.Draw(c2, x, y);
                y += head.Height;
            }
        }) { KeepWithNext = true };
        var pieces = header is null ? new List<Piece>() : new List<Piece> { header };
        pieces.AddRange(Rows(Cells).Select(r => RowPiece(c, r, widths) with { Header = header }));
        return pieces;
    }

    private IEnumerable<List<Slot>> Rows(List<Slot> cells)
    {
        var row = new List<Slot>();
        int used = 0;
        foreach (var cell in cells)
        {
            int span = Math.Clamp(cell.Span, 1, Columns.Count);
            if (used + span > Columns.Count)
            {
                yield return row;
                row = new List<Slot>();
                used = 0;
            }
            row.Add(cell);
            used += span;
        }
        if (row.Count > 0)
        {
            yield return row;
        }
    }

    private Piece RowPiece(Ctx c, List<Slot> row, float[] widths)
    {
        var boxes = new List<(Slot Cell, float X, float Width)>();
        float x = 0;
        int column = 0;
        foreach (var cell in row)
        {
            int span = Math.Clamp(cell.Span, 1, Columns.Count);
            float w = widths.Skip(column).Take(span).Sum();
            boxes.Add((cell, x, w));
            x += w;
            column += span;
        }
        float height = boxes.Max(b => b.Cell.Measure(c, b.Width));
        return new Piece(height, (c2, x0, y0) =>
        {
            foreach (var (cell, dx, w) in boxes)
            {
                cell.Draw(c2, x0 + dx, y0, w, height);
            }
        });
    }
}

internal sealed class Span(Func<Ctx, string> text)
{
    public readonly Func<Ctx, string> Text = text;
    public TextStyle Style = new();
}

/// <summary>Spans laid into lines that wrap at spaces (a word longer than the line is cut), baselines aligned.</summary>
internal sealed class TextBlock : Element
{
    private static readonly Regex Tokens = new(@"\n| +|[^ \n]+", RegexOptions.Compiled);
    private readonly List<Span> _spans = new();
    public TextStyle? Default;

    public TextSpanDescriptor Add(Func<Ctx, string> text)
    {
        var span = new Span(text);
        _spans.Add(span);
        return new TextSpanDescriptor(span);
    }

    private sealed class Line
    {
        public readonly List<(string Text, XFont Font, XColor Color, float Width)> Runs = new();
        public float Width, Height, Ascent;
        public bool Wrapped;

        public void Fit(XFont font)
        {
            Height = Math.Max(Height, (float)font.GetHeight());
            Ascent = Math.Max(Ascent, (float)(font.Metrics.Ascent * font.Size / font.Metrics.UnitsPerEm));
        }

        public void Add(string text, XFont font, XColor color, float width)
        {
            Fit(font);
            if (Runs.Count > 0 && Runs[^1].Font == font && Runs[^1].Color == color)
            {
                var last = Runs[^1];
                Runs[^1] = (last.Text + text, font, color, last.Width + width);
            }
            else
            {
                Runs.Add((text, font, color, width));
            }
            Width += width;
        }

        public void TrimEnd(Ctx c)
        {
            while (Runs.Count > 0 && Runs[^1].Text.EndsWith(' '))
            {
                var last = Runs[^1];
                string text = last.Text.TrimEnd(' ');
                float width = text.Length == 0 ? 0 : c.Measure(text, last.Font);
                Width -= last.Width - width;
                if (text.Length == 0)
                {
                    Runs.RemoveAt(Runs.Count - 1);
                }
                else
                {
                    Runs[^1] = (text, last.Font, last.Color, width);
                    break;
                }
            }
        }
    }

    private List<Line> Layout(Ctx c, float width)
    {
        var lines = new List<Line> { new() };
        var blockStyle = c.Style.Over(Default);
        foreach (var span in _spans)
        {
            var style = blockStyle.Over(span.Style);
            var font = c.Font(style);
            var color = (style.Color ?? default).ToX();
            foreach (Match match in Tokens.Matches(span.Text(c)))
            {
                string token = match.Value;
                var line = lines[^1];
                if (token == "\n")
                {
                    line.Fit(font);
                    lines.Add(new Line());
                    continue;
                }
                if (token[0] == ' ')
                {
                    if (!(line.Wrapped && line.Runs.Count == 0))
                    {
                        line.Add(token, font, color, c.Measure(token, font));
                    }
                    continue;
                }
                float tokenWidth = c.Measure(token, font);
                if (line.Width + tokenWidth > width && line.Runs.Count > 0)
                {
                    line.TrimEnd(c);
                    lines.Add(line = new Line { Wrapped = true });
                }
                while (tokenWidth > width - line.Width && token.Length > 1)
                {
                    int fits = FittingLength(c, token, font, width - line.Width);
                    line.Add(token[..fits], font, color, c.Measure(token[..fits], font));
                    lines.Add(line = new Line { Wrapped = true });
                    token = token[fits..];
                    tokenWidth = c.Measure(token, font);
                }
                line.Add(token, font, color, tokenWidth);
            }
        }
        if (lines[^1].Runs.Count == 0 && lines[^1].Height == 0)
        {
            lines.RemoveAt(lines.Count - 1);
        }
        return lines;
    }

    /// <summary>How many leading characters fit the width (at least one).</summary>
    private static int FittingLength(Ctx c, string token, XFont font, float width)
    {
        int low = 1, high = token.Length - 1;
        while (low < high)
        {
            int middle = (low + high + 1) / 2;
            if (c.Measure(token[..middle], font) <= width)
            {
                low = middle;
            }
            else
            {
                high = middle - 1;
            }
        }
        return low;
    }

    public override float Measure(Ctx c, float width) => Layout(c, width).Sum(l => l.Height);

    public override float Width(Ctx c, float max) => Layout(c, max).Select(l => l.Width).DefaultIfEmpty(0).Max() + 0.01f;

    public override void Draw(Ctx c, float x, float y, float width, float height)
    {
        foreach (var line in Layout(c, width))
        {
            float left = x;
            foreach (var run in line.Runs)
            {
                c.Gfx.DrawString(run.Text, run.Font, new XSolidBrush(run.Color), left, y + line.Ascent, XStringFormats.BaseLineLeft);
                left += run.Width;
            }
            y += line.Height;
        }
    }
}

/// <summary>Lays each page set's content over pages under its header and above its footer, then draws every page.</summary>
internal static class Renderer
{
    public static byte[] Render(List<PageDescriptor> sets, DocumentMetadata? metadata)
    {
        var widths = new Dictionary<(string, XFont), float>();
        var measure = new Ctx(XGraphics.CreateMeasureContext(new XSize(2000, 2000), XGraphicsUnit.Point, XPageDirection.Downwards), new TextStyle(), widths);
        var planned = new List<(PageDescriptor Set, float Header, float Footer, List<(Piece Piece, float Y)> Placed)>();
        foreach (var set in sets)
        {
            measure.Style = set.Style;
            float width = set.PageSize.Width - 2 * set.MarginX;
            float header = set.HeaderSlot.Measure(measure, width);
            float footer = set.FooterSlot.Measure(measure, width);
            float room = set.PageSize.Height - 2 * set.MarginY - header - footer;
            foreach (var page in Paginate(set.ContentSlot.Split(measure, width), room))
            {
                planned.Add((set, header, footer, page));
            }
        }

        var pdf = new PdfDocument();
        pdf.Info.Title = metadata?.Title ?? "";
        pdf.Info.Author = metadata?.Author ?? "";
        pdf.Info.Subject = metadata?.Subject ?? "";
        pdf.Info.Creator = metadata?.Creator ?? "";
        for (int i = 0; i < planned.Count; i++)
        {
            var (set, header, footer, placed) = planned[i];
            var page = pdf.AddPage();
            page.Width = XUnit.FromPoint(set.PageSize.Width);
            page.Height = XUnit.FromPoint(set.PageSize.Height);
            using var gfx = XGraphics.FromPdfPage(page);
            var c = new Ctx(gfx, set.Style, widths) { Page = i + 1, Total = planned.Count };
            float width = set.PageSize.Width - 2 * set.MarginX;
            gfx.DrawRectangle(new XSolidBrush(set.Background.ToX()), 0, 0, set.PageSize.Width, set.PageSize.Height);
            set.HeaderSlot.Draw(c, set.MarginX, set.MarginY, width, header);
            foreach (var (piece, y) in placed)
            {
                piece.Draw(c, set.MarginX, set.MarginY + header + y);
            }
            set.FooterSlot.Draw(c, set.MarginX, set.PageSize.Height - set.MarginY - footer, width, footer);
        }

        using var stream = new MemoryStream();
        pdf.Save(stream);
        return stream.ToArray();
    }

    private static List<List<(Piece, float)>> Paginate(List<Piece> pieces, float room)
    {
        var pages = new List<List<(Piece, float)>> { new() };
        float y = 0;
        bool empty = true;
        for (int i = 0; i < pieces.Count; i++)
        {
            var piece = pieces[i];
            bool pageTop = empty && pages.Count > 1;
            if (piece.Space)
            {
                if (!pageTop && y + piece.Height <= room)
                {
                    y += piece.Height;
                }
                continue;
            }
            float next = piece.KeepWithNext && i + 1 < pieces.Count ? pieces[i + 1].Height : 0;
            if (!empty && y + piece.Height + piece.Trail + next > room)
            {
                pages.Add(new());
                empty = pageTop = true;
            }
            if (pageTop)
            {
                y = piece.Lead;
                if (piece.Header is not null)
                {
                    pages[^1].Add((piece.Header, y));
                    y += piece.Header.Height;
                }
            }
            pages[^1].Add((piece, y));
            y += piece.Height;
            empty = false;
        }
        return pages;
    }
}
