using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.VisualStudio.Shell;

namespace BrariBex.VisualStudio
{
    // ══════════════════════════════════════════════════════════════════════
    // ChatController — the small modal prompts (WinForms, as VS's own option
    // pages are) and the file picker, all shown on the main thread.
    // ══════════════════════════════════════════════════════════════════════
    public sealed partial class ChatController
    {
        /// <summary>The text entered, or null on Cancel or close. A password prompt starts empty.</summary>
        private async Task<string> PromptTextAsync(string title, string label, string defaultValue, bool password = false)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            var box = new TextBox { Dock = DockStyle.Top, UseSystemPasswordChar = password, Text = password ? string.Empty : defaultValue ?? string.Empty };
            box.SelectAll();
            return ShowPrompt(title, label, box, 150) ? box.Text : null;
        }

        /// <summary>The chosen element of items itself, or null on Cancel, close or an empty list.</summary>
        private async Task<string> PromptChoiceAsync(string title, string prompt, IReadOnlyList<string> items, string defaultItem)
        {
            if (items == null || items.Count == 0) return null;
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            var list = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
            list.Items.AddRange(items.Cast<object>().ToArray());
            list.SelectedIndex = Math.Max(0, items.ToList().IndexOf(defaultItem));
            return ShowPrompt(title, prompt, list, 320) && list.SelectedIndex >= 0 ? items[list.SelectedIndex] : null;
        }

        // OK is the accept button (Enter, or a double-click in a list), Cancel the cancel button (Esc).
        private static bool ShowPrompt(string title, string text, Control input, int height)
        {
            using (var form = new Form
            {
                Text = title, ClientSize = new Size(440, height), Padding = new Padding(10),
                FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false,
                ShowInTaskbar = false, StartPosition = FormStartPosition.CenterScreen,
            })
            {
                var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
                var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
                var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 36 };
                buttons.Controls.AddRange(new Control[] { cancel, ok });
                // Docking runs from the last control added: buttons at the bottom, the text on top,
                // the input below it.
                form.Controls.Add(input);
                form.Controls.Add(new Label { Text = text, Dock = DockStyle.Top, AutoSize = true, MaximumSize = new Size(420, 0), Padding = new Padding(0, 0, 0, 6) });
                form.Controls.Add(buttons);
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                input.DoubleClick += (s, e) => { if (input is ListBox) form.DialogResult = DialogResult.OK; };
                return form.ShowDialog() == DialogResult.OK;
            }
        }

        /// <summary>The files picked, starting in the solution folder; none on Cancel.</summary>
        private async Task<string[]> PickFilesAsync(string filter)
        {
            var root = (await SafeWorkspaceAsync())?.Root;
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            using (var dialog = new OpenFileDialog { Filter = filter, Multiselect = true, InitialDirectory = root ?? string.Empty })
                return dialog.ShowDialog() == DialogResult.OK ? dialog.FileNames : new string[0];
        }
    }
}
