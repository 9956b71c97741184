/*
 * Checks the meter table end to end. Most tests open Main against a Gateway of type 0x7838 through
 * the Ui helpers and press its buttons. The block and export tests work on a bare
 * _mbus_meter_gateway with no window. Covered are: adding meters from hex replies (including a
 * data block that joins an earlier meter), refusing bad replies, deleting one or all meters,
 * saving and reading back on a new connection, and an XML round trip that must reproduce each
 * 128-byte record.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using MBus_Utility.Stubs;
using Xunit;

namespace MBus_Utility.Tests
{
    // Meter table: add from a reply, delete, save, export and import
    public class MeterTableTests
    {
        /// <summary>
        /// Four replies give three meters: the Block reply with subcode 02 joins the first meter
        /// rather than making its own record, as the single eepdata record in
        /// A_block_joining_a_meter_writes_the_whole_record shows.
        /// </summary>
        private static Main WithThreeMeters(int port)
        {
            Main m = Ui.Connect(port);
            Ui.AddMeter(m, 0, "01", Ui.Variable);
            Ui.AddMeter(m, 1, "", Ui.Fixed);
            Ui.AddMeter(m, 2, "", Ui.Cn);
            Ui.AddMeter(m, 0, "02", Ui.Block);
            return m;
        }

        [Fact]
        public void Meters_are_added_from_their_replies()
        {
            Main m = WithThreeMeters(Ui.Serve(new Gateway(0x7838)));
            // A null MeterForm shows that each add closed its form. Form_Meter calls Close only
            // after _add_meter_from_mbusdata returns without throwing.
            Assert.Null(m.MeterForm);
            Assert.Equal(Ui.Added, Ui.Grid(m));
            Ui.Close(m);
        }

        [Fact]
        public void A_block_joining_a_meter_writes_the_whole_record()
        {
            _mbus_meter_gateway gw = new _mbus_meter_gateway();
            gw._add_meter_from_mbusdata(meter_protocol.eu, 0x01, Ui.Bytes(Ui.Variable));
            gw._add_meter_from_mbusdata(meter_protocol.eu, 0x02, Ui.Bytes(Ui.Block));
            Assert.Single(gw.eepdata);
            Assert.Equal("21 06 01 12 34 56 78 07 0D 04 13 84 10 13 02 FD 17 01 7C 02 41 42 02 04 05 04 13 84 10 13 00",
                Ui.Hex(gw.eepdata[0].eep_block, 31));
            // Rebuilding the record from the decoded block must return true and give the same 31
            // bytes that were written when the block joined.
            Assert.True(gw._meter_block_to_eep());
            Assert.Equal("21 06 01 12 34 56 78 07 0D 04 13 84 10 13 02 FD 17 01 7C 02 41 42 02 04 05 04 13 84 10 13 00",
                Ui.Hex(gw.eepdata[0].eep_block, 31));
        }

        [Fact]
        public void Bad_replies_are_refused_and_add_nothing()
        {
            Main m = Ui.Connect(Ui.Serve(new Gateway(0x7838)));
            // "68 1" has an odd digit count and "68 G1" a non-hex digit, so both fail in
            // Form_Meter before the table is touched. The empty reply and the short ones reach
            // _add_meter_from_mbusdata, and the message proves they were refused with an
            // exception.
            foreach (string reply in new[] { "", "68 1", "68 G1", "01 02 03", "68 27 27 68 08 01 72" })
            {
                Ui.AddMeter(m, 0, "", reply);
                Assert.Single(Ui.Messages);
                Assert.StartsWith("Add:", Ui.Messages[0]);
                // A refused reply leaves the form open, because btn_Add_Click returns before
                // Close.
                Assert.NotNull(m.MeterForm);
                m.MeterForm.Close();
            }
            Assert.Empty(m.GW_Parameter.dblock);
            Assert.Empty(m.datatable_Meter.Rows);
            Ui.Close(m);
        }

        [Fact]
        public void One_meter_is_deleted_and_delete_all_empties_the_table()
        {
            Main m = Ui.Connect(Ui.Serve(new Gateway(0x7838)));
            Ui.AddMeter(m, 0, "", Ui.Variable);
            Ui.AddMeter(m, 1, "", Ui.Fixed);
            Ui.AddMeter(m, 2, "", Ui.Cn);

            Ui.Raise(m, "btn_Delete_Click");
            Ui.Raise(m.DeleteForm, "btn_Delete_Click");          // nothing chosen: nothing happens
            Assert.NotNull(m.DeleteForm);
            m.DeleteForm.Close();                                // closed without a choice
            // Three meters remain, so closing the form without a choice deletes nothing.
            Assert.Equal(3, m.GW_Parameter.dblock.Count);

            Ui.Raise(m, "btn_Delete_Click");
            ListBox list = Ui.Get<ListBox>(m.DeleteForm, "lst_Meter");
            // Form_Delete numbers entries from 1, followed by four spaces and the meter id, so
            // list index 1 is the second meter, 87654321.
            Assert.Equal("2    87654321", list.Items[1]);
            list.SelectedIndex = 1;
            Ui.Raise(m.DeleteForm, "btn_Delete_Click");
            Assert.Null(m.DeleteForm);
            Assert.Equal(new[] { "12345678", "77665544332211" }, m.GW_Parameter.dblock.Select(d => d.s_meter_id));
            Assert.Equal(new[] { "1|12345678", "2|77665544332211" },
                Ui.Grid(m).Where(r => !r.StartsWith("|")).Select(r => string.Join("|", r.Split('|').Take(2))));
            Assert.Equal(2, m.GW_Parameter.eepdata.Count);
            // Byte 0 of a record masked with 0x83 gives its protocol: 0x02 & 0x83 = 0x02,
            // CJ/T-188. So the third meter's record moved up to index 1.
            Assert.Equal(0x02, m.GW_Parameter.eepdata[1].eep_block[0]);

            Ui.Raise(m, "btn_DeleteAll_Click");
            Assert.Empty(m.datatable_Meter.Rows);
            Assert.Empty(m.GW_Parameter.dblock);
            Ui.Close(m);
        }

        [Fact]
        public void Saved_meters_are_listed_after_connecting_again()
        {
            // The same port is used again below. The Gateway object keeps its records in memory
            // across connections, so the second Connect reads back what Save wrote.
            int port = Ui.Serve(new Gateway(0x7838));
            Main m = WithThreeMeters(port);
            Ui.Raise(m, "btn_Save_Click");
            Assert.StartsWith("Save: Save meter data OK", Ui.Messages.Last());
            Ui.Close(m);

            m = Ui.Connect(port);
            Assert.Equal(Ui.Added, Ui.Grid(m));
            Ui.Close(m);

            // A block joining a meter without subcode, after manufacturer data; a record longer
            // than 64 bytes with a subcode
            port = Ui.Serve(new Gateway(0x7838));
            m = Ui.Connect(port);
            Ui.AddMeter(m, 0, "", Ui.Manufacturer);
            Ui.AddMeter(m, 0, "02", Ui.Block);
            // A record longer than 64 bytes comes back in two reads. The Gateway returns bytes
            // 0-63 for a 0x20-register read and the bytes from 64 on for any shorter one.
            Ui.AddMeter(m, 0, "01", Ui.Long);
            string[] added = Ui.Grid(m);
            Ui.Raise(m, "btn_Save_Click");
            Ui.Close(m);

            m = Ui.Connect(port);
            // Comparing with the grid captured before Save checks that both layouts survive the
            // write and the reread.
            Assert.Equal(added, Ui.Grid(m));
            Ui.Close(m);
        }

        [Fact]
        public void Exported_table_imports_as_the_same_records()
        {
            _mbus_meter_gateway gw = new _mbus_meter_gateway();
            gw.polling_time = 30;
            gw._add_meter_from_mbusdata(meter_protocol.eu, 0x0A, Ui.Bytes(Ui.Variable));
            gw._add_meter_from_mbusdata(meter_protocol.eu, 0x01, Ui.Bytes(Ui.Block));
            gw._add_meter_from_mbusdata(meter_protocol.eu_fix, 0xFF, Ui.Bytes(Ui.Fixed));
            gw._add_meter_from_mbusdata(meter_protocol.cn, 0xFF, Ui.Bytes(Ui.Cn));
            _mbus_meter_gateway imported = ExportAndImport(gw);
            // The polling time set before export comes back after import.
            Assert.Equal(30, imported.polling_time);
            Assert.Equal(gw.dblock.Select(d => d.s_meter_id), imported.dblock.Select(d => d.s_meter_id));
            // Subcode 0x0A of the first reply and 0x01 of the joined block both survive, in that
            // order.
            Assert.Equal(new[] { 0x0A, 0x01 }, imported.dblock[0].eu_variable.Select(v => (int)v.subcode));
            // There are three records for four replies because the block joined the first meter.
            // Each record is compared over its full 128 bytes.
            for (int i = 0; i < 3; i++)
            {
                Assert.Equal(Ui.Hex(gw.eepdata[i].eep_block, 128), Ui.Hex(imported.eepdata[i].eep_block, 128));
            }

            // A meter without subcode, with manufacturer data, that a block joins
            gw = new _mbus_meter_gateway();
            gw._add_meter_from_mbusdata(meter_protocol.eu, 0xFF, Ui.Bytes(Ui.Manufacturer));
            gw._add_meter_from_mbusdata(meter_protocol.eu, 0x02, Ui.Bytes(Ui.Block));
            imported = ExportAndImport(gw);
            Assert.Equal(Ui.Hex(gw.eepdata[0].eep_block, 128), Ui.Hex(imported.eepdata[0].eep_block, 128));
            Assert.Equal(2, imported.dblock[0].eu_variable.Count);
            // Rebuilding the original's record after the import still matches the imported one.
            Assert.True(gw._meter_block_to_eep());
            Assert.Equal(Ui.Hex(gw.eepdata[0].eep_block, 128), Ui.Hex(imported.eepdata[0].eep_block, 128));
        }

        private static _mbus_meter_gateway ExportAndImport(_mbus_meter_gateway gw)
        {
            // GetTempFileName creates an empty file, and the export then writes into it.
            string file = Path.GetTempFileName();
            Ui.AnswerMessageBoxes();
            Main.CDataTableToXml(gw._meter_block_to_datatable(), file);
            _mbus_meter_gateway imported = new _mbus_meter_gateway();
            imported._datatable_to_eep(Main.CXmlFileToDataTable(file));
            File.Delete(file);
            return imported;
        }
    }
}
