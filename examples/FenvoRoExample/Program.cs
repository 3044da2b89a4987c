using System;
using System.Drawing.Printing;
using System.Windows.Forms;
using FenvoRo.WindowsForms;
using FenvoRo.WindowsForms.Printing;

namespace FenvoRoExample
{
    /// <summary>
    /// Prints a table of ROWS rows (default 120) through CustomPrintDocument into a print preview,
    /// shown as the main form of a SingleInstanceApplication.
    ///
    ///   FenvoRoExample [ROWS]
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            PrintPreviewDialog preview = new PrintPreviewDialog();
            preview.Document = new TablePrintDocument(args.Length > 0 ? int.Parse(args[0]) : 120);
            new SingleInstanceApplication(preview).Run(args);
        }
    }

    /// <summary>
    /// A document with the title banner and one table, which CustomPrintDocument spreads over as
    /// many pages as it needs.
    /// </summary>
    public class TablePrintDocument : CustomPrintDocument
    {
        public readonly PrintTable Table = new PrintTable("Measurements", "Number", "Time", "Volume (l)");

        public TablePrintDocument(int rows)
        {
            title1 = "FenvoRo printing example";
            title2 = rows + " rows";
            for (int i = 1; i <= rows; i++)
            {
                Table.Rows.Add(new[] { i.ToString(), TimeSpan.FromSeconds(i * 7).ToString(), (i * 0.05).ToString("0.00") });
            }
        }

        /// <summary>
        /// The draw routine of the table; called once per page the table is on.
        /// </summary>
        public virtual System.Drawing.Size PrintTableRows(PrintPageEventArgs e, int y, int rowOffset, int rowCount)
        {
            return Table.Print(e, y, rowOffset, rowCount);
        }

        protected override void BuildPrintItemsList(PrintPageEventArgs e, PrintPageEventArgs dummyPrintPageEventArgs)
        {
            base.BuildPrintItemsList(e, dummyPrintPageEventArgs);
            AddTablePrintItem(printList, new PrintItemDelegate(PrintTableRows), Table, e, dummyPrintPageEventArgs);
        }
    }
}
