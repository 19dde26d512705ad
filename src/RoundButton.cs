/*
 * Paints a button as a pale green ring behind a teal disc, with the text drawn white and centered
 * over both.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
namespace Allarel
{
    sealed class RoundButton:Button
    {
        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.SmoothingMode=SmoothingMode.AntiAlias;
            e.Graphics.Clear(MainForm.Background);
            using(SolidBrush glow=new SolidBrush(Color.FromArgb(218,242,230))) e.Graphics.FillEllipse(glow,0,0,Width-1,Height-1);
            // The disc is inset 9 pixels, so a 100-pixel button gets an 81-pixel disc and a ring
            // about 10 pixels wide.
            using(SolidBrush b=new SolidBrush(MainForm.Teal)) e.Graphics.FillEllipse(b,9,9,Width-19,Height-19);
            TextRenderer.DrawText(e.Graphics,Text,Font,ClientRectangle,Color.White,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter);
        }
    }
}
