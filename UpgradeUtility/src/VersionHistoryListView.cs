using System.Drawing;
using System.Windows.Forms;

namespace Upgrade_Utility
{
    /// <summary>
    /// The unit's version history: one row per record with its keyword, version, date and time.
    /// Rows are added first; CreateListView then (re)creates the columns and shows them.
    /// </summary>
    internal class VersionHistoryListView : ListView
    {
        public VersionHistoryListView()
        {
            View = View.Details;
            FullRowSelect = true;
            Size = new Size(390, 90);
            Visible = false;
        }

        public void AddItem(string text)
        {
            Items.Add(new ListViewItem(text));
        }

        /// <summary>
        /// Adds a cell to the last row.
        /// </summary>
        public void AddSubItem(string text)
        {
            if (Items.Count > 0)
            {
                Items[Items.Count - 1].SubItems.Add(text);
            }
        }

        public void CreateListView()
        {
            Columns.Clear();
            Columns.Add("Version", 120);
            Columns.Add("Number", 80);
            Columns.Add("Date", 90);
            Columns.Add("Time", 70);
        }

        public void ChangeToGrey()
        {
            ForeColor = Color.Gray;
            foreach (ListViewItem item in Items)
            {
                item.ForeColor = Color.Gray;
            }
        }
    }
}
