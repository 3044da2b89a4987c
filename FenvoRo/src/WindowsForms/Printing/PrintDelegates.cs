/*
 * Defines a print-item callback that takes page args, y, row offset and row count, and returns a
 * Size.
 */
using System.Drawing;
using System.Drawing.Printing;
namespace FenvoRo.WindowsForms.Printing
{
   public delegate Size PrintItemDelegate(PrintPageEventArgs e, int y, int rowOffset, int rowCount);
}
