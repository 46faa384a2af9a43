/*
 * A flat button for the panel's N/S/E/W keys that paints itself: its background, a one-pixel border
 * in BorderColor and its text centred in the whole button. Painting the text here keeps a large
 * label visible in a small button, where the runtime's own button drawing may leave it out.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ASCOM.GarvoTia.Telescope
{
    internal sealed class CenteredButton : Button
    {
        public CenteredButton()
        {
            FlatStyle = FlatStyle.Flat;
            UseVisualStyleBackColor = false;
        }

        public Color BorderColor { get; set; }

        protected override void OnPaint(PaintEventArgs e)
        {
            Rectangle bounds = ClientRectangle;
            using (SolidBrush background = new SolidBrush(BackColor))
            using (Pen border = new Pen(BorderColor))
            {
                e.Graphics.FillRectangle(background, bounds);
                e.Graphics.DrawRectangle(border, 0, 0, bounds.Width - 1, bounds.Height - 1);
            }
            TextRenderer.DrawText(e.Graphics, Text, Font, bounds, ForeColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        }
    }
}
