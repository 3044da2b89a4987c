using System.Drawing;
using System.Windows.Forms;

namespace Upgrade_Utility
{
    /// <summary>
    /// Paints its Image over whatever lies beneath it (the big tick over the device picture).
    /// </summary>
    internal class TransparentControl : Control
    {
        private Image _image;

        public TransparentControl()
        {
            SetStyle(ControlStyles.SupportsTransparentBackColor | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint, true);
        }

        public Image Image
        {
            get { return _image; }
            set { _image = value; Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (_image != null)
            {
                e.Graphics.DrawImage(_image, 0, 0, Width, Height);
            }
        }
    }
}
