/*
 * Modal licence dialog: shows the licence file's text beside the licence image and answers true
 * only when the user accepts.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace MiriTra
{
    public class EULADlg : Form
    {
        private PictureBox pic_license = new PictureBox();
        private TextBox txt_license = new TextBox();
        private Button btn_accept = new Button();
        private Button btn_decline = new Button();

        /// <summary>
        /// The constructor is private, so Prompt is the only way to show this dialog.
        /// </summary>
        private EULADlg(string licText)
        {
            Text = "License Agreement";
            ClientSize = new Size(560, 400);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = MinimizeBox = false;
            pic_license.SetBounds(10, 10, 100, 340);
            pic_license.SizeMode = PictureBoxSizeMode.Zoom;
            pic_license.Image = Properties.Resources.license_agreement;
            txt_license.SetBounds(120, 10, 430, 340);
            txt_license.Multiline = true;
            txt_license.ReadOnly = true;
            txt_license.ScrollBars = ScrollBars.Vertical;
            txt_license.Text = licText;
            btn_accept.SetBounds(390, 365, 75, 25);
            btn_accept.Text = "Accept";
            // Accept closes the dialog with Yes and Decline closes it with No. Because Decline is
            // also the CancelButton, Esc declines.
            btn_accept.DialogResult = DialogResult.Yes;
            btn_decline.SetBounds(475, 365, 75, 25);
            btn_decline.Text = "Decline";
            btn_decline.DialogResult = DialogResult.No;
            Controls.AddRange(new Control[] { pic_license, txt_license, btn_accept, btn_decline });
            CancelButton = btn_decline;
        }

        public static bool Prompt(string licFile)
        {
            // The file is read before any window opens, so a missing file throws without showing
            // the dialog. The using block disposes the form once the modal call returns.
            using (EULADlg dlg = new EULADlg(File.ReadAllText(licFile)))
            {
                // Only Yes counts as acceptance. Declining, pressing Esc or closing from the title
                // bar all give false.
                return dlg.ShowDialog() == DialogResult.Yes;
            }
        }
    }
}
