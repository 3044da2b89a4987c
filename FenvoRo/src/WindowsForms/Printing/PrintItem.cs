namespace FenvoRo.WindowsForms.Printing
{
    /// <summary>
    /// One entry of a print layout: the draw routine that runs on a page, where it starts, and
    /// for a table the rows it covers (RowCount 0 means to the end).
    /// </summary>
    public class PrintItem
    {
        public PrintItem(uint page, int yPos, PrintItemDelegate drawRoutine, int rowOffset, int rowCount)
        {
            Page = page;
            YPos = yPos;
            DrawRoutine = drawRoutine;
            RowOffset = rowOffset;
            RowCount = rowCount;
        }

        public uint Page { get; private set; }
        public int YPos { get; private set; }
        public PrintItemDelegate DrawRoutine { get; private set; }
        public int RowOffset { get; private set; }
        public int RowCount { get; private set; }
    }
}
