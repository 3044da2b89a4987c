using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Drawing.Text;

namespace FenvoRo.WindowsForms.Printing
{
    /// <summary>
    /// Layout happens once, on the first page: every item gets a page number and Y position in
    /// printList. Each page then redraws only the items tagged with it.
    /// </summary>
    public class CustomPrintDocument : PrintDocument
    {
        public const int VerticalPixelGap = 12;             // space between objets vertically (in pixels)
        public const int footerHeight = 105;                // define space between the bottom line and the bottom margin

        /// <summary>
        /// This is the zero-based index of the last page, so a value of 2 means three pages.
        /// </summary>
        protected uint     totalPages = 0;                  // this is the print count for the current print job
        protected uint     currPage = 0;                    // this is the current page number
        protected List<PrintItem> printList;                // a list of specific PintItems

        protected int   cursorLocationY = 0;                // stores the current y position on the page
        protected int   cursorLocationX = 0;                // stores the current x position on the page
        protected bool  renderGreyScale = false;            // test to render screen on grey or colour

        protected string  fontName;
        protected Font    fontPageTitle1;
        protected Font    fontPageTitle2;
        protected Font    fontSectionHeader;
        protected Font    fontLabel;
        protected Font    fontNormal;
        protected Font    fontValue;
        protected Font    fontTableTitle;
        protected Font    fontTableRow;

        protected bool printTitle = true;
        protected string title1;
        protected string title2;

        #region Con-Destructors
        // constructor
        public CustomPrintDocument() : base()
        {
            fontName = "Tahoma";
            fontPageTitle1   = new Font(fontName, 14, FontStyle.Bold);
            fontPageTitle2   = new Font(fontName, 10, FontStyle.Regular);
            fontSectionHeader = new Font(fontName, 10, FontStyle.Bold);
            fontLabel        = new Font(fontName, 8.25f, FontStyle.Bold);
            fontNormal       = new Font(fontName, 8.25f, FontStyle.Regular);
            fontValue        = new Font(fontName, 8.25f, FontStyle.Regular);

            fontTableTitle   = new Font(fontName, 7, FontStyle.Bold);
            fontTableRow     = new Font(fontName, 7, FontStyle.Regular);

            printList = new List<PrintItem>(10);
        }

        // de-constructor
        ~CustomPrintDocument()
        {
            fontPageTitle1 = null;
            fontPageTitle2 = null;
            fontSectionHeader = null;
        }
        #endregion

        #region Events

        protected override void OnBeginPrint(PrintEventArgs e)
        {
            // Resetting currPage to 0 makes the next PrintPage run the layout pass.
            currPage = 0;
            totalPages = 0;
            printList.Clear();
            base.OnBeginPrint(e);
        }

        protected override void OnPrintPage(PrintPageEventArgs e)
        {
            base.OnPrintPage(e);

            // Check to see if there are more pages to print.
            e.HasMorePages = PerformPrintPage(e);
        }
        #endregion

        #region Methods
        public virtual bool PerformPrintPage(PrintPageEventArgs e)
        {                
            e.Graphics.PageUnit = GraphicsUnit.Document;

            // create the new drawing surface with a 3x factor
            Point origin = new Point(e.MarginBounds.Left * 3, e.MarginBounds.Top * 3);
            // Margin bounds are in hundredths of an inch and Document units are 1/300 inch, so the
            // bounds are multiplied by 3. For example, a 650-wide margin area becomes 1949 units,
            // with the -1 keeping the far edges inside.
            Size displaySize = new Size(e.MarginBounds.Width * 3 - 1, e.MarginBounds.Height * 3 - 1);
            Rectangle displayBounds = new Rectangle(origin, displaySize);
            PrintPageEventArgs printArgs = new PrintPageEventArgs(e.Graphics, displayBounds, e.PageBounds, e.PageSettings);

            e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            cursorLocationY = e.MarginBounds.Top;

            if (currPage == 0)
            {
                // create an dummy PrintPageEventArgs to mimic a real PrintPageEvent
                // needed for adding the print item and getting its size, but doesn't
                // actually print
                PrintPageEventArgs dummyPrintPageEventArgs = CreateDummyPrintPageEventArgs(e);

                // create the list of print items now.
                BuildPrintItemsList(printArgs, dummyPrintPageEventArgs);
                
                // The measuring pass draws through the same Graphics, so this wipes those marks
                // before the real drawing.
                e.Graphics.Clear(Color.White);
            }

            // start at the current page and iterate through to find the relevant print items
            // for this page -- each page is independent
            foreach (PrintItem item in printList)
            {
                // check for correct page
                if (item.Page == currPage)
                {
                    // execute print routine
                    item.DrawRoutine.Invoke(printArgs, item.YPos, item.RowOffset, item.RowCount);
                }
            }            

            currPage++;
                    
            //see if there are more pages to print
            return (currPage > totalPages) ? false : true;
                                                        
        }

        /// <summary>
        /// Draws two title lines with a gray rule under them and returns the height used. When
        /// printTitle is false it returns zero, so the item only takes up the gap.
        /// </summary>
        protected virtual Size PrintTitleBanner(PrintPageEventArgs e, int y, int rowOffset, int rowCount)
        {
            if (printTitle)
            {
                // draw report header
                SizeF size;
                size = e.Graphics.MeasureString(title1, fontPageTitle1, e.MarginBounds.Width);
                // The measured height is replaced by the font's line height, truncated to whole
                // units, so the second line starts exactly below the first.
                size.Height = (float)(int)fontPageTitle1.GetHeight(e.Graphics);
                Rectangle rectTitle1 = new Rectangle(e.MarginBounds.Left, y, e.MarginBounds.Width, (int)size.Height);
                e.Graphics.DrawString(title1, fontPageTitle1, System.Drawing.Brushes.Black, rectTitle1);

                SizeF size2 = e.Graphics.MeasureString(title2, fontPageTitle2, e.MarginBounds.Width);
                size2.Height = (float)(int)fontPageTitle2.GetHeight(e.Graphics);
                Rectangle rectTitle2 = new Rectangle(e.MarginBounds.Left, y + (int)size.Height, e.MarginBounds.Width, (int)size2.Height);
                e.Graphics.DrawString(title2, fontPageTitle2, System.Drawing.Brushes.Black, rectTitle2);

                // calculate total bounds
                Rectangle title = Rectangle.Union(rectTitle1, rectTitle2);
                title.Width = e.MarginBounds.Width;
                using (Pen bottomBoarder = new Pen(Brushes.Gray, 3)) { e.Graphics.DrawLine(bottomBoarder, title.Left, title.Bottom, title.Right, title.Bottom); }

                return new Size(e.MarginBounds.Width, title.Height);
            }

            return new Size(0, 0);
        }

        protected virtual void BuildPrintItemsList(PrintPageEventArgs e, PrintPageEventArgs dummyPrintPageEventArgs)
        {
            // title page
            AddPrintItem(printList, new PrintItemDelegate(PrintTitleBanner), e, dummyPrintPageEventArgs);
        }

        protected virtual PrintPageEventArgs CreateDummyPrintPageEventArgs(PrintPageEventArgs e)
        {
            // This is the same hint used for drawing, so measured sizes match the drawn ones.
            e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            PrintPageEventArgs dummyPrintPageEventArgs = new PrintPageEventArgs(e.Graphics, e.MarginBounds, e.PageBounds, e.PageSettings);
            return dummyPrintPageEventArgs;
        }

        protected virtual void AddPrintItem(List<PrintItem> printItemList, PrintItemDelegate printDelegate, PrintPageEventArgs e, PrintPageEventArgs dummy)
        {
            // Runs the draw routine against the dummy args only to learn its size.
            Size itemSize = printDelegate.Invoke(dummy, 0, 0, 0);

            // An item that doesn't fit moves whole to the top of the next page; it is never split.
            if (!FitsOnPage(e, cursorLocationY, itemSize.Height))
            {
                totalPages++;
                cursorLocationY = e.MarginBounds.Top;
            }

            printItemList.Add(new PrintItem(totalPages, cursorLocationY, printDelegate, 0, 0));

            // For example, a 40-high item moves the cursor down 40 + 12 = 52.
            cursorLocationY += itemSize.Height + VerticalPixelGap;
        }

        /// <summary>
        /// While the remaining rows don't fit, this works out how many rows fit in the space left
        /// and records that chunk on the current page, then moves to a new page.
        /// </summary>
        protected virtual void AddTablePrintItem(List<PrintItem> printItemList, PrintItemDelegate printDelegate, PrintTable table, PrintPageEventArgs e, PrintPageEventArgs dummy)
        {
            Size size = table.CalculateSize(e.Graphics);
            // determine whether table can fit in the space given
            int pixelsRemaining = size.Height;

            int rowOffset = 0;
            while (!FitsOnPage(e, cursorLocationY, pixelsRemaining))
            {
                // determine pixels on available on page
                // determine how many rows could be printed on the page
                int space           = SpaceOnPage(e, cursorLocationY);
                // Rows = (space - title - (header + 30)) / (row + 12). For example, space 600,
                // title 12, header 10, row 9 gives (600 - 12 - 40) / 21 = 26.
                int number_of_rows  = (space - (int)table.FontTitle.GetHeight(e.Graphics) - (int)(table.FontHeader.GetHeight(e.Graphics) + 15 + 15)) / (int)(table.FontRow.GetHeight(e.Graphics) + 6 + 6);
                // Five rows or fewer are not placed; those rows wait for the next page instead.
                if (number_of_rows > 5)
                {
                    // print on this page the relevant lines
                    printItemList.Add(new PrintItem(totalPages, cursorLocationY, printDelegate, rowOffset, number_of_rows));
                    rowOffset += number_of_rows;

                    pixelsRemaining = pixelsRemaining - (number_of_rows * (int)(table.FontRow.GetHeight(e.Graphics) + 6 + 6));
                }

                totalPages++;
                cursorLocationY = e.MarginBounds.Top;
            }

            // The final chunk (or the whole table) starts at rowOffset and is stored with a row
            // count of 0.
            printItemList.Add(new PrintItem(totalPages, cursorLocationY, printDelegate, rowOffset, 0));

            // The cursor advances only by the height of the rows left after the earlier chunks.
            cursorLocationY += table.CalculateSize(table.Rows.Count - rowOffset, e.Graphics).Height + VerticalPixelGap;
        }

        protected int ConvertToHundrethsInches(float centimetreVal)
        {
            // 1 cm is 0.3937 inch; the result is truncated, so 2 cm gives 78.
            return (int)(centimetreVal * 0.39370078f * 100);
        }

        protected virtual bool FitsOnPage(PrintPageEventArgs e, int y, int height)
        {
            // Strict less-than, measured against a line footerHeight units above the bottom
            // margin.
            return (y + height < e.MarginBounds.Bottom - footerHeight);
        }

        protected virtual int SpaceOnPage(PrintPageEventArgs e, int y)
        {
            return (e.MarginBounds.Bottom - footerHeight - y);
        }

        protected Color GreyScaleConverter(Color color)
        {
            if (renderGreyScale)
            {
                // The weights sum to 1, so val stays within 0..255; for example, pure red 255
                // gives 76. The result is always opaque.
                int val = (int)((color.R * 0.3) + (color.G * 0.59) + (color.B * 0.11));
                return Color.FromArgb(val, val, val);
            }
            else
                return color;
        }
        #endregion

    }
}
