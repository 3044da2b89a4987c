using System;
using System.Drawing;
using System.Windows.Forms;

namespace Upgrade_Utility
{
    /// <summary>
    /// A list whose items are drawn as radio buttons: the selected item is the checked one. Its
    /// back colour may be transparent, so it sits on a panel of any colour.
    /// </summary>
    public class RadioListBox : ListBox
    {
        private const int GlyphSize = 13;

        public RadioListBox()
        {
            SetStyle(ControlStyles.SupportsTransparentBackColor, true);
            DrawMode = DrawMode.OwnerDrawFixed;
            ItemHeight = 16;
            BorderStyle = BorderStyle.None;
        }

        /// <summary>
        /// Makes the list height pixels high and as wide as its container allows.
        /// </summary>
        public void InitialiseRadioListBox(int height)
        {
            Height = height;
            if (Parent != null)
            {
                Width = Math.Max(Width, Parent.ClientSize.Width - Left - 10);
            }
            Invalidate();
        }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            if (e.Index < 0 || e.Index >= Items.Count)
            {
                return;
            }
            Color back = BackColor == Color.Transparent ? (Parent != null ? Parent.BackColor : SystemColors.Window) : BackColor;
            using (Brush backBrush = new SolidBrush(back))
            {
                e.Graphics.FillRectangle(backBrush, e.Bounds);
            }
            bool selected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
            ButtonState state = selected ? ButtonState.Checked : ButtonState.Normal;
            if (!Enabled)
            {
                state |= ButtonState.Inactive;
            }
            int glyphTop = e.Bounds.Top + (e.Bounds.Height - GlyphSize) / 2;
            ControlPaint.DrawRadioButton(e.Graphics, e.Bounds.Left + 1, glyphTop, GlyphSize, GlyphSize, state);
            Rectangle textBounds = new Rectangle(e.Bounds.Left + GlyphSize + 5, e.Bounds.Top, e.Bounds.Width - GlyphSize - 5, e.Bounds.Height);
            TextRenderer.DrawText(e.Graphics, Items[e.Index].ToString(), Font, textBounds,
                Enabled ? ForeColor : SystemColors.GrayText, TextFormatFlags.VerticalCenter | TextFormatFlags.Left);
        }
    }
}
