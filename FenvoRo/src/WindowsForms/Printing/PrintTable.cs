using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;

namespace FenvoRo.WindowsForms.Printing
{
    /// <summary>
    /// A table with a title, column headers and rows of text that measures itself and prints a
    /// range of its rows through Print, a PrintItemDelegate. A header is its font's height plus 15
    /// above and below, a row its font's height plus 6 above and below.
    /// </summary>
    public class PrintTable
    {
        private const int HeaderPadding = 15;
        private const int RowPadding = 6;
        private const int ColumnGap = 12;

        public PrintTable(string title, params string[] columnHeaders)
        {
            Title = title;
            ColumnHeaders = columnHeaders;
            Rows = new List<string[]>();
            FontTitle = new Font(FontFamily.GenericSansSerif, 12, FontStyle.Bold);
            FontHeader = new Font(FontFamily.GenericSansSerif, 10, FontStyle.Bold);
            FontRow = new Font(FontFamily.GenericSansSerif, 9);
        }

        public string Title { get; set; }
        public string[] ColumnHeaders { get; private set; }
        public List<string[]> Rows { get; private set; }
        public Font FontTitle { get; set; }
        public Font FontHeader { get; set; }
        public Font FontRow { get; set; }

        public Size CalculateSize(Graphics g)
        {
            return CalculateSize(Rows.Count, g);
        }

        /// <summary>
        /// The size of the title, the header and rowCount rows.
        /// </summary>
        public Size CalculateSize(int rowCount, Graphics g)
        {
            int width = 0;
            foreach (int columnWidth in ColumnWidths(g))
            {
                width += columnWidth;
            }
            width = Math.Max(width, (int)g.MeasureString(Title, FontTitle).Width);
            return new Size(width, TitleHeight(g) + HeaderHeight(g) + rowCount * RowHeight(g));
        }

        /// <summary>
        /// Prints the title, the header and rowCount rows from rowOffset (0 = all the rest) at y.
        /// </summary>
        public Size Print(PrintPageEventArgs e, int y, int rowOffset, int rowCount)
        {
            Graphics g = e.Graphics;
            if (rowCount == 0)
            {
                rowCount = Rows.Count - rowOffset;
            }
            int[] widths = ColumnWidths(g);
            int left = e.MarginBounds.Left;
            int top = y;
            g.DrawString(Title, FontTitle, Brushes.Black, left, top);
            top += TitleHeight(g);
            DrawRow(g, ColumnHeaders, FontHeader, widths, left, top + HeaderPadding);
            top += HeaderHeight(g);
            g.DrawLine(Pens.Black, left, top, left + Sum(widths), top);
            for (int i = rowOffset; i < rowOffset + rowCount; i++)
            {
                DrawRow(g, Rows[i], FontRow, widths, left, top + RowPadding);
                top += RowHeight(g);
            }
            return CalculateSize(rowCount, g);
        }

        private void DrawRow(Graphics g, string[] cells, Font font, int[] widths, int x, int y)
        {
            for (int c = 0; c < cells.Length && c < widths.Length; c++)
            {
                g.DrawString(cells[c], font, Brushes.Black, x, y);
                x += widths[c];
            }
        }

        private int[] ColumnWidths(Graphics g)
        {
            int[] widths = new int[ColumnHeaders.Length];
            for (int c = 0; c < widths.Length; c++)
            {
                widths[c] = (int)g.MeasureString(ColumnHeaders[c], FontHeader).Width;
                foreach (string[] row in Rows)
                {
                    if (c < row.Length)
                    {
                        widths[c] = Math.Max(widths[c], (int)g.MeasureString(row[c], FontRow).Width);
                    }
                }
                widths[c] += ColumnGap;
            }
            return widths;
        }

        private static int Sum(int[] values)
        {
            int sum = 0;
            foreach (int v in values)
            {
                sum += v;
            }
            return sum;
        }

        private int TitleHeight(Graphics g)
        {
            return (int)FontTitle.GetHeight(g);
        }

        private int HeaderHeight(Graphics g)
        {
            return (int)(FontHeader.GetHeight(g) + HeaderPadding + HeaderPadding);
        }

        private int RowHeight(Graphics g)
        {
            return (int)(FontRow.GetHeight(g) + RowPadding + RowPadding);
        }
    }
}
