/*
 * Tests the main window through its private members, using reflection. call invokes a non-public
 * method by name, tabs reads the tab control, and selectPage picks a page node under the first
 * root of the selected tab's option tree. One test closes the selected last of two tabs and checks
 * that the other tab stays shown and active; the other opens help for the chosen page.
 */
using EvriNor.ConfigProvider;
using System.Reflection;

namespace EvriNor.Tests
{
    public class MainWindowTests
    {
        private static T call<T>(frmMain form, string method, params object[] args)
        {
            // For methods that return void, Invoke gives null, so call<object> is used for them.
            return (T)typeof(frmMain).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, args);
        }

        private static TabControl tabs(frmMain form)
        {
            return (TabControl)typeof(frmMain).GetField("tabControl", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        private static void selectPage(frmMain form, string page)
        {
            // The first control on each tab page is its DeviceTab.
            DeviceTab tab = (DeviceTab)tabs(form).SelectedTab.Controls[0];
            TreeView tree = (TreeView)typeof(DeviceTab).GetField("optionTree", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(tab);
            // Only the children of the first root node are searched, and First throws when no page
            // has that text.
            tree.SelectedNode = tree.Nodes[0].Nodes.Cast<TreeNode>().First(n => n.Text == page);
        }

        [Fact]
        public void ClosingTheSelectedLastTabLeavesTheOtherShown()
        {
            using frmMain form = new frmMain();
            form.Show();
            Application.DoEvents();
            ConfigMain first = ConfigMain.getConfigByName("PowerBoxX2 Ver: 0001");
            // A path marks the configurations as saved, so closing asks nothing.
            call<object>(form, "showConfig", first, "first.swc");
            call<object>(form, "showConfig", ConfigMain.getConfigByName("MiniPad Ver: 0001"), "second.swc");
            // Mono's fault needs the focus on the closing tab, as after a page was chosen there.
            selectPage(form, "Inputs");

            // The form itself is passed as the sender of the click handler.
            call<object>(form, "closeTab_Click", form, EventArgs.Empty);

            Assert.Single(tabs(form).TabPages);
            // Assert.Same checks that the very same configuration object is both shown and active
            // again.
            Assert.Same(first, ((DeviceTab)tabs(form).SelectedTab.Controls[0]).getDevice().localConfig);
            Assert.Same(first, Program.activeConfig);
        }

        [Fact]
        public void HelpShowsTheTextOfTheSelectedPage()
        {
            using frmMain form = new frmMain();
            call<object>(form, "showConfig", ConfigMain.getConfigByName("PowerBoxX2 Ver: 0001"), null);
            selectPage(form, "Outputs");

            call<object>(form, "help_Click", form, EventArgs.Empty);

            using Form help = Application.OpenForms.Cast<Form>().Last(f => f.Text == "Help");
            // The help text starts with the page name and then a line break.
            Assert.StartsWith("Outputs\nOne row per output of the device.", help.Controls.OfType<RichTextBox>().Single().Text);
        }
    }
}
