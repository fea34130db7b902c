/*
 * Modal password prompt with a masked entry. Prompt gives the user up to the given number of
 * tries and answers true only when the typed text equals the expected password.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MiriTra
{
    public class PasswordBox : Form
    {
        private Label lbl_prompt = new Label();
        private TextBox txt_password = new TextBox();
        private Button btn_ok = new Button();
        private Button btn_cancel = new Button();

        private PasswordBox(string prompt, string caption)
        {
            Text = caption;
            ClientSize = new Size(320, 110);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = MinimizeBox = false;
            lbl_prompt.SetBounds(10, 10, 300, 30);
            lbl_prompt.Text = prompt;
            txt_password.SetBounds(10, 45, 300, 20);
            // The text is masked on screen only. The comparison in Prompt uses the plain text.
            txt_password.PasswordChar = '*';
            btn_ok.SetBounds(150, 75, 75, 25);
            btn_ok.Text = "OK";
            btn_ok.DialogResult = DialogResult.OK;
            btn_cancel.SetBounds(235, 75, 75, 25);
            btn_cancel.Text = "Cancel";
            btn_cancel.DialogResult = DialogResult.Cancel;
            Controls.AddRange(new Control[] { lbl_prompt, txt_password, btn_ok, btn_cancel });
            // Enter confirms with OK, and Esc cancels.
            AcceptButton = btn_ok;
            CancelButton = btn_cancel;
        }

        /// <summary>
        /// A tries value of zero or less shows no box and returns false. Each wrong entry opens a
        /// fresh, empty box, until the tries run out.
        /// </summary>
        public static bool Prompt(int tries, string password, string prompt, string caption)
        {
            for (int i = 0; i < tries; i++)
            {
                using (PasswordBox box = new PasswordBox(prompt, caption))
                {
                    // Cancel or closing the window stops at once with false, whatever tries
                    // remain.
                    if (box.ShowDialog() != DialogResult.OK)
                        return false;
                    // The comparison is exact and case-sensitive, so "Abc" does not match "abc".
                    if (box.txt_password.Text == password)
                        return true;
                }
            }
            return false;
        }
    }
}
