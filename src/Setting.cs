using System;
using System.Windows.Forms;

namespace MBus_Utility
{
    // Setting window: converts a slot text "baud,data bits,parity,stop bits" to the module's UART
    // registers and back. LCR is 16550-style; DLM:DLL is the divisor latch and FDR the fractional
    // divider (MULVAL in bits 7:4, DIVADDVAL in bits 3:0), so that
    // baud = PCLK / (16 x (256 x DLM + DLL) x (1 + DIVADDVAL / MULVAL)).
    public class Setting : Form
    {
        private const double PCLK = 14745600;        // Clock of the module's UART
        private const string Parity_Select = "oe10"; // LCR bits 5:4 = 0 odd, 1 even, 2 forced 1, 3 forced 0

        // Text to register values; false (after a message) when the text is no valid format
        public bool GetUARTParameter(string[] fields, ref byte FDR, ref byte DLM, ref byte DLL, ref byte LCR)
        {
            int baud = 0, databits = 0, stopbits = 0, parity = -1;
            double best = double.MaxValue;

            if (fields.Length == 4 && fields[2].Trim().Length == 1)
            {
                parity = (Parity_Select + "n").IndexOf(fields[2].Trim().ToLower());
            }
            if (parity >= 0 && int.TryParse(fields[0], out baud) && baud > 0 &&
                int.TryParse(fields[1], out databits) && databits >= 5 && databits <= 8 &&
                int.TryParse(fields[3], out stopbits) && stopbits >= 1 && stopbits <= 2)
            {
                // The divisor and fraction that give the rate nearest the one asked for
                for (int mul = 1; mul < 16; mul++)
                {
                    for (int div = 0; div < mul; div++)
                    {
                        double fraction = 1 + (double)div / mul;
                        int dl = (int)Math.Round(PCLK / (16.0 * baud * fraction));
                        if (dl < 1 || dl > 0xFFFF)
                        {
                            continue;
                        }
                        double error = Math.Abs(PCLK / (16 * dl * fraction) - baud);
                        if (error < best)
                        {
                            best = error;
                            FDR = (byte)((mul << 4) | div);
                            DLM = (byte)(dl >> 8);
                            DLL = (byte)(dl & 0xFF);
                        }
                    }
                }
            }
            if (best == double.MaxValue)
            {
                MessageBox.Show("Enter baud rate,data bits(5-8),parity(n,e,o,1,0),stop bits(1 or 2), e.g. 1200,8,e,1", "Setting", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            LCR = (byte)(databits - 5);
            if (stopbits == 2)
            {
                LCR |= 0x04;
            }
            if (parity < 4)
            {
                LCR |= (byte)(0x08 | (parity << 4));
            }
            return true;
        }

        // Register values to the four strings baud, data bits, parity and stop bits
        public void GetDisplayValue(ref string[] fields, byte FDR, byte DLM, byte DLL, byte LCR)
        {
            double baud = PCLK / (16 * ((DLM << 8) | DLL) * (1 + (double)(FDR & 0x0F) / (FDR >> 4)));
            fields = new string[4];
            fields[0] = Math.Round(baud).ToString();
            fields[1] = ((LCR & 0x03) + 5).ToString();
            fields[2] = (LCR & 0x08) == 0 ? "n" : Parity_Select.Substring((LCR >> 4) & 0x03, 1);
            fields[3] = (LCR & 0x04) == 0 ? "1" : "2";
        }
    }
}
