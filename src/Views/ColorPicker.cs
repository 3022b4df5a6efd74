/*
 * Edits one 32-bit color, packed as alpha, red, green and blue from the high byte down, through
 * four slider and number pairs, a hue and brightness field, and a preview. Each edit path writes
 * the trackbars, and UpdateColor then repacks them into _currentColor. While code writes to the
 * controls, isUpdating keeps their ValueChanged handlers from firing back into each other.
 * SetColor goes the other way and unpacks a value into all eight controls. SelectedColor reports
 * the working value whether or not the dialog was accepted, so callers check the dialog result.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace EvriNor.Views
{
    public class ColorPicker : Form
    {
        /// <summary>
        /// Packed as 0xAARRGGBB; for example, 0x80FF0000 unpacks to alpha 128, red 255, green 0 and
        /// blue 0.
        /// </summary>
        uint _currentColor = 0;

        public uint SelectedColor
        {
            get { return _currentColor; }
        }

        /// <summary>
        /// SetColor must run after InitializeColorPicker, because it writes to the trackbars and
        /// number boxes that method creates.
        /// </summary>
        public ColorPicker(uint oldColor)
        {
            _currentColor = oldColor;
            InitializeComponent();
            InitializeColorPicker();
            SetColor(oldColor);
        }

        PictureBox picColorField, picPreview;
        TrackBar trackA, trackR, trackG, trackB;
        NumericUpDown numA, numR, numG, numB;
        Label lblHex;
        Button btnOK, btnCancel;
        /// <summary>
        /// True while code writes to the controls, so their ValueChanged handlers return at once
        /// instead of reading half-updated controls and writing back.
        /// </summary>
        bool isUpdating = false;
        private IContainer components = null;

        private void InitializeColorPicker()
        {
            this.Text = "Color Picker";
            this.Size = new Size(520, 380);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterParent;

            // Color Field
            picColorField = new PictureBox() { Location = new Point(10, 10), Size = new Size(256, 256), BorderStyle = BorderStyle.FixedSingle };
            picColorField.Paint += PicColorField_Paint;
            picColorField.MouseDown += PicColorField_MouseDown;
            picColorField.MouseMove += PicColorField_MouseMove;
            this.Controls.Add(picColorField);

            // Preview
            picPreview = new PictureBox() { Location = new Point(280, 10), Size = new Size(220, 80), BorderStyle = BorderStyle.FixedSingle };
            picPreview.Paint += PicPreview_Paint;
            this.Controls.Add(picPreview);

            lblHex = new Label() { Location = new Point(280, 95), Size = new Size(220, 20), TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Consolas", 10) };
            this.Controls.Add(lblHex);

            // ARGB Sliders
            int sliderY = 120;
            CreateARGBSlider("Alpha:", ref trackA, ref numA, sliderY);
            CreateARGBSlider("Red:", ref trackR, ref numR, sliderY + 40);
            CreateARGBSlider("Green:", ref trackG, ref numG, sliderY + 80);
            CreateARGBSlider("Blue:", ref trackB, ref numB, sliderY + 120);

            // Buttons
            btnOK = new Button() { Text = "OK", Location = new Point(280, 300), Size = new Size(100, 30), DialogResult = DialogResult.OK };
            this.Controls.Add(btnOK);

            btnCancel = new Button() { Text = "Cancel", Location = new Point(390, 300), Size = new Size(100, 30), DialogResult = DialogResult.Cancel };
            this.Controls.Add(btnCancel);

            this.AcceptButton = btnOK;
            this.CancelButton = btnCancel;
        }

        private void CreateARGBSlider(string label, ref TrackBar track, ref NumericUpDown num, int y)
        {
            Label lbl = new Label() { Text = label, Location = new Point(280, y + 5), Size = new Size(50, 20) };
            this.Controls.Add(lbl);

            track = new TrackBar() { Location = new Point(335, y), Size = new Size(100, 30), Minimum = 0, Maximum = 255, TickFrequency = 32 };
            track.ValueChanged += Slider_ValueChanged;
            this.Controls.Add(track);

            num = new NumericUpDown() { Location = new Point(440, y + 2), Size = new Size(50, 20), Minimum = 0, Maximum = 255 };
            num.ValueChanged += NumBox_ValueChanged;
            this.Controls.Add(num);
        }

        private void SetColor(uint color)
        {
            // The flag stays set until all eight controls and the preview are updated. Otherwise
            // each write would trigger a handler that repacks the color from controls not yet
            // written.
            isUpdating = true;
            byte A = (byte)((color >> 24) & 0xFF);
            byte R = (byte)((color >> 16) & 0xFF);
            byte G = (byte)((color >> 8) & 0xFF);
            byte B = (byte)(color & 0xFF);

            trackA.Value = A; numA.Value = A;
            trackR.Value = R; numR.Value = R;
            trackG.Value = G; numG.Value = G;
            trackB.Value = B; numB.Value = B;

            _currentColor = color;
            UpdatePreview();
            isUpdating = false;
        }

        /// <summary>
        /// A slider moved: the number boxes copy all four sliders, then the color is repacked from
        /// the sliders.
        /// </summary>
        private void Slider_ValueChanged(object sender, EventArgs e)
        {
            if (isUpdating) return;

            isUpdating = true;
            numA.Value = trackA.Value;
            numR.Value = trackR.Value;
            numG.Value = trackG.Value;
            numB.Value = trackB.Value;
            UpdateColor();
            isUpdating = false;
        }

        private void NumBox_ValueChanged(object sender, EventArgs e)
        {
            if (isUpdating) return;

            isUpdating = true;
            // The changed number box is mirrored into its slider, and this has to happen first
            // because UpdateColor reads only the sliders.
            trackA.Value = (int)numA.Value;
            trackR.Value = (int)numR.Value;
            trackG.Value = (int)numG.Value;
            trackB.Value = (int)numB.Value;
            UpdateColor();
            isUpdating = false;
        }

        /// <summary>
        /// The trackbars are the source of truth for the packed value; alpha 255, red 16, green 32
        /// and blue 48 give 0xFF102030.
        /// </summary>
        private void UpdateColor()
        {
            uint a = (uint)trackA.Value;
            uint r = (uint)trackR.Value;
            uint g = (uint)trackG.Value;
            uint b = (uint)trackB.Value;
            _currentColor = (a << 24) | (r << 16) | (g << 8) | b;
            UpdatePreview();
        }

        private void UpdatePreview()
        {
            // The label always shows eight upper-case hex digits with leading zeros, so blue 255
            // alone at alpha 0 reads 0x000000FF.
            lblHex.Text = $"0x{_currentColor:X8}";
            picPreview.Invalidate();
            picColorField.Invalidate(); // Refresh selector
        }

        /// <summary>
        /// Draws a left-to-right rainbow of hues, darkens it toward black from top to bottom, then
        /// marks where the current color's hue and brightness fall. The field has no axis for
        /// saturation.
        /// </summary>
        private void PicColorField_Paint(object sender, PaintEventArgs e)
        {
            using (LinearGradientBrush gradBrush = new LinearGradientBrush(new Rectangle(0, 0, picColorField.Width, picColorField.Height),
                Color.Red, Color.Blue, 0f))
            {
                ColorBlend cb = new ColorBlend();
                cb.Positions = new float[] { 0f, 0.17f, 0.33f, 0.5f, 0.67f, 0.83f, 1.0f };
                cb.Colors = new Color[] { Color.Red, Color.Yellow, Color.Green, Color.Cyan, Color.Blue, Color.Magenta, Color.Red };
                gradBrush.InterpolationColors = cb;
                e.Graphics.FillRectangle(gradBrush, 0, 0, picColorField.Width, picColorField.Height);
            }

            // At 90 degrees the gradient runs downward, from fully transparent black at the top to
            // opaque black at the bottom.
            using (LinearGradientBrush gradBrush = new LinearGradientBrush(new Rectangle(0, 0, picColorField.Width, picColorField.Height),
                Color.FromArgb(0, 0, 0, 0), Color.FromArgb(255, 0, 0, 0), 90f))
            {
                e.Graphics.FillRectangle(gradBrush, 0, 0, picColorField.Width, picColorField.Height);
            }

            // Find position of the current color
            byte r = (byte)((_currentColor >> 16) & 0xFF);
            byte g = (byte)((_currentColor >> 8) & 0xFF);
            byte b = (byte)((_currentColor >> 0) & 0xFF);

            // Hue and value follow the usual RGB-to-HSV formulas. For red 255, green 128 and blue
            // 0, max is 1, delta is 1 and hue is about 30.1, so on a 256-pixel field the marker
            // sits near x 21, y 0.
            float max = Math.Max(r, Math.Max(g, b)) / 255.0f;
            float min = Math.Min(r, Math.Min(g, b)) / 255.0f;
            float delta = max - min;
            float hue = 0;

            // Greys, including black and white, have zero delta and keep hue 0, so their marker
            // sits on the left edge at a height set by their brightness.
            if (delta != 0)
            {
                if (max == r / 255.0f)
                    hue = 60 * (((g / 255.0f - b / 255.0f) / delta) % 6);
                else if (max == g / 255.0f)
                    hue = 60 * (((b / 255.0f - r / 255.0f) / delta) + 2);
                else if (max == b / 255.0f)
                    hue = 60 * (((r / 255.0f - g / 255.0f) / delta) + 4);

                // The C# remainder keeps the sign of its left operand, so a red-led color with
                // more blue than green comes out negative: red 255, green 0 and blue 128 give
                // about -30.1, which becomes 329.9.
                if (hue < 0) hue += 360;
            }

            int x = (int)((hue / 360.0f) * picColorField.Width);
            int y = (int)((1 - max) * picColorField.Height);

            // A white ring under a thinner black one keeps the marker visible on both light and
            // dark parts of the field.
            using (Pen whitePen = new Pen(Color.White, 2))
                e.Graphics.DrawEllipse(whitePen, x - 5, y - 5, 10, 10);

            using (Pen blackPen = new Pen(Color.Black, 1))
                e.Graphics.DrawEllipse(blackPen, x - 5, y - 5, 10, 10);
        }

        private void PicColorField_MouseDown(object sender, MouseEventArgs e)
        {
            PickColorFromField(e.X, e.Y);
        }

        private void PicColorField_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                PickColorFromField(e.X, e.Y);
            }
        }

        /// <summary>
        /// Coordinates are clamped to the field, so dragging past its edge picks the edge color.
        /// Saturation is fixed at 1, so the field yields only fully saturated colors darkened
        /// toward black. On a 256-pixel field, x 128 and y 64 give hue 180 and value 0.75.
        /// </summary>
        private void PickColorFromField(int x, int y)
        {
            x = Math.Max(0, Math.Min(x, picColorField.Width - 1));
            y = Math.Max(0, Math.Min(y, picColorField.Height - 1));

            float hue = ((float)x / picColorField.Width) * 360;
            float value = 1.0f - ((float)y / picColorField.Height);
            float saturation = 1.0f;

            Color newColor = ColorFromHSV(hue, saturation, value);

            isUpdating = true; // Prevent circular updates

            // Extract RGB from newColor, but keep the ORIGINAL Alpha value
            uint r = newColor.R;
            uint g = newColor.G;
            uint b = newColor.B;

            // Update ARGB sliders
            trackR.Value = (int)r;
            trackG.Value = (int)g;
            trackB.Value = (int)b;
            numR.Value = r;
            numG.Value = g;
            numB.Value = b;

            // UpdateColor reads alpha from trackA, which this method never writes.
            UpdateColor();
            isUpdating = false;
        }


        /// <summary>
        /// A checkerboard of 10-pixel tiles goes under the color so transparency shows: the tile at
        /// x 10, y 0 has an index sum of 1 and is light grey, while the tile at 0, 0 is white. The
        /// color is then filled over the whole box, and the tiles show through in proportion to its
        /// alpha.
        /// </summary>
        private void PicPreview_Paint(object sender, PaintEventArgs e)
        {
            int tileSize = 10;
            for (int y = 0; y < picPreview.Height; y += tileSize)
            {
                for (int x = 0; x < picPreview.Width; x += tileSize)
                {
                    Color tileColor = ((x / tileSize + y / tileSize) % 2 == 0) ? Color.White : Color.LightGray;
                    using (SolidBrush brush = new SolidBrush(tileColor))
                    {
                        e.Graphics.FillRectangle(brush, x, y, tileSize, tileSize);
                    }
                }
            }

            // Extract RGB from the current color
            byte a = (byte)((_currentColor >> 24) & 0xFF);
            byte r = (byte)((_currentColor >> 16) & 0xFF);
            byte g = (byte)((_currentColor >> 8) & 0xFF);
            byte b = (byte)((_currentColor >> 0) & 0xFF);

            using (SolidBrush brush = new SolidBrush(Color.FromArgb(a, r, g, b)))
            {
                e.Graphics.FillRectangle(brush, 0, 0, picPreview.Width, picPreview.Height);
            }
        }


        /// <summary>
        /// Takes hue in degrees and saturation and value from 0 to 1. The hue picks a 60-degree
        /// sector hi and a fraction f within it, and the sector arranges the levels v, p, q and t
        /// into red, green and blue. For hue 180, saturation 1 and value 0.75: hi is 3, f is 0, v
        /// and q are 191, and p and t are 0, giving red 0, green 191 and blue 191.
        /// </summary>
        private Color ColorFromHSV(double hue, double saturation, double value)
        {
            // The % 6 folds a hue of exactly 360 back into sector 0, red.
            int hi = Convert.ToInt32(Math.Floor(hue / 60)) % 6;
            double f = (hue / 60) - Math.Floor(hue / 60);
            value = value * 255;
            int v = Convert.ToInt32(value);
            int p = Convert.ToInt32(value * (1 - saturation));
            int q = Convert.ToInt32(value * (1 - f * saturation));
            int t = Convert.ToInt32(value * (1 - (1 - f) * saturation));

            if (hi == 0) return Color.FromArgb(255, v, t, p);
            else if (hi == 1) return Color.FromArgb(255, q, v, p);
            else if (hi == 2) return Color.FromArgb(255, p, v, t);
            else if (hi == 3) return Color.FromArgb(255, p, q, v);
            else if (hi == 4) return Color.FromArgb(255, t, p, v);
            else return Color.FromArgb(255, v, p, q);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The size set here is replaced, because InitializeColorPicker runs afterwards and sets
        /// Size to 520 by 380.
        /// </summary>
        private void InitializeComponent()
        {
            SuspendLayout();
            // 
            // ColorPicker
            // 
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(800, 450);
            Name = "ColorPicker";
            Text = "ColorPicker";
            ResumeLayout(false);
        }
    }
}
