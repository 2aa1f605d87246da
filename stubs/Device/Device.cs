// Stand-in for the Blue Sleuth / CQ-206 device, for running and testing EVRAFEN without one.
// Usage: mono Device.exe <port> <version> <productId>. It answers the commands of Product over a
// pseudo-terminal in the framing of SerialProduct, and prints one line for each command it answers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace EVRAFEN
{
    /// <summary>
    /// Blue Sleuth / CQ-206 device stand-in
    /// </summary>
    static class Device
    {
        private const Byte DC1 = 0x11;
        private const Byte DC2 = 0x12;
        private const Byte DC3 = 0x13;
        private const Byte DC4 = 0x14;

        private static FileStream writeStream;

        static int Main(string[] args)
        {
            string version = args[1];
            UInt16 productId = UInt16.Parse(args[2]);
            FileStream readStream = new FileStream(args[0], FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            writeStream = new FileStream(args[0], FileMode.Open, FileAccess.Write, FileShare.ReadWrite);
            Console.WriteLine("ready");

            List<Byte> packet = null;
            bool dc1Found = false;
            int b;
            while ((b = ReadByte(readStream)) >= 0)
            {
                if (dc1Found)
                {
                    dc1Found = false;
                    if (b == DC2)
                    {
                        packet = new List<Byte>();
                    }
                    else if (b == DC4 && packet != null)
                    {
                        packet.Add(DC1);
                    }
                    else if (b == DC3 && packet != null)
                    {
                        Answer(packet.ToArray(), version, productId);
                        packet = null;
                    }
                    else
                    {
                        packet = null;
                    }
                }
                else if (b == DC1)
                {
                    dc1Found = true;
                }
                else if (packet != null)
                {
                    packet.Add((Byte)b);
                }
            }
            return 0;
        }

        /// <summary>
        /// Read one byte; -1 once the port is closed
        /// </summary>
        private static int ReadByte(FileStream stream)
        {
            try
            {
                return stream.ReadByte();
            }
            catch (IOException)
            {
                return -1;
            }
        }

        /// <summary>
        /// XOR of all the bytes
        /// </summary>
        private static Byte Xor(IEnumerable<Byte> bytes)
        {
            Byte sum = 0;
            foreach (Byte b in bytes)
            {
                sum ^= b;
            }
            return sum;
        }

        /// <summary>
        /// Answer a packet whose last byte is its checksum, and print what it held
        /// </summary>
        private static void Answer(Byte[] packet, string version, UInt16 productId)
        {
            if (packet.Length < 2 || Xor(packet) != 0)
            {
                Console.WriteLine("bad checksum");
                return;
            }

            Byte[] payload = new Byte[0];
            switch (packet[0])
            {
                case 0x01:
                    Console.WriteLine("GET_VERSION");
                    payload = Encoding.ASCII.GetBytes(version);
                    break;
                case 0x72:
                    Console.WriteLine("GET_PRODUCT_ID");
                    payload = BitConverter.GetBytes(productId);
                    break;
                case 0xF1:
                    StringBuilder line = new StringBuilder("WRITE_FLASH_CODE 0x" + BitConverter.ToUInt32(packet, 1).ToString("X8") + ":");
                    for (int i = 0; i < BitConverter.ToUInt16(packet, 5); i++)
                    {
                        line.Append(" " + BitConverter.ToUInt32(packet, 7 + 4 * i).ToString("X8"));
                    }
                    Console.WriteLine(line);
                    break;
                case 0xF2:
                    Console.WriteLine("SET_PROGRAM_START 0x" + BitConverter.ToUInt32(packet, 1).ToString("X8"));
                    break;
                default:
                    return;
            }

            List<Byte> answer = new List<Byte>();
            answer.Add(packet[0]);
            answer.AddRange(payload);
            answer.Add(0x00);
            answer.Add(Xor(answer));

            List<Byte> frame = new List<Byte> { DC1, DC2 };
            foreach (Byte b in answer)
            {
                frame.Add(b);
                if (b == DC1)
                {
                    frame.Add(DC4);
                }
            }
            frame.Add(DC1);
            frame.Add(DC3);
            writeStream.Write(frame.ToArray(), 0, frame.Count);
            writeStream.Flush();
        }
    }
}
