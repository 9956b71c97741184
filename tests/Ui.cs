/*
 * Static helpers let tests act on the program's private form fields and event handlers through
 * reflection. Raise clears Messages and makes sure a timer is running that answers each message
 * box and records its text, so a modal box cannot block a test. Serve puts a Gateway on a
 * system-chosen TCP port. Connect fills in Startup, clicks Connect and finds the new Main by
 * comparing open forms before and after. Messages, the timer and the open forms are shared by all
 * tests, which is why parallel test runs are turned off.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Windows.Forms;
using MBus_Utility;
using MBus_Utility.Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MBus_Utility.Tests
{
    // Drives the program's windows as a user does, against the module's stand-in
    static class Ui
    {
        // Caption and text of every message box shown, each answered with Yes (or closed)
        public static readonly List<string> Messages = new List<string>();
        /// <summary>
        /// Created once by AnswerMessageBoxes and left running for the rest of the run.
        /// </summary>
        private static Timer Answerer;

        public static T Get<T>(object o, string field)
        {
            // Reads public or private instance fields. A wrong name makes GetField return null and
            // the call throw, and a wrong T fails the cast.
            return (T)o.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(o);
        }

        // Runs a private event handler of a form, as its control's event would
        public static void Raise(object form, string handler, object sender = null)
        {
            // Messages is cleared first, so a test sees only the boxes this handler showed.
            Messages.Clear();
            AnswerMessageBoxes();
            // The handler is called with the sender and empty EventArgs; an exception it throws
            // arrives wrapped in TargetInvocationException.
            form.GetType().GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(form, new object[] { sender, EventArgs.Empty });
        }

        public static void AnswerMessageBoxes()
        {
            if (Answerer != null)
            {
                return;
            }
            // A Windows Forms timer ticks on the UI thread, and a modal box keeps pumping
            // messages, so ticks arrive while the box waits.
            Answerer = new Timer { Interval = 50 };
            Answerer.Tick += (s, e) =>
            {
                // Boxes are found by type name among the open forms; the list is copied first
                // because answering them alters OpenForms.
                foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
                {
                    // Every private string field of the box is joined with spaces, and the message
                    // text is read from these fields.
                    string text = string.Join(" ", f.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
                        .Where(x => x.FieldType == typeof(string)).Select(x => x.GetValue(f)));
                    Messages.Add(f.Text + ": " + text);
                    f.DialogResult = DialogResult.Yes;
                }
            };
            Answerer.Start();
        }

        // A stand-in on a free TCP port of this machine
        public static int Serve(Gateway gw)
        {
            // Port 0 makes the system choose, and the listener's endpoint reports the port
            // actually used.
            return ((IPEndPoint)gw.ServeTcp(0).LocalEndpoint).Port;
        }

        // Startup, Ethernet, 127.0.0.1, the port, Connect: the Main window that opens
        public static Main Connect(int port)
        {
            Startup s = new Startup();
            s.Show();
            Get<RadioButton>(s, "rdo_Ethernet").Checked = true;
            Get<TextBox>(s, "txt_IP").Text = "127.0.0.1";
            Get<TextBox>(s, "txt_Port").Text = port.ToString();
            return Connect(s);
        }

        public static Main Connect(Startup s)
        {
            // Close only hides windows, so earlier Main windows stay in OpenForms. Subtracting
            // them leaves the new one, and SingleOrDefault gives null when none opened.
            Main[] before = Application.OpenForms.OfType<Main>().ToArray();
            Raise(s, "btn_Connect_Click");
            return Application.OpenForms.OfType<Main>().Except(before).SingleOrDefault();
        }

        public static void Close(Main m)
        {
            m.Hide();
        }

        public static string TabText(Main m, int i)
        {
            return Get<TabControl>(m, "Devicetab").TabPages[i].Text;
        }

        // The grid's rows as "Folder|Serial|SubCode|Medium|Unit|Description|Register"
        public static string[] Grid(Main m)
        {
            // Takes columns 0, 1, 3, 4, 6, 8 and 9 in that order, skipping 2, 5 and 7.
            return m.datatable_Meter.Rows.Cast<DataRow>()
                .Select(r => string.Join("|", new[] { 0, 1, 3, 4, 6, 8, 9 }.Select(i => r[i].ToString()))).ToArray();
        }

        // Typed into Form_Meter and added
        public static void AddMeter(Main m, int protocol, string subcode, string reply)
        {
            // The first click opens MeterForm on Main, and the second adds what was typed into it.
            Raise(m, "btn_Add_Click");
            Get<ComboBox>(m.MeterForm, "cmb_Protocol").SelectedIndex = protocol;
            Get<TextBox>(m.MeterForm, "txt_SubCode").Text = subcode;
            Get<TextBox>(m.MeterForm, "txt_Reply").Text = reply;
            Raise(m.MeterForm, "btn_Add_Click");
        }

        // Meter replies as typed into Form_Meter
        public const string Variable = "68 27 27 68 08 01 72 78 56 34 12 24 40 01 07 55 00 00 00 04 13 01 00 00 00 84 10 13 02 00 00 00 02 FD 17 00 00 01 7C 02 41 42 05 2E 16";
        public const string Fixed = "68 13 13 68 08 01 73 21 43 65 87 01 00 85 AC 10 00 00 00 20 00 00 00 2E 16";
        public const string Cn = "68 10 11 22 33 44 55 66 77 81 16 90 1F 00 00 34 12 00 2C 00 12 00 00 2C 00 30 12 14 12 26 20 00 00 F8 16";
        public const string Block = "68 1C 1C 68 08 01 72 78 56 34 12 24 40 01 07 55 00 00 00 04 13 01 00 00 00 84 10 13 02 00 00 00 11 16";
        // Manufacturer data at the end; a first block of 28 records, 56 header bytes
        public const string Manufacturer = "68 19 19 68 08 01 72 78 56 34 12 24 40 01 07 55 00 00 00 04 13 01 00 00 00 1F 01 02 03 8D 16";
        /// <summary>
        /// Twenty-eight copies of a six-byte record make 168 bytes of records.
        /// </summary>
        public static readonly string Long = "68 B7 B7 68 08 01 72 44 33 22 11 24 40 01 07 55 00 00 00 "
            + string.Join(" ", Enumerable.Repeat("04 13 01 00 00 00", 28)) + " 86 16";

        // The grid after adding them, the last joining the first meter as its block 02
        public static readonly string[] Added = {
            "1|12345678|01|7. Water||Variable|6",
            "||||10⁻³ m³|Volume|0000",
            "||||10⁻³ m³|Volume|0002",
            "|||||Error flags (binary)|0004",
            "|||||AB|0005",
            "||02||||4",
            "||||10⁻³ m³|Volume|0006",
            "||||10⁻³ m³|Volume|0008",
            "2|87654321|-|10.Gas Mode 2||Fixed|4",
            "||||kWh|Counter 1|000A",
            "||||m³|Counter 2|000C",
            "3|77665544332211|-|10H. Cold water|||9",
            "||||m³|Volume|000E",
            "||||m³|Volume on the settlement date|0010",
            "||||Time|Time Point|0012",
            "|||||Status|0016" };

        public static byte[] Bytes(string hex)
        {
            return hex.Split(' ').Select(h => Convert.ToByte(h, 16)).ToArray();
        }

        public static string Hex(byte[] b, int len)
        {
            // BitConverter joins bytes with dashes; swapping them for spaces gives the form Bytes
            // parses, so Bytes(Hex(b, n)) returns the first n bytes of b.
            return BitConverter.ToString(b, 0, len).Replace("-", " ");
        }
    }
}
