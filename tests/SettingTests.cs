/*
 * Checks two methods of Setting. GetUARTParameter turns slot text into four register bytes and
 * reports whether it accepted the text, and GetDisplayValue turns those bytes back into text.
 */
using Xunit;

namespace MBus_Utility.Tests
{
    // Slot text to UART registers and back (Setting, used by the slot tables)
    public class SettingTests
    {
        [Fact]
        public void Slot_text_turns_into_registers_and_back()
        {
            Setting setting = new Setting();
            byte fdr = 0, dlm = 0, dll = 0, lcr = 0;
            Assert.True(setting.GetUARTParameter("1200,8,e,1".Split(','), ref fdr, ref dlm, ref dll, ref lcr));
            Assert.Equal(new byte[] { 0x10, 0x03, 0x00, 0x1B }, new[] { fdr, dlm, dll, lcr });

            // GetDisplayValue takes the array by ref and may replace it. Its items, joined with
            // commas, must equal the input, so parity written as 1 or 0 also comes back as typed.
            foreach (string text in new[] { "1200,8,e,1", "9600,7,o,2", "115200,5,n,1", "300,6,1,2", "57600,8,0,1" })
            {
                Assert.True(setting.GetUARTParameter(text.Split(','), ref fdr, ref dlm, ref dll, ref lcr));
                string[] temp = new string[1];
                setting.GetDisplayValue(ref temp, fdr, dlm, dll, lcr);
                Assert.Equal(text, string.Join(",", temp));
            }
        }

        [Fact]
        public void Bad_slot_text_is_refused()
        {
            Setting setting = new Setting();
            // Refused text shows a message box, which the timer answers; clearing Messages for
            // each text lets Single count that text's message alone.
            Ui.AnswerMessageBoxes();
            foreach (string text in new[] { "User Defined", "9600,9,n,1", "9600,8,x,1", "9600,8,n,3", ",8,n,1", "0,8,n,1" })
            {
                byte fdr = 0, dlm = 0, dll = 0, lcr = 0;
                Ui.Messages.Clear();
                Assert.False(setting.GetUARTParameter(text.Split(','), ref fdr, ref dlm, ref dll, ref lcr));
                Assert.Single(Ui.Messages);
            }
        }
    }
}
