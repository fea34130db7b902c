/*
 * Drives the factory-configuration, power-limit and EULA windows as a user would, each against a
 * SupplySim supply on a loopback TCP port from Rig.Tcp. A window is opened through Open, which
 * arms a timed answer for the password prompt before showing it. Values are then set on named
 * controls and buttons are clicked. The frames shown in the debug boxes, or the fields read back
 * from the unit, are then checked. Config.factoryPassword is static and shared, so the test that
 * changes it sets it back.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace MiriTra
{
    public class DialogTests
    {
        static NumericUpDown Num(Form f, string name) { return Dialogs.Find<NumericUpDown>(f, name); }
        /// <summary>
        /// Pumping messages after the click lets the handlers it queued, and any timed answer from
        /// Dialogs, run before the test looks at the result.
        /// </summary>
        static void Click(Form f, string name) { Dialogs.Find<Button>(f, name).PerformClick(); Application.DoEvents(); }

        /// <summary>
        /// The prompt answer is armed before Show so its timer is already polling when the prompt
        /// appears; a wrong password leaves the returned form hidden rather than throwing.
        /// </summary>
        static Form Open(Form form, string password)
        {
            Dialogs.Password(password);
            form.Show();
            Application.DoEvents();
            return form;
        }

        [Fact]
        public void FactoryConfigReadsSavesAndWritesToFile()
        {
            Comms supply = Rig.Tcp(out int port);
            Form form = Open(new frm_factoryConfig(supply), "4343");
            Assert.True(form.Visible);
            Assert.Equal(50.0m, Num(form, "num_kvSetpointScaling").Value);
            Assert.Equal(0.2m, Num(form, "num_maSetpointScaling").Value);
            Assert.Equal(24m, Num(form, "num_lvps24VReadbackScaling").Value);
            Assert.Equal(1m, Num(form, "num_kvRampRate").Value);
            Assert.Equal(45m, Num(form, "num_kvLimit").Value);
            Assert.Equal(100m, Num(form, "num_pwrLimit").Value);
            Assert.Equal("X100", Dialogs.Find<TextBox>(form, "txt_xNumber").Text);
            Assert.True(Dialogs.Find<CheckBox>(form, "checkBox_powerLimitEnable").Checked);
            Assert.All(form.Controls.Find("gb_unitLimits", true)[0].Controls.Cast<Control>(), c => Assert.True(c.Enabled, c.Name));

            Num(form, "num_kvSetpointScaling").Value = 51.2m;
            Dialogs.Find<TextBox>(form, "txt_xNumber").Text = "X200";
            Click(form, "btn_saveFactoryConfiguration");
            // Saved values go out scaled to integers after the 4343 password field: the 51.2 kV
            // scaling becomes 512 and the 0.2 mA scaling becomes 200. The debug box writes the
            // frame's start byte as <02h>.
            Assert.StartsWith("<02h>33,4343,512,200,", Dialogs.Find<TextBox>(form, "txt_commDebugTX").Text);
            Assert.StartsWith("<02h>33,", Dialogs.Find<TextBox>(form, "txt_commDebugRX").Text);
            // Overwriting the box first means the 51.2 seen after the read can only have come back
            // from the unit.
            Num(form, "num_kvSetpointScaling").Value = 1m;
            Click(form, "btn_readFactoryConfiguration");
            Assert.Equal(51.2m, Num(form, "num_kvSetpointScaling").Value);
            Assert.Equal("X200", Dialogs.Find<TextBox>(form, "txt_xNumber").Text);
            // A ramp rate typed beyond the unit's 16-bit field stops at the box's maximum and saves.
            Num(form, "num_kvRampRate").Text = "100";
            Click(form, "btn_saveFactoryConfiguration");
            Assert.Contains(",2400,65535,", Dialogs.Find<TextBox>(form, "txt_commDebugTX").Text);

            CheckBox limit = Dialogs.Find<CheckBox>(form, "checkBox_powerLimitEnable");
            // Clearing the enable box zeroes and disables the power-limit field; ticking it again
            // re-enables the field, and the value it then holds is not checked.
            limit.Checked = false;
            Assert.Equal(0m, Num(form, "num_pwrLimit").Value);
            Assert.False(Num(form, "num_pwrLimit").Enabled);
            limit.Checked = true;
            Assert.True(Num(form, "num_pwrLimit").Enabled);

            string path = Path.Combine(Rig.Dir, "factory.cfg");
            // The loop runs twice with the file deleted each time, so the second pass proves a
            // fresh write rather than a leftover file; Answer acts only once, so it is re-armed on
            // every pass.
            for (int i = 0; i < 2; i++)
            {
                File.Delete(path);
                // The save dialog is matched as any visible form other than the configuration
                // window, and its first combo box with empty text is taken as the file-name field.
                Dialogs.Answer(f => f != form, f =>
                {
                    f.Controls.OfType<ComboBox>().First(c => c.Text == "").Text = path;
                    ((Button)Dialogs.ByText(f, "Save")).PerformClick();
                });
                Click(form, "btn_WriteToFile");
                string[] lines = File.ReadAllLines(path);
                // The file holds ten name=value lines in the same scaled integers the unit
                // receives, 512 and 200 here.
                Assert.Equal(10, lines.Length);
                Assert.Equal("kvSetpointScaling=512", lines[0]);
                Assert.Equal("maSetpointScaling=200", lines[1]);
            }
            form.Close();
            supply.Disconnect();
        }

        [Fact]
        public void PowerLimitShowsAndSetsTheLimit()
        {
            Comms supply = Rig.Tcp(out int port);
            Form form = Open(new frm_PowerLimitConfig(supply), "power");
            NumericUpDown box = Num(form, "num_pwrLimitOnly");
            Assert.True(box.Enabled);
            Assert.Equal(100m, box.Value);
            box.Value = 123.4m;
            Click(form, "btn_saveFactoryConfiguration");
            Assert.Equal(123.4m, box.Value);
            // Received fields leave out the password that is sent first, so field 19 is the power
            // limit in tenths (123.4 read back as 1234) and field 20 is the model.
            Assert.Equal(CommResult.CmdGood, supply.SendCommand("GetFactoryConfig"));
            Assert.Equal("1234", supply.GetReceivedData()[19]);
            Assert.Equal("500", supply.GetReceivedData()[0]);
            Assert.Equal("HV50", supply.GetReceivedData()[20]);

            // Without the leading password, 1500 lands in received field 19, which the read shows
            // as 150.
            supply.SendCommand("SetFactoryConfig", "4343,500,200,50,10,10,500,500,200,50,50,2400,1000,1000,500,450,200,50,20,1,1500,HV50,X100,A");
            Click(form, "btn_readFactoryConfiguration");
            Assert.Equal(150m, box.Value);
            // The save sends the definition file's password: a unit that does not take it keeps its limit.
            Config.factoryPassword = "1111";
            box.Value = 99m;
            Click(form, "btn_saveFactoryConfiguration");
            Config.factoryPassword = "4343";
            // The box shows 150 again although 99 was typed, so the save reads the unit back after
            // the refused write; restoring the password before asserting keeps a failed assertion
            // from leaving it wrong.
            Assert.Equal(150m, box.Value);
            form.Close();

            // A unit that reports its power limit disabled leaves the controls off.
            supply.SendCommand("SetFactoryConfig", "4343,500,200,50,10,10,500,500,200,50,50,2400,1000,1000,500,450,200,50,20,0,1500,HV50,X100,A");
            // The 0 just before 1500 is the flag the form reads; with it off, both the field and
            // the save button start disabled.
            Form disabled = Open(new frm_PowerLimitConfig(supply), "power");
            Assert.False(Num(disabled, "num_pwrLimitOnly").Enabled);
            Assert.False(Dialogs.Find<Button>(disabled, "btn_saveFactoryConfiguration").Enabled);
            disabled.Close();
            supply.Disconnect();
        }

        [Fact]
        public void WrongOrCancelledPasswordClosesTheForms()
        {
            Comms supply = Rig.Tcp(out int port);
            // A wrong password hides the form before Open returns; cancelling the prompt below
            // does the same for the power-limit window.
            Assert.False(Open(new frm_factoryConfig(supply), "1234").Visible);
            Dialogs.Answer(f => f is PasswordBox, f => ((Button)Dialogs.ByText(f, "Cancel")).PerformClick());
            Form power = new frm_PowerLimitConfig(supply);
            power.Show();
            Application.DoEvents();
            Assert.False(power.Visible);
            // The stand-in refuses a configuration sent with a wrong password.
            Assert.Equal(CommResult.CmdErr, supply.SendCommand("SetFactoryConfig", "1111,1,1,1,1,1,1,1,1,1,1,1,1,1,1,1,1,1,1,1,1,M,X,A"));
            supply.Disconnect();
        }

        [Fact]
        public void EulaAnswersAcceptAndDecline()
        {
            string lic = Path.Combine(Rig.Dir, "license.txt");
            File.WriteAllText(lic, "Terms of use");
            // Decline runs first, then Accept. Each pass arms its own answer, which checks that
            // the licence text and picture are shown before pressing the button; ShowEULA returns
            // true only for Accept.
            foreach (string button in new[] { "Decline", "Accept" })
            {
                Dialogs.Answer(f => f is EULADlg, f =>
                {
                    Assert.Equal("Terms of use", f.Controls.OfType<TextBox>().First().Text);
                    Assert.NotNull(f.Controls.OfType<PictureBox>().First().Image);
                    ((Button)Dialogs.ByText(f, button)).PerformClick();
                });
                Assert.Equal(button == "Accept", Comms.ShowEULA(lic));
            }
        }
    }
}
