using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// Mono's Windows Forms crashes the test host when forms are used from parallel tests.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BlockPuzzleGame.Tests
{
    /// <summary>
    /// Drives a real MainForm, started in a temporary folder of its own, through the handlers that
    /// its buttons, keys and mouse call, and reads its private state by reflection.
    /// </summary>
    public sealed class FormDriver : IDisposable
    {
        private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

        public MainForm Form { get; private set; }
        public string Folder { get; private set; }

        public FormDriver(string folder = null)
        {
            Folder = folder ?? Path.Combine(Path.GetTempPath(), "BlockPuzzleGame.Tests." + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            Directory.SetCurrentDirectory(Folder);
            Form = new MainForm();
        }

        public GameState State { get { return Get<GameState>("currentState"); } }
        public GameState Preview { get { return Get<GameState>("previewState"); } }
        public Dictionary<int, int> Moves { get { return Get<Dictionary<int, int>>("blockMoves"); } }
        public Label Info { get { return Get<Label>("lblInfo"); } }
        public bool IsEditMode { get { return Get<bool>("isEditMode"); } }

        public T Get<T>(string field)
        {
            return (T)typeof(MainForm).GetField(field, Private).GetValue(Form);
        }

        public object Call(string method, params object[] args)
        {
            return typeof(MainForm).GetMethod(method, Private).Invoke(Form, args);
        }

        public void Click(string handler)
        {
            Call(handler, Form, EventArgs.Empty);
        }

        public void Key(Keys key)
        {
            Call("MainForm_KeyDown", Form, new KeyEventArgs(key));
        }

        /// <summary>
        /// Shows the form and presses and releases a key on its focused 修改 button, handing the
        /// key messages on as the message loop does.
        /// </summary>
        public void Press(Keys key)
        {
            Form.Show();
            var button = Get<Button>("btnEdit");
            button.Focus();
            foreach (int message in new[] { 0x100, 0x101 })
            {
                var m = Message.Create(button.Handle, message, (IntPtr)key, IntPtr.Zero);
                if (message == 0x101 || !button.PreProcessMessage(ref m))
                {
                    typeof(Control).GetMethod("WndProc", Private).Invoke(button, new object[] { m });
                }
            }
        }

        /// <summary>A left drag in edit mode from one cell to another.</summary>
        public void Drag(int row, int col, int toRow, int toCol)
        {
            Mouse("CurrentGridPanel_MouseDown", MouseButtons.Left, row, col);
            Mouse("CurrentGridPanel_MouseUp", MouseButtons.Left, toRow, toCol);
        }

        public void Draw(int row, int col, int toCol)
        {
            Drag(row, col, row, toCol);
        }

        public void RightClick(int row, int col)
        {
            Mouse("CurrentGridPanel_MouseDown", MouseButtons.Right, row, col);
        }

        private void Mouse(string handler, MouseButtons button, int row, int col)
        {
            Call(handler, Form, new MouseEventArgs(button, 1, col * 40 + 20, row * 40 + 20, 0));
        }

        /// <summary>The blocks of one row as "col+length" in column order.</summary>
        public static string Row(GameState state, int row)
        {
            return string.Join(" ", state.Blocks.Where(b => b.Row == row).OrderBy(b => b.Col).Select(b => b.Col + "+" + b.Length));
        }

        /// <summary>
        /// Runs the action while a timer answers each dialog that it opens, by default by closing
        /// it, and returns a line of caption and message for each dialog.
        /// </summary>
        public static List<string> AnswerDialogs(Action action, Action<Form> answer = null)
        {
            var seen = new List<string>();
            var timer = new Timer { Interval = 50 };
            timer.Tick += (sender, e) =>
            {
                var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => !(f is MainForm) && f.Visible);
                if (dialog == null || ReferenceEquals(dialog.Tag, seen)) return;
                dialog.Tag = seen;
                var message = dialog.GetType().GetField("msgbox_text", Private);
                seen.Add(dialog.Text + ": " + (message == null ? "" : message.GetValue(dialog)));
                if (answer != null) answer(dialog); else dialog.Close();
            };
            timer.Start();
            try
            {
                action();
            }
            finally
            {
                timer.Dispose();
            }
            return seen;
        }

        public void Dispose()
        {
            Form.Dispose();
            Directory.SetCurrentDirectory(Path.GetTempPath());
            if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
        }
    }
}
