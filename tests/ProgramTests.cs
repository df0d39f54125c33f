/*
 * Drives Program's tray menu through reflection: it puts the embedded icon into the private icon
 * field, builds the notify icon, then clicks the startup entries and checks that the shortcut file
 * appears and is then removed.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace TicketPrinterUtil.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// Runs a private static parameterless method of Program by name; a misspelt name makes
        /// GetMethod return null and the call throw.
        /// </summary>
        private static object Call(string method)
        {
            return typeof(Program).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
        }

        private static ToolStripItem MenuItem(string text)
        {
            // Reads the private notifyIcon field, so CreateNotifyIcon must have run first; Single
            // throws unless exactly one item has the given text.
            var notifyIcon = (NotifyIcon)typeof(Program).GetField("notifyIcon", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            return notifyIcon.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(item => item.Text == text);
        }

        [Fact]
        public void TrayIconLoadsAndStartupEntryToggles()
        {
            var icon = new System.Drawing.Icon(typeof(Program).Assembly.GetManifestResourceStream("TicketPrinterUtil.favicon.ico"));
            typeof(Program).GetField("icon", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, icon);
            var startupFile = (string)Call("GetStartupFile");
            // Starts from a state with no shortcut, whatever an earlier run left.
            File.Delete(startupFile);
            Call("CreateNotifyIcon");

            MenuItem("Arrancar automáticamente").PerformClick();

            Assert.Contains("URL=file:///" + typeof(Program).Assembly.Location, File.ReadAllText(startupFile));

            MenuItem("No arrancar automáticamente").PerformClick();

            Assert.False(File.Exists(startupFile));
        }
    }
}
