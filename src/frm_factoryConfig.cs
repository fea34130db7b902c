/*
 * Reads the power supply's factory settings into numeric and text fields, lets staff edit them,
 * and sends them back as one comma-separated argument string. The constructor calls
 * ReadFactoryConfigs first. That method sends GetFactoryConfig, divides each returned integer into
 * a display value and enables the matching controls. The constructor then enables a control for
 * each argument SetFactoryConfig accepts. SaveFactoryConfigs multiplies the control values back
 * into integers, sends them, and shows the last sent and received bytes through ParseByteBuffer.
 * The power-limit controls depend on isPowerLimitCapable, pwrLimitEnableVal and the checkbox
 * handler, while the Load handler puts up a password prompt that closes the form on failure.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace MiriTra
{
	/// <summary>
	/// Form for configuring factory settings.
	/// </summary>
	public class frm_factoryConfig : System.Windows.Forms.Form
	{
		/// <summary>
		/// Holds the setpoint and readback scaling fields; the group and every field in it start
		/// disabled and are switched on by a read or by the constructor's argument scan.
		/// </summary>
		private System.Windows.Forms.GroupBox gb_scalingConfigs;
		private System.Windows.Forms.Label lbl_kvSetpointScaling;
		private System.Windows.Forms.NumericUpDown num_kvSetpointScaling;
		private System.Windows.Forms.Label lbl_filamentCurrentSetpointScaling;
		private System.Windows.Forms.NumericUpDown num_filamentCurrentSetpointScaling;
		private System.Windows.Forms.Label lbl_maSetpointScaling;
		private System.Windows.Forms.NumericUpDown num_maSetpointScaling;
		private System.Windows.Forms.Label lbl_intTempScaling;
		private System.Windows.Forms.NumericUpDown num_intTempScaling;
		/// <summary>
		/// Ramp-rate fields, enabled the same way as the scalings; their values travel as
		/// thousandths.
		/// </summary>
		private System.Windows.Forms.GroupBox gb_rampRates;
		private System.Windows.Forms.Label lbl_filamentRampRate;
		private System.Windows.Forms.NumericUpDown num_filamentRampRate;
		private System.Windows.Forms.Label lbl_maRampRate;
		private System.Windows.Forms.NumericUpDown num_maRampRate;
		private System.Windows.Forms.Label lbl_kvRampRate;
		private System.Windows.Forms.NumericUpDown num_kvRampRate;
		/// <summary>
		/// Limit fields plus the power-limit checkbox and value; the power-limit pair follows its
		/// own capability and checkbox rules.
		/// </summary>
		private System.Windows.Forms.GroupBox gb_unitLimits;
		private System.Windows.Forms.Label lbl_filamentLimit;
		private System.Windows.Forms.NumericUpDown num_filamentLimit;
		private System.Windows.Forms.Label lbl_maLimit;
		private System.Windows.Forms.NumericUpDown num_maLimit;
		private System.Windows.Forms.Label lbl_kvLimit;
		private System.Windows.Forms.NumericUpDown num_kvLimit;
		private System.Windows.Forms.Label lbl_preheatLimit;
		private System.Windows.Forms.NumericUpDown num_preheatLimit;
		/// <summary>
		/// Identification text fields, sent and shown as plain text without scaling.
		/// </summary>
		private System.Windows.Forms.GroupBox gb_identFields;
		private System.Windows.Forms.TextBox txt_modelNumber;
		private System.Windows.Forms.Label lbl_modelNumber;
		private System.Windows.Forms.TextBox txt_hardwareRevision;
		private System.Windows.Forms.Label lbl_hardwareRevision;
		private System.Windows.Forms.TextBox txt_xNumber;
		private System.Windows.Forms.Label lbl_xNumber;
		private System.Windows.Forms.Label lbl_filamentVoltageReadbackScaling;
		private System.Windows.Forms.NumericUpDown num_filamentVoltageReadbackScaling;
		private System.Windows.Forms.Label lbl_filamentCurrentReadbackScaling;
		private System.Windows.Forms.NumericUpDown num_filamentCurrentReadbackScaling;
		private System.Windows.Forms.Label lbl_maReadbackScaling;
		private System.Windows.Forms.NumericUpDown num_maReadbackScaling;
		private System.Windows.Forms.Label lbl_kvReadbackScaling;
		private System.Windows.Forms.NumericUpDown num_kvReadbackScaling;
		/// <summary>
		/// Holds the Read, Save and Write to File buttons and the read-only TX and RX boxes that
		/// show the last exchange.
		/// </summary>
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.Button btn_saveFactoryConfiguration;
		private System.Windows.Forms.Button btn_readFactoryConfiguration;
		private System.Windows.Forms.Label lbl_commDebugRX;
		private System.Windows.Forms.Label lbl_commDebugTX;
		private System.Windows.Forms.TextBox txt_commDebugRX;
		private System.Windows.Forms.TextBox txt_commDebugTX;
		private System.Windows.Forms.Label lbl_extTempScaling;
		private System.Windows.Forms.NumericUpDown num_extTempScaling;
		private System.Windows.Forms.Label lbl_lvps24VReadbackScaling;
		private System.Windows.Forms.NumericUpDown num_lvps24VReadbackScaling;
		private System.Windows.Forms.Label lbl_kvAuxReadbackScaling;
		private System.Windows.Forms.NumericUpDown num_kvAuxReadbackScaling;
		private System.Windows.Forms.Button btn_WriteToFile;

		// factory power supply comms
		private Comms PowerSupply;

		/// <summary>
		/// Last power-limit-enable value taken from a read; set only when at least 20 readings
		/// arrive, and used by the pwrLimit case of the read to load or zero num_pwrLimit.
		/// </summary>
		private ushort pwrLimitEnableVal = 0;   // Flag to check success read back for enable/disable
		/// <summary>
		/// Set to 1 by a read that returns at least 20 readings and never set back to 0 in this
		/// form; the constructor checks it before enabling any power-limit control.
		/// </summary>
		private ushort isPowerLimitCapable = 0;  // To check if unit is capable of having power limit enable/disable

		private System.Windows.Forms.NumericUpDown num_pwrLimit;
		private System.Windows.Forms.Label lbl_pwrLimit;
		private System.Windows.Forms.CheckBox checkBox_powerLimitEnable;
        /// <summary>
        /// Stays null because InitializeComponent never assigns it, so Dispose's null check skips
        /// it.
        /// </summary>
        private IContainer components = null;

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="supply">Supply object for communications with HV power supply.</param>
		public frm_factoryConfig(Comms supply)
		{
			// setup form graphics and focus
			this.InitializeComponent();

			// setup local objects
			PowerSupply = supply;

			// initialize assembly commands
			if(Config.commands.ContainsKey("SetFactoryConfig") == true)
			{
				//read back values
				ReadFactoryConfigs();

				// configure gui components based on factory config command
				Command cmd = Config.commands["SetFactoryConfig"];
				// ReadFactoryConfigs has already run, so isPowerLimitCapable and the checkbox
				// already reflect the unit. Each argument name SetFactoryConfig accepts switches
				// on its label, input and group box; fields the command lacks stay greyed out, and
				// names without a case are ignored.
				foreach(Parameter param in cmd.arguments)
				{
					switch (param.paramName)
					{
							// Scaling configs
						case "kvSetpointScaling":
							this.lbl_kvSetpointScaling.Enabled = true;
							this.num_kvSetpointScaling.Enabled = true;
							this.gb_scalingConfigs.Enabled = true;
							break;

						case "maSetpointScaling":
							this.lbl_maSetpointScaling.Enabled = true;
							this.num_maSetpointScaling.Enabled = true;
							this.gb_scalingConfigs.Enabled = true;
							break;
						case "filCurrSetpointScaling":
							this.lbl_filamentCurrentSetpointScaling.Enabled = true;
							this.num_filamentCurrentSetpointScaling.Enabled = true;
							this.gb_scalingConfigs.Enabled = true;
							break;
						case "tmIntScaling":
							this.lbl_intTempScaling.Enabled = true;
							this.num_intTempScaling.Enabled = true;
							this.gb_scalingConfigs.Enabled = true;
							break;
						case "tmExtScaling":
							this.lbl_extTempScaling.Enabled = true;
							this.num_extTempScaling.Enabled = true;
							this.gb_scalingConfigs.Enabled = true;
							break;
						case "kvReadbackScaling":
							this.lbl_kvReadbackScaling.Enabled = true;
							this.num_kvReadbackScaling.Enabled = true;
							this.gb_scalingConfigs.Enabled = true;
							break;
						case "kvAuxReadbackScaling":
							this.lbl_kvAuxReadbackScaling.Enabled = true;
							this.num_kvAuxReadbackScaling.Enabled = true;
							this.gb_scalingConfigs.Enabled = true;
							break;
						case "maReadbackScaling":
							this.lbl_maReadbackScaling.Enabled = true;
							this.num_maReadbackScaling.Enabled = true;
							this.gb_scalingConfigs.Enabled = true;
							break;
						case "filCurrReadbackScaling":
							this.lbl_filamentCurrentReadbackScaling.Enabled = true;
							this.num_filamentCurrentReadbackScaling.Enabled = true;
							this.gb_scalingConfigs.Enabled = true;
							break;
						case "filVoltReadbackScaling":
							this.lbl_filamentVoltageReadbackScaling.Enabled = true;
							this.num_filamentVoltageReadbackScaling.Enabled = true;
							this.gb_scalingConfigs.Enabled = true;
							break;
						case "lvps24VReadback":
							this.lbl_lvps24VReadbackScaling.Enabled = true;
							this.num_lvps24VReadbackScaling.Enabled = true;
							this.gb_scalingConfigs.Enabled = true;
							break;

							// Ramp Rates
						case "kvRampRate":
							this.lbl_kvRampRate.Enabled = true;
							this.num_kvRampRate.Enabled = true;
							this.gb_rampRates.Enabled = true;
							break;
						case "maRampRate":
							this.lbl_maRampRate.Enabled = true;
							this.num_maRampRate.Enabled = true;
							this.gb_rampRates.Enabled = true;
							break;
						case "filRampRate":
							this.lbl_filamentRampRate.Enabled = true;
							this.num_filamentRampRate.Enabled = true;
							this.gb_rampRates.Enabled = true;
							break;

							// Limits
						case "kvLimit":
							this.lbl_kvLimit.Enabled = true;
							this.num_kvLimit.Enabled = true;
							this.gb_unitLimits.Enabled = true;
							break;
						case "maLimit":
							this.lbl_maLimit.Enabled = true;
							this.num_maLimit.Enabled = true;
							this.gb_unitLimits.Enabled = true;
							break;
						case "filamentLimit":
							this.lbl_filamentLimit.Enabled = true;
							this.num_filamentLimit.Enabled = true;
							this.gb_unitLimits.Enabled = true;
							break;
						case "preheatLimit":
							this.lbl_preheatLimit.Enabled = true;
							this.num_preheatLimit.Enabled = true;
							this.gb_unitLimits.Enabled = true;
							break;

							// Power Limit
						case "pwrLimit":
							// The power-limit field follows the checkbox only when the read found
							// the unit capable; otherwise its controls are left as they are.
							if(isPowerLimitCapable == 1) {
								if(this.checkBox_powerLimitEnable.Checked == true) {
									this.lbl_pwrLimit.Enabled = true;
									this.num_pwrLimit.Enabled = true;
								}
								else {
									this.lbl_pwrLimit.Enabled = false;
									this.num_pwrLimit.Enabled = false;
								}
							}
							break;
						case "pwrLimitEnable":
							// Without capability the checkbox stays disabled, as the read leaves
							// it when fewer than 20 readings arrive.
							if(isPowerLimitCapable == 1) {
								this.checkBox_powerLimitEnable.Enabled = true;
								gb_unitLimits.Enabled = true;
							}
							break;

							// IDENTIFICATION FIELDS
						case "modelNumber":
							this.lbl_modelNumber.Enabled = true;
							this.txt_modelNumber.Enabled = true;
							this.gb_identFields.Enabled = true;
							break;
						case "xNumber":
							this.lbl_xNumber.Enabled = true;
							this.txt_xNumber.Enabled = true;
							this.gb_identFields.Enabled = true;
							break;
						case "hardwareRevision":
							this.lbl_hardwareRevision.Enabled = true;
							this.txt_hardwareRevision.Enabled = true;
							this.gb_identFields.Enabled = true;
							break;

					}//switch
				}//foreach
			}
			else
			{
				// With no SetFactoryConfig definition nothing is read and the whole form is
				// disabled.
				this.Enabled = false;
			}
		}	// constructor

		/// <summary>
		/// Method for translating a buffer of binary data into an ASCII string.
		/// </summary>
		/// <param name="buf">Input buffer of binary data.</param>
		/// <returns>Returns an ASCII representation of the input buffer.</returns>
		private string ParseByteBuffer(byte[] buf)
		{
			// local variables
			string parsedBuf = "";

			// assemble display string
			foreach(byte chr in buf)
			{
				// Bytes 32 to 126 are printable ASCII and appear as themselves, zero bytes are
				// dropped, and any other byte becomes two uppercase hex digits in angle brackets.
				// Example: 0x02, 'A', 0x0D, 0x00 gives "<02h>A<0Dh>".
				if((chr >= 32) && (chr <= 126))	// valid printable character
				{
					parsedBuf = parsedBuf + (char)(chr);
				}
				else if(chr > 0)	// non-printable character
				{
					parsedBuf = parsedBuf + "<" + $"{chr:X2}" + "h>";
				}
			}
			return parsedBuf;
		}	// ParseByteBuffer

		/// <summary>
		/// Method for sending the SaveFactoryConfig command.
		/// </summary>
		/// <returns>Returns the result of the comms operation.</returns>
		private CommResult SaveFactoryConfigs()
		{
			// local variables
			string buf = "";

			// parse command params
			foreach(Parameter param in Config.commands["SetFactoryConfig"].arguments)
			{
				// Values are appended in the order of SetFactoryConfig's argument list, each
				// followed by a comma, so that list fixes the field order; names without a case
				// add nothing.
				switch (param.paramName)
				{
					// The password argument comes from the definition file, not from any control.
					case "password":
						// package param value
						buf = buf + Config.factoryPassword + ",";
						break;

					// Scalings go out as integers: the control value times a factor, cast to
					// ushort, which drops any fraction. Example: 12.3 × 10 = 123, sent as "123";
					// ReadFactoryConfigs divides by the same factor to get 12.3 back.
					case "kvSetpointScaling":
						// package param value
						buf = buf + ($"{(ushort)(num_kvSetpointScaling.Value * 10):D}") + ",";
						break;

					// mA scalings use a factor of 1000 to match their two decimal places, so 1.25
					// becomes "1250".
					case "maSetpointScaling":
						// package param value
						buf = buf + ($"{(ushort)(num_maSetpointScaling.Value * 1000):D}") + ",";
						break;
 					case "filCurrSetpointScaling":
						// package param value
						buf = buf + ($"{(ushort)(num_filamentCurrentSetpointScaling.Value * 10):D}") + ",";
						break;
					case "tmIntScaling":
						// package param value
						buf = buf + ($"{(ushort)(num_intTempScaling.Value * 10):D}") + ",";
						break;
					case "tmExtScaling":
						// package param value
						buf = buf + ($"{(ushort)(num_extTempScaling.Value * 10):D}") + ",";
						break;
					case "kvReadbackScaling":
						// package param value
						buf = buf + ($"{(ushort)(num_kvReadbackScaling.Value * 10):D}") + ",";
						break;
					case "kvAuxReadbackScaling":
						// package param value
						buf = buf + ($"{(ushort)(num_kvAuxReadbackScaling.Value * 10):D}") + ",";
						break;
					case "maReadbackScaling":
						// package param value
						buf = buf + ($"{(ushort)(num_maReadbackScaling.Value * 1000):D}") + ",";
						break;
					case "filCurrReadbackScaling":
						// package param value
						buf = buf + ($"{(ushort)(num_filamentCurrentReadbackScaling.Value * 10):D}") + ",";
						break;
					case "filVoltReadbackScaling":
						// package param value
						buf = buf + ($"{(ushort)(num_filamentVoltageReadbackScaling.Value * 10):D}") + ",";
						break;
					// The 24 V readback uses a factor of 100, so 24.0 becomes "2400".
					case "lvps24VReadback":
						// package param value
						buf = buf + ($"{(ushort)(num_lvps24VReadbackScaling.Value * 100):D}") + ",";
						break;

					// Ramp rates use a factor of 1000, so 1.5 becomes "1500".
					case "kvRampRate":
						// package param value
						buf = buf + ($"{(ushort)(num_kvRampRate.Value * 1000):D}") + ",";
						break;
					case "maRampRate":
						// package param value
						buf = buf + ($"{(ushort)(num_maRampRate.Value * 1000):D}") + ",";
						break;
					case "filRampRate":
						// package param value
						buf = buf + ($"{(ushort)(num_filamentRampRate.Value * 1000):D}") + ",";
						break;

					// Limits use a factor of 10, so 50.0 becomes "500".
					case "kvLimit":
						// package param value
						buf = buf + ($"{(ushort)(num_kvLimit.Value * 10):D}") + ",";
						break;
					case "maLimit":
						// package param value
						buf = buf + ($"{(ushort)(num_maLimit.Value * 10):D}") + ",";
						break;
					case "filamentLimit":
						// package param value
						buf = buf + ($"{(ushort)(num_filamentLimit.Value * 10):D}") + ",";
						break;
					case "preheatLimit":
						// package param value
						buf = buf + ($"{(ushort)(num_preheatLimit.Value * 10):D}") + ",";
						break;

					// Identification text goes in as typed; because buf is comma-separated, a
					// comma inside the text would split it into two fields.
					case "modelNumber":
						buf = buf + txt_modelNumber.Text + ",";
						break;
					case "xNumber":
						buf = buf + txt_xNumber.Text + ",";
						break;
					case "hardwareRevision":
						buf = buf + txt_hardwareRevision.Text + ",";
						break;

						// Power Limit
					case "pwrLimit":
						// package param value
						buf = buf + ($"{(ushort)(num_pwrLimit.Value * 10):D}") + ",";
						break;
					// When the box is unchecked num_pwrLimit sits at 0, either zeroed by the
					// CheckedChanged handler or by a read, so a save then sends "0" for pwrLimit
					// along with "0" here. A checked box sends "1".
					case "pwrLimitEnable":
						if(this.checkBox_powerLimitEnable.Checked == true) {
							buf = buf + "1" + ",";
						}
						else {
							buf = buf + "0" + ",";
						}
						break;

				} // switch
			} // foreach

			// strip off the last comma
			buf = buf.Substring(0, buf.Length-1);

			// send command
			this.PowerSupply.SendCommand("SetFactoryConfig", buf);

			// comm debug
			this.txt_commDebugTX.Text = ParseByteBuffer(this.PowerSupply.GetLastSent());
			// Both debug boxes show what Comms last sent and received, rendered through
			// ParseByteBuffer so control bytes stay visible.
			this.txt_commDebugRX.Text = ParseByteBuffer(this.PowerSupply.GetLastRecv());

			// SendCommand's result is not examined; CmdGood is returned in every case.
			return CommResult.CmdGood;
		}	// SaveFactoryConfigs

		/// <summary>
		/// Method for sending the ReadFactoryConfig command.
		/// </summary>
		/// <returns>Returns result of the comms operation.</returns>
		private CommResult ReadFactoryConfigs()
		{
			// local vars
			string result;

			// send command
			CommResult retVal = this.PowerSupply.SendCommand("GetFactoryConfig");

			// update gui with configuration
			if((retVal == CommResult.CmdGood) || (retVal == CommResult.CmdErr))
			{
				// save values
				OrderedDictionary rdgs = this.PowerSupply.GetReceivedData();

				// Both CmdGood and CmdErr replies are parsed. With fewer than 18 readings the
				// method returns before touching any control, so the form keeps what it showed
				// before.
				if(rdgs.Count < 18) return CommResult.CmdGood;

				// Each response Parameter object is used as the key into the received data. A
				// missing one reads as "0", which gives 0 in a numeric field and the text "0" in
				// an identification field.
				foreach(Parameter param in Config.commands["GetFactoryConfig"].responses)
				{
					// extract parameter result
					if(rdgs.Contains(param))
					{
						result = rdgs[param].ToString();
					}
					else
					{
						result = "0";
					}

					// setup control values & state
					switch (param.paramName)
					{
							// Scaling Configs
						case "kvSetpointScaling":
							this.lbl_kvSetpointScaling.Enabled = true;
							this.num_kvSetpointScaling.Enabled = true;
							// Dividing by 10 undoes the save's factor, so "123" shows as 12.3. The
							// text must parse as a number, and the quotient must lie between 0 and
							// the control's Maximum, because Convert.ToDecimal and the Value
							// setter throw otherwise.
							num_kvSetpointScaling.Value = Convert.ToDecimal(result) / 10M;
							this.gb_scalingConfigs.Enabled = true;
							break;
						case "maSetpointScaling":
							this.lbl_maSetpointScaling.Enabled = true;
							this.num_maSetpointScaling.Enabled = true;
							// A decimal divided by an int literal is still decimal division, so
							// "1250" gives 1.25.
							num_maSetpointScaling.Value = Convert.ToDecimal(result) / 1000;
							this.gb_scalingConfigs.Enabled = true;
							break;
						case "filCurrSetpointScaling":
							this.lbl_filamentCurrentSetpointScaling.Enabled = true;
							this.num_filamentCurrentSetpointScaling.Enabled = true;
							num_filamentCurrentSetpointScaling.Value = Convert.ToDecimal(result) / 10M;
							this.gb_scalingConfigs.Enabled = true;
							break;
						case "tmIntScaling":
							this.lbl_intTempScaling.Enabled = true;
							this.num_intTempScaling.Enabled = true;
							num_intTempScaling.Value = Convert.ToDecimal(result) / 10M;
							this.gb_scalingConfigs.Enabled = true;
							break;
						case "tmExtScaling":
							this.lbl_extTempScaling.Enabled = true;
							this.num_extTempScaling.Enabled = true;
							num_extTempScaling.Value = Convert.ToDecimal(result) / 10M;
							this.gb_scalingConfigs.Enabled = true;
							break;
						case "kvReadbackScaling":
							this.lbl_kvReadbackScaling.Enabled = true;
							this.num_kvReadbackScaling.Enabled = true;
							num_kvReadbackScaling.Value = Convert.ToDecimal(result) / 10M;
							this.gb_scalingConfigs.Enabled = true;
							break;
						case "kvAuxReadbackScaling":
							this.lbl_kvAuxReadbackScaling.Enabled = true;
							this.num_kvAuxReadbackScaling.Enabled = true;
							num_kvAuxReadbackScaling.Value = Convert.ToDecimal(result) / 10M;
							this.gb_scalingConfigs.Enabled = true;
							break;
						case "maReadbackScaling":
							this.lbl_maReadbackScaling.Enabled = true;
							this.num_maReadbackScaling.Enabled = true;
							num_maReadbackScaling.Value = Convert.ToDecimal(result) / 1000;
							this.gb_scalingConfigs.Enabled = true;
							break;
						case "filCurrReadbackScaling":
							this.lbl_filamentCurrentReadbackScaling.Enabled = true;
							this.num_filamentCurrentReadbackScaling.Enabled = true;
							num_filamentCurrentReadbackScaling.Value = Convert.ToDecimal(result) / 10M;
							this.gb_scalingConfigs.Enabled = true;
							break;
						case "filVoltReadbackScaling":
							this.lbl_filamentVoltageReadbackScaling.Enabled = true;
							this.num_filamentVoltageReadbackScaling.Enabled = true;
							num_filamentVoltageReadbackScaling.Value = Convert.ToDecimal(result) / 10M;
							this.gb_scalingConfigs.Enabled = true;
							break;
						case "lvps24VReadback":
							this.lbl_lvps24VReadbackScaling.Enabled = true;
							this.num_lvps24VReadbackScaling.Enabled = true;
							// The 24 V reading is divided by 100, so "2400" gives 24.
							num_lvps24VReadbackScaling.Value = Convert.ToDecimal(result) / 100M;
							this.gb_scalingConfigs.Enabled = true;
							break;

							// Ramp Rates
						case "kvRampRate":
							this.lbl_kvRampRate.Enabled = true;
							this.num_kvRampRate.Enabled = true;
							// Ramp rates are divided by 1000, so "1500" gives 1.5.
							num_kvRampRate.Value = Convert.ToDecimal(result) / 1000M;
							this.gb_rampRates.Enabled = true;
							break;
						case "maRampRate":
							this.lbl_maRampRate.Enabled = true;
							this.num_maRampRate.Enabled = true;
							num_maRampRate.Value = Convert.ToDecimal(result) / 1000M;
							this.gb_rampRates.Enabled = true;
							break;
						case "filRampRate":
							this.lbl_filamentRampRate.Enabled = true;
							this.num_filamentRampRate.Enabled = true;
							num_filamentRampRate.Value = Convert.ToDecimal(result) / 1000M;
							this.gb_rampRates.Enabled = true;
							break;

							// Limits
						case "kvLimit":
							this.lbl_kvLimit.Enabled = true;
							this.num_kvLimit.Enabled = true;
							num_kvLimit.Value = Convert.ToDecimal(result) / 10M;
							this.gb_unitLimits.Enabled = true;
							break;
						case "maLimit":
							this.lbl_maLimit.Enabled = true;
							this.num_maLimit.Enabled = true;
							num_maLimit.Value = Convert.ToDecimal(result) / 10M;
							this.gb_unitLimits.Enabled = true;
							break;
						case "filamentLimit":
							this.lbl_filamentLimit.Enabled = true;
							this.num_filamentLimit.Enabled = true;
							num_filamentLimit.Value = Convert.ToDecimal(result) / 10M;
							this.gb_unitLimits.Enabled = true;
							break;
						case "preheatLimit":
							this.lbl_preheatLimit.Enabled = true;
							this.num_preheatLimit.Enabled = true;
							num_preheatLimit.Value = Convert.ToDecimal(result) / 10M;
							this.gb_unitLimits.Enabled = true;
							break;

							// Power Limit Enable
						case "pwrLimitEnable":							
							// Fewer than 20 readings means the reply carries no power-limit
							// fields. The checkbox is cleared and disabled, and
							// isPowerLimitCapable keeps its previous value.
							if(rdgs.Count < 20) {
								this.checkBox_powerLimitEnable.Checked = false;
								this.checkBox_powerLimitEnable.Enabled = false;
							}
							else {
								this.checkBox_powerLimitEnable.Enabled = true;
								pwrLimitEnableVal = Convert.ToUInt16(result);
								// Changing Checked fires CheckedChanged, which enables the limit
								// field, or zeroes and disables it.
								if(pwrLimitEnableVal == 1) {
									this.checkBox_powerLimitEnable.Checked = true;
								}
								else {
									this.checkBox_powerLimitEnable.Checked = false;
								}
								this.gb_unitLimits.Enabled = true;
								// Marks the unit capable for the constructor's argument scan,
								// which runs after this read.
								isPowerLimitCapable = 1;
							}															
							break;

							// Power Limit
						case "pwrLimit":
							// Relies on pwrLimitEnableVal from the pwrLimitEnable case. It is
							// current only if that response comes earlier in the list; otherwise
							// it still holds the value from the previous read.
							if(rdgs.Count >= 20) {
								if(pwrLimitEnableVal == 1) {
									this.lbl_pwrLimit.Enabled = true;
									this.num_pwrLimit.Enabled = true;
									num_pwrLimit.Value = Convert.ToDecimal(result) / 10M;
									this.gb_unitLimits.Enabled = true;
								}
								else {
									this.lbl_pwrLimit.Enabled = false;
									this.num_pwrLimit.Enabled = false;
									// With the limit disabled the field shows 0, and a later save
									// sends 0.
									this.num_pwrLimit.Value = 0;
								}
							}
							break;

							// IDENTIFICATION FIELDS
						case "modelNumber":
							this.lbl_modelNumber.Enabled = true;
							this.txt_modelNumber.Enabled = true;
							// The identification responses are shown as the returned text, without
							// scaling.
							this.txt_modelNumber.Text = result;
							this.gb_identFields.Enabled = true;
							break;
						case "xNumber":
							this.lbl_xNumber.Enabled = true;
							this.txt_xNumber.Enabled = true;
							this.txt_xNumber.Text = result;
							this.gb_identFields.Enabled = true;
							break;
						case "hardwareRevision":
							this.lbl_hardwareRevision.Enabled = true;
							this.txt_hardwareRevision.Enabled = true;
							this.txt_hardwareRevision.Text = result;
							this.gb_identFields.Enabled = true;
							break;

					} // switch
				} // foreach
			}	// if

			return CommResult.CmdGood;
		}	// ReadFactoryConfigs

		/// <summary>
		/// Method for cleaning up any resources being used.
		/// </summary>
		/// <param name="disposing">True if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose( bool disposing )
		{
			// Managed components are released only on an explicit Dispose, not when called from a
			// finalizer.
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			var resources = new System.ComponentModel.ComponentResourceManager(typeof(frm_factoryConfig));

			// init component objects
            this.gb_scalingConfigs = new GroupBox();
			this.lbl_kvAuxReadbackScaling = new Label();
			this.num_kvAuxReadbackScaling = new NumericUpDown();
			this.lbl_lvps24VReadbackScaling = new Label();
			this.num_lvps24VReadbackScaling = new NumericUpDown();
			this.lbl_extTempScaling = new Label();
			this.num_extTempScaling = new NumericUpDown();
			this.lbl_filamentVoltageReadbackScaling = new Label();
			this.num_filamentVoltageReadbackScaling = new NumericUpDown();
			this.lbl_filamentCurrentReadbackScaling = new Label();
			this.num_filamentCurrentReadbackScaling = new NumericUpDown();
			this.lbl_maReadbackScaling = new Label();
			this.num_maReadbackScaling = new NumericUpDown();
			this.lbl_kvReadbackScaling = new Label();
			this.num_kvReadbackScaling = new NumericUpDown();
			this.lbl_intTempScaling = new Label();
			this.num_intTempScaling = new NumericUpDown();
			this.lbl_filamentCurrentSetpointScaling = new Label();
			this.num_filamentCurrentSetpointScaling = new NumericUpDown();
			this.lbl_maSetpointScaling = new Label();
			this.num_maSetpointScaling = new NumericUpDown();
			this.lbl_kvSetpointScaling = new Label();
			this.num_kvSetpointScaling = new NumericUpDown();
			this.gb_rampRates = new GroupBox();
			this.lbl_filamentRampRate = new Label();
			this.num_filamentRampRate = new NumericUpDown();
			this.lbl_maRampRate = new Label();
			this.num_maRampRate = new NumericUpDown();
			this.lbl_kvRampRate = new Label();
			this.num_kvRampRate = new NumericUpDown();
			this.gb_unitLimits = new GroupBox();
			this.checkBox_powerLimitEnable = new CheckBox();
			this.num_pwrLimit = new NumericUpDown();
			this.lbl_pwrLimit = new Label();
			this.lbl_preheatLimit = new Label();
			this.num_preheatLimit = new NumericUpDown();
			this.lbl_filamentLimit = new Label();
			this.num_filamentLimit = new NumericUpDown();
			this.lbl_maLimit = new Label();
			this.num_maLimit = new NumericUpDown();
			this.lbl_kvLimit = new Label();
			this.num_kvLimit = new NumericUpDown();
			this.gb_identFields = new GroupBox();
			this.txt_hardwareRevision = new TextBox();
			this.lbl_hardwareRevision = new Label();
			this.txt_xNumber = new TextBox();
			this.lbl_xNumber = new Label();
			this.txt_modelNumber = new TextBox();
			this.lbl_modelNumber = new Label();
            this.groupBox1 = new GroupBox();
			this.btn_WriteToFile = new Button();
			this.lbl_commDebugRX = new Label();
			this.lbl_commDebugTX = new Label();
			this.txt_commDebugRX = new TextBox();
			this.txt_commDebugTX = new TextBox();
			this.btn_saveFactoryConfiguration = new Button();
			this.btn_readFactoryConfiguration = new Button();

			this.gb_scalingConfigs.SuspendLayout();
			((ISupportInitialize)(this.num_kvAuxReadbackScaling)).BeginInit();
			((ISupportInitialize)(this.num_lvps24VReadbackScaling)).BeginInit();
			((ISupportInitialize)(this.num_extTempScaling)).BeginInit();
			((ISupportInitialize)(this.num_filamentVoltageReadbackScaling)).BeginInit();
			((ISupportInitialize)(this.num_filamentCurrentReadbackScaling)).BeginInit();
			((ISupportInitialize)(this.num_maReadbackScaling)).BeginInit();
			((ISupportInitialize)(this.num_kvReadbackScaling)).BeginInit();
			((ISupportInitialize)(this.num_intTempScaling)).BeginInit();
			((ISupportInitialize)(this.num_filamentCurrentSetpointScaling)).BeginInit();
			((ISupportInitialize)(this.num_maSetpointScaling)).BeginInit();
			((ISupportInitialize)(this.num_kvSetpointScaling)).BeginInit();

			this.gb_rampRates.SuspendLayout();
			((ISupportInitialize)(this.num_filamentRampRate)).BeginInit();
			((ISupportInitialize)(this.num_maRampRate)).BeginInit();
			((ISupportInitialize)(this.num_kvRampRate)).BeginInit();

			this.gb_unitLimits.SuspendLayout();
			((ISupportInitialize)(this.num_pwrLimit)).BeginInit();
			((ISupportInitialize)(this.num_preheatLimit)).BeginInit();
			((ISupportInitialize)(this.num_filamentLimit)).BeginInit();
			((ISupportInitialize)(this.num_maLimit)).BeginInit();
			((ISupportInitialize)(this.num_kvLimit)).BeginInit();
			this.gb_identFields.SuspendLayout();
			this.groupBox1.SuspendLayout();
			this.SuspendLayout();

			// Scaling GB
			this.gb_scalingConfigs.Controls.Add(lbl_kvAuxReadbackScaling);
			this.gb_scalingConfigs.Controls.Add(num_kvAuxReadbackScaling);
			this.gb_scalingConfigs.Controls.Add(lbl_lvps24VReadbackScaling);
			this.gb_scalingConfigs.Controls.Add(num_lvps24VReadbackScaling);
			this.gb_scalingConfigs.Controls.Add(lbl_extTempScaling);
			this.gb_scalingConfigs.Controls.Add(num_extTempScaling);
			this.gb_scalingConfigs.Controls.Add(lbl_filamentVoltageReadbackScaling);
			this.gb_scalingConfigs.Controls.Add(num_filamentVoltageReadbackScaling);
			this.gb_scalingConfigs.Controls.Add(lbl_filamentCurrentReadbackScaling);
			this.gb_scalingConfigs.Controls.Add(num_filamentCurrentReadbackScaling);
			this.gb_scalingConfigs.Controls.Add(lbl_maReadbackScaling);
			this.gb_scalingConfigs.Controls.Add(num_maReadbackScaling);
			this.gb_scalingConfigs.Controls.Add(lbl_kvReadbackScaling);
			this.gb_scalingConfigs.Controls.Add(num_kvReadbackScaling);
			this.gb_scalingConfigs.Controls.Add(lbl_intTempScaling);
			this.gb_scalingConfigs.Controls.Add(num_intTempScaling);
			this.gb_scalingConfigs.Controls.Add(lbl_filamentCurrentSetpointScaling);
			this.gb_scalingConfigs.Controls.Add(num_filamentCurrentSetpointScaling);
			this.gb_scalingConfigs.Controls.Add(lbl_maSetpointScaling);
			this.gb_scalingConfigs.Controls.Add(num_maSetpointScaling);
			this.gb_scalingConfigs.Controls.Add(lbl_kvSetpointScaling);
			this.gb_scalingConfigs.Controls.Add(num_kvSetpointScaling);
			this.gb_scalingConfigs.Location = new Point(12, 12);
			this.gb_scalingConfigs.Name = "gb_scalingConfigs";
			this.gb_scalingConfigs.Size = new Size(644, 229);
			this.gb_scalingConfigs.TabIndex = 0;
			this.gb_scalingConfigs.TabStop = false;
			this.gb_scalingConfigs.Text = "Scalings";
			this.gb_scalingConfigs.Enabled = false;
			// lbl_kvAuxReadbackScaling
			this.lbl_kvAuxReadbackScaling.AutoSize = true;
			this.lbl_kvAuxReadbackScaling.Enabled = false;
			this.lbl_kvAuxReadbackScaling.Font = new Font("Microsoft Sans Serif", 14.25F, FontStyle.Bold);
			this.lbl_kvAuxReadbackScaling.Location = new Point(327, 51);
			this.lbl_kvAuxReadbackScaling.Name = "lbl_kvAuxReadbackScaling";
			this.lbl_kvAuxReadbackScaling.Size = new Size(185, 24);
			this.lbl_kvAuxReadbackScaling.TabIndex = 21;
			this.lbl_kvAuxReadbackScaling.Text = "KV Aux Readback:";
			this.lbl_kvAuxReadbackScaling.TextAlign = ContentAlignment.MiddleRight;
			// num_kvAuxReadbackScaling
			this.num_kvAuxReadbackScaling.DecimalPlaces = 1;
			this.num_kvAuxReadbackScaling.Enabled = false;
			this.num_kvAuxReadbackScaling.Font = new Font("Microsoft Sans Serif", 14.25F, FontStyle.Bold);
			this.num_kvAuxReadbackScaling.Location = new Point(518, 49);
			this.num_kvAuxReadbackScaling.Maximum = new decimal(new int[] {1000,0,0,0});
			this.num_kvAuxReadbackScaling.Name = "num_kvAuxReadbackScaling";
			this.num_kvAuxReadbackScaling.Size = new Size(120, 29);
			this.num_kvAuxReadbackScaling.TabIndex = 20;
			this.num_kvAuxReadbackScaling.TextAlign = HorizontalAlignment.Center;
			// lbl_lvps24VReadbackScaling
			this.lbl_lvps24VReadbackScaling.AutoSize = true;
			this.lbl_lvps24VReadbackScaling.Enabled = false;
			this.lbl_lvps24VReadbackScaling.Font = new Font("Microsoft Sans Serif", 14.25F, FontStyle.Bold);
			this.lbl_lvps24VReadbackScaling.Location = new Point(33, 191);
			this.lbl_lvps24VReadbackScaling.Name = "lbl_lvps24VReadbackScaling";
			this.lbl_lvps24VReadbackScaling.Size = new Size(151, 24);
			this.lbl_lvps24VReadbackScaling.TabIndex = 19;
			this.lbl_lvps24VReadbackScaling.Text = "24V Readback:";
			this.lbl_lvps24VReadbackScaling.TextAlign = ContentAlignment.MiddleRight;
			// num_lvps24VReadbackScaling
			this.num_lvps24VReadbackScaling.DecimalPlaces = 1;
			this.num_lvps24VReadbackScaling.Enabled = false;
			this.num_lvps24VReadbackScaling.Font = new Font("Microsoft Sans Serif", 14.25F, FontStyle.Bold);
			this.num_lvps24VReadbackScaling.Location = new Point(190, 189);
			this.num_lvps24VReadbackScaling.Maximum = new decimal(new int[] {65535,0,0,131072});
			this.num_lvps24VReadbackScaling.Name = "num_lvps24VReadbackScaling";
			this.num_lvps24VReadbackScaling.Size = new Size(120, 29);
			this.num_lvps24VReadbackScaling.TabIndex = 18;
			this.num_lvps24VReadbackScaling.TextAlign = HorizontalAlignment.Center;
			// lbl_extTempScaling
			this.lbl_extTempScaling.AutoSize = true;
			this.lbl_extTempScaling.Enabled = false;
			this.lbl_extTempScaling.Font = new Font("Microsoft Sans Serif", 14.25F, FontStyle.Bold);
			this.lbl_extTempScaling.Location = new Point(31, 156);
			this.lbl_extTempScaling.Name = "lbl_extTempScaling";
			this.lbl_extTempScaling.Size = new Size(153, 24);
			this.lbl_extTempScaling.TabIndex = 17;
			this.lbl_extTempScaling.Text = "External Temp:";
			this.lbl_extTempScaling.TextAlign = ContentAlignment.MiddleRight;
			// num_extTempScaling
			this.num_extTempScaling.DecimalPlaces = 1;
			this.num_extTempScaling.Enabled = false;
			this.num_extTempScaling.Font = new Font("Microsoft Sans Serif", 14.25F, FontStyle.Bold);
			this.num_extTempScaling.Location = new Point(190, 154);
			this.num_extTempScaling.Maximum = new decimal(new int[] {1000,0,0,0});
			this.num_extTempScaling.Name = "num_extTempScaling";
			this.num_extTempScaling.Size = new Size(120, 29);
			this.num_extTempScaling.TabIndex = 16;
			this.num_extTempScaling.TextAlign = HorizontalAlignment.Center;
			// lbl_filamentVoltageReadbackScaling
			this.lbl_filamentVoltageReadbackScaling.AutoSize = true;
			this.lbl_filamentVoltageReadbackScaling.Enabled = false;
			this.lbl_filamentVoltageReadbackScaling.Font = new Font("Microsoft Sans Serif", 14.25F, FontStyle.Bold);
			this.lbl_filamentVoltageReadbackScaling.Location = new Point(332, 156);
			this.lbl_filamentVoltageReadbackScaling.Name = "lbl_filamentVoltageReadbackScaling";
			this.lbl_filamentVoltageReadbackScaling.Size = new Size(180, 24);
			this.lbl_filamentVoltageReadbackScaling.TabIndex = 15;
			this.lbl_filamentVoltageReadbackScaling.Text = "Fil Volt Readback:";
			this.lbl_filamentVoltageReadbackScaling.TextAlign = ContentAlignment.MiddleRight;
			// num_filamentVoltageReadbackScaling
			this.num_filamentVoltageReadbackScaling.DecimalPlaces = 1;
			this.num_filamentVoltageReadbackScaling.Enabled = false;
			this.num_filamentVoltageReadbackScaling.Font = new Font("Microsoft Sans Serif", 14.25F, FontStyle.Bold);
			this.num_filamentVoltageReadbackScaling.Location = new Point(518, 154);
			this.num_filamentVoltageReadbackScaling.Maximum = new decimal(new int[] {1000,0,0,0});
			this.num_filamentVoltageReadbackScaling.Name = "num_filamentVoltageReadbackScaling";
			this.num_filamentVoltageReadbackScaling.Size = new Size(120, 29);
			this.num_filamentVoltageReadbackScaling.TabIndex = 14;
			this.num_filamentVoltageReadbackScaling.TextAlign = HorizontalAlignment.Center;
			// lbl_filamentCurrentReadbackScaling
			this.lbl_filamentCurrentReadbackScaling.AutoSize = true;
			this.lbl_filamentCurrentReadbackScaling.Enabled = false;
			this.lbl_filamentCurrentReadbackScaling.Font = new Font("Microsoft Sans Serif", 14.25F, FontStyle.Bold);
			this.lbl_filamentCurrentReadbackScaling.Location = new Point(329, 121);
			this.lbl_filamentCurrentReadbackScaling.Name = "lbl_filamentCurrentReadbackScaling";
			this.lbl_filamentCurrentReadbackScaling.Size = new Size(184, 24);
			this.lbl_filamentCurrentReadbackScaling.TabIndex = 13;
			this.lbl_filamentCurrentReadbackScaling.Text = "Fil Curr Readback:";
			this.lbl_filamentCurrentReadbackScaling.TextAlign = ContentAlignment.MiddleRight;
			// num_filamentCurrentReadbackScaling
			this.num_filamentCurrentReadbackScaling.DecimalPlaces = 1;
			this.num_filamentCurrentReadbackScaling.Enabled = false;
			this.num_filamentCurrentReadbackScaling.Font = new Font("Microsoft Sans Serif", 14.25F, FontStyle.Bold);
			this.num_filamentCurrentReadbackScaling.Location = new Point(518, 119);
			this.num_filamentCurrentReadbackScaling.Maximum = new decimal(new int[] {1000,0,0,0});
			this.num_filamentCurrentReadbackScaling.Name = "num_filamentCurrentReadbackScaling";
			this.num_filamentCurrentReadbackScaling.Size = new Size(120, 29);
			this.num_filamentCurrentReadbackScaling.TabIndex = 12;
			this.num_filamentCurrentReadbackScaling.TextAlign = HorizontalAlignment.Center;
			// lbl_maReadbackScaling
			this.lbl_maReadbackScaling.AutoSize = true;
			this.lbl_maReadbackScaling.Enabled = false;
			this.lbl_maReadbackScaling.Font = new Font("Microsoft Sans Serif", 14.25F, FontStyle.Bold);
			this.lbl_maReadbackScaling.Location = new Point(367, 86);
			this.lbl_maReadbackScaling.Name = "lbl_maReadbackScaling";
			this.lbl_maReadbackScaling.Size = new Size(146, 24);
			this.lbl_maReadbackScaling.TabIndex = 11;
			this.lbl_maReadbackScaling.Text = "mA Readback:";
			this.lbl_maReadbackScaling.TextAlign = ContentAlignment.MiddleRight;
			// num_maReadbackScaling
			this.num_maReadbackScaling.DecimalPlaces = 2;
			this.num_maReadbackScaling.Enabled = false;
			this.num_maReadbackScaling.Font = new Font("Microsoft Sans Serif", 14.25F, FontStyle.Bold);
			this.num_maReadbackScaling.Location = new Point(518, 84);
			this.num_maReadbackScaling.Maximum = new decimal(new int[] {65535,0,0,196608});
			this.num_maReadbackScaling.Name = "num_maReadbackScaling";
			this.num_maReadbackScaling.Size = new Size(120, 29);
			this.num_maReadbackScaling.TabIndex = 10;
			this.num_maReadbackScaling.TextAlign = HorizontalAlignment.Center;
			// lbl_kvReadbackScaling
			this.lbl_kvReadbackScaling.AutoSize = true;
			this.lbl_kvReadbackScaling.Enabled = false;
			this.lbl_kvReadbackScaling.Font = new Font("Microsoft Sans Serif", 14.25F, FontStyle.Bold);
			this.lbl_kvReadbackScaling.Location = new Point(371, 16);
			this.lbl_kvReadbackScaling.Name = "lbl_kvReadbackScaling";
			this.lbl_kvReadbackScaling.Size = new Size(142, 24);
			this.lbl_kvReadbackScaling.TabIndex = 9;
			this.lbl_kvReadbackScaling.Text = "KV Readback:";
			this.lbl_kvReadbackScaling.TextAlign = ContentAlignment.MiddleRight;
			// num_kvReadbackScaling
			this.num_kvReadbackScaling.DecimalPlaces = 1;
			this.num_kvReadbackScaling.Enabled = false;
			this.num_kvReadbackScaling.Font = new Font("Microsoft Sans Serif", 14.25F, FontStyle.Bold);
			this.num_kvReadbackScaling.Location = new Point(518, 14);
			this.num_kvReadbackScaling.Maximum = new decimal(new int[] {1000,0,0,0});
			this.num_kvReadbackScaling.Name = "num_kvReadbackScaling";
			this.num_kvReadbackScaling.Size = new Size(120, 29);
			this.num_kvReadbackScaling.TabIndex = 8;
			this.num_kvReadbackScaling.TextAlign = HorizontalAlignment.Center;
			// lbl_intTempScaling
			this.lbl_intTempScaling.AutoSize = true;
			this.lbl_intTempScaling.Enabled = false;
			this.lbl_intTempScaling.Font = new Font("Microsoft Sans Serif", 14.25F, FontStyle.Bold);
			this.lbl_intTempScaling.Location = new Point(39, 121);
			this.lbl_intTempScaling.Name = "lbl_intTempScaling";
			this.lbl_intTempScaling.Size = new Size(145, 24);
			this.lbl_intTempScaling.TabIndex = 7;
			this.lbl_intTempScaling.Text = "Internal Temp:";
			this.lbl_intTempScaling.TextAlign = ContentAlignment.MiddleRight;
			// num_intTempScaling
			this.num_intTempScaling.DecimalPlaces = 1;
			this.num_intTempScaling.Enabled = false;
			this.num_intTempScaling.Font = new Font("Microsoft Sans Serif", 14.25F, FontStyle.Bold);
			this.num_intTempScaling.Location = new Point(190, 119);
			this.num_intTempScaling.Maximum = new decimal(new int[] {1000,0,0,0});
			this.num_intTempScaling.Name = "num_intTempScaling";
			this.num_intTempScaling.Size = new Size(120, 29);
			this.num_intTempScaling.TabIndex = 6;
			this.num_intTempScaling.TextAlign = HorizontalAlignment.Center;
			// lbl_filamentCurrentSetpointScaling
			this.lbl_filamentCurrentSetpointScaling.AutoSize = true;
			this.lbl_filamentCurrentSetpointScaling.Enabled = false;
			this.lbl_filamentCurrentSetpointScaling.Font = new Font("Microsoft Sans Serif", 14.25F, FontStyle.Bold);
			this.lbl_filamentCurrentSetpointScaling.Location = new Point(17, 86);
			this.lbl_filamentCurrentSetpointScaling.Name = "lbl_filamentCurrentSetpointScaling";
			this.lbl_filamentCurrentSetpointScaling.Size = new Size(167, 24);
			this.lbl_filamentCurrentSetpointScaling.TabIndex = 5;
			this.lbl_filamentCurrentSetpointScaling.Text = "Fil Curr Setpoint:";
			this.lbl_filamentCurrentSetpointScaling.TextAlign = ContentAlignment.MiddleRight;
			// num_filamentCurrentSetpointScaling
			this.num_filamentCurrentSetpointScaling.DecimalPlaces = 1;
			this.num_filamentCurrentSetpointScaling.Enabled = false;
			this.num_filamentCurrentSetpointScaling.Font = new Font("Microsoft Sans Serif", 14.25F, FontStyle.Bold);
			this.num_filamentCurrentSetpointScaling.Location = new Point(190, 84);
			this.num_filamentCurrentSetpointScaling.Maximum = new decimal(new int[] {1000,0,0,0});
			this.num_filamentCurrentSetpointScaling.Name = "num_filamentCurrentSetpointScaling";
			this.num_filamentCurrentSetpointScaling.Size = new Size(120, 29);
			this.num_filamentCurrentSetpointScaling.TabIndex = 4;
			this.num_filamentCurrentSetpointScaling.TextAlign = HorizontalAlignment.Center;
			// lbl_maSetpointScaling
			this.lbl_maSetpointScaling.AutoSize = true;
			this.lbl_maSetpointScaling.Enabled = false;
			this.lbl_maSetpointScaling.Font = new Font("Microsoft Sans Serif", 14.25F, FontStyle.Bold);
			this.lbl_maSetpointScaling.Location = new Point(55, 51);
			this.lbl_maSetpointScaling.Name = "lbl_maSetpointScaling";
			this.lbl_maSetpointScaling.Size = new Size(129, 24);
			this.lbl_maSetpointScaling.TabIndex = 3;
			this.lbl_maSetpointScaling.Text = "mA Setpoint:";
			this.lbl_maSetpointScaling.TextAlign = ContentAlignment.MiddleRight;
			// num_maSetpointScaling
			this.num_maSetpointScaling.DecimalPlaces = 2;
			this.num_maSetpointScaling.Enabled = false;
			this.num_maSetpointScaling.Font = new Font("Microsoft Sans Serif", 14.25F, FontStyle.Bold);
			this.num_maSetpointScaling.Location = new Point(190, 49);
			this.num_maSetpointScaling.Maximum = new decimal(new int[] {65535,0,0,196608});
			this.num_maSetpointScaling.Name = "num_maSetpointScaling";
			this.num_maSetpointScaling.Size = new Size(120, 29);
			this.num_maSetpointScaling.TabIndex = 2;
			this.num_maSetpointScaling.TextAlign = HorizontalAlignment.Center;
			// lbl_kvSetpointScaling
			this.lbl_kvSetpointScaling.AutoSize = true;
			this.lbl_kvSetpointScaling.Enabled = false;
			this.lbl_kvSetpointScaling.Font = new Font("Microsoft Sans Serif", 14.25F, FontStyle.Bold);
			this.lbl_kvSetpointScaling.Location = new Point(59, 16);
			this.lbl_kvSetpointScaling.Name = "lbl_kvSetpointScaling";
			this.lbl_kvSetpointScaling.Size = new Size(125, 24);
			this.lbl_kvSetpointScaling.TabIndex = 1;
			this.lbl_kvSetpointScaling.Text = "KV Setpoint:";
			this.lbl_kvSetpointScaling.TextAlign = ContentAlignment.MiddleRight;
			// num_kvSetpointScaling
			this.num_kvSetpointScaling.DecimalPlaces = 1;
			this.num_kvSetpointScaling.Enabled = false;
			this.num_kvSetpointScaling.Font = new Font("Microsoft Sans Serif", 14.25F, FontStyle.Bold);
			this.num_kvSetpointScaling.Location = new Point(190, 14);
			this.num_kvSetpointScaling.Maximum = new decimal(new int[] {1000,0,0,0});
			this.num_kvSetpointScaling.Name = "num_kvSetpointScaling";
			this.num_kvSetpointScaling.Size = new Size(120, 29);
			this.num_kvSetpointScaling.TabIndex = 0;
			this.num_kvSetpointScaling.TextAlign = HorizontalAlignment.Center;

			// Ramp Rate GB
			this.gb_rampRates.Controls.Add(lbl_filamentRampRate);
			this.gb_rampRates.Controls.Add(num_filamentRampRate);
			this.gb_rampRates.Controls.Add(lbl_maRampRate);
			this.gb_rampRates.Controls.Add(num_maRampRate);
			this.gb_rampRates.Controls.Add(lbl_kvRampRate);
			this.gb_rampRates.Controls.Add(num_kvRampRate);
			this.gb_rampRates.Location = new Point(12, 247);
			this.gb_rampRates.Name = "gb_rampRates";
			this.gb_rampRates.Size = new Size(319, 121);
			this.gb_rampRates.TabIndex = 1;
			this.gb_rampRates.TabStop = false;
			this.gb_rampRates.Text = "Ramp Rates";
			this.gb_rampRates.Enabled = false;
			// lbl_filamentRampRate
			this.lbl_filamentRampRate.AutoSize = true;
			this.lbl_filamentRampRate.Enabled = false;
			this.lbl_filamentRampRate.Font = new Font("Microsoft Sans Serif", 14.25F, FontStyle.Bold);
			this.lbl_filamentRampRate.Location = new Point(37, 86);
			this.lbl_filamentRampRate.Name = "lbl_filamentRampRate";
			this.lbl_filamentRampRate.Size = new Size(147, 24);
			this.lbl_filamentRampRate.TabIndex = 5;
			this.lbl_filamentRampRate.Text = "Fil Ramp Rate:";
			this.lbl_filamentRampRate.TextAlign = ContentAlignment.MiddleRight;
			// num_filamentRampRate
			this.num_filamentRampRate.DecimalPlaces = 1;
			this.num_filamentRampRate.Enabled = false;
			this.num_filamentRampRate.Font = new Font("Microsoft Sans Serif", 14.25F, FontStyle.Bold);
			this.num_filamentRampRate.Location = new Point(190, 84);
			this.num_filamentRampRate.Maximum = new decimal(new int[] {65535,0,0,196608});
			this.num_filamentRampRate.Name = "num_filamentRampRate";
			this.num_filamentRampRate.Size = new Size(120, 29);
			this.num_filamentRampRate.TabIndex = 4;
			this.num_filamentRampRate.TextAlign = HorizontalAlignment.Center;
			// lbl_maRampRate
			this.lbl_maRampRate.AutoSize = true;
			this.lbl_maRampRate.Enabled = false;
			this.lbl_maRampRate.Font = new Font("Microsoft Sans Serif", 14.25F, FontStyle.Bold);
			this.lbl_maRampRate.Location = new Point(29, 51);
			this.lbl_maRampRate.Name = "lbl_maRampRate";
			this.lbl_maRampRate.Size = new Size(155, 24);
			this.lbl_maRampRate.TabIndex = 3;
			this.lbl_maRampRate.Text = "mA Ramp Rate:";
			this.lbl_maRampRate.TextAlign = ContentAlignment.MiddleRight;
			// num_maRampRate
			this.num_maRampRate.DecimalPlaces = 1;
			this.num_maRampRate.Enabled = false;
			this.num_maRampRate.Font = new Font("Microsoft Sans Serif", 14.25F, FontStyle.Bold);
			this.num_maRampRate.Location = new Point(190, 49);
			this.num_maRampRate.Maximum = new decimal(new int[] {65535,0,0,196608});
			this.num_maRampRate.Name = "num_maRampRate";
			this.num_maRampRate.Size = new Size(120, 29);
			this.num_maRampRate.TabIndex = 2;
			this.num_maRampRate.TextAlign = HorizontalAlignment.Center;
			// lbl_kvRampRate
			this.lbl_kvRampRate.AutoSize = true;
			this.lbl_kvRampRate.Enabled = false;
			this.lbl_kvRampRate.Font = new Font("Microsoft Sans Serif", 14.25F, FontStyle.Bold);
			this.lbl_kvRampRate.Location = new Point(33, 16);
			this.lbl_kvRampRate.Name = "lbl_kvRampRate";
			this.lbl_kvRampRate.Size = new Size(151, 24);
			this.lbl_kvRampRate.TabIndex = 1;
			this.lbl_kvRampRate.Text = "KV Ramp Rate:";
			this.lbl_kvRampRate.TextAlign = ContentAlignment.MiddleRight;
			// num_kvRampRate
			this.num_kvRampRate.DecimalPlaces = 1;
			this.num_kvRampRate.Enabled = false;
			this.num_kvRampRate.Font = new Font("Microsoft Sans Serif", 14.25F, FontStyle.Bold);
			this.num_kvRampRate.Location = new Point(190, 14);
			this.num_kvRampRate.Maximum = new decimal(new int[] {65535,0,0,196608});
			this.num_kvRampRate.Name = "num_kvRampRate";
			this.num_kvRampRate.Size = new Size(120, 29);
			this.num_kvRampRate.TabIndex = 0;
			this.num_kvRampRate.TextAlign = HorizontalAlignment.Center;

			// Limit GB
			this.gb_unitLimits.Controls.Add(this.checkBox_powerLimitEnable);
			this.gb_unitLimits.Controls.Add(this.num_pwrLimit);
			this.gb_unitLimits.Controls.Add(this.lbl_pwrLimit);
			this.gb_unitLimits.Controls.Add(lbl_preheatLimit);
			this.gb_unitLimits.Controls.Add(num_preheatLimit);
			this.gb_unitLimits.Controls.Add(lbl_filamentLimit);
			this.gb_unitLimits.Controls.Add(num_filamentLimit);
			this.gb_unitLimits.Controls.Add(lbl_maLimit);
			this.gb_unitLimits.Controls.Add(num_maLimit);
			this.gb_unitLimits.Controls.Add(lbl_kvLimit);
			this.gb_unitLimits.Controls.Add(num_kvLimit);
			this.gb_unitLimits.Enabled = false;
			this.gb_unitLimits.Location = new Point(12, 374);
			this.gb_unitLimits.Name = "gb_unitLimits";
			this.gb_unitLimits.Size = new Size(319, 205);
			this.gb_unitLimits.TabIndex = 2;
			this.gb_unitLimits.TabStop = false;
			this.gb_unitLimits.Text = "Unit Limits";
			// checkBox_powerLimitEnable
			this.checkBox_powerLimitEnable.AutoSize = true;
			this.checkBox_powerLimitEnable.Enabled = false;
			this.checkBox_powerLimitEnable.Font = new Font("Microsoft Sans Serif", 10.2F, FontStyle.Bold);
			this.checkBox_powerLimitEnable.Location = new Point(43, 77);
			this.checkBox_powerLimitEnable.Margin = new Padding(2, 2, 2, 2);
			this.checkBox_powerLimitEnable.Name = "checkBox_powerLimitEnable";
			this.checkBox_powerLimitEnable.RightToLeft = RightToLeft.Yes;
			this.checkBox_powerLimitEnable.Size = new Size(165, 21);
			this.checkBox_powerLimitEnable.TabIndex = 10;
			this.checkBox_powerLimitEnable.Text = "Power Limit Enable";
			this.checkBox_powerLimitEnable.UseVisualStyleBackColor = true;
			this.checkBox_powerLimitEnable.CheckedChanged += new System.EventHandler(this.checkBox_powerLimitEnable_CheckedChanged);
			// num_pwrLimit
			this.num_pwrLimit.DecimalPlaces = 1;
			this.num_pwrLimit.Enabled = false;
			this.num_pwrLimit.Font = new Font("Microsoft Sans Serif", 14.25F, FontStyle.Bold);
			this.num_pwrLimit.Location = new Point(190, 98);
			this.num_pwrLimit.Maximum = new decimal(new int[] {2000,0,0,0});
			this.num_pwrLimit.Name = "num_pwrLimit";
			this.num_pwrLimit.Size = new Size(120, 29);
			this.num_pwrLimit.TabIndex = 9;
			this.num_pwrLimit.TextAlign = HorizontalAlignment.Center;
			// lbl_pwrLimit
			this.lbl_pwrLimit.AutoSize = true;
			this.lbl_pwrLimit.Enabled = false;
			this.lbl_pwrLimit.Font = new Font("Microsoft Sans Serif", 14.25F, FontStyle.Bold);
			this.lbl_pwrLimit.Location = new Point(58, 97);
			this.lbl_pwrLimit.Name = "lbl_pwrLimit";
			this.lbl_pwrLimit.Size = new Size(124, 24);
			this.lbl_pwrLimit.TabIndex = 8;
			this.lbl_pwrLimit.Text = "Power Limit:";
			this.lbl_pwrLimit.TextAlign = ContentAlignment.TopCenter;
			// lbl_preheatLimit
			this.lbl_preheatLimit.AutoSize = true;
			this.lbl_preheatLimit.Enabled = false;
			this.lbl_preheatLimit.Font = new Font("Microsoft Sans Serif", 14.25F, FontStyle.Bold);
			this.lbl_preheatLimit.Location = new Point(48, 161);
			this.lbl_preheatLimit.Name = "lbl_preheatLimit";
			this.lbl_preheatLimit.Size = new Size(137, 24);
			this.lbl_preheatLimit.TabIndex = 7;
			this.lbl_preheatLimit.Text = "Preheat Limit:";
			this.lbl_preheatLimit.TextAlign = ContentAlignment.MiddleRight;
			// num_preheatLimit
			this.num_preheatLimit.DecimalPlaces = 1;
			this.num_preheatLimit.Enabled = false;
			this.num_preheatLimit.Font = new Font("Microsoft Sans Serif", 14.25F, FontStyle.Bold);
			this.num_preheatLimit.Location = new Point(190, 168);
			this.num_preheatLimit.Maximum = new decimal(new int[] {1000,0,0,0});
			this.num_preheatLimit.Name = "num_preheatLimit";
			this.num_preheatLimit.Size = new Size(120, 29);
			this.num_preheatLimit.TabIndex = 6;
			this.num_preheatLimit.TextAlign = HorizontalAlignment.Center;
			// lbl_filamentLimit
			this.lbl_filamentLimit.AutoSize = true;
			this.lbl_filamentLimit.Enabled = false;
			this.lbl_filamentLimit.Font = new Font("Microsoft Sans Serif", 14.25F, FontStyle.Bold);
			this.lbl_filamentLimit.Location = new Point(39, 129);
			this.lbl_filamentLimit.Name = "lbl_filamentLimit";
			this.lbl_filamentLimit.Size = new Size(145, 24);
			this.lbl_filamentLimit.TabIndex = 5;
			this.lbl_filamentLimit.Text = "Filament Limit:";
			this.lbl_filamentLimit.TextAlign = ContentAlignment.MiddleRight;
			// num_filamentLimit
			this.num_filamentLimit.DecimalPlaces = 1;
			this.num_filamentLimit.Enabled = false;
			this.num_filamentLimit.Font = new Font("Microsoft Sans Serif", 14.25F, FontStyle.Bold);
			this.num_filamentLimit.Location = new Point(190, 133);
			this.num_filamentLimit.Maximum = new decimal(new int[] {1000,0,0,0});
			this.num_filamentLimit.Name = "num_filamentLimit";
			this.num_filamentLimit.Size = new Size(120, 29);
			this.num_filamentLimit.TabIndex = 4;
			this.num_filamentLimit.TextAlign = HorizontalAlignment.Center;
			// lbl_maLimit
			this.lbl_maLimit.AutoSize = true;
			this.lbl_maLimit.Enabled = false;
			this.lbl_maLimit.Font = new Font("Microsoft Sans Serif", 14.25F, FontStyle.Bold);
			this.lbl_maLimit.Location = new Point(88, 51);
			this.lbl_maLimit.Name = "lbl_maLimit";
			this.lbl_maLimit.Size = new Size(96, 24);
			this.lbl_maLimit.TabIndex = 3;
			this.lbl_maLimit.Text = "mA Limit:";
			this.lbl_maLimit.TextAlign = ContentAlignment.MiddleRight;
			// num_maLimit
			this.num_maLimit.DecimalPlaces = 1;
			this.num_maLimit.Enabled = false;
			this.num_maLimit.Font = new Font("Microsoft Sans Serif", 14.25F, FontStyle.Bold);
			this.num_maLimit.Location = new Point(190, 47);
			this.num_maLimit.Maximum = new decimal(new int[] {1000,0,0,0});
			this.num_maLimit.Name = "num_maLimit";
			this.num_maLimit.Size = new Size(120, 29);
			this.num_maLimit.TabIndex = 2;
			this.num_maLimit.TextAlign = HorizontalAlignment.Center;
			// lbl_kvLimit
			this.lbl_kvLimit.AutoSize = true;
			this.lbl_kvLimit.Enabled = false;
			this.lbl_kvLimit.Font = new Font("Microsoft Sans Serif", 14.25F, FontStyle.Bold);
			this.lbl_kvLimit.Location = new Point(92, 16);
			this.lbl_kvLimit.Name = "lbl_kvLimit";
			this.lbl_kvLimit.Size = new Size(92, 24);
			this.lbl_kvLimit.TabIndex = 1;
			this.lbl_kvLimit.Text = "KV Limit:";
			this.lbl_kvLimit.TextAlign = ContentAlignment.MiddleRight;
			// num_kvLimit
			this.num_kvLimit.DecimalPlaces = 1;
			this.num_kvLimit.Enabled = false;
			this.num_kvLimit.Font = new Font("Microsoft Sans Serif", 14.25F, FontStyle.Bold);
			this.num_kvLimit.Location = new Point(190, 12);
			this.num_kvLimit.Maximum = new decimal(new int[] {1000,0,0,0});
			this.num_kvLimit.Name = "num_kvLimit";
			this.num_kvLimit.Size = new Size(120, 29);
			this.num_kvLimit.TabIndex = 0;
			this.num_kvLimit.TextAlign = HorizontalAlignment.Center;

			// Identification GB
			this.gb_identFields.Controls.Add(txt_hardwareRevision);
			this.gb_identFields.Controls.Add(lbl_hardwareRevision);
			this.gb_identFields.Controls.Add(txt_xNumber);
			this.gb_identFields.Controls.Add(lbl_xNumber);
			this.gb_identFields.Controls.Add(txt_modelNumber);
			this.gb_identFields.Controls.Add(lbl_modelNumber);
			this.gb_identFields.Enabled = false;
			this.gb_identFields.Location = new Point(337, 247);
			this.gb_identFields.Name = "gb_identFields";
			this.gb_identFields.Size = new Size(319, 121);
			this.gb_identFields.TabIndex = 3;
			this.gb_identFields.TabStop = false;
			this.gb_identFields.Text = "Identification";
			// txt_hardwareRevision
			this.txt_hardwareRevision.Enabled = false;
			this.txt_hardwareRevision.Font = new Font("Microsoft Sans Serif", 14.25F, FontStyle.Regular);
			this.txt_hardwareRevision.Location = new Point(167, 83);
			this.txt_hardwareRevision.Name = "txt_hardwareRevision";
			this.txt_hardwareRevision.Size = new Size(146, 29);
			this.txt_hardwareRevision.TabIndex = 13;
			// lbl_hardwareRevision
			this.lbl_hardwareRevision.AutoSize = true;
			this.lbl_hardwareRevision.Enabled = false;
			this.lbl_hardwareRevision.Font = new Font("Microsoft Sans Serif", 14.25F, FontStyle.Bold);
			this.lbl_hardwareRevision.Location = new Point(25, 86);
			this.lbl_hardwareRevision.Name = "lbl_hardwareRevision";
			this.lbl_hardwareRevision.Size = new Size(136, 24);
			this.lbl_hardwareRevision.TabIndex = 12;
			this.lbl_hardwareRevision.Text = "HW Revision:";
			this.lbl_hardwareRevision.TextAlign = ContentAlignment.MiddleRight;
			// txt_xNumber
			this.txt_xNumber.Enabled = false;
			this.txt_xNumber.Font = new Font("Microsoft Sans Serif", 14.25F, FontStyle.Regular);
			this.txt_xNumber.Location = new Point(167, 48);
			this.txt_xNumber.Name = "txt_xNumber";
			this.txt_xNumber.Size = new Size(146, 29);
			this.txt_xNumber.TabIndex = 11;
			// lbl_xNumber
			this.lbl_xNumber.AutoSize = true;
			this.lbl_xNumber.Enabled = false;
			this.lbl_xNumber.Font = new Font("Microsoft Sans Serif", 14.25F, FontStyle.Bold);
			this.lbl_xNumber.Location = new Point(49, 51);
			this.lbl_xNumber.Name = "lbl_xNumber";
			this.lbl_xNumber.Size = new Size(112, 24);
			this.lbl_xNumber.TabIndex = 10;
			this.lbl_xNumber.Text = "X Number:";
			this.lbl_xNumber.TextAlign = ContentAlignment.MiddleRight;
			// txt_modelNumber
			this.txt_modelNumber.Enabled = false;
			this.txt_modelNumber.Font = new Font("Microsoft Sans Serif", 14.25F, FontStyle.Regular);
			this.txt_modelNumber.Location = new Point(167, 13);
			this.txt_modelNumber.Name = "txt_modelNumber";
			this.txt_modelNumber.Size = new Size(146, 29);
			this.txt_modelNumber.TabIndex = 9;
			// lbl_modelNumber
			this.lbl_modelNumber.AutoSize = true;
			this.lbl_modelNumber.Enabled = false;
			this.lbl_modelNumber.Font = new Font("Microsoft Sans Serif", 14.25F, FontStyle.Bold);
			this.lbl_modelNumber.Location = new Point(6, 16);
			this.lbl_modelNumber.Name = "lbl_modelNumber";
			this.lbl_modelNumber.Size = new Size(155, 24);
			this.lbl_modelNumber.TabIndex = 8;
			this.lbl_modelNumber.Text = "Model Number:";
			this.lbl_modelNumber.TextAlign = ContentAlignment.MiddleRight;

			// Command GB
			this.groupBox1.Controls.Add(this.btn_WriteToFile);
			this.groupBox1.Controls.Add(this.lbl_commDebugRX);
			this.groupBox1.Controls.Add(this.lbl_commDebugTX);
			this.groupBox1.Controls.Add(this.txt_commDebugRX);
			this.groupBox1.Controls.Add(this.txt_commDebugTX);
			this.groupBox1.Controls.Add(this.btn_saveFactoryConfiguration);
			this.groupBox1.Controls.Add(this.btn_readFactoryConfiguration);
			this.groupBox1.Location = new Point(337, 374);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new Size(319, 205);
			this.groupBox1.TabIndex = 4;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Commands";
			// btn_WriteToFile
			this.btn_WriteToFile.Font = new Font("Microsoft Sans Serif", 14.25F, FontStyle.Bold);
			this.btn_WriteToFile.Location = new Point(6, 57);
			this.btn_WriteToFile.Name = "btn_WriteToFile";
			this.btn_WriteToFile.Size = new Size(152, 34);
			this.btn_WriteToFile.TabIndex = 16;
			this.btn_WriteToFile.Text = "Write to File";
			this.btn_WriteToFile.UseVisualStyleBackColor = true;
			this.btn_WriteToFile.Click += new System.EventHandler(this.btn_WriteToFile_Click);
			// lbl_commDebugRX
			this.lbl_commDebugRX.AutoSize = true;
			this.lbl_commDebugRX.Font = new Font("Microsoft Sans Serif", 14.25F, FontStyle.Bold);
			this.lbl_commDebugRX.Location = new Point(9, 144);
			this.lbl_commDebugRX.Name = "lbl_commDebugRX";
			this.lbl_commDebugRX.Size = new Size(45, 24);
			this.lbl_commDebugRX.TabIndex = 15;
			this.lbl_commDebugRX.Text = "RX:";
			// lbl_commDebugTX
			this.lbl_commDebugTX.AutoSize = true;
			this.lbl_commDebugTX.Font = new Font("Microsoft Sans Serif", 14.25F, FontStyle.Bold);
			this.lbl_commDebugTX.Location = new Point(7, 109);
			this.lbl_commDebugTX.Name = "lbl_commDebugTX";
			this.lbl_commDebugTX.Size = new Size(44, 24);
			this.lbl_commDebugTX.TabIndex = 14;
			this.lbl_commDebugTX.Text = "TX:";
			// txt_commDebugRX
			this.txt_commDebugRX.Font = new Font("Microsoft Sans Serif", 14.25F, FontStyle.Bold);
			this.txt_commDebugRX.Location = new Point(60, 144);
			this.txt_commDebugRX.Name = "txt_commDebugRX";
			this.txt_commDebugRX.ReadOnly = true;
			this.txt_commDebugRX.Size = new Size(253, 29);
			this.txt_commDebugRX.TabIndex = 13;
			// txt_commDebugTX
			this.txt_commDebugTX.Font = new Font("Microsoft Sans Serif", 14.25F, FontStyle.Bold);
			this.txt_commDebugTX.Location = new Point(60, 109);
			this.txt_commDebugTX.Name = "txt_commDebugTX";
			this.txt_commDebugTX.ReadOnly = true;
			this.txt_commDebugTX.Size = new Size(253, 29);
			this.txt_commDebugTX.TabIndex = 12;
			// btn_saveFactoryConfiguration
			this.btn_saveFactoryConfiguration.Font = new Font("Microsoft Sans Serif", 14.25F, FontStyle.Bold);
			this.btn_saveFactoryConfiguration.Location = new Point(161, 17);
			this.btn_saveFactoryConfiguration.Name = "btn_saveFactoryConfiguration";
			this.btn_saveFactoryConfiguration.Size = new Size(152, 34);
			this.btn_saveFactoryConfiguration.TabIndex = 1;
			this.btn_saveFactoryConfiguration.Text = "Save Config";
			this.btn_saveFactoryConfiguration.UseVisualStyleBackColor = true;
			this.btn_saveFactoryConfiguration.Click += new System.EventHandler(this.btn_saveFactoryConfiguration_Click);
			// btn_readFactoryConfiguration
			this.btn_readFactoryConfiguration.Font = new Font("Microsoft Sans Serif", 14.25F, FontStyle.Bold);
			this.btn_readFactoryConfiguration.Location = new Point(6, 17);
			this.btn_readFactoryConfiguration.Name = "btn_readFactoryConfiguration";
			this.btn_readFactoryConfiguration.Size = new Size(152, 34);
			this.btn_readFactoryConfiguration.TabIndex = 0;
			this.btn_readFactoryConfiguration.Text = "Read Config";
			this.btn_readFactoryConfiguration.UseVisualStyleBackColor = true;
			this.btn_readFactoryConfiguration.Click += new System.EventHandler(this.btn_readFactoryConfiguration_Click);

			// set up the main form
			this.AutoScaleDimensions = new SizeF(6F, 13F);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.ClientSize = new Size(667, 589);
			this.Controls.Add(this.groupBox1);
			this.Controls.Add(this.gb_identFields);
			this.Controls.Add(this.gb_unitLimits);
			this.Controls.Add(this.gb_rampRates);
			this.Controls.Add(this.gb_scalingConfigs);
			this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.Name = "frm_factoryConfig";
			this.SizeGripStyle = SizeGripStyle.Hide;
			this.Text = "Factory Configuration";
			this.Load += new System.EventHandler(this.frm_factoryConfig_Load);

			((ISupportInitialize)(this.num_kvAuxReadbackScaling)).EndInit();
			((ISupportInitialize)(this.num_lvps24VReadbackScaling)).EndInit();
			((ISupportInitialize)(this.num_extTempScaling)).EndInit();
			((ISupportInitialize)(this.num_filamentVoltageReadbackScaling)).EndInit();
			((ISupportInitialize)(this.num_filamentCurrentReadbackScaling)).EndInit();
			((ISupportInitialize)(this.num_maReadbackScaling)).EndInit();
			((ISupportInitialize)(this.num_kvReadbackScaling)).EndInit();
			((ISupportInitialize)(this.num_intTempScaling)).EndInit();
			((ISupportInitialize)(this.num_filamentCurrentSetpointScaling)).EndInit();
			((ISupportInitialize)(this.num_maSetpointScaling)).EndInit();
			((ISupportInitialize)(this.num_kvSetpointScaling)).EndInit();

			((ISupportInitialize)(this.num_filamentRampRate)).EndInit();
			((ISupportInitialize)(this.num_maRampRate)).EndInit();
			((ISupportInitialize)(this.num_kvRampRate)).EndInit();

			((ISupportInitialize)(this.num_pwrLimit)).EndInit();
			((ISupportInitialize)(this.num_preheatLimit)).EndInit();
			((ISupportInitialize)(this.num_filamentLimit)).EndInit();
			((ISupportInitialize)(this.num_maLimit)).EndInit();
			((ISupportInitialize)(this.num_kvLimit)).EndInit();

			// resume all suspended controls
			this.gb_scalingConfigs.ResumeLayout(false);
			this.gb_scalingConfigs.PerformLayout();
			this.gb_rampRates.ResumeLayout(false);
			this.gb_rampRates.PerformLayout();
			this.gb_unitLimits.ResumeLayout(false);
			this.gb_unitLimits.PerformLayout();
			this.gb_identFields.ResumeLayout(false);
			this.gb_identFields.PerformLayout();
			this.groupBox1.ResumeLayout(false);
			this.groupBox1.PerformLayout();
			this.ResumeLayout(false);
		}	// InitializeComponent

		/// <summary>
		/// Method called when form is loaded.
		/// </summary>
		/// <param name="sender">Object indicating the sender of the event.</param>
		/// <param name="e">Parameters pertaining to the event.</param>
		private void frm_factoryConfig_Load(object sender, System.EventArgs e)
		{
			// Runs when the form is shown, after the constructor has already read the unit. A
			// wrong or cancelled entry closes the form; the expected password is the definition
			// file's factoryPassword.
			if(PasswordBox.Prompt(1, Config.factoryPassword, "Please enter the password for Factory Configuration:", "") == false)
			{
				Close();
			}
		}	// frm_factoryConfig_Load

		/// <summary>
		/// Method called when button is pressed.
		/// </summary>
		/// <param name="sender">Object indicating the sender of the event.</param>
		/// <param name="e">Parameters pertaining to the event.</param>
		private void btn_saveFactoryConfiguration_Click(object sender, System.EventArgs e)
		{
			// The CommResult from the save is discarded.
			SaveFactoryConfigs();
		}	// btn_saveFactoryConfiguration_Click

		/// <summary>
		/// Method called when button is pressed.
		/// </summary>
		/// <param name="sender">Object indicating the sender of the event.</param>
		/// <param name="e">Parameters pertaining to the event.</param>
		private void btn_readFactoryConfiguration_Click(object sender, System.EventArgs e)
		{
			// Re-reads the unit and refreshes every control the reply covers; the CommResult is
			// discarded.
			ReadFactoryConfigs();
		}	// btn_readFactoryConfiguration_Click

		/// <summary>
		/// Method called when button is pressed.
		/// </summary>
		/// <param name="sender">Object indicating the sender of the event.</param>
		/// <param name="e">Parameters pertaining to the event.</param>
		private void btn_WriteToFile_Click(object sender, System.EventArgs e)
		{
			string buf;
			string path;
			SaveFileDialog fSaveDialog = new SaveFileDialog();

			// FilterIndex is 1-based, so the dialog opens on the .cfg entry.
			fSaveDialog.Filter = "cgf files (*.cfg)|*.cfg|All files (*.*)|*.*";
			fSaveDialog.FilterIndex = 1;

			if(fSaveDialog.ShowDialog() == DialogResult.OK)
			{
				path = fSaveDialog.FileName;

				// A StreamWriter built from a bare path creates the file or overwrites an existing
				// one.
				StreamWriter output = new System.IO.StreamWriter(path);
				OrderedDictionary data = this.PowerSupply.GetReceivedData();

				// Walks the GetFactoryConfig response list and packs each enabled scaling control
				// with the same factors SaveFactoryConfigs uses. Disabled controls and names
				// without a case produce nothing.
				foreach(Parameter param in Config.commands["GetFactoryConfig"].responses)
				{
					switch (param.paramName)
					{
						// Setpoint scalings
						case "kvSetpointScaling":
							if(this.num_kvSetpointScaling.Enabled == true)
							{
								// Packs 12.3 to "123" and writes one line joining param.paramName
								// and that value with "=".
								buf = ($"{(ushort)(num_kvSetpointScaling.Value * 10):D}");
								output.WriteLine(param.paramName + "=" + buf);
							}
							break;
						case "maSetpointScaling":
							if(this.num_maSetpointScaling.Enabled == true)
							{
								buf = ($"{(ushort)(num_maSetpointScaling.Value * 1000):D}");
								output.WriteLine(param.paramName + "=" + buf);
							}
							break;
						case "filCurrSetpointScaling":
							if(this.num_filamentCurrentSetpointScaling.Enabled == true)
							{
								buf = ($"{(ushort)(num_filamentCurrentSetpointScaling.Value * 10):D}");
								output.WriteLine(param.paramName + "=" + buf);
							}
							break;
						case "tmIntScaling":
							if(this.num_intTempScaling.Enabled == true)
							{
								buf = ($"{(ushort)(num_intTempScaling.Value * 10):D}");
								output.WriteLine(param.paramName + "=" + buf);
							}
							break;
						case "tmExtScaling":
							if(this.num_extTempScaling.Enabled == true)
							{
								buf = ($"{(ushort)(num_extTempScaling.Value * 10):D}");
								output.WriteLine(param.paramName + "=" + buf);
							};
							break;
						case "kvReadbackScaling":
							if(this.num_kvReadbackScaling.Enabled == true)
							{
								buf = ($"{(ushort)(num_kvReadbackScaling.Value * 10):D}");
								output.WriteLine(param.paramName + "=" + buf);
							}
							break;
						case "kvAuxReadbackScaling":
							if(this.num_kvAuxReadbackScaling.Enabled == true)
							{
								buf = ($"{(ushort)(num_kvAuxReadbackScaling.Value * 10):D}");
								output.WriteLine(param.paramName + "=" + buf);
							}
							break;
						case "maReadbackScaling":
							if(this.num_maReadbackScaling.Enabled == true)
							{
								buf = ($"{(ushort)(num_maReadbackScaling.Value * 1000):D}");
								output.WriteLine(param.paramName + "=" + buf);
							}
							break;
						case "filCurrReadbackScaling":
							if(this.num_filamentCurrentReadbackScaling.Enabled == true)
							{
								buf = ($"{(ushort)(num_filamentCurrentReadbackScaling.Value * 10):D}");
								output.WriteLine(param.paramName + "=" + buf);
							}
							break;
						case "filVoltReadbackScaling":
							if(this.num_filamentVoltageReadbackScaling.Enabled == true)
							{
								buf = ($"{(ushort)(num_filamentVoltageReadbackScaling.Value * 10):D}");
								output.WriteLine(param.paramName + "=" + buf);
							};
							break;

					} // switch
				} // foreach

				// Closing flushes the buffered text and releases the file.
				output.Close();
			} // if
		}	// btn_WriteToFile_Click

		/// <summary>
		/// Runs on every change of Checked, whether from the user or from ReadFactoryConfigs.
		/// Unchecking zeroes num_pwrLimit before disabling it, so a later save sends pwrLimitEnable
		/// "0" with pwrLimit "0".
		/// </summary>
		private void checkBox_powerLimitEnable_CheckedChanged(object sender, System.EventArgs e)
		{
			if(checkBox_powerLimitEnable.Checked == true) {
				this.lbl_pwrLimit.Enabled = true;
				this.num_pwrLimit.Enabled = true;
			}
			else {
				this.lbl_pwrLimit.Enabled = false;
				this.num_pwrLimit.Value = 0;
				this.num_pwrLimit.Enabled = false;
			}
		}
	}	// frm_factoryConfig
}	// MiriTra
