using System;
using System.Drawing;
using System.Windows.Forms;

namespace MBus_Utility
{
    // Adds a meter to the meter table from its reply, typed in hex
    public class Form_Meter : Form
    {
        private Main Main_Form;                      // Main window that owns the meter table
        private Label lab_Protocol;                  // Label for protocol
        private ComboBox cmb_Protocol;               // Protocol of the reply
        private Label lab_SubCode;                   // Label for subcode
        private TextBox txt_SubCode;                 // Subcode in hex, empty or FF for none
        private Label lab_Reply;                     // Label for meter reply
        private TextBox txt_Reply;                   // Meter reply in hex, spaces allowed
        private Button btn_Add;                      // Add the meter and close

        // Protocols in the order cmb_Protocol lists them
        private static readonly meter_protocol[] Protocols = { meter_protocol.eu, meter_protocol.eu_fix, meter_protocol.cn };

        // Meter form constructor
        public Form_Meter(Main main)
        {
            Main_Form = main;
            lab_Protocol = new Label();
            cmb_Protocol = new ComboBox();
            lab_SubCode = new Label();
            txt_SubCode = new TextBox();
            lab_Reply = new Label();
            txt_Reply = new TextBox();
            btn_Add = new Button();

            lab_Protocol.Text = "Protocol";
            lab_Protocol.Size = new Size(80, 16);
            lab_Protocol.Location = new Point(10, 12);
            cmb_Protocol.DropDownStyle = ComboBoxStyle.DropDownList;
            cmb_Protocol.Items.AddRange(new object[] { "EN-13757 Variable", "EN-13757 Fixed", "CJ/T-188" });
            cmb_Protocol.SelectedIndex = 0;
            cmb_Protocol.Size = new Size(180, 20);
            cmb_Protocol.Location = new Point(100, 10);

            lab_SubCode.Text = "SubCode (Hex)";
            lab_SubCode.Size = new Size(90, 16);
            lab_SubCode.Location = new Point(10, 42);
            txt_SubCode.Size = new Size(40, 20);
            txt_SubCode.Location = new Point(100, 40);

            lab_Reply.Text = "Meter reply (Hex)";
            lab_Reply.Size = new Size(200, 16);
            lab_Reply.Location = new Point(10, 72);
            txt_Reply.Multiline = true;
            txt_Reply.ScrollBars = ScrollBars.Vertical;
            txt_Reply.Size = new Size(420, 100);
            txt_Reply.Location = new Point(10, 90);

            btn_Add.Text = "Add";
            btn_Add.Size = new Size(75, 24);
            btn_Add.Location = new Point(355, 200);
            btn_Add.Click += new EventHandler(btn_Add_Click);

            this.Controls.AddRange(new Control[] { lab_Protocol, cmb_Protocol, lab_SubCode, txt_SubCode, lab_Reply, txt_Reply, btn_Add });
            this.ClientSize = new Size(440, 235);
            this.StartPosition = FormStartPosition.Manual;
            this.Name = "Form_Meter";
            this.Text = "Add Meter";
        }

        // Add the meter of the typed reply to the table
        private void btn_Add_Click(object sender, EventArgs e)
        {
            try
            {
                string hex = String.Concat(txt_Reply.Text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
                if (hex.Length % 2 != 0)
                {
                    throw new FormatException("The meter reply must be whole bytes of two hex digits.");
                }
                byte[] data = new byte[hex.Length / 2];
                for (int i = 0; i < data.Length; i++)
                {
                    data[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
                }
                // An empty subcode is sent as 0xFF, which means none.
                byte subcode = 0xFF;
                if (txt_SubCode.Text.Trim() != "")
                {
                    subcode = Convert.ToByte(txt_SubCode.Text.Trim(), 16);
                }
                Main_Form.GW_Parameter._add_meter_from_mbusdata(Protocols[cmb_Protocol.SelectedIndex], subcode, data);
            }
            catch (Exception ee)
            {
                MessageBox.Show(ee.Message, "Add", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            this.Close();
        }
    }
}
