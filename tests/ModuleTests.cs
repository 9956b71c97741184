/*
 * Drives the Startup and Main windows against a Gateway object. The Gateway is either served on a
 * loopback TCP port through Ui.Serve, or run as a separate process behind a socat pseudo-terminal
 * for the serial path. Some tests first feed Gateway.Handle raw frames to preset what the module
 * holds, then connect and read controls back by reflection. Several tests reconnect to the same
 * port after Ui.Close, which only hides the window, so a value seen the second time came from the
 * gateway and not from the earlier form.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using MBus_Utility.Stubs;
using Xunit;

namespace MBus_Utility.Tests
{
    // Through the module: connect, slot tables, parameters, stored meters
    public class ModuleTests
    {
        [Fact]
        public void Ethernet_connect_shows_module_type_and_firmware()
        {
            Main m = Ui.Connect(Ui.Serve(new Gateway(0x7838)));
            // The first tab's text names the module type passed to Gateway: 0x7838 shows as
            // GW-7838.
            Assert.Equal("GW-7838", Ui.TabText(m, 0));
            Assert.Equal("2.05", Ui.Get<TextBox>(m, "txt_FwVer").Text);
            Ui.Close(m);
        }

        [Fact]
        public void Connect_where_nothing_listens_shows_the_error_and_startup_stays()
        {
            // Binding to port 0 lets the system pick a free port, and stopping the listener
            // straight away leaves a port number with nothing listening on it.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            Startup s = new Startup();
            s.Show();
            Ui.Get<RadioButton>(s, "rdo_Ethernet").Checked = true;
            Ui.Get<TextBox>(s, "txt_IP").Text = "127.0.0.1";
            Ui.Get<TextBox>(s, "txt_Port").Text = port.ToString();
            // Connect yields null because no new Main window opens; exactly one message box is
            // expected, and the Startup window is still shown.
            Assert.Null(Ui.Connect(s));
            Assert.Single(Ui.Messages);
            Assert.StartsWith("Connect module", Ui.Messages[0]);
            Assert.True(s.Visible);
            s.Hide();
        }

        [Fact]
        public void Com_port_connect_speaks_modbus_rtu()
        {
            string pty = Path.Combine(Path.GetTempPath(), "mbus-test-" + Guid.NewGuid().ToString("N"));
            string gateway = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Gateway.exe");
            Process socat = Process.Start(new ProcessStartInfo("socat",
                "pty,raw,echo=0,link=" + pty + " \"exec:mono " + gateway + " 7828 --rtu\"") { UseShellExecute = false });
            try
            {
                // Waits for socat to create the link, polling every 50 ms up to 100 times, about 5
                // seconds; if the link never appears the test goes on and fails later.
                for (int i = 0; i < 100 && !File.Exists(pty); i++)
                {
                    Thread.Sleep(50);
                }
                Startup s = new Startup();
                s.Show();
                Ui.Get<ComboBox>(s, "cmb_COMPort").Text = pty;
                Main m = Ui.Connect(s);
                Assert.Empty(Ui.Messages);
                Assert.Equal("GW-7828", Ui.TabText(m, 0));
                Assert.Equal("2.05", Ui.Get<TextBox>(m, "txt_FwVer").Text);
                // Ui.Close only hides the window, so the serial port is closed here explicitly,
                // before socat is killed in the finally block.
                m.COMPort.Close();
                Ui.Close(m);
            }
            finally
            {
                socat.Kill();
            }
        }

        [Fact]
        public void Slot_table_shows_user_slots_and_user_defined()
        {
            // Each Handle call takes a request frame and its length, 11 bytes here, so the slots
            // are already stored when Main reads them on connect.
            Gateway gw = new Gateway(0x7828);
            // M-Bus slot B: 2400,7,o,2; COM slot F: 9600,8,n,1
            gw.Handle(new byte[] { 1, 0x24, 0, 0x12, 0, 2, 4, 0x10, 0x01, 0x80, 0x0E }, 11);
            gw.Handle(new byte[] { 1, 0x24, 0, 0x2A, 0, 2, 4, 0x10, 0x00, 0x60, 0x03 }, 11);
            Main m = Ui.Connect(Ui.Serve(gw));
            // In both arrays the hex letter of a slot is its index, so B is 11 and F is 15; a slot
            // with nothing stored shows User Defined.
            TextBox[] mbus = Ui.Get<TextBox[]>(m, "txt_MBus_Baud");
            TextBox[] com = Ui.Get<TextBox[]>(m, "txt_Com_Baud");
            Assert.Equal("User Defined", mbus[10].Text);
            Assert.Equal("2400,7,o,2", mbus[11].Text);
            // Set buttons are counted from the first user slot, so button 1 belongs to box 11, and
            // a stored slot offers Clr.
            Assert.Equal("Clr", Ui.Get<Button[]>(m, "btn_MBus_Set")[1].Text);
            Assert.Equal("User Defined", com[14].Text);
            Assert.Equal("9600,8,n,1", com[15].Text);
            Assert.Equal("300,8,n,1", com[0].Text);
            Ui.Close(m);
        }

        [Fact]
        public void Set_and_clear_a_user_slot()
        {
            int port = Ui.Serve(new Gateway(0x7838));
            Main m = Ui.Connect(port);
            TextBox[] mbus = Ui.Get<TextBox[]>(m, "txt_MBus_Baud");
            Button[] set = Ui.Get<Button[]>(m, "btn_MBus_Set");
            // A valid text makes the Set click store the slot and turn its button into Clr.
            mbus[10].Text = "1200,8,e,1";
            Ui.Raise(m, "btn_Uart_Set_Click", set[0]);
            Assert.Equal("Clr", set[0].Text);
            // Nine data bits are refused, so the button stays Set and nothing is stored.
            mbus[11].Text = "1200,9,e,1";
            Ui.Raise(m, "btn_Uart_Set_Click", set[1]);
            Assert.Equal("Set", set[1].Text);
            Ui.Close(m);

            // A fresh connection to the same gateway shows only the accepted slot.
            m = Ui.Connect(port);
            mbus = Ui.Get<TextBox[]>(m, "txt_MBus_Baud");
            set = Ui.Get<Button[]>(m, "btn_MBus_Set");
            Assert.Equal("1200,8,e,1", mbus[10].Text);
            Assert.Equal("User Defined", mbus[11].Text);
            // Clicking the button now labelled Clr clears slot 10, and the third connection proves
            // the clear reached the gateway.
            Ui.Raise(m, "btn_Uart_Set_Click", set[0]);
            Assert.Equal("User Defined", mbus[10].Text);
            Ui.Close(m);

            m = Ui.Connect(port);
            Assert.Equal("User Defined", Ui.Get<TextBox[]>(m, "txt_MBus_Baud")[10].Text);
            Ui.Close(m);
        }

        [Fact]
        public void Node_id_timeout_and_swap_are_written_and_read_back()
        {
            int port = Ui.Serve(new Gateway(0x7828));
            Main m = Ui.Connect(port);
            // The node ID box takes hex; 0A is read back as A, without the leading zero.
            Ui.Get<TextBox>(m, "txt_Modbus_NodeID").Text = "0A";
            Ui.Get<TextBox>(m, "txt_Mbus_Timeout").Text = "30";
            Ui.Get<CheckBox>(m, "chk_Modbus_Swap").Checked = true;
            Ui.Raise(m, "btn_Modbus_NodeID_Click");
            Assert.StartsWith("Modbus ID: Change modbus ID OK", Ui.Messages.Last());
            Ui.Close(m);

            m = Ui.Connect(port);
            Assert.Equal("A", Ui.Get<TextBox>(m, "txt_Modbus_NodeID").Text);
            Assert.Equal("30", Ui.Get<TextBox>(m, "txt_Mbus_Timeout").Text);
            Assert.True(Ui.Get<CheckBox>(m, "chk_Modbus_Swap").Checked);
            Ui.Close(m);
        }

        [Fact]
        public void Boxes_keep_their_limits_on_leave()
        {
            Main m = Ui.Connect(Ui.Serve(new Gateway(0x7828)));
            TextBox node = Ui.Get<TextBox>(m, "txt_Modbus_NodeID");
            TextBox timeout = Ui.Get<TextBox>(m, "txt_Mbus_Timeout");
            // Leave clamps the node ID to at most FF (1FF is 511) and fills an empty box with 1;
            // the timeout is held to at most 250, and an empty box becomes 0.
            node.Text = "1FF";
            Ui.Raise(m, "txt_Modbus_NodeID_Leave");
            Assert.Equal("FF", node.Text);
            node.Text = "";
            Ui.Raise(m, "txt_Modbus_NodeID_Leave");
            Assert.Equal("1", node.Text);
            timeout.Text = "300";
            Ui.Raise(m, "txt_Mbus_Timeout_Leave");
            Assert.Equal("250", timeout.Text);
            timeout.Text = "";
            Ui.Raise(m, "txt_Mbus_Timeout_Leave");
            Assert.Equal("0", timeout.Text);
            Ui.Close(m);
        }

        private static TextBox[] NetworkBoxes(Main m)
        {
            // Flattens the four arrays into one list in this order: IP, mask, gateway, MAC. The
            // test's 18 values rely on that order and count.
            return new[] { "txt_ModbusTCP_IP", "txt_ModbusTCP_Mask", "txt_ModbusTCP_Gateway", "txt_ModbusTCP_MAC" }
                .SelectMany(f => Ui.Get<TextBox[]>(m, f)).ToArray();
        }

        [Fact]
        public void Network_settings_are_written_and_factory_mac_fetched()
        {
            int port = Ui.Serve(new Gateway(0x7838));
            Main m = Ui.Connect(port);
            string[] values = { "127", "0", "0", "2", "255", "0", "0", "0", "127", "0", "0", "1", "0A", "0B", "0C", "0D", "0E", "0F" };
            TextBox[] boxes = NetworkBoxes(m);
            for (int i = 0; i < boxes.Length; i++)
            {
                boxes[i].Text = values[i];
            }
            Ui.Raise(m, "btn_IPConfig_Click");
            // An octet of 256 makes the second click fail with an Enter IP message, and the
            // reconnect below shows the first click's values unchanged.
            boxes[0].Text = "256";
            Ui.Raise(m, "btn_IPConfig_Click");
            Assert.StartsWith("IP configure: Enter IP", Ui.Messages.Last());
            Ui.Close(m);

            m = Ui.Connect(port);
            Assert.Equal(values, NetworkBoxes(m).Select(b => b.Text));
            Ui.Raise(m, "btn_DefaultMAC_Click");
            // The factory MAC ends in 78 38, the same digits as the module type 0x7838.
            Assert.Equal("02 00 00 00 78 38", string.Join(" ", Ui.Get<TextBox[]>(m, "txt_ModbusTCP_MAC").Select(b => b.Text)));
            Ui.Close(m);
        }

        [Fact]
        public void Meters_stored_in_the_module_are_listed()
        {
            Gateway gw = new Gateway(0x7838);
            // Four frames preset the stored meters. In the three with a payload, the sixth byte is
            // half the seventh, and the seventh is the payload length, so 7 + 30 = 37, 7 + 12 = 19
            // and 7 + 14 = 21 bytes are handled.
            gw.Handle(new byte[] { 1, 0x27, 0, 0, 0, 2, 4, 3, 0, 0, 60 }, 11);
            byte[] variable = { 0x21, 0x06, 0x01, 0x12, 0x34, 0x56, 0x78, 0x07, 0x0D, 0x04, 0x13, 0x84, 0x10, 0x13, 0x02, 0xFD,
                0x17, 0x01, 0x7C, 0x02, 0x41, 0x42, 0x02, 0x04, 0x05, 0x04, 0x13, 0x84, 0x10, 0x13 };
            byte[] fix = { 0x81, 0x04, 0xFF, 0x87, 0x65, 0x43, 0x21, 0x0A, 0x02, 0x85, 0xAC, 0x00 };
            byte[] cn = { 0x02, 0x09, 0x10, 0x77, 0x66, 0x55, 0x44, 0x33, 0x22, 0x11, 0x2C, 0x2C, 0x3D, 0x00 };
            gw.Handle(new byte[] { 1, 0x27, 0, 1, 0, 15, 30 }.Concat(variable).ToArray(), 37);
            gw.Handle(new byte[] { 1, 0x27, 0, 2, 0, 6, 12 }.Concat(fix).ToArray(), 19);
            gw.Handle(new byte[] { 1, 0x27, 0, 3, 0, 7, 14 }.Concat(cn).ToArray(), 21);
            Main m = Ui.Connect(Ui.Serve(gw));
            // The grid must match the rows in Ui.Added. Ui.Grid leaves column 7 out, so the 60
            // from the first frame is checked on its own.
            Assert.Equal(Ui.Added, Ui.Grid(m));
            Assert.Equal("60", m.datatable_Meter.Rows[0][7]);
            Ui.Close(m);
        }

        [Fact]
        public void Module_type_7590_has_the_module_tab_alone()
        {
            Main m = Ui.Connect(Ui.Serve(new Gateway(0x7590)));
            // Type 0x7590 gets one tab only, titled I-7590; COM box 10 shows User Defined while
            // COM button 5 reads Set.
            Assert.Equal(1, Ui.Get<TabControl>(m, "Devicetab").TabCount);
            Assert.Equal("I-7590", Ui.TabText(m, 0));
            Assert.Equal("User Defined", Ui.Get<TextBox[]>(m, "txt_Com_Baud")[10].Text);
            Assert.Equal("Set", Ui.Get<Button[]>(m, "btn_Com_Set")[5].Text);
            Ui.Close(m);
        }
    }
}
