/*
 * Lets a test answer windows that block it: a UI-thread timer polls the open forms, and the
 * helpers find controls by name or by caption.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace MiriTra
{
    /// <summary>Answers a modal window from the test: acts once on the first open form that matches.</summary>
    static class Dialogs
    {
        public static void Answer(Func<Form, bool> match, Action<Form> act)
        {
            // A Windows Forms timer ticks only while messages are pumped, by DoEvents or a modal
            // window's own loop, which is what lets it reach a modal prompt.
            Timer timer = new Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                Form form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && match(f));
                if (form == null)
                    return;
                // Disposing before act stops further ticks, so a click in act that opens its own
                // message loop cannot trigger a second answer.
                timer.Dispose();
                act(form);
            };
            timer.Start();
        }

        public static T Find<T>(Control parent, string name) where T : Control
        {
            // Searches all descendants and takes the first match; a missing name throws rather
            // than returning null.
            return (T)parent.Controls.Find(name, true)[0];
        }

        public static Control ByText(Control parent, string text)
        {
            // Depth-first: a control's children are searched before its later siblings, and null
            // means no control carries that text.
            foreach (Control c in parent.Controls)
            {
                if (c.Text == text)
                    return c;
                Control inner = ByText(c, text);
                if (inner != null)
                    return inner;
            }
            return null;
        }

        /// <summary>Types into the password prompt and presses OK.</summary>
        public static void Password(string typed)
        {
            Answer(f => f is PasswordBox, f =>
            {
                f.Controls.OfType<TextBox>().First().Text = typed;
                ((Button)ByText(f, "OK")).PerformClick();
            });
        }
    }
}
