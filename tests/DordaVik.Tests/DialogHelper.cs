using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace DordaVik.Tests
{
    /// <summary>
    /// Answers the library's dialogs the way a cashier would, so job tests run unattended.
    /// A test registers an answer for a form type; when such a form shows (on any thread, inside
    /// its ShowDialog loop) the helper fills it on the form's own thread and presses OK (the
    /// AcceptButton) or Cancel (the CancelButton). If the form refuses OK (stays open, e.g. after
    /// a message box), it is cancelled so ShowDialog returns. Message boxes are closed and their
    /// text kept in Messages; MessageAnswer, when set, answers the next one instead (e.g. Yes).
    /// Each answer is used once.
    /// </summary>
    public static class DialogHelper
    {
        private static readonly Dictionary<Type, Tuple<Action<Form>, DialogResult>> answers = new Dictionary<Type, Tuple<Action<Form>, DialogResult>>();
        private static readonly HashSet<Form> handled = new HashSet<Form>();
        private static System.Threading.Timer timer;

        /// <summary>Texts of the message boxes closed so far.</summary>
        public static readonly List<string> Messages = new List<string>();

        /// <summary>The button the next message box is answered with (None: it is just closed).</summary>
        public static DialogResult MessageAnswer;

        public static void Answer<T>(Action<T> fill, DialogResult result = DialogResult.OK) where T : Form
        {
            lock (answers)
            {
                answers[typeof(T)] = Tuple.Create<Action<Form>, DialogResult>(f => fill?.Invoke((T)f), result);
                if (timer == null) timer = new System.Threading.Timer(_ => Poll(), null, 200, 200);
            }
        }

        /// <summary>Drops unused answers and the kept messages.</summary>
        public static void Reset()
        {
            lock (answers) { answers.Clear(); handled.Clear(); Messages.Clear(); MessageAnswer = DialogResult.None; }
        }

        private static void Poll()
        {
            List<Form> open;
            try { open = Application.OpenForms.Cast<Form>().ToList(); } catch { return; }
            foreach (Form f in open)
            {
                if (!f.IsHandleCreated || !f.Visible || f.IsDisposed) continue;
                Tuple<Action<Form>, DialogResult> a = null;
                lock (answers)
                {
                    if (handled.Contains(f)) continue;
                    if (f.GetType().Name == "MessageBoxForm") handled.Add(f);
                    else if (answers.TryGetValue(f.GetType(), out a)) { answers.Remove(f.GetType()); handled.Add(f); }
                    else continue;
                }
                if (a == null)
                {
                    var field = f.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    DialogResult r;
                    lock (answers) { Messages.Add((field?.GetValue(f) as string) ?? f.Text); r = MessageAnswer; MessageAnswer = DialogResult.None; }
                    f.BeginInvoke(new Action(() => { if (r != DialogResult.None) f.DialogResult = r; f.Close(); }));
                    continue;
                }
                f.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        a.Item1(f);
                        (a.Item2 == DialogResult.OK ? f.AcceptButton : f.CancelButton).PerformClick();
                    }
                    catch (Exception e) { lock (answers) Messages.Add("answer failed: " + e); }
                    if (!f.IsDisposed && f.DialogResult == DialogResult.None) f.DialogResult = DialogResult.Cancel;
                }));
            }
        }
    }
}
