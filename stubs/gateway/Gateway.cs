// Stand-in for the M-Bus-to-Modbus gateway module, a device these machines lack. It is not the
// module's firmware: it answers the requests that src/Main.cs sends from what it holds in memory,
// so that the program's own code runs on it.
// Usage: mono Gateway.exe 7838|7828|7590 --tcp PORT    Modbus TCP on 127.0.0.1:PORT
//        mono Gateway.exe 7838|7828|7590 --rtu         Modbus RTU on standard input and output
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace MBus_Utility.Stubs
{
    public class Gateway
    {
        public int Type;                                               // 0x7590, 0x7828 or 0x7838
        private byte[] Firmware = { 0x02, 0x05 };                      // firmware major, minor
        private byte[][] Slots = new byte[12][];                       // M-Bus slots A-F, then COM slots A-F
        private byte[] Header = { 0xFF, 0xFF, 0xFF, 0xFF };            // meter count, 0, polling time
        private byte[] Parameter = { 0x01, 0xFF, 0x00, 0x00 };         // node ID, timeout, swap, reserved
        private byte[] Network = new byte[18];                         // IP, mask, gateway, MAC
        private byte[] FactoryMAC = { 0x02, 0x00, 0x00, 0x00, 0x78, 0x38 };
        private byte[][] Meters = new byte[256][];                     // meter records by index

        public Gateway(int type)
        {
            Type = type;
            for (int i = 0; i < Slots.Length; i++)
            {
                Slots[i] = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF };
            }
            for (int i = 0; i < Meters.Length; i++)
            {
                Meters[i] = new byte[128];
            }
            Array.Copy(FactoryMAC, 0, Network, 12, 6);
        }

        // Answer one request (ID, function, address, length, [count, data]); null means no reply
        public byte[] Handle(byte[] req, int len)
        {
            if (len < 6 || req[0] != 0x01)
            {
                return null;
            }
            int addr = (req[2] << 8) | req[3];
            int words = (req[4] << 8) | req[5];
            byte[] data = null;
            if (req[1] == 0x24 || req[1] == 0x27)
            {
                if (len < 7 || len != 7 + req[6] || req[6] != words * 2)
                {
                    return null;
                }
                data = new byte[req[6]];
                Array.Copy(req, 7, data, 0, data.Length);
            }
            else if (len != 6)
            {
                return null;
            }

            int slot = Slot(addr, words);
            switch (req[1])
            {
                case 0x18:
                    if (addr == 0 && words == 3)
                    {
                        return Reply(req, new byte[] { (byte)(Type >> 8), (byte)Type, 0, 0, Firmware[0], Firmware[1] });
                    }
                    if (slot >= 0)
                    {
                        return Reply(req, Slots[slot]);
                    }
                    break;
                case 0x24:
                    if (slot >= 0)
                    {
                        Slots[slot] = data;
                        return Echo(req);
                    }
                    break;
                case 0x25:
                    if (addr == 0 && words == 2)
                    {
                        int size = Type == 0x7838 ? 26 : Type == 0x7828 ? 8 : 4;
                        byte[] all = new byte[26];
                        Header.CopyTo(all, 0);
                        Parameter.CopyTo(all, 4);
                        Network.CopyTo(all, 8);
                        byte[] part = new byte[size];
                        Array.Copy(all, part, size);
                        return Reply(req, part);
                    }
                    if (addr == 3 && words == 2)
                    {
                        return Reply(req, FactoryMAC);
                    }
                    break;
                case 0x26:
                    // 0x20 registers read bytes 0-63 of the record, any other length the bytes from 64 on
                    if (addr < Meters.Length && words > 0 && words <= 0x20)
                    {
                        byte[] part = new byte[words * 2];
                        Array.Copy(Meters[addr], words == 0x20 ? 0 : 64, part, 0, part.Length);
                        return Reply(req, part);
                    }
                    break;
                case 0x27:
                    if (addr == 0 && words == 2)
                    {
                        Header = data;
                    }
                    else if (addr == 0xC8 && words == 2)
                    {
                        Parameter = data;
                    }
                    else if (addr == 0xCA && words == 9)
                    {
                        Network = data;
                    }
                    else if (addr >= 1 && addr <= Meters.Length && data.Length <= 128)
                    {
                        Meters[addr - 1] = new byte[128];
                        data.CopyTo(Meters[addr - 1], 0);
                    }
                    else
                    {
                        break;
                    }
                    return Echo(req);
            }
            return null;
        }

        // Slot index of a slot address: M-Bus 0x10 + 2k, COM 0x20 + 2k (COM only where the type has it)
        private int Slot(int addr, int words)
        {
            int k = (addr & 0x0F) / 2;
            if (words != 2 || (addr & 1) != 0 || k > 5)
            {
                return -1;
            }
            if ((addr & 0xF0) == 0x10)
            {
                return k;
            }
            if ((addr & 0xF0) == 0x20 && Type != 0x7838)
            {
                return 6 + k;
            }
            return -1;
        }

        private static byte[] Reply(byte[] req, byte[] data)
        {
            byte[] rep = new byte[3 + data.Length];
            rep[0] = req[0];
            rep[1] = req[1];
            rep[2] = (byte)data.Length;
            data.CopyTo(rep, 3);
            return rep;
        }

        private static byte[] Echo(byte[] req)
        {
            byte[] rep = new byte[6];
            Array.Copy(req, rep, 6);
            return rep;
        }

        // Modbus RTU CRC-16, polynomial 0xA001, preset 0xFFFF
        public static ushort Crc16(byte[] data, int len)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < len; i++)
            {
                crc ^= data[i];
                for (int b = 0; b < 8; b++)
                {
                    crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1);
                }
            }
            return crc;
        }

        // Modbus TCP: each request has the 6-byte header in front, and so has each reply
        public TcpListener ServeTcp(int port)
        {
            // Listens on the loopback address only, so unlike a module on a network it accepts
            // connections from this machine alone.
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client;
                    try { client = listener.AcceptTcpClient(); }
                    catch (Exception) { return; }
                    new Thread(() => ServeClient(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        private void ServeClient(TcpClient client)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                byte[] head = new byte[6];
                try
                {
                    while (ReadTo(stream, head, 0, 6))
                    {
                        byte[] req = new byte[(head[4] << 8) | head[5]];
                        if (!ReadTo(stream, req, 0, req.Length))
                        {
                            return;
                        }
                        byte[] rep;
                        lock (this)
                        {
                            rep = Handle(req, req.Length);
                        }
                        if (rep != null)
                        {
                            byte[] frame = new byte[6 + rep.Length];
                            Array.Copy(head, frame, 4);
                            frame[4] = (byte)(rep.Length >> 8);
                            frame[5] = (byte)rep.Length;
                            rep.CopyTo(frame, 6);
                            stream.Write(frame, 0, frame.Length);
                        }
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        // Modbus RTU: the frame length follows from the function code; the CRC comes low byte first
        public void ServeRtu(Stream input, Stream output)
        {
            byte[] req = new byte[300];
            // Frames are found by reading two bytes and sizing the rest from the function code.
            // Modbus RTU instead ends a frame with a silence of 3.5 character times. Here a lost
            // or stray byte shifts every later frame.
            while (ReadTo(input, req, 0, 2))
            {
                int len;
                if (req[1] == 0x18 || req[1] == 0x25 || req[1] == 0x26)
                {
                    len = 6;
                }
                else if (req[1] == 0x24 || req[1] == 0x27)
                {
                    if (!ReadTo(input, req, 2, 7))
                    {
                        return;
                    }
                    len = 7 + req[6];
                }
                else
                {
                    continue;                                          // unknown request: no reply
                }
                if (!ReadTo(input, req, len == 6 ? 2 : 7, len + 2))
                {
                    return;
                }
                ushort crc = Crc16(req, len);
                if (req[len] != (byte)crc || req[len + 1] != (byte)(crc >> 8))
                {
                    continue;                                          // bad CRC: no reply
                }
                byte[] rep = Handle(req, len);
                if (rep != null)
                {
                    byte[] frame = new byte[rep.Length + 2];
                    rep.CopyTo(frame, 0);
                    crc = Crc16(rep, rep.Length);
                    frame[rep.Length] = (byte)crc;
                    frame[rep.Length + 1] = (byte)(crc >> 8);
                    output.Write(frame, 0, frame.Length);
                    output.Flush();
                }
            }
        }

        // Read bytes from..to-1 of buf
        private static bool ReadTo(Stream stream, byte[] buf, int from, int to)
        {
            for (int got = from; got < to; )
            {
                int n = stream.Read(buf, got, to - got);
                if (n <= 0)
                {
                    return false;
                }
                got += n;
            }
            return true;
        }

        public static void Main(string[] args)
        {
            if (args.Length < 2 || (args[1] == "--tcp" && args.Length < 3))
            {
                Console.Error.WriteLine("usage: Gateway.exe 7838|7828|7590 --tcp PORT | --rtu");
                Environment.Exit(2);
            }
            Gateway gw = new Gateway(Convert.ToInt32(args[0], 16));
            if (args[1] == "--rtu")
            {
                // Standard input and output take the place of a serial line, so baud rate, parity
                // and timing play no part.
                gw.ServeRtu(Console.OpenStandardInput(), Console.OpenStandardOutput());
                return;
            }
            gw.ServeTcp(Convert.ToInt32(args[2]));
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
