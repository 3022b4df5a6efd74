/*
 * Shows a white page with the logo filling the space and a fixed hint line docked below it. The
 * page has no logic.
 */
namespace EvriNor.Views
{
    /// <summary>
    /// Start page of a device tab, shown while no editor is open.
    /// </summary>
    public class frmStart : Form
    {
        public frmStart()
        {
            BackColor = Color.White;
            PictureBox logo = new PictureBox()
            {
                Image = Properties.Resources.Draratec_Logo,
                SizeMode = PictureBoxSizeMode.Zoom,
                Dock = DockStyle.Fill
            };
            Label hint = new Label()
            {
                Text = "Create or open a configuration in the File menu, or connect a device in the Device menu, then choose a page on the left.",
                Dock = DockStyle.Bottom,
                Height = 40,
                TextAlign = ContentAlignment.MiddleCenter
            };
            // The label takes the bottom 40 pixels, and the Fill logo gets the space that remains.
            Controls.Add(logo);
            Controls.Add(hint);
        }
    }
}
