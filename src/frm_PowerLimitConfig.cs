/*
 * Reads the power supply's factory configuration into private fields, shows the power limit in a
 * numeric box, and writes the whole configuration back with only that limit taken from the box.
 * The constructor does one read, then enables the controls only if SetFactoryConfig takes a
 * pwrLimit argument and the read left the enable flag at 1. The Load handler then asks for a
 * password and closes the form if it is refused. Saving sends every field in the order Config
 * lists the SetFactoryConfig arguments, then reads again so the box shows what the unit now
 * reports. The limit is held in tenths: the box shows raw/10 and a save sends box×10.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace MiriTra
{
    public class frm_PowerLimitConfig : Form
    {
        /// <summary>
        /// Every read and write goes through SendCommand on this object, and a read then takes its
        /// values from GetReceivedData.
        /// </summary>
        private Comms PowerSupply;

        /// <summary>
        /// Values from the last successful read, kept so SaveFactoryConfigs can send them back
        /// unchanged. They stay 0 until a read sets them.
        /// </summary>
        private UInt16 kvSetpointScalingVal;
        private UInt16 maSetpointScalingVal;
        private UInt16 filamentCurrentSetpointScalingVal;
        private UInt16 intTempScalingVal;
        private UInt16 extTempScalingVal;
        private UInt16 kvReadbackScalingVal;
        private UInt16 kvAuxReadbackScalingVal;
        private UInt16 maReadbackScalingVal;
        private UInt16 filamentCurrentReadbackScalingVal;
        private UInt16 filamentVoltageReadbackScalingVal;
        private UInt16 lvps24VReadbackScalingVal;
        private UInt16 kvRampRateVal;
        private UInt16 maRampRateVal;
        private UInt16 filamentRampRateVal;
        private UInt16 kvLimitVal;
        private UInt16 maLimitVal;
        private UInt16 filamentLimitVal;
        private UInt16 preheatLimitVal;
        /// <summary>
        /// Only the value 1 counts as enabled, both for filling the box and for enabling the
        /// controls in the constructor.
        /// </summary>
        private UInt16 pwrLimitEnableVal;
        /// <summary>
        /// Identity strings copied as received and echoed back on save. Until a read sets them they
        /// are null, which string concatenation turns into an empty field.
        /// </summary>
        private string txt_modelNumber;
        private string txt_xNumber;
        private string txt_hardwareRevision;
        /// <summary>
        /// Label, box and buttons start disabled in InitializeComponent and are enabled only by the
        /// constructor's pwrLimit check.
        /// </summary>
        private System.Windows.Forms.Label lbl_pwrLimitOnly;
        private System.Windows.Forms.NumericUpDown num_pwrLimitOnly;
        private System.Windows.Forms.Button btn_readFactoryConfiguration;
        private System.Windows.Forms.Button btn_saveFactoryConfiguration;

        /// <summary>
        /// Printable ASCII (32 to 126) is kept as text, zero bytes are dropped, and any other byte
        /// becomes a hex tag. For example, bytes 41h, 0Ah, 00h give "A&lt;0Ah&gt;".
        /// </summary>
        private string ParseByteBuffer(byte[] buf)
        {
            string ret = "";
            foreach (byte i in buf)
            {
                if ((i >= 32) && (i <= 126))
                    ret += (Char)i;
                else if (i > 0)
                    ret += "<" + i.ToString("X2") + "h>";
            }

            return ret;
        }

        private System.ComponentModel.IContainer components = null;
        
        /// <summary>
        /// Only when GetFactoryConfig returns CmdGood does this walk the response parameters Config
        /// defines for that command. It matches each one against the received data. If the command
        /// fails, every field and the box keep their earlier values.
        /// </summary>
        private CommResult ReadFactoryConfigs()
        {
            if (PowerSupply.SendCommand("GetFactoryConfig") == CommResult.CmdGood)
            {
                String recvVal;
                System.Collections.Specialized.OrderedDictionary param = PowerSupply.GetReceivedData();

                // The switch acts on Config's parameter list, not on what arrived, so names it
                // does not list are ignored.
                foreach (Parameter p in Config.commands["GetFactoryConfig"].responses)
                {
                    // The received data is keyed by Parameter. A parameter missing from the reply
                    // reads as "0", so numeric fields become 0 and string fields become the text
                    // "0".
                    if (param.Contains(p))
                        recvVal = param[p].ToString();
                    else
                        recvVal = "0";

                    switch (p.paramName)
                    {
                        case "kvSetpointScaling":
                            // Convert.ToUInt16 throws on text that is not a whole number or lies
                            // outside 0 to 65535. The exception leaves the method, and the fields
                            // for later parameters keep their old values.
                            kvSetpointScalingVal = Convert.ToUInt16(recvVal);
                            break;
                            
                        case "maSetpointScaling":
                            maSetpointScalingVal = Convert.ToUInt16(recvVal);
                            break;
                            
                        case "filCurrSetpointScaling":
                            filamentCurrentSetpointScalingVal = Convert.ToUInt16(recvVal);
                            break;
                            
                        case "tmIntScaling":
                            intTempScalingVal = Convert.ToUInt16(recvVal);
                            break;
                            
                        case "tmExtScaling":
                            extTempScalingVal = Convert.ToUInt16(recvVal);
                            break;
                            
                        case "kvReadbackScaling":
                            kvReadbackScalingVal = Convert.ToUInt16(recvVal);
                            break;
                            
                        case "kvAuxReadbackScaling":
                            kvAuxReadbackScalingVal = Convert.ToUInt16(recvVal);
                            break;
                            
                        case "maReadbackScaling":
                            maReadbackScalingVal = Convert.ToUInt16(recvVal);
                            break;
                            
                        case "filCurrReadbackScaling":
                            filamentCurrentReadbackScalingVal = Convert.ToUInt16(recvVal);
                            break;
                            
                        case "filVoltReadbackScaling":
                            filamentVoltageReadbackScalingVal = Convert.ToUInt16(recvVal);
                            break;
                            
                        case "lvps24VReadback":
                            lvps24VReadbackScalingVal = Convert.ToUInt16(recvVal);
                            break;
                            
                        case "kvRampRate":
                            kvRampRateVal = Convert.ToUInt16(recvVal);
                            break;
                            
                        case "maRampRate":
                            maRampRateVal = Convert.ToUInt16(recvVal);
                            break;
                            
                        case "filRampRate":
                            filamentRampRateVal = Convert.ToUInt16(recvVal);
                            break;
                            
                        case "kvLimit":
                            kvLimitVal = Convert.ToUInt16(recvVal);
                            break;
                            
                        case "maLimit":
                            maLimitVal = Convert.ToUInt16(recvVal);
                            break;
                            
                        case "filamentLimit":
                            filamentLimitVal = Convert.ToUInt16(recvVal);
                            break;
                            
                        case "preheatLimit":
                            preheatLimitVal = Convert.ToUInt16(recvVal);
                            break;
                            
                        case "pwrLimit":
                            // This uses pwrLimitEnableVal as it stands when pwrLimit is reached.
                            // That is the value from this pass if pwrLimitEnable came earlier in
                            // the list, otherwise the value from a previous read. A raw 1500 shows
                            // as 150.0. The box allows 0 to 2000, so a raw value above 20000 makes
                            // the Value setter throw ArgumentOutOfRangeException.
                            if (pwrLimitEnableVal == 1)
                                num_pwrLimitOnly.Value = (Convert.ToDecimal(recvVal) / 10);
                            else
                                num_pwrLimitOnly.Value = (Convert.ToDecimal(0));
                            break;
                            
                        case "pwrLimitEnable":
                            pwrLimitEnableVal = Convert.ToUInt16(recvVal);
                            break;
                            
                        // Hardware stuff that we can't mess with (at least not yet)
                        case "modelNumber":
                            // Kept as strings because the save sends them back as they were
                            // received.
                            txt_modelNumber = recvVal;
                            break;
                            
                        case "xNumber":
                            txt_xNumber = recvVal;
                            break;
                            
                        case "hardwareRevision":
                            txt_hardwareRevision = recvVal;
                            break;
                    }
                }
            }

            return PowerSupply.GetLastResult();
        }

        /// <summary>
        /// Builds one comma-separated string with a field for each SetFactoryConfig argument, in
        /// the order Config lists them. Argument names the switch does not list add nothing, not
        /// even a comma, so later fields move up one place. At least one name must match; otherwise
        /// cfg stays empty and the Substring call that drops the final comma throws.
        /// </summary>
        private CommResult SaveFactoryConfigs()
        {
            string cfg = "";
            
            foreach (Parameter p in Config.commands["SetFactoryConfig"].arguments)
            {
                switch (p.paramName)
                {
                    case "password":
                        cfg += Config.factoryPassword + ",";
                        break;
                        
                    case "kvSetpointScaling":
                        cfg += kvSetpointScalingVal.ToString()+",";
                        break;
                        
                    case "maSetpointScaling":
                        cfg += maSetpointScalingVal.ToString()+",";
                        break;
                        
                    case "filCurrSetpointScaling":
                        cfg += filamentCurrentSetpointScalingVal.ToString()+",";
                        break;
                        
                    case "tmIntScaling":
                        cfg += intTempScalingVal.ToString()+",";
                        break;
                        
                    case "tmExtScaling":
                        cfg += extTempScalingVal.ToString()+",";
                        break;
                        
                    case "kvReadbackScaling":
                        cfg += kvReadbackScalingVal.ToString() + ",";
                        break;
                        
                    case "kvAuxReadbackScaling":
                        cfg += kvAuxReadbackScalingVal.ToString() + ",";
                        break;
                        
                    case "maReadbackScaling":
                        cfg += maReadbackScalingVal.ToString() + ",";
                        break;
                        
                    case "filCurrReadbackScaling":
                        cfg += filamentCurrentReadbackScalingVal.ToString() + ",";
                        break;
                        
                    case "filVoltReadbackScaling":
                        cfg += filamentVoltageReadbackScalingVal.ToString() + ",";
                        break;
                        
                    case "lvps24VReadback":
                        cfg += lvps24VReadbackScalingVal.ToString() + ",";
                        break;
                        
                    case "kvRampRate":
                        cfg += kvRampRateVal.ToString() + ",";
                        break;
                        
                    case "maRampRate":
                        cfg += maRampRateVal.ToString() + ",";
                        break;
                        
                    case "filRampRate":
                        cfg += filamentRampRateVal.ToString() + ",";
                        break;
                        
                    case "kvLimit":
                        cfg += kvLimitVal.ToString() + ",";
                        break;
                        
                    case "maLimit":
                        cfg += maLimitVal.ToString() + ",";
                        break;
                        
                    case "filamentLimit":
                        cfg += filamentLimitVal.ToString() + ",";
                        break;
                        
                    case "preheatLimit":
                        cfg += preheatLimitVal.ToString() + ",";
                        break;
                        
                    case "pwrLimit":
                        // Converts the box back to tenths: 150.0 becomes 1500. The box maximum of
                        // 2000 gives at most 20000, which fits in UInt16.
                        cfg += (((UInt16)(num_pwrLimitOnly.Value * 10)).ToString() + ",");
                        break;
                        
                    case "pwrLimitEnable":
                        cfg += pwrLimitEnableVal.ToString() + ",";
                        break;

                    // Hardware stuff that must be unchanged
                    case "modelNumber":
                        // Commas inside these strings would not be escaped and would add extra
                        // fields to the list.
                        cfg += txt_modelNumber + ",";
                        break;
                    case "xNumber":
                        cfg += txt_xNumber + ",";
                        break;
                    case "hardwareRevision":
                        cfg += txt_hardwareRevision + ",";
                        break;
                }
            }
            
            // Strip off last character
            cfg = cfg.Substring(0, cfg.Length - 1);
            
            // The joined string is sent as the argument text. The Save handler's follow-up read
            // shows the result.
            PowerSupply.SendCommand("SetFactoryConfig", cfg);

            return CommResult.CmdGood;
        }

        /// <summary>
        /// Needs a Comms object ready to send commands, because the first read happens here, before
        /// the form is shown.
        /// </summary>
        public frm_PowerLimitConfig(Comms supply)
        {
            InitializeComponent();
            
            PowerSupply = supply;
            
            // Without a SetFactoryConfig definition the whole form is disabled, so nothing can be
            // read or saved from it.
            if (Config.commands.ContainsKey("SetFactoryConfig"))
            {
                // This read runs before the Load handler prompts for the password. Its values set
                // the enable check below and fill the box.
                ReadFactoryConfigs();
                Command c = Config.commands["SetFactoryConfig"];
                
                foreach (Parameter p in c.arguments)
                {
                    switch (p.paramName)
                    {
                        // The controls are turned on only when SetFactoryConfig takes pwrLimit and
                        // the unit reports the limit as enabled. If not, they stay in their
                        // designer state, disabled.
                        case "pwrLimit":
                            {
                                if (pwrLimitEnableVal == 1)
                                {
                                    lbl_pwrLimitOnly.Enabled = true;
                                    num_pwrLimitOnly.Enabled = true;
                                    btn_readFactoryConfiguration.Enabled = true;
                                    btn_saveFactoryConfiguration.Enabled = true;
                                }
                            }
                            break;
                    }
                }
            }
            else
            {
                this.Enabled = false;
            }
        }

        private void frm_PowerLimitConfig_Load_1(object sender, EventArgs e)
        {
            // If PasswordBox.Prompt returns false, the form closes while loading and the
            // technician never reaches the controls.
            if (!PasswordBox.Prompt(1, "power", "Please enter the password for Power Limit Configuration:", ""))
            {
                // We didn't get a successful password
                this.Close();
            }
        }

        private void btn_readFactoryConfiguration_Click(object sender, EventArgs e)
        {
            ReadFactoryConfigs();
        }

        private void btn_saveFactoryConfiguration_Click(object sender, EventArgs e)
        {
            // Reading straight after the save makes the fields and the box show what the unit now
            // holds, not what was typed.
            SaveFactoryConfigs();
            ReadFactoryConfigs();
        }
        
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Sets the box to one decimal place with a range of 0 to 2000, and creates the label, box
        /// and buttons disabled.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frm_PowerLimitConfig));
            this.lbl_pwrLimitOnly = new System.Windows.Forms.Label();
            this.num_pwrLimitOnly = new System.Windows.Forms.NumericUpDown();
            this.btn_readFactoryConfiguration = new System.Windows.Forms.Button();
            this.btn_saveFactoryConfiguration = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.num_pwrLimitOnly)).BeginInit();
            this.SuspendLayout();
            // 
            // lbl_pwrLimitOnly
            // 
            this.lbl_pwrLimitOnly.AutoSize = true;
            this.lbl_pwrLimitOnly.Enabled = false;
            this.lbl_pwrLimitOnly.Font = new System.Drawing.Font("Microsoft Sans Serif", 14.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lbl_pwrLimitOnly.Location = new System.Drawing.Point(38, 62);
            this.lbl_pwrLimitOnly.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.lbl_pwrLimitOnly.Name = "lbl_pwrLimitOnly";
            this.lbl_pwrLimitOnly.Size = new System.Drawing.Size(158, 29);
            this.lbl_pwrLimitOnly.TabIndex = 9;
            this.lbl_pwrLimitOnly.Text = "Power Limit:";
            this.lbl_pwrLimitOnly.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // num_pwrLimitOnly
            // 
            this.num_pwrLimitOnly.DecimalPlaces = 1;
            this.num_pwrLimitOnly.Enabled = false;
            this.num_pwrLimitOnly.Font = new System.Drawing.Font("Microsoft Sans Serif", 14.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.num_pwrLimitOnly.Location = new System.Drawing.Point(223, 60);
            this.num_pwrLimitOnly.Margin = new System.Windows.Forms.Padding(4);
            this.num_pwrLimitOnly.Maximum = new decimal(new int[] {
            2000,
            0,
            0,
            0});
            this.num_pwrLimitOnly.Name = "num_pwrLimitOnly";
            this.num_pwrLimitOnly.Size = new System.Drawing.Size(160, 34);
            this.num_pwrLimitOnly.TabIndex = 10;
            this.num_pwrLimitOnly.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            // 
            // btn_readFactoryConfiguration
            // 
            this.btn_readFactoryConfiguration.Enabled = false;
            this.btn_readFactoryConfiguration.Font = new System.Drawing.Font("Microsoft Sans Serif", 10.2F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btn_readFactoryConfiguration.Location = new System.Drawing.Point(43, 141);
            this.btn_readFactoryConfiguration.Margin = new System.Windows.Forms.Padding(4);
            this.btn_readFactoryConfiguration.Name = "btn_readFactoryConfiguration";
            this.btn_readFactoryConfiguration.Size = new System.Drawing.Size(203, 42);
            this.btn_readFactoryConfiguration.TabIndex = 11;
            this.btn_readFactoryConfiguration.Text = "Read Power Limit";
            this.btn_readFactoryConfiguration.UseVisualStyleBackColor = true;
            this.btn_readFactoryConfiguration.Click += new System.EventHandler(this.btn_readFactoryConfiguration_Click);
            // 
            // btn_saveFactoryConfiguration
            // 
            this.btn_saveFactoryConfiguration.Enabled = false;
            this.btn_saveFactoryConfiguration.Font = new System.Drawing.Font("Microsoft Sans Serif", 10.2F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btn_saveFactoryConfiguration.Location = new System.Drawing.Point(284, 141);
            this.btn_saveFactoryConfiguration.Margin = new System.Windows.Forms.Padding(4);
            this.btn_saveFactoryConfiguration.Name = "btn_saveFactoryConfiguration";
            this.btn_saveFactoryConfiguration.Size = new System.Drawing.Size(203, 42);
            this.btn_saveFactoryConfiguration.TabIndex = 12;
            this.btn_saveFactoryConfiguration.Text = "Set Power Limit";
            this.btn_saveFactoryConfiguration.UseVisualStyleBackColor = true;
            this.btn_saveFactoryConfiguration.Click += new System.EventHandler(this.btn_saveFactoryConfiguration_Click);
            // 
            // frm_PowerLimitConfig
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(536, 291);
            this.Controls.Add(this.btn_saveFactoryConfiguration);
            this.Controls.Add(this.btn_readFactoryConfiguration);
            this.Controls.Add(this.num_pwrLimitOnly);
            this.Controls.Add(this.lbl_pwrLimitOnly);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "frm_PowerLimitConfig";
            this.Text = "Power Limit Configuration";
            this.Load += new System.EventHandler(this.frm_PowerLimitConfig_Load_1);
            ((System.ComponentModel.ISupportInitialize)(this.num_pwrLimitOnly)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
