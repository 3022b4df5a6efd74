/*
 * A small modeless window with a main text line, a second text line and a bar. The setters can be
 * called from any thread: off the UI thread they queue themselves with BeginInvoke and return at
 * once, without waiting for the update.
 */
namespace EvriNor.Views
{
    /// <summary>
    /// Progress window that Protocol drives while it reads or writes a device; the calls may come
    /// from worker threads.
    /// </summary>
    public class formProgress : Form
    {
        private Label labelText;
        private Label labelSubText;
        private ProgressBar progressBar;

        public formProgress()
        {
            Text = "Progress";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            // Without a control box the user cannot close the window, so the caller must close it,
            // as deviceJob does.
            ControlBox = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(400, 100);
            labelText = new Label() { Location = new Point(10, 10), Size = new Size(380, 20) };
            labelSubText = new Label() { Location = new Point(10, 32), Size = new Size(380, 20) };
            progressBar = new ProgressBar() { Location = new Point(10, 60), Size = new Size(380, 25) };
            Controls.AddRange(new Control[] { labelText, labelSubText, progressBar });
        }

        public void setText(string text, string subText)
        {
            if (InvokeRequired)
            {
                // BeginInvoke does not block the worker thread. Queued updates run later on the UI
                // thread in the order they were queued.
                BeginInvoke(new Action(() => setText(text, subText)));
                return;
            }
            labelText.Text = text;
            labelSubText.Text = subText;
        }

        public void setProgress(int percent)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => setProgress(percent)));
                return;
            }
            // The value is clamped to the bar's default 0 to 100 range, so 130 shows as 100 and -5
            // shows as 0; the bar itself rejects values outside that range.
            progressBar.Value = Math.Max(0, Math.Min(100, percent));
        }
    }
}
