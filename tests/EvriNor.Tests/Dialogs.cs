// Every test class sets the shared Program.activeConfig, so the classes must not run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvriNor.Tests
{
    /// <summary>
    /// Answers the modal dialogs (message boxes, input boxes) that the code under test opens:
    /// a timer that runs inside their modal loop closes each one and notes its text.
    /// </summary>
    public sealed class Dialogs : IDisposable
    {
        private readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer() { Interval = 50 };
        private readonly Queue<string> _inputs;
        public List<string> Shown = new List<string>();

        /// <param name="inputs">what to type into input boxes, in order</param>
        public Dialogs(params string[] inputs)
        {
            _inputs = new Queue<string>(inputs);
            _timer.Tick += (s, e) =>
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                {
                    if (!form.Modal) continue;
                    TextBox box = form.Controls.OfType<TextBox>().FirstOrDefault();
                    // Mono's message box paints its text, which it keeps in a private field.
                    object text = form.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.GetValue(form);
                    Shown.Add(form.Text + ": " + (text ?? string.Join(" ", form.Controls.Cast<Control>().Select(c => c.Text))));
                    if (box != null && _inputs.Count > 0)
                    {
                        box.Text = _inputs.Dequeue();
                        form.DialogResult = DialogResult.OK;
                    }
                    else
                    {
                        form.DialogResult = box != null ? DialogResult.Cancel : DialogResult.OK;
                    }
                }
            };
            _timer.Start();
        }

        public void Dispose()
        {
            _timer.Stop();
            _timer.Dispose();
        }
    }
}
