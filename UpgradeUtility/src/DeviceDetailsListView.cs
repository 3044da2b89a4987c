using System.Drawing;
using System.Windows.Forms;

namespace Upgrade_Utility
{
    /// <summary>
    /// The two-column device details list: the device's name, port and serial number, then a
    /// blank row and one row per installed module with its version. It draws itself, and
    /// ChangeToGrey greys it once the upgrade is done.
    /// </summary>
    public class DeviceDetailsListView : ListView
    {
        private string _deviceName;
        private string _commPort;
        private string _serialNumber;
        private Color _textColour = Color.Black;

        public DeviceDetailsListView()
        {
            View = View.Details;
            HeaderStyle = ColumnHeaderStyle.None;
            OwnerDraw = true;
        }

        public void AddDeviceName(string name)
        {
            _deviceName = name;
        }

        public void AddCommPort(string port)
        {
            _commPort = port;
        }

        public void AddSerialNumber(string serialNumber)
        {
            _serialNumber = serialNumber;
        }

        /// <summary>
        /// Creates the two columns and puts the name, port and serial number rows at the top;
        /// module rows already added stay below them.
        /// </summary>
        public void CreateListView()
        {
            _textColour = Color.Black;
            if (Columns.Count == 0)
            {
                Columns.Add(string.Empty, 80);
                Columns.Add(string.Empty, 120);
            }
            string[,] rows = { { "Device", _deviceName }, { "Port", _commPort }, { "Serial Number", _serialNumber } };
            for (int i = 0; i < 3; i++)
            {
                Items.Insert(i, new ListViewItem(new string[] { rows[i, 0], rows[i, 1] ?? string.Empty }));
            }
            UpdateColumnWidth();
        }

        public void AddItem(string text)
        {
            Items.Add(new ListViewItem(text ?? string.Empty));
        }

        /// <summary>
        /// Adds a cell to the last row.
        /// </summary>
        public void AddSubItem(string text)
        {
            if (Items.Count > 0)
            {
                Items[Items.Count - 1].SubItems.Add(text ?? string.Empty);
            }
        }

        public void UpdateColumnWidth()
        {
            foreach (ColumnHeader column in Columns)
            {
                column.Width = -2;
            }
        }

        public void ChangeToGrey()
        {
            _textColour = Color.Gray;
            Invalidate();
        }

        protected override void OnDrawColumnHeader(DrawListViewColumnHeaderEventArgs e)
        {
            e.DrawDefault = true;
        }

        protected override void OnDrawItem(DrawListViewItemEventArgs e)
        {
        }

        protected override void OnDrawSubItem(DrawListViewSubItemEventArgs e)
        {
            using (Brush back = new SolidBrush(BackColor))
            {
                e.Graphics.FillRectangle(back, e.Bounds);
            }
            Font font = e.ColumnIndex == 0 ? new Font(Font, FontStyle.Bold) : Font;
            TextRenderer.DrawText(e.Graphics, e.SubItem.Text, font, e.Bounds, _textColour, TextFormatFlags.Left | TextFormatFlags.VerticalCenter);
        }
    }
}
