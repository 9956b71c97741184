/*
 * Runs the main configuration window for a gateway module. SendandReceive sends each request over
 * a serial port (CRC-16 appended and checked) or TCP (six-byte header added and stripped), and
 * returns the reply length without that framing, so callers test the same lengths on both links.
 * The connection fields, and for serial the CrcInitialize table, must be ready before Main_Load,
 * whose first request ends the application if it fails. Main_Load reads the module type, firmware
 * version and rotary slots 10 to 15, then GetMeterData fills GW_Parameter, which is mirrored into
 * datatable_Meter. Meter edits stay in memory until btn_Save_Click; the node ID, network and slot
 * buttons write to the module at once.
 */
using System;
using System.Data;
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Windows.Forms;
using System.Threading;
using System.Xml;
using System.Diagnostics;

namespace MBus_Utility
{
    /// <summary>
    /// The form's public fields (connection objects, flags, GW_Parameter, SelectToDelete) can be
    /// read from outside, and Form_Meter and Form_Delete are constructed with this instance.
    /// </summary>
    public class Main : Form
    {
        /// <summary>
        /// The in-memory meter configuration. GetMeterData and btn_Import_Click fill it, the Add
        /// and Delete forms and btn_DeleteAll_Click change it, and btn_Save_Click writes its dblock
        /// count, polling_time and eepdata records to the module.
        /// </summary>
        public _mbus_meter_gateway GW_Parameter = new _mbus_meter_gateway();  // M-Bus meter setting in gateway

        /// <summary>
        /// Lookup table of 256 CRC words. It is empty until CrcInitialize runs, and ClsCrc16 reads
        /// it for every serial frame sent and received.
        /// </summary>
        private UInt16[] Crc16_Table = new UInt16[256];             // Modbus RTU CRC initial table

        /// <summary>
        /// Used for both the ReadTimeout and the WriteTimeout of the TCP stream in SendandReceive,
        /// in milliseconds.
        /// </summary>
        public int TimeoutSend = 2000;                            // Ethernet Send timeout
        /// <summary>
        /// Milliseconds counted from the first TCP reply byte; after that, the receive loop stops
        /// at the first poll that finds no data waiting.
        /// </summary>
        public int TimeoutReceive = 500;                          // Ethernet Receive timeout
        /// <summary>
        /// Milliseconds slept between polls of the TCP stream while a reply is awaited.
        /// </summary>
        public int SleepInterval = 5;

        #region// Main form component

        private System.ComponentModel.IContainer components;

        private TabControl Devicetab;
        public Setting Setting_Form;                 // Setting window
        public Startup Startup_Form;                 // Startup window
        /// <summary>
        /// Indexed by rotary switch position 0 to 15. The label shows the position as one hex
        /// digit, and positions 10 to 15 (A to F) are the only editable ones.
        /// </summary>
        private Label[] lab_MBus_Switch;             // Label for M-Bus baud rate rotary switch
        private TextBox[] txt_MBus_Baud;             // M-Bus baud rate value
        /// <summary>
        /// One button per editable position 10 to 15. Its TabIndex 0 to 5 is the slot number that
        /// btn_Uart_Set_Click decodes.
        /// </summary>
        private Button[] btn_MBus_Set;               // M-Bus baud rate value be Modified
        private Label lab_Mbus_Timeout;              // Label for M-Bus timeout
        private Label lab_Mbus_Timeout_unit;          // Label for M-Bus timeout
        private Label lab_Mbus_Timeout_plus;          // Label for M-Bus timeout
        private TextBox txt_Mbus_Timeout;            // Input value of M-Bus timeout
        private Label[] lab_Com_Switch;              // Label for COM port baud rate rotary switch
        private TextBox[] txt_Com_Baud;              // COM port baud rate value
        /// <summary>
        /// Same role for the COM column, with TabIndex 6 to 11. These buttons are never created for
        /// module type 0x7838, so their entries stay null there.
        /// </summary>
        private Button[] btn_Com_Set;                // COM port baud rate value be Modified
        private Label lab_Data;                      // Label for display supported data format
        private DataGridView datagridview_ShowFormat;// Grid for display supported data format
        private Label lab_MBus;                      // Label for M-Bus
        private Label lab_Serial;                    // Label for COM port
        private Label lab_FwVer;                     // Label for firmware version
        private TextBox txt_FwVer;                   // Value of firmware version
        
        /// <summary>
        /// SendandReceive sends nothing and returns 0 while Connect_Flag is false.
        /// Is_Ethernet_Connect picks Modbus_Client over COMPort, and both must be open before the
        /// form loads.
        /// </summary>
        public IPEndPoint Host_IP = null;                // Remote device IP 
        public TcpClient Modbus_Client = null;           // Ethernet socket
        public bool Is_Ethernet_Connect = false;         // Ethernet connection flag
        public bool Connect_Flag = false;                // connection status
        public SerialPort COMPort = null;                // Serial port

        // Modbus ID
        private Label lab_Modbus_NodeID;             // Label for Modbus node ID
        private TextBox txt_Modbus_NodeID;           // Value of modbus node ID
        private Button btn_Modbus_NodeID;            // Modbus ID be modified
        /// <summary>
        /// Mirrors the swap byte of the node ID block. It is read back in GetMeterData and written
        /// as 0 or 1 by btn_Modbus_NodeID_Click.
        /// </summary>
        private CheckBox chk_Modbus_Swap;            // Check data swap of 2 holding register stand for one M-Bus data

        // Ethernet parameter for TCP server(Modbus TCP)
        private Label lab_ModbusTCP_IP;              // Label for Ethernet IP address
        private Label lab_ModbusTCP_Mask;            // Label for Ethernet subnet mask
        private Label lab_ModbusTCP_Gateway;         // Label for Ethernet gateway
        private Label lab_ModbusTCP_MAC;             // Label for Ethernet MAC address
        private TextBox[] txt_ModbusTCP_IP;          // Value of Ethernet IP address
        private TextBox[] txt_ModbusTCP_Mask;        // Value of Ethernet subnet mask
        private TextBox[] txt_ModbusTCP_Gateway;     // Value of Ethernet gateway
        private TextBox[] txt_ModbusTCP_MAC;         // Value of Ethernet MAC address
        /// <summary>
        /// These arrays are filled from the 29-byte parameter reply or from the factory MAC read.
        /// btn_IPConfig_Click sends the text box contents, not these arrays.
        /// </summary>
        public byte[] ModbusTCP_IP;                  // IP address array for Modbus TCP
        public byte[] ModbusTCP_Mask;                // Subnet mask array for Modbus TCP
        public byte[] ModbusTCP_Gateway;             // Gateway array for Modbus TCP
        public byte[] ModbusTCP_MAC;                 // MAC address array for Modbus TCP
        private Button btn_IPConfig;                 // IP address configuration be modified
        private Button btn_DefaultMAC;               // factory MAC address configuration be modified

        /// <summary>
        /// 255 means no meter was chosen. btn_Delete_Click resets it, and DeleteForm_FormClosed
        /// deletes only when it holds another value.
        /// </summary>
        public byte SelectToDelete;                  // record for index of Deleteform be selected
        public byte CRCHi = 0;                       // Modbus RTU CRC16 high byte
        public byte CRCLo = 0;                       // Modbus RTU CRC16 low byte
        /// <summary>
        /// The four UART register bytes that Setting_Form.GetUARTParameter computes.
        /// btn_Uart_Set_Click sends them to the module in the order FDR, DLM, DLL, LCR.
        /// </summary>
        public byte FDR = 0x00;                      // Fractional Divider Register
        public byte DLM = 0x00;                      // Divisor Latch MSB Register
        public byte DLL = 0x00;                      // Divisor Latch LSB Register
        public byte LCR = 0x00;                      // Line Control Register

        /// <summary>
        /// The grid's data source. It is replaced wholesale, as a copy of GW_Parameter's table,
        /// after every add, delete or load, and by the imported table on import.
        /// </summary>
        public DataTable datatable_Meter;            // M-Bus meter setting in gateway for datagridview respond
        public DataGridView datagridview_Meter;      // Grid for display meter configuration
        private Button[] MeterButton;                // M-Bus meter configuration grid button
        /// <summary>
        /// At most one Add form and one Delete form exist at a time. Their Disposed handlers null
        /// these fields, so the next click builds a fresh form.
        /// </summary>
        public Form_Meter MeterForm;                 // Additional form to add/modify M-Bus meter
        public Form_Delete DeleteForm;               // Additional form to deleting M-Bus meter

        #endregion

        #region// Main form construction

        // Release the memory of the Windows Forms component
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        // Designer layout of main form
        private void InitializeComponent()
        {
            this.Devicetab = new System.Windows.Forms.TabControl();
            this.SuspendLayout();
            // 
            // Devicetab
            // 
            this.Devicetab.Font = new System.Drawing.Font("PMingLiU", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.Devicetab.Location = new System.Drawing.Point(12, 34);
            this.Devicetab.Name = "Devicetab";
            this.Devicetab.SelectedIndex = 0;
            this.Devicetab.Size = new System.Drawing.Size(646, 459);
            this.Devicetab.TabIndex = 0;
            // 
            // Main
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(669, 504);
            this.Controls.Add(this.Devicetab);
            this.Name = "Main";
            this.Text = "M-Bus Utility v1.27";
            this.Load += new System.EventHandler(this.Main_Load);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.Main_FormClosed);
            this.ResumeLayout(false);
        }

        // Main form constructor
        public Main(Startup s_form)
        {
            // Creates the tab control and wires Load and FormClosed. Everything else is built
            // later, in Main_Load.
            InitializeComponent();
            Startup_Form = s_form;
            // Main_Load and btn_Uart_Set_Click use this instance for GetDisplayValue and
            // GetUARTParameter, which convert between slot text and the four register bytes.
            Setting_Form = new Setting();
        }

        // Create & Initial main form object
        private void Initial_Components()
        {
            // Sixteen labels and boxes cover switch positions 0 to F, and six buttons cover the
            // editable positions A to F. The COM arrays have the same sizes.
            lab_MBus_Switch = new Label[16];
            txt_MBus_Baud = new TextBox[16];
            btn_MBus_Set = new Button[6];

            lab_Com_Switch = new Label[16];
            txt_Com_Baud = new TextBox[16];
            btn_Com_Set = new Button[6];

            lab_Data = new Label();
            lab_MBus = new Label();
            lab_Serial = new Label();
            lab_FwVer = new Label();
            txt_FwVer = new TextBox();

            lab_Modbus_NodeID = new Label();
            txt_Modbus_NodeID = new TextBox();
            btn_Modbus_NodeID = new Button();
            chk_Modbus_Swap = new CheckBox();

            lab_Mbus_Timeout = new Label();
            lab_Mbus_Timeout_unit = new Label();
            lab_Mbus_Timeout_plus = new Label();
            txt_Mbus_Timeout = new TextBox();

            btn_IPConfig = new Button();
            btn_DefaultMAC = new Button();
            // Zeroed until GetMeterData copies the module's network settings in. On modules whose
            // reply has no network part they stay zero.
            ModbusTCP_IP = new byte[] { 0, 0, 0, 0 };
            ModbusTCP_Mask = new byte[] { 0, 0, 0, 0 };
            ModbusTCP_Gateway = new byte[] { 0, 0, 0, 0 };
            ModbusTCP_MAC = new byte[] { 0, 0, 0, 0, 0, 0 };

            txt_ModbusTCP_IP = new TextBox[4];
            txt_ModbusTCP_Mask = new TextBox[4];
            txt_ModbusTCP_Gateway = new TextBox[4];
            txt_ModbusTCP_MAC = new TextBox[6];
            lab_ModbusTCP_IP = new Label();
            lab_ModbusTCP_Mask = new Label();
            lab_ModbusTCP_Gateway = new Label();
            lab_ModbusTCP_MAC = new Label();

            // Cleared here so that a slot write starts from fresh values rather than from an
            // earlier session's values.
            FDR = DLM = DLL = LCR = 0x00;

            // Import, Export, Add, Save, Delete and Delete All, in that order. Main_Load assigns
            // the handlers by these indexes.
            MeterButton = new Button[6];
        }

        // Main form be loaded
        private void Main_Load(object sender, EventArgs e)
        {
            int Sendlen;
            int Getlen = 0;
            int Module_Type = 0;
            // Twenty bytes suffice because every request built here is six bytes. The 512-byte
            // receive buffer is what SendandReceive can fill.
            byte[] Sendbuf = new byte[20];                          // transmit buffer
            byte[] Recbuf = new byte[512];                          // receive buffer
            string[] temp = new string[4];
            TabPage moduleinfo = new TabPage();                     // main form device tab 
            TabPage metersetting = new TabPage();                   // main form device tab 
            GroupBox group_switch = new GroupBox();
            Font Font_Button = new Font("新細明體", 9, FontStyle.Bold);

            // Starts with no meter selected for deletion.
            SelectToDelete = 255;

            // Must run before anything below, which sets properties on the controls and arrays it
            // allocates.
            Initial_Components();                                           // Create & Initial main form components

            #region// Read module name & firmware version from module

            // module name
            lab_Data.Text = "Support Data Format";
            lab_Data.Size = new Size(200, 24);
            lab_Data.Location = new Point(240, 2);
            moduleinfo.Controls.Add(lab_Data);
            datagridview_ShowFormat = new DataGridView();
            datagridview_ShowFormat.Name = "formatDataGridView";
            datagridview_ShowFormat.Location = new Point(160, 26);
            datagridview_ShowFormat.Size = new Size(300, 42);
            datagridview_ShowFormat.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            datagridview_ShowFormat.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
            datagridview_ShowFormat.ColumnCount = 3;
            datagridview_ShowFormat.Columns[0].Name = "Data bit";
            datagridview_ShowFormat.Columns[1].Name = "Parity bit";
            datagridview_ShowFormat.Columns[2].Name = "Stop bit";
            // A fixed, display-only row listing the accepted data, parity and stop bit values.
            // Nothing is read from the module for it.
            datagridview_ShowFormat.Rows.Add(new object[] { "5,6,7,8", "n,e,o,1,0", "1 or 2" });
            datagridview_ShowFormat.ClearSelection();
            datagridview_ShowFormat.ScrollBars = ScrollBars.None;
            datagridview_ShowFormat.BorderStyle = System.Windows.Forms.BorderStyle.None;
            datagridview_ShowFormat.AllowUserToAddRows = false;
            datagridview_ShowFormat.RowHeadersVisible = false;
            datagridview_ShowFormat.DefaultCellStyle.BackColor = Color.LightGray;
            moduleinfo.Controls.Add(datagridview_ShowFormat);

            // Reads three registers at address 0. The expected reply of 9 bytes is unit ID,
            // function code, byte count and six data bytes, with CRC or TCP header already
            // removed.
            Sendlen = 0;
            Sendbuf[Sendlen++] = 0x01;           // ID
            Sendbuf[Sendlen++] = 0x18;           // Function code
            Sendbuf[Sendlen++] = 0x00;           // Address Hi
            Sendbuf[Sendlen++] = 0x00;           // Address Lo
            Sendbuf[Sendlen++] = 0x00;           // Length Hi
            Sendbuf[Sendlen++] = 0x03;           // Length Lo
            Getlen = SendandReceive(Sendlen, Sendbuf, Recbuf);
            // Any other length, including 0 from a timeout, CRC error or closed connection, ends
            // the application, because the window can't be built without the module type.
            if (Getlen != 9)
            {
                MessageBox.Show("Read module name fail!", "Connect module", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Application.Exit();
                return;
            }
            metersetting.Text = "Meter";
            // Big-endian type code from the first two data bytes; for example, 0x78 then 0x28
            // gives 0x7828.
            Module_Type = (Recbuf[3] << 8) + Recbuf[4];
            // An unrecognized type leaves the tab title empty and adds no node ID or network
            // controls, but the rest of the load continues, including the meter tab.
            switch (Module_Type)
            {
                case 0x7590:
                    moduleinfo.Text = "I-7590";
                    break;
                case 0x7828:
                    moduleinfo.Text = "GW-7828";
                    // modbus ID
                    lab_Modbus_NodeID.Text = "Node ID (Hex)";
                    lab_Modbus_NodeID.Size = new Size(150, 16);
                    lab_Modbus_NodeID.Location = new Point(470, 0);
                    txt_Modbus_NodeID.Size = new Size(40, 16);
                    txt_Modbus_NodeID.Location = new Point(470, 15);
                    // Restricts typing to hex digits. The Leave handler then fills in an empty box
                    // and caps the value at FF.
                    txt_Modbus_NodeID.KeyPress += new KeyPressEventHandler(Hex_KeyPress);
                    txt_Modbus_NodeID.Leave += new EventHandler(txt_Modbus_NodeID_Leave);

                    chk_Modbus_Swap.Text = "Data Swap";
                    chk_Modbus_Swap.Size = new Size(130, 20);
                    chk_Modbus_Swap.Location = new Point(520, 20);

                    // Mbus Timeout
                    lab_Mbus_Timeout.Text = "M-Bus Timeout";
                    lab_Mbus_Timeout.Size = new Size(190, 16);
                    lab_Mbus_Timeout.Location = new Point(470, 43);
                    lab_Mbus_Timeout_unit.Text = "(0.1s)";
                    lab_Mbus_Timeout_unit.Size = new Size(60, 16);
                    lab_Mbus_Timeout_unit.Location = new Point(520, 63);
                    lab_Mbus_Timeout_plus.Text = "+";
                    lab_Mbus_Timeout_plus.Size = new Size(12, 16);
                    lab_Mbus_Timeout_plus.Location = new Point(465, 60);
                    txt_Mbus_Timeout.Text = "0";
                    txt_Mbus_Timeout.Size = new Size(40, 16);
                    txt_Mbus_Timeout.Location = new Point(480, 58);
                    // Restricts typing to decimal digits. The Leave handler fills in an empty box
                    // and caps the value at 250 tenths of a second.
                    txt_Mbus_Timeout.KeyPress += new KeyPressEventHandler(Dec_KeyPress);
                    txt_Mbus_Timeout.Leave += new EventHandler(txt_Mbus_Timeout_Leave);

                    btn_Modbus_NodeID.Font = Font_Button;
                    btn_Modbus_NodeID.Text = "Set";
                    btn_Modbus_NodeID.Size = new Size(50, 28);
                    btn_Modbus_NodeID.Location = new Point(585, 58);
                    // One button writes the node ID, timeout and swap flag together in a single
                    // request.
                    btn_Modbus_NodeID.Click += new EventHandler(btn_Modbus_NodeID_Click);

                    moduleinfo.Controls.Add(lab_Modbus_NodeID);
                    moduleinfo.Controls.Add(txt_Modbus_NodeID);
                    moduleinfo.Controls.Add(btn_Modbus_NodeID);
                    moduleinfo.Controls.Add(chk_Modbus_Swap);
                    moduleinfo.Controls.Add(lab_Mbus_Timeout);
                    moduleinfo.Controls.Add(txt_Mbus_Timeout);
                    moduleinfo.Controls.Add(lab_Mbus_Timeout_unit);
                    moduleinfo.Controls.Add(lab_Mbus_Timeout_plus);
                    break;
                case 0x7838:
                    moduleinfo.Text = "GW-7838";

                    // modbus ID
                    lab_Modbus_NodeID.Text = "Node ID (Hex)";
                    lab_Modbus_NodeID.Size = new Size(120, 16);
                    lab_Modbus_NodeID.Location = new Point(470, 0);
                    txt_Modbus_NodeID.Size = new Size(40, 16);
                    txt_Modbus_NodeID.Location = new Point(470, 15);
                    txt_Modbus_NodeID.KeyPress += new KeyPressEventHandler(Hex_KeyPress);
                    txt_Modbus_NodeID.Leave += new EventHandler(txt_Modbus_NodeID_Leave);

                    chk_Modbus_Swap.Text = "Data Swap";
                    chk_Modbus_Swap.Size = new Size(130, 20);
                    chk_Modbus_Swap.Location = new Point(520, 20);

                    // Mbus Timeout
                    lab_Mbus_Timeout.Text = "M-Bus Timeout";
                    lab_Mbus_Timeout.Size = new Size(190, 16);
                    lab_Mbus_Timeout.Location = new Point(470, 43);
                    lab_Mbus_Timeout_unit.Text = "(0.1s)";
                    lab_Mbus_Timeout_unit.Size = new Size(50, 16);
                    lab_Mbus_Timeout_unit.Location = new Point(520, 63);
                    lab_Mbus_Timeout_plus.Text = "+";
                    lab_Mbus_Timeout_plus.Size = new Size(12, 16);
                    lab_Mbus_Timeout_plus.Location = new Point(465, 60);
                    txt_Mbus_Timeout.Text = "0";
                    txt_Mbus_Timeout.Size = new Size(40, 16);
                    txt_Mbus_Timeout.Location = new Point(480, 58);
                    txt_Mbus_Timeout.KeyPress += new KeyPressEventHandler(Dec_KeyPress);
                    txt_Mbus_Timeout.Leave += new EventHandler(txt_Mbus_Timeout_Leave);

                    btn_Modbus_NodeID.Font = Font_Button;
                    btn_Modbus_NodeID.Text = "Set";
                    btn_Modbus_NodeID.Size = new Size(50, 28);
                    btn_Modbus_NodeID.Location = new Point(585, 58);
                    btn_Modbus_NodeID.Click += new EventHandler(btn_Modbus_NodeID_Click);

                    moduleinfo.Controls.Add(lab_Modbus_NodeID);
                    moduleinfo.Controls.Add(txt_Modbus_NodeID);
                    moduleinfo.Controls.Add(btn_Modbus_NodeID);
                    moduleinfo.Controls.Add(chk_Modbus_Swap);
                    moduleinfo.Controls.Add(lab_Mbus_Timeout);
                    moduleinfo.Controls.Add(txt_Mbus_Timeout);
                    moduleinfo.Controls.Add(lab_Mbus_Timeout_unit);
                    moduleinfo.Controls.Add(lab_Mbus_Timeout_plus);

                    // IP setting
                    btn_IPConfig.Font = Font_Button;
                    // Only type 0x7838 gets the network buttons, matching the 29-byte parameter
                    // reply that GetMeterData parses into IP, mask, gateway and MAC.
                    btn_IPConfig.Text = "Network Setting Modify";
                    btn_IPConfig.Size = new Size(155, 25);
                    btn_IPConfig.Location = new Point(325, 360);
                    btn_IPConfig.Click += new EventHandler(btn_IPConfig_Click);
                    moduleinfo.Controls.Add(btn_IPConfig);

                    // Factory MAC Button
                    btn_DefaultMAC.Font = Font_Button;
                    btn_DefaultMAC.Text = "Set Default MAC Address";
                    btn_DefaultMAC.Size = new Size(158, 25);
                    btn_DefaultMAC.Location = new Point(481, 360);
                    btn_DefaultMAC.Click += new EventHandler(btn_DefaultMAC_Click);
                    moduleinfo.Controls.Add(btn_DefaultMAC);
                    break;
            }

            // The last two data bytes form the version: the major part in plain hex, the minor
            // part as two hex digits. For example, 0x02 and 0x07 show "2.07".
            txt_FwVer.Text = Recbuf[7].ToString("X") + "." + Recbuf[8].ToString("X2");
            txt_FwVer.Size = new Size(140, 16);
            txt_FwVer.Location = new Point(10, 25);
            moduleinfo.Controls.Add(txt_FwVer);
            lab_FwVer.Text = "Firmware Version";
            lab_FwVer.Size = new Size(140, 16);
            lab_FwVer.Location = new Point(10, 6);
            moduleinfo.Controls.Add(lab_FwVer);
            #endregion

            #region// Read MAC & COM parameter from module

            // Status display window
            if (Module_Type != 0x7838)
            {
                lab_MBus.Text = "M-Bus Baud Rate";
            }
            else
            {
                lab_MBus.Text = "M-Bus/RS-232 Baud Rate";
            }
            lab_MBus.Size = new Size(200, 16);
            lab_MBus.Location = new Point(90, 94);
            moduleinfo.Controls.Add(lab_MBus);

            lab_Serial.Text = "RS232/422/485 Baud Rate";
            lab_Serial.Size = new Size(200, 16);
            lab_Serial.Location = new Point(360, 94);
            moduleinfo.Controls.Add(lab_Serial);

            group_switch.Text = "Rotary switch mapping table";
            // The narrower group holds only the left (M-Bus) column of labels, boxes and buttons.
            if (Module_Type != 0x7838)
            {
                group_switch.Size = new Size(627, 353);
            }
            else
            {
                group_switch.Size = new Size(314, 353);
            }
            group_switch.Location = new Point(8, 74);
            moduleinfo.Controls.Add(group_switch);

            // Initial components
            for (int i = 0; i < 6; i++)
            {
                // Created for every module type. They are placed on the meter tab only when that
                // tab is built.
                MeterButton[i] = new Button();
                MeterButton[i].Font = Font_Button;
                MeterButton[i].Size = new Size(75, 24);
            }
            // Positions 0 to 7 run down the left half of each column and 8 to F down the right, 40
            // pixels apart. For example, position A (10) sits at x 145, y 45 + 40*2 = 125.
            for (int i = 0; i < 16; i++)
            {
                lab_MBus_Switch[i] = new Label();
                lab_MBus_Switch[i].Font = Font_Button;
                lab_MBus_Switch[i].Size = new Size(30, 16);
                lab_MBus_Switch[i].Text = i.ToString("X") + " : ";
                if (i < 8)
                {
                    lab_MBus_Switch[i].Location = new Point(10, 45 + 40 * i);
                }
                else
                {
                    lab_MBus_Switch[i].Location = new Point(145, 45 + 40 * (i - 8));
                }
                group_switch.Controls.Add(lab_MBus_Switch[i]);

                txt_MBus_Baud[i] = new TextBox();
                txt_MBus_Baud[i].Font = Font_Button;
                txt_MBus_Baud[i].Size = new Size(85, 16);
                if (i < 8)
                {
                    txt_MBus_Baud[i].Location = new Point(40, 43 + 40 * i);
                }
                else
                {
                    txt_MBus_Baud[i].Location = new Point(175, 43 + 40 * (i - 8));
                }
                group_switch.Controls.Add(txt_MBus_Baud[i]);

                lab_Com_Switch[i] = new Label();
                lab_Com_Switch[i].Font = Font_Button;
                lab_Com_Switch[i].Size = new Size(30, 16);
                lab_Com_Switch[i].Text = i.ToString("X") + " : ";
                if (i < 8)
                {
                    lab_Com_Switch[i].Location = new Point(325, 45 + 40 * i);
                }
                else
                {
                    lab_Com_Switch[i].Location = new Point(460, 45 + 40 * (i - 8));
                }
                group_switch.Controls.Add(lab_Com_Switch[i]);

                txt_Com_Baud[i] = new TextBox();
                txt_Com_Baud[i].Font = Font_Button;
                txt_Com_Baud[i].Size = new Size(85, 16);
                if (i < 8)
                {
                    txt_Com_Baud[i].Location = new Point(355, 43 + 40 * i);
                }
                else
                {
                    txt_Com_Baud[i].Location = new Point(490, 43 + 40 * (i - 8));
                }
                group_switch.Controls.Add(txt_Com_Baud[i]);

                // Positions 0 to 9 hold fixed baud tables and are display-only; only A to F can be
                // edited and written.
                if (i < 10)
                {
                    txt_MBus_Baud[i].Enabled = false;
                    txt_Com_Baud[i].Enabled = false;
                }
            }

            // Data prefix
            txt_MBus_Baud[0].Text = "300,8,e,1";
            txt_MBus_Baud[1].Text = "600,8,e,1";
            txt_MBus_Baud[2].Text = "1200,8,e,1";
            txt_MBus_Baud[3].Text = "2400,8,e,1";
            txt_MBus_Baud[4].Text = "4800,8,e,1";
            txt_MBus_Baud[5].Text = "9600,8,e,1";
            txt_MBus_Baud[6].Text = "19200,8,e,1";
            txt_MBus_Baud[7].Text = "38400,8,e,1";
            txt_MBus_Baud[8].Text = "57600,8,e,1";
            txt_MBus_Baud[9].Text = "115200,8,e,1";

            // COM defaults use no parity, while the M-Bus column above uses even parity.
            if (Module_Type != 0x7838)
            {
                txt_Com_Baud[0].Text = "300,8,n,1";
                txt_Com_Baud[1].Text = "600,8,n,1";
                txt_Com_Baud[2].Text = "1200,8,n,1";
                txt_Com_Baud[3].Text = "2400,8,n,1";
                txt_Com_Baud[4].Text = "4800,8,n,1";
                txt_Com_Baud[5].Text = "9600,8,n,1";
                txt_Com_Baud[6].Text = "19200,8,n,1";
                txt_Com_Baud[7].Text = "38400,8,n,1";
                txt_Com_Baud[8].Text = "57600,8,n,1";
                txt_Com_Baud[9].Text = "115200,8,n,1";
            }
            else
            {
                // Hiding the COM column leaves its unused controls in place. On this type the COM
                // texts for 0 to 9 are never set.
                lab_Serial.Visible = false;
                for (int i = 0; i < 16; i++)
                {
                    lab_Com_Switch[i].Visible = false;
                    txt_Com_Baud[i].Visible = false;
                }
            }

            // Button
            for (int i = 0; i < 6; i++)
            {
                btn_MBus_Set[i] = new Button();
                btn_MBus_Set[i].Font = Font_Button;
                btn_MBus_Set[i].Size = new Size(40, 24);
                // Button i lines up with switch row 10 + i: the first button at y 123 matches the
                // box of position A at 43 + 40*2 = 123.
                btn_MBus_Set[i].Location = new Point(265, 123 + 40 * i);
                // TabIndex carries the slot number, 0 to 5 for M-Bus here and 6 to 11 for COM
                // below, which btn_Uart_Set_Click turns back into a register address.
                btn_MBus_Set[i].TabIndex = i;
                btn_MBus_Set[i].Click += new EventHandler(btn_Uart_Set_Click);
                group_switch.Controls.Add(btn_MBus_Set[i]);

                if (Module_Type != 0x7838)
                {
                    btn_Com_Set[i] = new Button();
                    btn_Com_Set[i].Font = Font_Button;
                    btn_Com_Set[i].Size = new Size(40, 24);
                    btn_Com_Set[i].Location = new Point(580, 123 + 40 * i);
                    btn_Com_Set[i].TabIndex = i + 6;
                    btn_Com_Set[i].Click += new EventHandler(btn_Uart_Set_Click);
                    group_switch.Controls.Add(btn_Com_Set[i]);
                }
            }

            // Get rotary parameter(M-Bus)
            for (int i = 10; i < 16; i++)
            {
                Sendlen = 0;
                Sendbuf[Sendlen++] = 0x01;           // ID
                Sendbuf[Sendlen++] = 0x18;           // Function code
                Sendbuf[Sendlen++] = 0x00;           // Address Hi
                Sendbuf[Sendlen++] = (Byte)(i * 2 - 4);           // Address Lo
                Sendbuf[Sendlen++] = 0x00;           // Length Hi
                Sendbuf[Sendlen++] = 0x02;           // Length Lo
                Getlen = SendandReceive(Sendlen, Sendbuf, Recbuf);
                // A two-register read must return 7 bytes: unit ID, function code, byte count and
                // four data bytes.
                if (Getlen != 7)
                {
                    MessageBox.Show("Get M-Bus configuration fail!", "Connect module", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    // The window can't be built without every slot, so the application exits as
                    // after a failed first read.
                    Application.Exit();
                    return;
                }
                else if ((Recbuf[3] == 0xFF && Recbuf[4] == 0xFF && Recbuf[5] == 0xFF && Recbuf[6] == 0xFF) || (Recbuf[4] == 0x00 && Recbuf[5] == 0x00))
                {
                    txt_MBus_Baud[i].Text = "User Defined";
                    btn_MBus_Set[i - 10].Text = "Set";
                }
                else
                {
                    // Decodes the four register bytes into four display strings, joined with
                    // commas into the same form as the fixed rows.
                    Setting_Form.GetDisplayValue(ref temp, Recbuf[3], Recbuf[4], Recbuf[5], Recbuf[6]);
                    txt_MBus_Baud[i].Text = temp[0] + "," + temp[1] + "," + temp[2] + "," + temp[3];
                    btn_MBus_Set[i - 10].Text = "Clr";
                }
            }

            // Modbus RTU
            if (Module_Type != 0x7838)
            {
                // Get rotary parameter(COM)
                for (int i = 10; i < 16; i++)
                {
                    Sendlen = 0;
                    Sendbuf[Sendlen++] = 0x01;           // ID
                    Sendbuf[Sendlen++] = 0x18;           // Function code
                    Sendbuf[Sendlen++] = 0x00;           // Address Hi
                    // COM addresses run from 32 (0x20) for position A to 42 (0x2A) for position F.
                    Sendbuf[Sendlen++] = (Byte)(i * 2 + 12);
                    Sendbuf[Sendlen++] = 0x00;           // Length Hi
                    Sendbuf[Sendlen++] = 0x02;           // Length Lo
                    Getlen = SendandReceive(Sendlen, Sendbuf, Recbuf);
                    if (Getlen != 7)
                    {
                        MessageBox.Show("Get COM configuration fail!", "Connect module", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        // The window can't be built without every slot, so the application exits as
                        // after a failed first read.
                        Application.Exit();
                        return;
                    }
                    else if ((Recbuf[3] == 0xFF && Recbuf[4] == 0xFF && Recbuf[5] == 0xFF && Recbuf[6] == 0xFF) || (Recbuf[4] == 0x00 && Recbuf[5] == 0x00))
                    {
                        txt_Com_Baud[i].Text = "User Defined";
                        btn_Com_Set[i - 10].Text = "Set";
                    }
                    else
                    {
                        Setting_Form.GetDisplayValue(ref temp, Recbuf[3], Recbuf[4], Recbuf[5], Recbuf[6]);
                        txt_Com_Baud[i].Text = temp[0] + "," + temp[1] + "," + temp[2] + "," + temp[3];
                        btn_Com_Set[i - 10].Text = "Clr";
                    }
                }
            }
            else   // Modbus TCP
            {
                // IP
                lab_ModbusTCP_IP.Text = "IP:";
                lab_ModbusTCP_IP.Size = new Size(90, 24);
                lab_ModbusTCP_IP.Location = new Point(330, 120);
                moduleinfo.Controls.Add(lab_ModbusTCP_IP);

                lab_ModbusTCP_Mask.Text = "Mask:";
                lab_ModbusTCP_Mask.Size = new Size(90, 24);
                lab_ModbusTCP_Mask.Location = new Point(330, 180);
                moduleinfo.Controls.Add(lab_ModbusTCP_Mask);

                lab_ModbusTCP_Gateway.Text = "Gateway:";
                lab_ModbusTCP_Gateway.Size = new Size(90, 24);
                lab_ModbusTCP_Gateway.Location = new Point(330, 240);
                moduleinfo.Controls.Add(lab_ModbusTCP_Gateway);

                lab_ModbusTCP_MAC.Text = "MAC:";
                lab_ModbusTCP_MAC.Size = new Size(90, 24);
                lab_ModbusTCP_MAC.Location = new Point(330, 300);
                moduleinfo.Controls.Add(lab_ModbusTCP_MAC);

                for (int i = 0; i < 4; i++)
                {
                    txt_ModbusTCP_IP[i] = new TextBox();
                    txt_ModbusTCP_Mask[i] = new TextBox();
                    txt_ModbusTCP_Gateway[i] = new TextBox();

                    txt_ModbusTCP_IP[i].Font = Font_Button;
                    txt_ModbusTCP_Mask[i].Font = Font_Button;
                    txt_ModbusTCP_Gateway[i].Font = Font_Button;

                    txt_ModbusTCP_IP[i].Size = new Size(30, 24);
                    txt_ModbusTCP_Mask[i].Size = new Size(30, 24);
                    txt_ModbusTCP_Gateway[i].Size = new Size(30, 24);

                    // Octet boxes are 35 pixels apart, starting at x 420, so the fourth IP box
                    // sits at x 525.
                    txt_ModbusTCP_IP[i].Location = new Point(420 + 35 * i, 120);
                    txt_ModbusTCP_Mask[i].Location = new Point(420 + 35 * i, 180);
                    txt_ModbusTCP_Gateway[i].Location = new Point(420 + 35 * i, 240);

                    moduleinfo.Controls.Add(txt_ModbusTCP_IP[i]);
                    moduleinfo.Controls.Add(txt_ModbusTCP_Mask[i]);
                    moduleinfo.Controls.Add(txt_ModbusTCP_Gateway[i]);
                }

                for (int i = 0; i < 6; i++)
                {
                    txt_ModbusTCP_MAC[i] = new TextBox();

                    txt_ModbusTCP_MAC[i].Font = Font_Button;
                    txt_ModbusTCP_MAC[i].Size = new Size(30, 24);
                    txt_ModbusTCP_MAC[i].Location = new Point(420 + 35 * i, 300);

                    moduleinfo.Controls.Add(txt_ModbusTCP_MAC[i]);
                }
            }
            #endregion

            Devicetab.TabPages.Add(moduleinfo);

            // Every module type except 0x7590 gets the meter tab, an unrecognized type included.
            if (moduleinfo.Text != "I-7590")
            {
                #region// Meter data

                datagridview_Meter = new DataGridView();
                datagridview_Meter.Name = "meterDataGridView";
                datagridview_Meter.Location = new Point(10, 66);
                datagridview_Meter.Size = new Size(1000, 480);
                datagridview_Meter.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
                datagridview_Meter.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
                datagridview_Meter.DefaultCellStyle.BackColor = Color.LightGray;
                datagridview_Meter.AllowUserToAddRows = false;
                datagridview_Meter.Font = Font_Button;

                datagridview_Meter.ClearSelection();
                // Each column's DataPropertyName matches a column name in the table from
                // GW_Parameter, so binding fills the columns by name.
                datagridview_Meter.Columns.Add("Folder", "Folder");
                datagridview_Meter.Columns[0].DataPropertyName = "Folder";
                datagridview_Meter.Columns[0].SortMode = DataGridViewColumnSortMode.NotSortable;

                datagridview_Meter.Columns.Add("Serial", "Serial");
                datagridview_Meter.Columns[1].DataPropertyName = "Serial";
                datagridview_Meter.Columns[1].SortMode = DataGridViewColumnSortMode.NotSortable;

                datagridview_Meter.Columns.Add("Protocol", "Protocol");
                datagridview_Meter.Columns[2].DataPropertyName = "Protocol";
                datagridview_Meter.Columns[2].SortMode = DataGridViewColumnSortMode.NotSortable;

                datagridview_Meter.Columns.Add("SubCode", "SubCode");
                datagridview_Meter.Columns[3].DataPropertyName = "SubCode";
                datagridview_Meter.Columns[3].SortMode = DataGridViewColumnSortMode.NotSortable;

                datagridview_Meter.Columns.Add("Medium", "Medium");
                datagridview_Meter.Columns[4].DataPropertyName = "Medium";
                datagridview_Meter.Columns[4].SortMode = DataGridViewColumnSortMode.NotSortable;

                datagridview_Meter.Columns.Add("Value", "Value");
                datagridview_Meter.Columns[5].DataPropertyName = "Value";
                datagridview_Meter.Columns[5].SortMode = DataGridViewColumnSortMode.NotSortable;

                datagridview_Meter.Columns.Add("Unit", "Unit");
                datagridview_Meter.Columns[6].DataPropertyName = "Unit";
                datagridview_Meter.Columns[6].SortMode = DataGridViewColumnSortMode.NotSortable;

                datagridview_Meter.Columns.Add("Cycle", "Cycle");
                datagridview_Meter.Columns[7].DataPropertyName = "Cycle";
                datagridview_Meter.Columns[7].SortMode = DataGridViewColumnSortMode.NotSortable;

                datagridview_Meter.Columns.Add("Description", "Description");
                datagridview_Meter.Columns[8].DataPropertyName = "Description";
                datagridview_Meter.Columns[8].SortMode = DataGridViewColumnSortMode.NotSortable;

                datagridview_Meter.Columns.Add("Register", "Register");
                datagridview_Meter.Columns[9].DataPropertyName = "Register";
                datagridview_Meter.Columns[9].SortMode = DataGridViewColumnSortMode.NotSortable;

                datagridview_Meter.Columns.Add("DIF_VIF", "DIF_VIF");
                datagridview_Meter.Columns[10].DataPropertyName = "DIF_VIF";
                datagridview_Meter.Columns[10].SortMode = DataGridViewColumnSortMode.NotSortable;
                // DIF_VIF and Meter_Data stay in the bound table, so import and export keep them,
                // but they are not shown.
                datagridview_Meter.Columns[10].Visible = false;

                datagridview_Meter.Columns.Add("Meter_Data", "Meter_Data");
                datagridview_Meter.Columns[11].DataPropertyName = "Meter_Data";
                datagridview_Meter.Columns[11].SortMode = DataGridViewColumnSortMode.NotSortable;
                datagridview_Meter.Columns[11].Visible = false;

                // Must come before the binding below, since the table is produced from what
                // GetMeterData loads into GW_Parameter.
                GetMeterData();                          //To get previous setting of meters

                // The grid gets a copy, so clearing or replacing datatable_Meter leaves
                // GW_Parameter's own data alone.
                datatable_Meter = GW_Parameter._meter_block_to_datatable().Copy();
                datagridview_Meter.DataSource = datatable_Meter;

                // Cells can't be edited in place; all changes go through the Add, Delete and
                // Import paths.
                datagridview_Meter.ReadOnly = true;
                datagridview_Meter.AllowUserToOrderColumns = false;
                metersetting.Controls.Add(datagridview_Meter);

                MeterButton[0].Click += new System.EventHandler(this.btn_Import_Click);
                MeterButton[0].Text = "Import";
                MeterButton[1].Click += new System.EventHandler(this.btn_Export_Click);
                MeterButton[1].Text = "Export";
                MeterButton[2].Click += new System.EventHandler(this.btn_Add_Click);
                MeterButton[2].Text = "Add";
                MeterButton[3].Click += new System.EventHandler(this.btn_Save_Click);
                MeterButton[3].Text = "Save";
                MeterButton[4].Click += new System.EventHandler(this.btn_Delete_Click);
                MeterButton[4].Text = "Delete";
                MeterButton[5].Click += new System.EventHandler(this.btn_DeleteAll_Click);
                MeterButton[5].Text = "Delete All";

                for (int i = 0; i < 6; i++)
                {
                    MeterButton[i].Location = new Point(10 + 85 * i, 20);
                    metersetting.Controls.Add(MeterButton[i]);
                }
                Devicetab.TabPages.Add(metersetting);
                #endregion
            }

            // Wired after both tabs exist, so that switching tabs resizes the window for the wide
            // meter grid.
            Devicetab.SelectedIndexChanged += new EventHandler(this.Devicetab_SelectedIndexChanged);
            this.Controls.Add(Devicetab);
            // Clears the selection again now that the grid is on a shown control, so no cell of
            // the format table appears selected.
            datagridview_ShowFormat.ClearSelection();
        }
        #endregion

        #region// Main form leave process
        // Modify Timeout value
        private void txt_Mbus_Timeout_Leave(object sender, EventArgs e)
        {
            // An empty box becomes 0. btn_Modbus_NodeID_Click sends 0 as 0xFF.
            if (txt_Mbus_Timeout.Text == "")
            {
                txt_Mbus_Timeout.Text = "0";
                return;
            }
            // Example: 300 becomes 250. Values from 0 to 250 are kept as typed.
            if (Convert.ToInt32(txt_Mbus_Timeout.Text) > 250)
            {
                txt_Mbus_Timeout.Text = "250";
            }
        }
        
        // Modify Modbus node ID
        private void txt_Modbus_NodeID_Leave(object sender, EventArgs e)
        {
            // An empty box becomes node 1.
            if (txt_Modbus_NodeID.Text == "")
            {
                txt_Modbus_NodeID.Text = "1";
                return;
            }
            // The text is parsed as hex. For example, "1A0" is 416, which is above 255, so the box
            // becomes "FF".
            if (Convert.ToInt32(txt_Modbus_NodeID.Text, 16) > 255)
            {
                txt_Modbus_NodeID.Text = "FF";
            }
        }
        #endregion

        #region// Main form keypress
        // Just only can key in number
        private void Dec_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Character 8 is backspace, which is let through so that typed digits can be erased.
            if ("1234567890".IndexOf(e.KeyChar) == -1 && e.KeyChar != 8)
            {
                e.Handled = true;
            }
        }
        
        // Just only can key in number and [A~F]
        private void Hex_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Both cases of A to F are accepted. Convert.ToByte with base 16 accepts either case.
            if ("1234567890ABCDEFabcdef".IndexOf(e.KeyChar) == -1 && e.KeyChar != 8)
            {
                e.Handled = true;
            }
        }
        #endregion

        // Main form supported tab be changed
        private void Devicetab_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The window is resized by the selected tab's title: the large size fits the
            // 1000-pixel meter grid, the small one fits the module page.
            if (Devicetab.SelectedTab.Text == "Meter")
            {
                this.Size = new Size(1070, 670);
                Devicetab.Size = new Size(1030, 590);
            }
            else
            {
                this.Size = new Size(685, 542);
                Devicetab.Size = new Size(649, 459);
            }
        }

        // Modify setting of Modbus node ID
        private void btn_Modbus_NodeID_Click(object sender, EventArgs e)
        {
            int Sendlen;
            int Getlen;
            byte[] Sendbuf = new byte[512];
            byte[] Recbuf = new byte[512];

            // Writes two registers at 0xC8 holding four bytes: node ID, timeout, swap flag and a
            // reserved zero.
            if (MessageBox.Show("Change the Modbus Node ID?", "Confirm", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.Yes)
            {
                Sendlen = 0;
                Sendbuf[Sendlen++] = 0x01;           // ID
                Sendbuf[Sendlen++] = 0x27;           // Function code
                Sendbuf[Sendlen++] = 0x00;           // Address Hi
                Sendbuf[Sendlen++] = 0xC8;           // Address Lo
                Sendbuf[Sendlen++] = 0x00;           // Length Hi
                Sendbuf[Sendlen++] = 0x02;           // Length Lo
                Sendbuf[Sendlen++] = 0x04;           // Data length
                // The Leave handler has already capped the text at FF, so it fits in a byte.
                Sendbuf[Sendlen++] = Convert.ToByte(txt_Modbus_NodeID.Text, 16);
                // Only the exact text "0" becomes 0xFF. GetMeterData maps any timeout above 250
                // back to 0, so this value shows as 0 when read back.
                if (txt_Mbus_Timeout.Text == "0")
                {
                    Sendbuf[Sendlen++] = 0xFF;
                }
                else
                {
                    Sendbuf[Sendlen++] = Convert.ToByte(txt_Mbus_Timeout.Text, 10);
                }
                if (chk_Modbus_Swap.Checked == false)
                {
                    Sendbuf[Sendlen++] = 0x00;
                }
                else
                {
                    Sendbuf[Sendlen++] = 0x01;
                }
                Sendbuf[Sendlen++] = 0x00;           // reserved
                Getlen = SendandReceive(Sendlen, Sendbuf, Recbuf);
                // A successful write replies with 6 bytes: unit ID 1 and the same function code
                // 0x27 sent here.
                if (Getlen != 6 || Recbuf[0] != 0x01 || Recbuf[1] != 0x27)
                {
                    MessageBox.Show("Change modbus ID fail!", "Modbus ID", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                else
                {
                    MessageBox.Show("Change modbus ID OK", "Modbus ID", MessageBoxButtons.OK, MessageBoxIcon.None);
                }
            }
        }

        // Restore factory MAC address from module
        private void btn_DefaultMAC_Click(object sender, EventArgs e)
        {
            int Sendlen = 0;
            int Getlen;
            byte[] Sendbuf = new byte[512];
            byte[] Recbuf = new byte[512];

            // Reads two registers at address 3, which return the six MAC bytes. The module is only
            // read here; the MAC reaches the module when btn_IPConfig_Click sends the network
            // settings.
            Sendbuf[Sendlen++] = 0x01;           // ID
            Sendbuf[Sendlen++] = 0x25;           // Function code
            Sendbuf[Sendlen++] = 0x00;           // Address Hi
            Sendbuf[Sendlen++] = 0x03;           // Address Lo
            Sendbuf[Sendlen++] = 0x00;           // Length Hi
            Sendbuf[Sendlen++] = 0x02;           // Length Lo
            Getlen = SendandReceive(Sendlen, Sendbuf, Recbuf);
            if (Getlen == 9)
            {
                // The data bytes start at offset 3, after unit ID, function code and byte count.
                Array.Copy(Recbuf, 3, ModbusTCP_MAC, 0, 6);
                for (int i = 0; i < 6; i++)
                {
                    txt_ModbusTCP_MAC[i].Text = ModbusTCP_MAC[i].ToString("X2");
                }
                MessageBox.Show("Set factory MAC address OK!", "Factory MAC", MessageBoxButtons.OK, MessageBoxIcon.None);
            }
            else
            {
                MessageBox.Show("Get factory MAC address fail!", "Factory MAC", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // Modbus RTU CRC initialize
        public void CrcInitialize()
        {
            // Builds the reflected table for polynomial 0xA001, as Modbus RTU CRC-16 uses. It must
            // run before the first serial exchange, because ClsCrc16 only reads the table.
            UInt16 wIndex = 0;
            UInt16 bShift = 0;
            UInt16 wCRCCache = 0;

            for (wIndex = 0; wIndex < 256; wIndex++)
            {
                wCRCCache = wIndex;
                for (bShift = 0; bShift < 8; bShift++)
                {
                    // Each of the 8 shifts drops the low bit and, if that bit was 1, folds in the
                    // polynomial. For index 1 the eight steps end at 0xC0C1.
                    if ((wCRCCache & 1) == 1)
                        wCRCCache = (UInt16)(((wCRCCache) >> 1) ^ 0xA001);
                    else
                        wCRCCache = (UInt16)((wCRCCache) >> 1);
                }
                Crc16_Table[wIndex] = (UInt16)(wCRCCache & 0xFFFF);
            }
        }
        
        // Calculate Modbus RTU CRC-16
        private UInt16 ClsCrc16(byte[] pData, byte dwLength)
        {
            // A length of zero returns 0 without touching the table. The length is a byte, so at
            // most 255 bytes are covered.
            if (dwLength == 0)
            {
                return (0);
            }
            UInt16 wIndx;                             // index of wCrcTable[]
            UInt16 wCRCWord = 0xFFFF;                 // preset to all ones
            for (wIndx = 0; wIndx < dwLength; wIndx++)
            {
                // Each byte XORs into the low half to pick a table word, which is combined with
                // the high half shifted down. The register starts at 0xFFFF.
                wCRCWord = (UInt16)(Crc16_Table[(wCRCWord ^ pData[wIndx]) & 0xFF] ^ (wCRCWord >> 8));
            }
            return wCRCWord;
        }

        // Get M-Bus meter configuration from module
        private void GetMeterData()
        {
            // Reads the parameter block, then every stored meter record, into GW_Parameter. Any
            // unexpected reply shows an error and stops, keeping the records already added.
            int Sendlen;
            int Getlen = 0;
            byte i;
            byte[] Meter_Parameter = new byte[8];
            byte[] Sendbuf = new byte[512];
            byte[] Recbuf = new byte[512];

            // Reads two registers at address 0. The reply length tells the module kind, as the
            // three cases below show.
            Sendlen = 0;
            Sendbuf[Sendlen++] = 0x01;           // ID
            Sendbuf[Sendlen++] = 0x25;           // Function code
            Sendbuf[Sendlen++] = 0x00;           // Address Hi
            Sendbuf[Sendlen++] = 0x00;           // Address Lo
            Sendbuf[Sendlen++] = 0x00;           // Length Hi
            Sendbuf[Sendlen++] = 0x02;           // Length Lo
            Getlen = SendandReceive(Sendlen, Sendbuf, Recbuf);
            // Only count, a spare byte and polling time come back. Node ID, timeout and swap
            // controls keep their defaults.
            if (Getlen == 7)       // Modbus RTU, COMx 8 path
            {
                Array.Copy(Recbuf, 3, Meter_Parameter, 0, 4);
            }
            else if (Getlen == 11)       // Modbus RTU, COMx 16 path
            {
                // The second four bytes are node ID, timeout, swap flag and a reserved byte, the
                // same layout btn_Modbus_NodeID_Click writes.
                Array.Copy(Recbuf, 3, Meter_Parameter, 0, 8);
                txt_Modbus_NodeID.Text = Meter_Parameter[4].ToString("X");
                // 0xFF, the value written for a timeout of 0, and any other value above 250 both
                // show as 0.
                if (Meter_Parameter[5] > 250)
                {
                    Meter_Parameter[5] = 0;
                }
                txt_Mbus_Timeout.Text = Meter_Parameter[5].ToString();
                // Unset (0xFF) and 0 mean no swap; otherwise bit 0 alone decides.
                if (Meter_Parameter[6] == 0xFF || Meter_Parameter[6] == 0x00)
                {
                    chk_Modbus_Swap.Checked = false;
                }
                else if ((Meter_Parameter[6] & 0x01) == 0x01)
                {
                    chk_Modbus_Swap.Checked = true;
                }
                else
                {
                    chk_Modbus_Swap.Checked = false;
                }
            }
            else if (Getlen == 29)       // Modbus TCP + RTU, COMx 8 path
            {
                // 3 header bytes + 8 parameter bytes + 4 IP + 4 mask + 4 gateway + 6 MAC gives the
                // 29 bytes, so each copy starts where the previous one ends.
                Array.Copy(Recbuf, 3, Meter_Parameter, 0, 8);
                Array.Copy(Recbuf, 11, ModbusTCP_IP, 0, 4);
                Array.Copy(Recbuf, 15, ModbusTCP_Mask, 0, 4);
                Array.Copy(Recbuf, 19, ModbusTCP_Gateway, 0, 4);
                Array.Copy(Recbuf, 23, ModbusTCP_MAC, 0, 6);
                txt_Modbus_NodeID.Text = Meter_Parameter[4].ToString("X");
                if (Meter_Parameter[5] > 250)
                {
                    Meter_Parameter[5] = 0;
                }
                txt_Mbus_Timeout.Text = Meter_Parameter[5].ToString();
                if (Meter_Parameter[6] == 0xFF || Meter_Parameter[6] == 0x00)
                {
                    chk_Modbus_Swap.Checked = false;
                }
                else if ((Meter_Parameter[6] & 0x01) == 0x01)
                {
                    chk_Modbus_Swap.Checked = true;
                }
                else
                {
                    chk_Modbus_Swap.Checked = false;
                }

                for (i = 0; i < 4; i++)
                {
                    txt_ModbusTCP_IP[i].Text = ModbusTCP_IP[i].ToString();
                    txt_ModbusTCP_Mask[i].Text = ModbusTCP_Mask[i].ToString();
                    txt_ModbusTCP_Gateway[i].Text = ModbusTCP_Gateway[i].ToString();
                }

                for (i = 0; i < 6; i++)
                {
                    txt_ModbusTCP_MAC[i].Text = ModbusTCP_MAC[i].ToString("X2");
                }
            }

            // Get meter configuration
            if (!((Meter_Parameter[0] == 0) || (Meter_Parameter[0] == 255)))
            {
                byte Meter_Total = Meter_Parameter[0];
                // Polling time is big-endian in the third and fourth bytes. For example, 0x01 and
                // 0x2C give 300.
                GW_Parameter.polling_time = Convert.ToUInt16((Meter_Parameter[2] << 8) + Meter_Parameter[3]);

                // Record i is read at address i, from 0 up to the count minus one.
                for (i = 0; i < Meter_Total; i++)
                {
                    byte[] data = new byte[128];

                    Sendlen = 0;
                    Sendbuf[Sendlen++] = 0x01;           // ID
                    Sendbuf[Sendlen++] = 0x26;           // Function code
                    Sendbuf[Sendlen++] = 0x00;           // Address Hi
                    Sendbuf[Sendlen++] = i;              // Address Lo
                    Sendbuf[Sendlen++] = 0x00;           // Length Hi
                    // Reads 32 registers (64 bytes), so a good reply is 3 + 64 = 67 bytes.
                    Sendbuf[Sendlen++] = 0x20;           // Length Lo
                    Getlen = SendandReceive(Sendlen, Sendbuf, Recbuf);
                    if (Getlen == 67)
                    {
                        // With bits 0, 1 and 7 masked, the first byte must be 0x01, 0x02 or 0x81.
                        // The second byte must be at most 125 and byte 8 at most 119; anything
                        // else aborts the load.
                        if (((Recbuf[3] & (0x81 | 0x02)) == 0x01 ||
                             (Recbuf[3] & (0x81 | 0x02)) == 0x02 ||
                             (Recbuf[3] & (0x81 | 0x02)) == 0x81) &&
                             (Recbuf[4] <= 125 && Recbuf[11] <= 119))
                        {
                            Array.Copy(Recbuf, 3, data, 0, 64);
                        }
                        else
                        {
                            MessageBox.Show("Read meter configuration fail!", "Get meter setting", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            return;
                        }
                    }
                    else
                    {
                        MessageBox.Show("Read meter configuration fail!", "Get meter setting", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                    // A record of type 0x01 (whatever its block count in bits 4 to 6) whose byte 8
                    // exceeds 55 holds more than the first 64 bytes, and the remainder is fetched
                    // with a second read.
                    if ((((Recbuf[3] & 0x8F) == 0x01) && (Recbuf[11] > 55))) // customization data multi-drop
                    {
                        Sendlen = 0;
                        Sendbuf[Sendlen++] = 0x01;           // ID
                        Sendbuf[Sendlen++] = 0x26;           // Function code
                        Sendbuf[Sendlen++] = 0x00;           // Address Hi
                        Sendbuf[Sendlen++] = i;              // Address Lo
                        Sendbuf[Sendlen++] = 0x00;           // Length Hi
                        // Reads the bytes past the first 64, rounded to whole registers. For
                        // example, byte 8 = 60 gives (61 - 55) / 2 = 3 registers, which land at
                        // data[64..69]. At most, 119 gives 32 registers, filling the 128-byte
                        // buffer.
                        Sendbuf[Sendlen++] = (byte)(((Recbuf[11] + 1) - 55) / 2);
                        Getlen = SendandReceive(Sendlen, Sendbuf, Recbuf);
                        // The expected length is 3 plus two bytes per register asked for, for
                        // example 9 for 3 registers.
                        if (Getlen == Sendbuf[5] * 2 + 3)
                        {
                            Array.Copy(Recbuf, 3, data, 64, Sendbuf[5] * 2);
                        }
                        else
                        {
                            MessageBox.Show("Read meter configuration fail!", "Get meter setting", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            return;
                        }
                    }

                    // Each 128-byte buffer, zero beyond what was read, becomes one meter in
                    // GW_Parameter, in module order.
                    GW_Parameter._add_meter_from_eepdata(data);
                }
            }
        }
        
        // Convert XML content to DataTable object
        public static System.Data.DataTable CXmlFileToDataTable(string xmlFilePath)
        {
            // Columns are untyped strings, named and ordered as in the meter grid, so the result
            // can be bound directly.
            System.Data.DataTable dtXml = new System.Data.DataTable("meterDT");
            dtXml.Columns.Add("Folder");
            dtXml.Columns.Add("Serial");
            dtXml.Columns.Add("Protocol");
            dtXml.Columns.Add("SubCode");
            dtXml.Columns.Add("Medium");
            dtXml.Columns.Add("Value");
            dtXml.Columns.Add("Unit");
            dtXml.Columns.Add("Cycle");
            dtXml.Columns.Add("Description");
            dtXml.Columns.Add("Register");
            dtXml.Columns.Add("DIF_VIF");
            dtXml.Columns.Add("Meter_Data");
            // One array is reused for every row. A record that lacks an element keeps the previous
            // record's value in that column.
            Object[] itemArray = new Object[12];
            DataRow drNew;

            // The file is read whole and closed at once, so bad XML does not leave it open.
            Stream stream = new MemoryStream(File.ReadAllBytes(xmlFilePath));
            XmlTextReader xmlReader = new XmlTextReader(stream);
            // With no resolver, external resources referenced by the document are not fetched
            // while reading.
            xmlReader.XmlResolver = null;
            xmlReader.MoveToContent();
            // Each element's text is read with ReadString, which leaves the reader on its end tag.
            // The MoveToAttribute calls find no attributes and leave the position unchanged.
            while (xmlReader.Read())
            {
                // The record wrapper element carries no value; its fields follow as child
                // elements.
                if (xmlReader.Name == "meterDT")
                    xmlReader.MoveToAttribute("Folder");
                if (xmlReader.Name == "Folder")
                {
                    xmlReader.MoveToElement();
                    itemArray[0] = xmlReader.ReadString();
                    xmlReader.MoveToAttribute("Serial");
                }
                if (xmlReader.Name == "Serial")
                {
                    xmlReader.MoveToElement();
                    itemArray[1] = xmlReader.ReadString();
                    xmlReader.MoveToAttribute("Protocol");
                }
                if (xmlReader.Name == "Protocol")
                {
                    xmlReader.MoveToElement();
                    itemArray[2] = xmlReader.ReadString();
                    xmlReader.MoveToAttribute("SubCode");
                }
                if (xmlReader.Name == "SubCode")
                {
                    xmlReader.MoveToElement();
                    itemArray[3] = xmlReader.ReadString();
                    xmlReader.MoveToAttribute("Medium");
                }
                if (xmlReader.Name == "Medium")
                {
                    xmlReader.MoveToElement();
                    itemArray[4] = xmlReader.ReadString();
                    xmlReader.MoveToAttribute("Value");
                }
                if (xmlReader.Name == "Value")
                {
                    xmlReader.MoveToElement();
                    itemArray[5] = xmlReader.ReadString();
                    xmlReader.MoveToAttribute("Unit");
                }
                if (xmlReader.Name == "Unit")
                {
                    xmlReader.MoveToElement();
                    itemArray[6] = xmlReader.ReadString();
                    xmlReader.MoveToAttribute("Cycle");
                }
                if (xmlReader.Name == "Cycle")
                {
                    xmlReader.MoveToElement();
                    itemArray[7] = xmlReader.ReadString();
                    xmlReader.MoveToAttribute("Description");
                }
                if (xmlReader.Name == "Description")
                {
                    xmlReader.MoveToElement();
                    itemArray[8] = xmlReader.ReadString();
                    xmlReader.MoveToAttribute("Register");
                }
                if (xmlReader.Name == "Register")
                {
                    xmlReader.MoveToElement();
                    itemArray[9] = xmlReader.ReadString();
                    xmlReader.MoveToAttribute("DIF_VIF");
                }
                if (xmlReader.Name == "DIF_VIF")
                {
                    xmlReader.MoveToElement();
                    itemArray[10] = xmlReader.ReadString();
                    xmlReader.MoveToAttribute("Meter_Data");
                }
                if (xmlReader.Name == "Meter_Data")
                {
                    xmlReader.MoveToElement();
                    itemArray[11] = xmlReader.ReadString();
                    xmlReader.MoveToAttribute("meterDT");

                    // A row is added only on Meter_Data, so each record's elements must end with
                    // that element. Fields seen after the last Meter_Data are dropped.
                    drNew = dtXml.NewRow();
                    drNew.ItemArray = itemArray;
                    dtXml.Rows.Add(drNew);
                }
            }
            xmlReader.Close();

            return dtXml;
        }

        // Save configuration to XML
        public static string CDataTableToXml(DataTable dt, string fname)
        {
            // A null table is reported and produces an empty string; no file is created.
            if (dt != null)
            {
                System.IO.MemoryStream ms = null;
                System.Xml.XmlTextWriter XmlWt = null;
                try
                {
                    ms = new System.IO.MemoryStream();
                    // UTF-16 with indentation; CXmlFileToDataTable reads the file back through an
                    // XmlTextReader, which detects the encoding.
                    XmlWt = new System.Xml.XmlTextWriter(ms, System.Text.Encoding.Unicode);
                    XmlWt.Formatting = System.Xml.Formatting.Indented;
                    dt.WriteXml(XmlWt);
                    int count = (int)ms.Length;
                    byte[] temp = new byte[count];
                    ms.Seek(0, System.IO.SeekOrigin.Begin);
                    // The XML is also decoded into a string for the return value; btn_Export_Click
                    // ignores it.
                    ms.Read(temp, 0, count);
                    System.Text.UnicodeEncoding ucode = new System.Text.UnicodeEncoding();
                    string returnValue = ucode.GetString(temp).Trim();
                    System.IO.FileStream fs = new System.IO.FileStream(fname, System.IO.FileMode.Create, System.IO.FileAccess.Write);
                    // WriteTo copies the stream's whole content whatever its current position, so
                    // the Seek and Read above do not shorten the file.
                    ms.WriteTo(fs);
                    fs.Close();
                    ms.Close();                   
                    MessageBox.Show("Configuration file export OK", "Export");
                    return returnValue;
                }
                catch (Exception ex)
                {
                    throw ex;
                }
                finally
                {
                    // Runs on both the success and the exception path. Closing a stream that is
                    // already closed has no effect.
                    if (XmlWt != null)
                    {
                        XmlWt.Close();
                        ms.Close();
                        ms.Dispose();
                    }
                }
            }
            else
            {
                MessageBox.Show("No configuration file be export!");
                return "";
            }
        }

        // Additional add meter form be closed
        private void MeterForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            // The grid is rebuilt from GW_Parameter so that it shows the meter just added.
            datatable_Meter.Clear();
            datatable_Meter = GW_Parameter._meter_block_to_datatable().Copy();
            datagridview_Meter.DataSource = datatable_Meter;
        }

        // Additional add meter form be disposed
        private void MeterForm_Disposed(object sender, EventArgs e)
        {
            // Closing a form shown with Show disposes it, so this runs after every close and the
            // next Add creates a new form.
            MeterForm = null;
        }

        // Additional delete meter form be closed
        private void DeleteForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            // The Delete form is expected to put the chosen meter's index here. While it is 255,
            // closing the form changes nothing.
            if (SelectToDelete != 255)
            {
                GW_Parameter._delete_meter(SelectToDelete);
                datatable_Meter.Clear();
                datatable_Meter = GW_Parameter._meter_block_to_datatable().Copy();
                datagridview_Meter.DataSource = datatable_Meter;
            }
        }

        // Additional delete meter form be disposed
        private void DeleteForm_Disposed(object sender, EventArgs e)
        {
            DeleteForm = null;
        }

        // Import configuration
        private void btn_Import_Click(object sender, EventArgs e)
        {
            // Importing changes only GW_Parameter and the grid; nothing is sent until Save.
            OpenFileDialog openFileDialog1 = new OpenFileDialog();
            openFileDialog1.Title = @"Select file";
            openFileDialog1.Filter = @"XML Files (*.xml)|*.xml";
            openFileDialog1.RestoreDirectory = true;
            if (openFileDialog1.ShowDialog() == DialogResult.OK)
            {
                if (openFileDialog1.FileName.Trim() != String.Empty)
                {
                    try
                    {
                        // The file is parsed before the meter block is cleared, so a parse error
                        // leaves the current configuration as it was.
                        datatable_Meter = CXmlFileToDataTable(openFileDialog1.FileName);
                        GW_Parameter._clear_meter_block();
                        GW_Parameter._datatable_to_eep(datatable_Meter);
                        datagridview_Meter.DataSource = datatable_Meter.DefaultView;
                    }
                    catch (Exception ee)
                    {
                        MessageBox.Show(ee.Message, "Import", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
                // Lets pending window messages, such as the repaint of the rebound grid, run
                // before the handler returns.
                System.Windows.Forms.Application.DoEvents();
            }
            else
            {
                // On cancel the grid is bound to the current table's view again.
                datagridview_Meter.DataSource = datatable_Meter.DefaultView;
            }
        }

        // Export configuration
        private void btn_Export_Click(object sender, EventArgs e)
        {
            SaveFileDialog saveFileDialog1 = new SaveFileDialog();
            saveFileDialog1.Filter = @"XML Files (*.xml)|*.xml";

            // Canceling writes nothing; otherwise the current grid table is written to the chosen
            // file.
            if (saveFileDialog1.ShowDialog(this) == DialogResult.Cancel)
                return;

            String xmlFilePath = saveFileDialog1.FileName;
            CDataTableToXml(datatable_Meter, xmlFilePath);
        }

        // Just scan the modbus meter on Modbus RTU
        private void btn_Scan_Click(object sender, EventArgs e)
        {
        }

        // Add meter configuration
        private void btn_Add_Click(object sender, EventArgs e)
        {
            // The child form opens 450 by 170 pixels from the main window's corner.
            Point p1 = new Point(Location.X + 450, Location.Y + 170);
            if (MeterForm == null)
            {
                // Built once and reused while open, so repeated clicks bring the same form forward
                // rather than opening another.
                MeterForm = new Form_Meter(this);
                MeterForm.Disposed += new EventHandler(MeterForm_Disposed);
                MeterForm.FormClosed += new FormClosedEventHandler(MeterForm_FormClosed);
            }
            MeterForm.Location = p1;
            MeterForm.Show();
            MeterForm.Select();
            MeterForm.FormBorderStyle = FormBorderStyle.FixedSingle;
        }
        
        // Save meter configuration
        private void btn_Save_Click(object sender, EventArgs e)
        {
            int Sendlen;
            int Getlen;
            byte[] Sendbuf = new byte[512];
            byte[] Recbuf = new byte[512];

            // Writes the header first and then every record. A failure at any point stops, leaving
            // the earlier writes in place.
            if (MessageBox.Show("Save the meter configuration?", "Confirm", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.Yes)
            {
                // Save meter database
                Sendlen = 0;
                Sendbuf[Sendlen++] = 0x01;           // ID
                Sendbuf[Sendlen++] = 0x27;           // Function code
                Sendbuf[Sendlen++] = 0x00;           // Address Hi
                Sendbuf[Sendlen++] = 0x00;           // Address Lo
                Sendbuf[Sendlen++] = 0x00;           // Length Hi
                Sendbuf[Sendlen++] = 0x02;           // Length Lo
                Sendbuf[Sendlen++] = 0x04;           // Data length
                // The header is count, a zero byte and big-endian polling time. For example, 3
                // meters polled every 300 give 03 00 01 2C.
                if (GW_Parameter.dblock.Count != 0)
                {
                    Sendbuf[Sendlen++] = (byte)GW_Parameter.dblock.Count;
                    Sendbuf[Sendlen++] = 0x00;
                    Sendbuf[Sendlen++] = (byte)((GW_Parameter.polling_time >> 8) & 0xFF);
                    Sendbuf[Sendlen++] = (byte)(GW_Parameter.polling_time & 0xFF);
                }
                else
                {
                    // An empty list is written as four 0xFF bytes, which GetMeterData reads as no
                    // meters.
                    Sendbuf[Sendlen++] = 0xFF;
                    Sendbuf[Sendlen++] = 0xFF;
                    Sendbuf[Sendlen++] = 0xFF;
                    Sendbuf[Sendlen++] = 0xFF;
                }
                Getlen = SendandReceive(Sendlen, Sendbuf, Recbuf);
                // Over TCP, each write is followed by a one-second pause before the next request.
                if (Is_Ethernet_Connect)
                {
                    System.Threading.Thread.Sleep(1000);
                }
                // Check correct or not according to response data
                if (Getlen != 6 || Recbuf[0] != 0x01 || Recbuf[1] != 0x27)
                {
                    MessageBox.Show("Save parameter fail!", "Save", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // Save meter setting
                if (GW_Parameter.dblock.Count != 0)
                {
                    // Records go to addresses 1 upward, address 0 having received the header with
                    // the same function code.
                    int Meter_Number = 1;                                        // Meter mapping number
                    int actualNum;

                    foreach (_eeprom_data eep_data in GW_Parameter.eepdata)
                    {
                        #region// Calculate the length of this meter setting
                        Sendlen = 0;
                        Sendbuf[Sendlen++] = 0x01;           // ID
                        Sendbuf[Sendlen++] = 0x27;           // Function code
                        Sendbuf[Sendlen++] = 0x00;           // Address Hi
                        Sendbuf[Sendlen++] = (byte)Meter_Number;           // Address Lo
                        Sendbuf[Sendlen++] = 0x00;           // Length Hi

                        // The low four bits equal to 1 mark a multi-drop record, whose length
                        // depends on its contents; other records have a fixed size.
                        if ((eep_data.eep_block[0] & 0x0F) == 1)     // multi-drop devices
                        {
                            // Bits 4 to 6 hold the block count, from 0 to 7.
                            int multi_drop_devices = (eep_data.eep_block[0] >> 4) & 0x07;  // How many multi-drop devices?
                            // One block takes 9 bytes plus the length in byte 8. For example, byte
                            // 8 = 60 gives 69 bytes, sent as 35 registers, the same 64 + 6 bytes
                            // that GetMeterData reads back.
                            if (multi_drop_devices <= 1)
                                actualNum = 1 + 8 + eep_data.eep_block[8];
                            else
                            {
                                // Each later block starts where the previous one ends and takes 3
                                // bytes plus the length in its third byte. For example, byte 8 =
                                // 10 ends the first block at 19, and block[21] = 5 ends the second
                                // at 27.
                                int start = 8;
                                actualNum = start + 1 + eep_data.eep_block[start];
                                for (int count = 1; count < multi_drop_devices; count++)
                                {
                                    start = actualNum;
                                    actualNum = actualNum + 3 + eep_data.eep_block[start + 2];
                                }
                            }
                        }
                        else if ((eep_data.eep_block[2] >= 0x10 && eep_data.eep_block[2] <= 0x19) || (eep_data.eep_block[2] >= 0x30 && eep_data.eep_block[2] <= 0x49))
                        {
                            // Records whose third byte falls in 0x10 to 0x19 or 0x30 to 0x49 take
                            // 14 bytes; all others take 20.
                            actualNum = 14;           // Modbus data type setting
                        }
                        else
                        {
                            actualNum = 20;           // Meter data
                        }

                        // Rounds the byte count up to whole registers: 69 becomes 35, 14 becomes
                        // 7, 20 becomes 10.
                        actualNum = (actualNum + 1) / 2;
                        // Register count and byte count go in the frame. Because of the rounding
                        // above, an odd length sends one extra byte from the block.
                        Sendbuf[Sendlen++] = (byte)actualNum;
                        Sendbuf[Sendlen++] = (byte)(actualNum * 2);
                        Array.Copy(eep_data.eep_block, 0, Sendbuf, Sendlen, actualNum * 2);
                        Sendlen = Sendlen + actualNum * 2;
                        #endregion

                        Getlen = SendandReceive(Sendlen, Sendbuf, Recbuf);
                        if (Is_Ethernet_Connect)
                        {
                            System.Threading.Thread.Sleep(1000);
                        }
                        // Check correct or not according to response data
                        if (Getlen != 6)
                        {
                            // Only the reply length is checked for record writes, unlike the
                            // header write, which also checks unit ID and function code.
                            MessageBox.Show("Save meter data fail!", "Save", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            return;
                        }
                        Meter_Number++;
                        // A 200 ms gap separates record writes on either link.
                        System.Threading.Thread.Sleep(200);
                    }
                    MessageBox.Show("Save meter data OK", "Save", MessageBoxButtons.OK, MessageBoxIcon.None);
                }
                else
                    MessageBox.Show("No meter data be saved", "Save", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        // Delete meter configuration
        private void btn_Delete_Click(object sender, EventArgs e)
        {
            // Cleared before the form opens, so a close without a choice deletes nothing.
            SelectToDelete = 255;
            Point p1 = new Point(Location.X + 450, Location.Y + 170);
            if (DeleteForm == null)
            {
                DeleteForm = new Form_Delete(this);
                DeleteForm.Disposed += new EventHandler(DeleteForm_Disposed);
                DeleteForm.FormClosed += new FormClosedEventHandler(DeleteForm_FormClosed);
            }
            DeleteForm.Location = p1;
            DeleteForm.Show();
            DeleteForm.Select();
            DeleteForm.FormBorderStyle = FormBorderStyle.FixedSingle;
        }

        // Delete all meter configuration
        private void btn_DeleteAll_Click(object sender, EventArgs e)
        {
            // Clears only memory and the grid. The module keeps its records until Save writes the
            // empty header.
            if (MessageBox.Show("Delete All meter configuration?", "Confirm", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.Yes)
            {
                // The rows are cleared in place so the bound grid empties too; the block is then
                // cleared to match.
                datatable_Meter.Rows.Clear();
                datagridview_Meter.DataSource = datatable_Meter;
                GW_Parameter._clear_meter_block();
            }
        }

        // Change IP setting
        private void btn_IPConfig_Click(object sender, EventArgs e)
        {
            int Sendlen;
            int Getlen;
            byte[] Sendbuf = new byte[512];
            byte[] Recbuf = new byte[512];
            byte i;

            if (MessageBox.Show("Change Network Setting?", "Confirm", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.Yes)
            {
                // Writes nine registers at 0xCA: 4 IP, 4 mask and 4 gateway octets as decimal,
                // then 6 MAC octets as hex, for 18 data bytes and a 25-byte request.
                Sendlen = 0;
                Sendbuf[Sendlen++] = 0x01;           // ID
                Sendbuf[Sendlen++] = 0x27;           // Function code
                Sendbuf[Sendlen++] = 0x00;           // Address Hi
                Sendbuf[Sendlen++] = 0xCA;           // Address Lo
                Sendbuf[Sendlen++] = 0x00;           // Length Hi
                Sendbuf[Sendlen++] = 0x09;           // Length Lo
                Sendbuf[Sendlen++] = 18;             // Data length
                try
                {
                    for (i = 0; i < 4; i++)
                    {
                        // Convert.ToByte throws on an empty box or on a value above 255, so
                        // nothing is sent unless all 18 fields parse; the catch below says so.
                        Sendbuf[Sendlen++] = Convert.ToByte(txt_ModbusTCP_IP[i].Text);
                    }
                    for (i = 0; i < 4; i++)
                    {
                        Sendbuf[Sendlen++] = Convert.ToByte(txt_ModbusTCP_Mask[i].Text);
                    }
                    for (i = 0; i < 4; i++)
                    {
                        Sendbuf[Sendlen++] = Convert.ToByte(txt_ModbusTCP_Gateway[i].Text);
                    }
                    for (i = 0; i < 6; i++)
                    {
                        // MAC boxes are parsed as hex, so "1A" is 26. The other octets are parsed
                        // as decimal.
                        Sendbuf[Sendlen++] = Convert.ToByte(txt_ModbusTCP_MAC[i].Text, 16);
                    }
                }
                catch (Exception)
                {
                    MessageBox.Show("Enter IP, mask and gateway as 0-255 and the MAC as 00-FF", "IP configure", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                Getlen = SendandReceive(Sendlen, Sendbuf, Recbuf);
                // Check correct or not according to response data
                if (Getlen != 6 || Recbuf[0] != 0x01 || Recbuf[1] != 0x27)
                {
                    MessageBox.Show("Change network parameter fail!", "IP configure", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                else
                {
                    MessageBox.Show("Change network parameter OK", "IP configure", MessageBoxButtons.OK, MessageBoxIcon.None);
                }
            }
        }

        // Change M-Bus communication parameter
        private void btn_Uart_Set_Click(object sender, EventArgs e)
        {
            // TabIndex carries the slot: 0 to 5 are M-Bus positions A to F, and 6 to 11 are COM
            // positions A to F. The button's caption chooses between clearing and setting.
            int slot = ((Button)sender).TabIndex;
            String caption = ((Button)sender).Text;
            int Sendlen = 0;
            int Getlen = 0;
            byte[] Sendbuf = new byte[512];
            byte[] Recbuf = new byte[512];

            Sendbuf[Sendlen++] = 0x01;           // ID
            Sendbuf[Sendlen++] = 0x24;           // Function code
            Sendbuf[Sendlen++] = 0x00;           // Address Hi
            if (slot < 6)
            {
                // M-Bus slot is at register 0x10 + 2*slot (0x10 to 0x1A). This is the same
                // address Main_Load reads for switch position slot+10, computed there as i*2-4.
                // Example: slot 2 gives 0x14, and i=12 gives 24 = 0x14.
                Sendbuf[Sendlen++] = (Byte)(0x10 + slot * 2);
            }
            else
            {
                // COM slot is at 0x20 + 2*(slot-6) (0x20 to 0x2A). This matches Main_Load's i*2+12
                // for i=10..15.
                Sendbuf[Sendlen++] = (Byte)(0x20 + (slot - 6) * 2);
            }
            Sendbuf[Sendlen++] = 0x00;           // Length Hi
            Sendbuf[Sendlen++] = 0x02;           // Length Lo
            Sendbuf[Sendlen++] = 0x04;           // Data length

            // Clearing writes four 0xFF bytes, which Main_Load shows as "User Defined", and flips
            // the button to "Set".
            if (caption == "Clr")
            {
                Sendbuf[Sendlen++] = 0xFF;
                Sendbuf[Sendlen++] = 0xFF;
                Sendbuf[Sendlen++] = 0xFF;
                Sendbuf[Sendlen++] = 0xFF;
                Getlen = SendandReceive(Sendlen, Sendbuf, Recbuf);
                // Success needs 6 bytes with unit ID 1, function code 0x24 and byte 5 equal to
                // 0x02, the same value as the Length Lo sent.
                if (Getlen != 6 || Recbuf[0] != 0x01 || Recbuf[1] != 0x24 || Recbuf[5] != 0x02)
                {
                    MessageBox.Show("Clear configuration fail!", "Clear User-defined Setting", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                else
                {
                    MessageBox.Show("Clear configuration success", "Clear User-defined Setting", MessageBoxButtons.OK, MessageBoxIcon.None);

                    if (slot < 6)
                    {
                        // Slot s maps back to text box 10 + s; for a COM slot that is (s - 6) +
                        // 10, so slot 7 is box 11.
                        txt_MBus_Baud[(10 + slot)].Text = "User Defined";
                    }
                    else
                    {
                        txt_Com_Baud[(slot - 6 + 10)].Text = "User Defined";
                    }
                    ((Button)sender).Enabled = true;
                    ((Button)sender).Text = "Set";
                }
            }
            else
            {
                // The box text is split on commas into the parts GetUARTParameter converts; the
                // fixed rows use the form "9600,8,e,1".
                String[] temp;
                if (slot < 6)
                {
                    temp = txt_MBus_Baud[slot + 10].Text.Split(',');
                }
                else
                {
                    temp = txt_Com_Baud[slot - 6 + 10].Text.Split(',');
                }

                // On failure nothing is sent and the button stays as it was; the four register
                // fields may still have been changed by the call.
                bool ret = Setting_Form.GetUARTParameter(temp, ref FDR, ref DLM, ref DLL, ref LCR);
                if (ret == false)
                {
                    ((Button)sender).Enabled = true;
                    return;
                }
                Sendbuf[Sendlen++] = FDR;
                Sendbuf[Sendlen++] = DLM;
                Sendbuf[Sendlen++] = DLL;
                Sendbuf[Sendlen++] = LCR;
                Getlen = SendandReceive(Sendlen, Sendbuf, Recbuf);
                if (Getlen != 6 || Recbuf[0] != 0x01 || Recbuf[1] != 0x24 || Recbuf[5] != 0x02)
                {
                    MessageBox.Show("Set configuration fail!", "Set User-defined Setting", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                else
                {
                    MessageBox.Show("Set configuration success", "Set User-defined Setting", MessageBoxButtons.OK, MessageBoxIcon.None);
                    // The box is rewritten from the bytes just sent, so it shows the decoded form
                    // rather than what was typed.
                    Setting_Form.GetDisplayValue(ref temp, FDR, DLM, DLL, LCR);

                    if (slot < 6)
                    {
                        txt_MBus_Baud[(10 + slot)].Text = temp[0] + "," + temp[1] + "," + temp[2] + "," + temp[3];
                    }
                    else
                    {
                        txt_Com_Baud[(slot - 6 + 10)].Text = temp[0] + "," + temp[1] + "," + temp[2] + "," + temp[3];
                    }
                    ((Button)sender).Enabled = true;
                    ((Button)sender).Text = "Clr";
                }
            }
        }
        
        // Close connection before main form be closed
        private void Main_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Exits the whole application, closing all its forms, including the startup form
            // passed to the constructor.
            Application.Exit();
        }

        // Send & Receive
        public int SendandReceive(int len, byte[] data, byte[] rxbuf)
        {
            // Returns the reply length without transport framing: CRC removed on serial, the
            // six-byte header removed on TCP. It returns 0 on timeout, CRC mismatch, short TCP
            // reply or exception; a serial reply of 1 or 2 bytes returns that count.
            bool TimeoutFlag = false;
            int rxLen = 0;

            if (Connect_Flag)
            {
                // Uart port
                if (!Is_Ethernet_Connect)
                {
                    try
                    {
                        // The request gets two extra bytes for the CRC over the first len bytes.
                        byte[] datasend = new byte[len + 2];
                        ushort crc;
                        Array.Copy(data, datasend, len);
                        crc = ClsCrc16(data, (byte)len);
                        // Low byte first, as Modbus RTU orders the CRC. For example, a CRC of
                        // 0xABCD is sent as CD then AB.
                        datasend[len + 1] = (byte)((crc >> 8) & 0xFF);
                        datasend[len] = (byte)(crc & 0xFF);
                        COMPort.Write(datasend, 0, datasend.Length);
                        TimeoutFlag = true;

                        // sw2 counts the wait for the first byte, up to 6 s. sw1 counts silence
                        // since the last byte; 500 ms of it ends the reply.
                        Stopwatch sw1 = new Stopwatch();
                        Stopwatch sw2 = new Stopwatch();

                        sw2.Stop();
                        sw2.Reset();
                        sw2.Start();
                        while (TimeoutFlag)
                        {
                            // Each chunk restarts sw1 and stops and resets sw2, so after the first
                            // byte only the 500 ms silence can end the loop.
                            if (COMPort.BytesToRead > 0)
                            {
                                sw1.Stop();
                                sw1.Reset();
                                sw1.Start();

                                sw2.Stop();
                                sw2.Reset();

                                // Appends at the current length, so chunks build one reply; at
                                // most the buffer's 512 bytes are read.
                                rxLen = rxLen + COMPort.Read(rxbuf, rxLen, (rxbuf.Length - rxLen));
                            }
                            else
                            {
                                if (sw2.ElapsedMilliseconds > 6000)     // Time Out for 6 second, then break
                                {
                                    sw2.Stop();
                                    sw2.Reset();
                                    TimeoutFlag = false;
                                }
                            }
                            // sw1 stays at zero until the first byte arrives, so this check cannot
                            // fire before any data.
                            if (sw1.ElapsedMilliseconds > 500)
                            {
                                if (rxLen > 2)
                                {
                                    // The last two bytes received must equal the CRC of everything
                                    // before them, low byte first. Any mismatch discards the whole
                                    // reply as length 0.
                                    crc = ClsCrc16(rxbuf, (byte)(rxLen - 2));
                                    if ((((crc >> 8) & 0xFF) != rxbuf[rxLen - 1]) ||
                                        ((crc & 0xFF) != rxbuf[rxLen - 2]))
                                    {
                                        rxLen = 0;
                                        sw1.Stop();
                                        sw1.Reset();
                                        return rxLen;
                                    }
                                    else
                                    {
                                        // Drops the CRC, so a 9-byte frame for a two-register read
                                        // returns 7.
                                        rxLen = rxLen - 2;
                                        sw1.Stop();
                                        sw1.Reset();
                                        return rxLen;
                                    }
                                }
                                else
                                {
                                    // Silence with at most 2 bytes ends the loop without a CRC
                                    // check, and that short count is returned.
                                    TimeoutFlag = false;             // Time Out for 500ms , then break
                                }
                            }
                            Thread.Sleep(10);
                        }
                    }
                    catch (Exception e)
                    {
                        // Any serial error closes and disposes the port and returns 0 after
                        // showing the message.
                        COMPort.Close();
                        COMPort.Dispose();
                        rxLen = 0;
                        MessageBox.Show(e.Message, "Send COM", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
                else       // ethernet connection
                {
                    try
                    {
                        NetworkStream Modbus_Stream = Modbus_Client.GetStream();
                        Modbus_Stream.ReadTimeout = TimeoutSend;
                        Modbus_Stream.WriteTimeout = TimeoutSend;

                        // Six-byte Modbus TCP header: transaction ID 0x0102, protocol ID 0, then
                        // the request length in the last byte.
                        byte[] datasend = new byte[len + 6];
                        datasend[0] = 0x01;
                        datasend[1] = 0x02;
                        datasend[2] = 0x00;
                        datasend[3] = 0x00;
                        datasend[4] = 0x00;
                        datasend[5] = (byte)len;
                        Array.Copy(data, 0, datasend, 6, len);
                        // Discards any bytes already waiting, so an earlier late reply isn't read
                        // as the answer to this request.
                        while (Modbus_Stream.DataAvailable)                            // Clear buffer 
                        {
                            Modbus_Stream.Read(new byte[256], 0, 256);
                        }
                        Modbus_Stream.Write(datasend, 0, datasend.Length);
                        
                        // Receive
                        Stopwatch stopwatch = new Stopwatch();
                        // waitwatch limits the wait for the first byte to 6 s. stopwatch starts at
                        // the first byte and is not restarted.
                        Stopwatch waitwatch = new Stopwatch();
                        rxLen = 0;
                        waitwatch.Start();
                        while (true)
                        {
                            // Reading continues as long as data is waiting; the timeout checks
                            // below apply only to polls that find none.
                            if (Modbus_Stream.DataAvailable)
                            {
                                if (!stopwatch.IsRunning)
                                {
                                    stopwatch.Start();
                                }
                                rxLen = rxLen + Modbus_Stream.Read(rxbuf, rxLen, (rxbuf.Length - rxLen));
                            }
                            else if (stopwatch.IsRunning)
                            {
                                // The reply ends at the first empty poll more than TimeoutReceive
                                // ms after the first byte.
                                if (stopwatch.ElapsedMilliseconds > TimeoutReceive)
                                {
                                    break;
                                }
                            }
                            else if (waitwatch.ElapsedMilliseconds > 6000)     // No response for 6 second, then break
                            {
                                break;
                            }
                            Thread.Sleep(SleepInterval);
                        }
                        // Fewer than 6 bytes can't even hold the header, so they count as no
                        // reply.
                        if (rxLen < 6)
                        {
                            return 0;
                        }
                        else
                        {
                            // Shifts the body over the header, so callers see the unit ID at index
                            // 0 as on serial. For example, 13 bytes received return 7.
                            int recLen = rxLen - 6;
                            Array.Copy(rxbuf, 6, rxbuf, 0, recLen);
                            return recLen;
                        }
                    }
                    catch (Exception e)
                    {
                        // A TCP error closes the client and returns 0 after showing the message.
                        Modbus_Client.Close();
                        rxLen = 0;
                        MessageBox.Show(e.Message, "Send Ethernet", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }          // if (Connect_Flag == true)
            // Reached with 0 when Connect_Flag is false, after a caught exception, or with the
            // short count from the serial loop.
            return rxLen;
        }
    }
}
