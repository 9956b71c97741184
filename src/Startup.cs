/*
 * Shows the connect window. The user picks either a serial port with a baud rate (Modbus RTU) or
 * an IP address with a TCP port (Modbus TCP). Connect opens only the link whose radio button is
 * checked. On success it builds a Main window, hands it the open SerialPort or TcpClient, the
 * endpoint and the flags, initialises Main's CRC table, and hides itself. On any failure the error
 * goes to a message box and the window stays open for another try.
 */
using System;
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.IO.Ports;
using System.Windows.Forms;

namespace MBus_Utility
{
    public class Startup : Form
    {
        private RadioButton rdo_COM;                 // Connect through a COM port (Modbus RTU)
        private RadioButton rdo_Ethernet;            // Connect through Ethernet (Modbus TCP)
        private Label lab_COMPort;                   // Label for COM port
        private ComboBox cmb_COMPort;                // COM port name, listed or typed
        private Label lab_Baud;                      // Label for baud rate
        private ComboBox cmb_Baud;                   // COM port baud rate
        private Label lab_IP;                        // Label for module IP address
        private TextBox txt_IP;                      // Module IP address
        private Label lab_Port;                      // Label for TCP port
        private TextBox txt_Port;                    // Module TCP port
        private Button btn_Connect;                  // Connect and open the main window

        // Startup form constructor
        public Startup()
        {
            rdo_COM = new RadioButton();
            rdo_Ethernet = new RadioButton();
            lab_COMPort = new Label();
            cmb_COMPort = new ComboBox();
            lab_Baud = new Label();
            cmb_Baud = new ComboBox();
            lab_IP = new Label();
            txt_IP = new TextBox();
            lab_Port = new Label();
            txt_Port = new TextBox();
            btn_Connect = new Button();

            rdo_COM.Text = "COM Port";
            rdo_COM.Location = new Point(10, 10);
            // Both radio buttons sit directly in the form's Controls, so they form one group and
            // checking one unchecks the other. A serial link is the default. The inputs of both
            // links stay enabled; only rdo_Ethernet.Checked decides which ones Connect reads.
            rdo_COM.Checked = true;
            lab_COMPort.Text = "Port";
            lab_COMPort.Size = new Size(60, 16);
            lab_COMPort.Location = new Point(30, 40);
            // DropDown style lets a device path be typed beside the listed ports.
            cmb_COMPort.DropDownStyle = ComboBoxStyle.DropDown;
            // GetPortNames lists the ports present when the window is built, so a port plugged in
            // later has to be typed. With no ports the box stays empty. Connect then passes an
            // empty name to SerialPort, which throws, and the catch reports it.
            cmb_COMPort.Items.AddRange(SerialPort.GetPortNames());
            if (cmb_COMPort.Items.Count > 0)
            {
                cmb_COMPort.SelectedIndex = 0;
            }
            cmb_COMPort.Size = new Size(180, 20);
            cmb_COMPort.Location = new Point(100, 38);
            lab_Baud.Text = "Baud Rate";
            lab_Baud.Size = new Size(70, 16);
            lab_Baud.Location = new Point(30, 70);
            cmb_Baud.DropDownStyle = ComboBoxStyle.DropDownList;
            cmb_Baud.Items.AddRange(new object[] { "1200", "2400", "4800", "9600", "19200", "38400", "57600", "115200" });
            // SelectedItem can be set to a string because the items are strings, and "9600"
            // becomes the default. Since the list is DropDownList, cmb_Baud.Text is always one of
            // these numbers when Connect converts it.
            cmb_Baud.SelectedItem = "9600";
            cmb_Baud.Size = new Size(180, 20);
            cmb_Baud.Location = new Point(100, 68);

            rdo_Ethernet.Text = "Ethernet";
            rdo_Ethernet.Location = new Point(10, 105);
            lab_IP.Text = "IP";
            lab_IP.Size = new Size(60, 16);
            lab_IP.Location = new Point(30, 135);
            txt_IP.Size = new Size(180, 20);
            txt_IP.Location = new Point(100, 133);
            lab_Port.Text = "Port";
            lab_Port.Size = new Size(60, 16);
            lab_Port.Location = new Point(30, 165);
            txt_Port.Text = "502";
            txt_Port.Size = new Size(180, 20);
            txt_Port.Location = new Point(100, 163);

            btn_Connect.Text = "Connect";
            btn_Connect.Size = new Size(90, 28);
            btn_Connect.Location = new Point(190, 200);
            btn_Connect.Click += new EventHandler(btn_Connect_Click);

            this.Controls.AddRange(new Control[] { rdo_COM, lab_COMPort, cmb_COMPort, lab_Baud, cmb_Baud,
                rdo_Ethernet, lab_IP, txt_IP, lab_Port, txt_Port, btn_Connect });
            this.ClientSize = new Size(300, 240);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "Startup";
            this.Text = "Connect module";
            // AcceptButton makes the Enter key press Connect.
            this.AcceptButton = btn_Connect;
        }

        // Open the chosen link, then hand it to the main window
        private void btn_Connect_Click(object sender, EventArgs e)
        {
            // Only the chosen link is created, so Main receives null for the link that is not in
            // use.
            SerialPort port = null;
            TcpClient client = null;
            IPEndPoint host = null;

            try
            {
                if (rdo_Ethernet.Checked)
                {
                    // A malformed address makes Parse throw FormatException, and a non-numeric
                    // port does the same in Convert.ToInt32. IPEndPoint throws for a port outside
                    // 0-65535. Each of these lands in the catch before any socket exists.
                    host = new IPEndPoint(IPAddress.Parse(txt_IP.Text.Trim()), Convert.ToInt32(txt_Port.Text));
                    client = new TcpClient();
                    // Connect blocks the window until the module accepts or the attempt fails, for
                    // example with a SocketException when nothing listens on that port.
                    client.Connect(host);
                }
                else
                {
                    // Only the name and baud rate are given, so the port opens with the SerialPort
                    // defaults of 8 data bits, no parity and one stop bit. Text is read rather
                    // than SelectedItem so that a typed name works.
                    port = new SerialPort(cmb_COMPort.Text.Trim(), Convert.ToInt32(cmb_Baud.Text));
                    // Open throws when the port does not exist or is already in use.
                    port.Open();
                }
            }
            catch (Exception ee)
            {
                // A TcpClient created before a failed Connect is closed here.
                if (client != null)
                {
                    client.Close();
                }
                MessageBox.Show(ee.Message, "Connect module", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Reached only once the chosen link is open. The assignments below carry the link into
            // Main.
            Main main_form = new Main(this);
            main_form.COMPort = port;
            main_form.Modbus_Client = client;
            main_form.Host_IP = host;
            main_form.Is_Ethernet_Connect = rdo_Ethernet.Checked;
            main_form.Connect_Flag = true;
            // Without the table every CRC is wrong and no serial request is answered.
            main_form.CrcInitialize();
            main_form.Show();
            // Hide, not Close: Startup is the form given to Application.Run, so closing it would
            // end the message loop and the whole program, Main included.
            this.Hide();
        }
    }
}
