// Stand-in for QuestPDF (the PDF layout library PdfReportBuilder is written for), which no registry here serves.
// It holds only the types and members McScanner.Core/Reporting/PdfReportBuilder.cs calls, and behind them a plain
// layout engine (Layout.cs) that writes the PDF through PDFsharp 6.2.4 with a font found on the machine (FontFinder.cs).
using PdfSharp.Drawing;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using QuestPDF.Layout;

namespace QuestPDF
{
    /// <summary>Library-wide settings; the stand-in keeps them but has no licence, debug or glyph checks to switch.</summary>
    public static class Settings
    {
        public static LicenseType License { get; set; }
        public static bool EnableDebugging { get; set; }
        public static bool CheckIfAllTextGlyphsAreAvailable { get; set; }
    }
}

namespace QuestPDF.Infrastructure
{
    public enum LicenseType
    {
        Community
    }

    /// <summary>An RGB colour.</summary>
    public readonly struct Color
    {
        private readonly uint _rgb;

        internal Color(uint rgb) => _rgb = rgb;

        internal XColor ToX() => XColor.FromArgb(255, (int)(_rgb >> 16) & 255, (int)(_rgb >> 8) & 255, (int)_rgb & 255);
    }

    public sealed record PageSize(float Width, float Height);

    public sealed class DocumentMetadata
    {
        public string? Title { get; set; }
        public string? Author { get; set; }
        public string? Subject { get; set; }
        public string? Creator { get; set; }
    }

    /// <summary>Font family list, size, colour and weight; an unset value is taken from the enclosing style.</summary>
    public sealed class TextStyle
    {
        internal string[]? Families;
        internal float? Size;
        internal Color? Color;
        internal bool? Bold;

        public TextStyle FontFamily(params string[] families) => With(s => s.Families = families);

        public TextStyle FontSize(float size) => With(s => s.Size = size);

        public TextStyle FontColor(Color color) => With(s => s.Color = color);

        internal TextStyle With(Action<TextStyle> change)
        {
            var copy = (TextStyle)MemberwiseClone();
            change(copy);
            return copy;
        }

        internal TextStyle Over(TextStyle? top) => top is null ? this : new TextStyle
        {
            Families = top.Families ?? Families,
            Size = top.Size ?? Size,
            Color = top.Color ?? Color,
            Bold = top.Bold ?? Bold
        };
    }

    /// <summary>A place for one element; the fluent methods fill it.</summary>
    public interface IContainer
    {
    }

    public interface ITableCellContainer : IContainer
    {
    }

    public interface IDocumentContainer
    {
        void Page(Action<PageDescriptor> handler);
    }
}

namespace QuestPDF.Helpers
{
    public static class PageSizes
    {
        public static readonly PageSize A4 = new(595.28f, 841.89f);
    }

    /// <summary>The Material Design palette values QuestPDF names.</summary>
    public static class Colors
    {
        public static readonly Color White = new(0xFFFFFF);
        public static readonly Color Black = new(0x000000);

        public static class Grey
        {
            public static readonly Color Lighten4 = new(0xF5F5F5);
            public static readonly Color Lighten3 = new(0xEEEEEE);
            public static readonly Color Lighten2 = new(0xE0E0E0);
            public static readonly Color Lighten1 = new(0xBDBDBD);
            public static readonly Color Medium = new(0x9E9E9E);
            public static readonly Color Darken1 = new(0x757575);
            public static readonly Color Darken2 = new(0x616161);
            public static readonly Color Darken3 = new(0x424242);
            public static readonly Color Darken4 = new(0x212121);
        }

        public static class Red
        {
            public static readonly Color Lighten5 = new(0xFFEBEE);
            public static readonly Color Darken1 = new(0xE53935);
            public static readonly Color Darken2 = new(0xD32F2F);
            public static readonly Color Darken3 = new(0xC62828);
            public static readonly Color Darken4 = new(0xB71C1C);
        }

        public static class Green
        {
            public static readonly Color Darken2 = new(0x388E3C);
            public static readonly Color Darken3 = new(0x2E7D32);
        }

        public static class Blue
        {
            public static readonly Color Darken2 = new(0x1976D2);
        }

        public static class Orange
        {
            public static readonly Color Darken3 = new(0xEF6C00);
        }

        public static class Yellow
        {
            public static readonly Color Darken1 = new(0xFDD835);
        }
    }
}

namespace QuestPDF.Fluent
{
    public sealed class Document : IDocumentContainer
    {
        private readonly List<PageDescriptor> _pages = new();
        private DocumentMetadata? _metadata;

        public static Document Create(Action<IDocumentContainer> handler)
        {
            var document = new Document();
            handler(document);
            return document;
        }

        void IDocumentContainer.Page(Action<PageDescriptor> handler)
        {
            var page = new PageDescriptor();
            handler(page);
            _pages.Add(page);
        }

        public Document WithMetadata(DocumentMetadata metadata)
        {
            _metadata = metadata;
            return this;
        }

        public byte[] GeneratePdf() => Renderer.Render(_pages, _metadata);
    }

    public sealed class PageDescriptor
    {
        internal PageSize PageSize = PageSizes.A4;
        internal float MarginX;
        internal float MarginY;
        internal Color Background = Colors.White;
        internal TextStyle Style = new();
        internal readonly Slot HeaderSlot = new();
        internal readonly Slot ContentSlot = new();
        internal readonly Slot FooterSlot = new();

        public void Size(PageSize size) => PageSize = size;

        public void MarginVertical(float value) => MarginY = value;

        public void MarginHorizontal(float value) => MarginX = value;

        public void PageColor(Color color) => Background = color;

        public void DefaultTextStyle(Func<TextStyle, TextStyle> style) => Style = style(Style);

        public IContainer Header() => HeaderSlot;

        public IContainer Content() => ContentSlot;

        public IContainer Footer() => FooterSlot;
    }

    /// <summary>Rich text: spans with their own styles over the text's default style.</summary>
    public sealed class TextDescriptor
    {
        internal readonly TextBlock Block;

        internal TextDescriptor(TextBlock block) => Block = block;

        public TextSpanDescriptor Span(string text) => Block.Add(_ => text);

        public void DefaultTextStyle(Func<TextStyle, TextStyle> style) => Block.Default = style(new TextStyle());

        public void CurrentPageNumber() => Block.Add(c => c.Page.ToString(System.Globalization.CultureInfo.InvariantCulture));

        public void TotalPages() => Block.Add(c => c.Total.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    public sealed class TextSpanDescriptor
    {
        private readonly Span _span;

        internal TextSpanDescriptor(Span span) => _span = span;

        public TextSpanDescriptor FontSize(float size) => Set(_span.Style.FontSize(size));

        public TextSpanDescriptor FontColor(Color color) => Set(_span.Style.FontColor(color));

        public TextSpanDescriptor FontFamily(params string[] families) => Set(_span.Style.FontFamily(families));

        public TextSpanDescriptor Bold() => Set(_span.Style.With(s => s.Bold = true));

        /// <summary>PDFsharp knows regular and bold only, so semi-bold is drawn bold.</summary>
        public TextSpanDescriptor SemiBold() => Bold();

        private TextSpanDescriptor Set(TextStyle style)
        {
            _span.Style = style;
            return this;
        }
    }

    public sealed class ColumnDescriptor
    {
        internal readonly ColumnElement Column = new();

        public void Spacing(float value) => Column.Spacing = value;

        public IContainer Item()
        {
            var slot = new Slot();
            Column.Items.Add(slot);
            return slot;
        }
    }

    public sealed class RowDescriptor
    {
        internal readonly RowElement Row = new();

        public void Spacing(float value) => Row.Spacing = value;

        public IContainer RelativeItem() => Add(null);

        public IContainer ConstantItem(float width) => Add(width);

        private Slot Add(float? width)
        {
            var slot = new Slot();
            Row.Items.Add((width, slot));
            return slot;
        }
    }

    public sealed class TableDescriptor
    {
        internal readonly TableElement Table = new();

        public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(new TableColumnsDefinitionDescriptor(Table));

        public void Header(Action<TableCellDescriptor> handler) => handler(new TableCellDescriptor(Table.HeaderCells));

        public ITableCellContainer Cell() => new TableCellDescriptor(Table.Cells).Cell();
    }

    public sealed class TableColumnsDefinitionDescriptor
    {
        private readonly TableElement _table;

        internal TableColumnsDefinitionDescriptor(TableElement table) => _table = table;

        public void ConstantColumn(float width) => _table.Columns.Add((true, width));

        public void RelativeColumn(float size = 1) => _table.Columns.Add((false, size));
    }

    public sealed class TableCellDescriptor
    {
        private readonly List<Slot> _cells;

        internal TableCellDescriptor(List<Slot> cells) => _cells = cells;

        public ITableCellContainer Cell()
        {
            var cell = new Slot();
            _cells.Add(cell);
            return cell;
        }
    }

    /// <summary>The fluent methods on a container: each one fills the container and hands back the inner one.</summary>
    public static class ContainerExtensions
    {
        public static void Element(this IContainer container, Action<IContainer> handler) => handler(container);

        public static IContainer Element(this IContainer container, Func<IContainer, IContainer> handler) => handler(container);

        public static TextSpanDescriptor Text(this IContainer container, string text)
        {
            var block = Fill(container, new TextBlock());
            return block.Add(_ => text);
        }

        public static void Text(this IContainer container, Action<TextDescriptor> handler) =>
            handler(new TextDescriptor(Fill(container, new TextBlock())));

        public static void Column(this IContainer container, Action<ColumnDescriptor> handler)
        {
            var descriptor = new ColumnDescriptor();
            handler(descriptor);
            Fill(container, descriptor.Column);
        }

        public static void Row(this IContainer container, Action<RowDescriptor> handler)
        {
            var descriptor = new RowDescriptor();
            handler(descriptor);
            Fill(container, descriptor.Row);
        }

        public static void Table(this IContainer container, Action<TableDescriptor> handler)
        {
            var descriptor = new TableDescriptor();
            handler(descriptor);
            Fill(container, descriptor.Table);
        }

        public static ITableCellContainer ColumnSpan(this ITableCellContainer cell, uint columns)
        {
            ((Slot)cell).Span = (int)columns;
            return cell;
        }

        public static IContainer Background(this IContainer container, Color color) => Fill(container, new Background(color)).Inner;

        public static IContainer BorderTop(this IContainer container, float width) => Fill(container, new Border(width, 0)).Inner;

        public static IContainer BorderBottom(this IContainer container, float width) => Fill(container, new Border(0, width)).Inner;

        /// <summary>Sets the colour of the border this container lies in.</summary>
        public static IContainer BorderColor(this IContainer container, Color color)
        {
            if (((Slot)container).Owner is Border border)
            {
                border.Color = color;
            }
            return container;
        }

        public static IContainer Padding(this IContainer container, float value) => Pad(container, value, value, value, value);

        public static IContainer PaddingTop(this IContainer container, float value) => Pad(container, 0, value, 0, 0);

        public static IContainer PaddingBottom(this IContainer container, float value) => Pad(container, 0, 0, 0, value);

        public static IContainer PaddingVertical(this IContainer container, float value) => Pad(container, 0, value, 0, value);

        public static IContainer PaddingHorizontal(this IContainer container, float value) => Pad(container, value, 0, value, 0);

        public static IContainer AlignRight(this IContainer container) => Fill(container, new Align(1f, false)).Inner;

        public static IContainer AlignCenter(this IContainer container) => Fill(container, new Align(0.5f, false)).Inner;

        public static IContainer AlignBottom(this IContainer container) => Fill(container, new Align(null, true)).Inner;

        private static IContainer Pad(IContainer container, float left, float top, float right, float bottom) =>
            Fill(container, new Padding(left, top, right, bottom)).Inner;

        private static T Fill<T>(IContainer container, T element) where T : Element
        {
            ((Slot)container).Child = element;
            return element;
        }
    }
}
