/*
 * Frames command packets for a serial device and matches each reply to the caller waiting for it.
 * Outgoing payloads are wrapped between DC1 DC2 and DC1 DC3, with every payload DC1 followed by
 * DC4. The DataReceived handler reverses this framing with a state machine and passes each
 * complete payload to a thread-pool worker. That worker signals every registered wait object whose
 * id equals the payload's first byte, then calls CommandHandler. Product's commands append an XOR
 * checksum, register a wait before sending so a fast reply cannot be dispatched too early, then
 * block in WaitForResponse.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO.Ports;
using System.Windows.Forms;
using System.Threading;

namespace EVRAFEN
{
    /// <summary>
    /// Base class for all serial products
    /// </summary>
    class SerialProduct
    {
        /// <summary>
        /// DC1 starts every control pair: DC1 DC2 opens a packet, DC1 DC3 closes it, and DC1 DC4
        /// stands for one literal DC1 byte.
        /// </summary>
        private const Byte DC1 = 0x11;
        private const Byte DC2 = 0x12;
        private const Byte DC3 = 0x13;
        private const Byte DC4 = 0x14;

        /// <summary>
        /// Largest decoded payload kept for one packet; reaching it while more payload arrives
        /// drops the whole packet.
        /// </summary>
        private const int PACKET_BUFFER_SIZE = 4096;

        /// <summary>
        /// Serial port.
        /// </summary>
        private SerialPort serialPort;

        /// <summary>
        /// Receive state lives in fields because one packet can be split across several
        /// DataReceived events; packetIP is true between the open and close markers, and
        /// packetDC1Found means the previous byte was a DC1 not yet consumed.
        /// </summary>
        private Byte[] packet;
        private int packetCount;
        private bool packetIP;
        private bool packetDC1Found;

	    /// <summary>
	    /// Guards waitObjects, which caller threads and thread-pool dispatch threads both touch.
	    /// </summary>
	    private Mutex waitMutex;

        public delegate void CommandHandlerDelegate(Byte[] packet);

        /// <summary>
        /// Invoked on a thread-pool thread after the wait objects are signalled, with the decoded
        /// payload including its id byte and checksum.
        /// </summary>
        public CommandHandlerDelegate CommandHandler;

	    /// <summary>
	    /// Create a SerialProduct
	    /// </summary>
	    public SerialProduct()
	    {
		    // Kept in a field so the same delegate instance can later be removed from the port's
		    // event.
		    receiveData = new SerialDataReceivedEventHandler(ReceiveData);

            packetCount = 0;
            packetIP = false;
            packetDC1Found = false;
            packet = new Byte[PACKET_BUFFER_SIZE];

            waitMutex = new Mutex(false);
            waitObjects = new List<WaitForObject>();
	    }

        ~SerialProduct()
        {
            if (serialPort != null)
            {
                serialPort.Close();
                serialPort.DataReceived -= receiveData;
                serialPort = null;
            }
        }

        /// <summary>
        /// Closes any open port, builds a new 8N1 port and clears the parse state so bytes from an
        /// earlier session cannot join a new packet; on failure it shows the error in a message box
        /// and returns false.
        /// </summary>
        public bool Open(string portName, int baudrate)
        {
            if ((serialPort != null) && serialPort.IsOpen)
            {
                serialPort.Close();
            }

            try
            {
                serialPort = new SerialPort(portName, baudrate, Parity.None, 8, StopBits.One);

                packetIP = false;
                packetDC1Found = false;
                packetCount = 0;
                serialPort.DataReceived += receiveData;
                serialPort.Open();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            return true;
        }

        public void Close()
        {
            if (serialPort != null)
            {
                serialPort.Close();
                serialPort.DataReceived -= receiveData;
                serialPort = null;
            }
        }

        public bool IsOpen()
        {
            bool retv=false;

            if (serialPort!=null)
            {
                retv = serialPort.IsOpen;
            }

            return retv;
        }

        private SerialDataReceivedEventHandler receiveData;

        /// <summary>
        /// Reads every byte now available and feeds it through the framing state machine. For
        /// example 11 12 05 11 14 11 13: 11 sets packetDC1Found, 12 opens a packet, 05 is stored,
        /// 11 14 stores a DC1, and 11 13 queues the two-byte payload {05, 11}.
        /// </summary>
        private void ReceiveData(object sender, SerialDataReceivedEventArgs e)
        {
            SerialPort serialPort = sender as SerialPort;
            int dataSize = serialPort.BytesToRead;
            byte[] data = new byte[dataSize];
            serialPort.Read(data, 0, dataSize);
            for (int i = 0; i < dataSize; i++)
            {
                if (packetIP)
                {// If packet in progress
                    if (packetDC1Found)
                    {
                        packetDC1Found = false;
                        switch (data[i])
                        {
                            case DC3:
                                // Copy the payload so the dispatch thread owns its own array while
                                // packet is reused for the next frame.
                                byte[] bytes = new byte[packetCount];
                                Array.Copy(packet, bytes, packetCount);

                                ThreadPool.QueueUserWorkItem(
                                        new WaitCallback(DispatchPacket), bytes);

                                packetIP = false;
                                packetCount = 0;
                                break;

                            case DC4:
                                // An escaped DC1 arriving at a full buffer drops the packet
                                // instead of writing past the end.
                                if (packetCount == PACKET_BUFFER_SIZE)
                                {
                                    packetIP = false;
                                    packetCount = 0;
                                    break;
                                }
                                packet[packetCount++] = DC1;
                                break;

                            // Any other byte after DC1 inside a packet, including DC2, abandons
                            // it; that byte is not examined again, so DC1 DC2 here does not open a
                            // new packet.
                            default:
                                packetIP = false;
                                packetCount = 0;
                                break;
                        }
                    }
                    else// If DC1 not found
                        if (data[i] == DC1)
                        {
                            packetDC1Found = true;
                        }
                        else
                        {
                            // On overflow the current byte is discarded and the receiver goes back
                            // to idle.
                            if (packetCount == PACKET_BUFFER_SIZE)
                            {
                                packetCount = 0;
                                packetIP = false;
                            }
                            else
                            {
                                packet[packetCount++] = data[i];
                            }
                        }
                }
                else// If packet not in progress
                {
                    // Outside a packet only DC1 DC2 matters; DC1 DC1 keeps waiting for the second
                    // marker and all other bytes are ignored.
                    if (packetDC1Found)
                    {
                        packetDC1Found = false;
                        switch (data[i])
                        {
                            case DC2:
                                packetIP = true;
                                packetCount = 0;
                                break;
                            case DC1:
                                packetDC1Found = true;
                                break;
                        }
                    }
                    else
                        if (data[i] == DC1)
                        {
                            packetDC1Found = true;
                        }
                }
            }
	    }

	    /// <summary>
	    /// One pending request: id is compared with a reply's first byte, and data receives a copy
	    /// of that reply before waitEvent is set.
	    /// </summary>
	    public class WaitForObject
	    {
		    public Byte id;
		    public EventWaitHandle waitEvent;
		    public Byte[] data;
	    }

	    List<WaitForObject> waitObjects;

	    /// <summary>
	    /// Runs on the thread pool; null or empty payloads are dropped. Each matching wait object
	    /// gets its own copy, so several waits on the same id all receive the reply.
	    /// </summary>
	    protected virtual void DispatchPacket(object threadcontext)
	    {
		    Byte[] data = threadcontext as Byte[];

		    if (data == null)
			    return;

		    if (data.Length == 0)
			    return;

		    waitMutex.WaitOne();

		    foreach (WaitForObject wfo in waitObjects)
		    {
			    if (wfo.id == data[0])
			    {
				    wfo.data = new Byte[data.Length];
				    data.CopyTo(wfo.data, 0);
				    // The event is manual-reset, so it stays signalled even if the waiter has not
				    // yet started waiting.
				    wfo.waitEvent.Set();
			    }
		    }

		    waitMutex.ReleaseMutex();

		    if (CommandHandler != null)
			    CommandHandler(data);
	    }

	    /// <summary>
        /// Send a packet through the serial port
        /// </summary>
        /// <param name="packet">Packet data to send</param>
        public void Send_Packet(Byte [] packet)
        {
            // Two header bytes and two tail bytes, plus one per payload byte and one extra per
            // DC1. For {05, 11, 14} that gives 4 + 3 + 1 = 8 bytes: 11 12 05 11 14 14 11 13; the
            // payload 14 needs no escape because it is only special after DC1.
            int length = 2 + 1 + 1;

            // determine how much extra space we need for control characters
            for (int i = 0; i < packet.Length; i++)
            {
                if (packet[i] == DC1)
                {
                    length++;
                }

                length++;
            }

            Byte[] bytes = new Byte[length];

            int j = 0;

            // write out the headers
            bytes[j++] = DC1;
            bytes[j++] = DC2;

            // write out the packet
            for (int i = 0; i < packet.Length; i++)
            {
                bytes[j++] = packet[i];

                if (packet[i] == DC1)
                {
                    bytes[j++] = DC4;
                }
            }

            // write out the tail
            bytes[j++] = DC1;
            bytes[j++] = DC3;

            // Needs a successful Open first, because serialPort is null before Open and after
            // Close.
            serialPort.Write(bytes, 0, bytes.Length);
        }

	    virtual public void ProductCommandHandler(Byte[] packet)
	    {
	    }

        /// <summary>
        /// Must be called before Send_Packet; a reply dispatched before registration finds no
        /// matching wait object.
        /// </summary>
        public WaitForObject SetWaitForEvent(Byte id)
	    {
		    WaitForObject wfo = new WaitForObject();
		    wfo.id = id;
		    wfo.waitEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
            wfo.data = null;

		    waitMutex.WaitOne();

			waitObjects.Add(wfo);

		    waitMutex.ReleaseMutex();

		    return wfo;
	    }

        /// <summary>
        /// Blocks up to timeout milliseconds and unregisters wfo on both paths so the list does not
        /// grow; on true, wfo.data holds the reply.
        /// </summary>
        public bool WaitForResponse(WaitForObject wfo, int timeout)
	    {
		    if (wfo.waitEvent.WaitOne(timeout, false))
		    {
			    waitMutex.WaitOne();

				waitObjects.Remove(wfo);

			    waitMutex.ReleaseMutex();
			    return true;
		    }
		    waitMutex.WaitOne();

		    waitObjects.Remove(wfo);

		    waitMutex.ReleaseMutex();

		    return false;
	    }
    }

    /// <summary>
    /// Blue Sleuth / CQ-206 Serial Product
    /// </summary>
    class Product : SerialProduct
    {
        /// <summary>
        /// Each value is sent as the first payload byte and also serves as the id matched against
        /// replies.
        /// </summary>
        public enum CommandIDs
        {
            GET_VERSION = 0x01,
            GET_PRODUCT_ID = 0x72,

            WRITE_FLASH_CODE = 0xF1,
            SET_PROGRAM_START = 0xF2
        }

        public enum Modes
        {
            IDLE = 0x00,
            NORMAL = 0x01,
            TEST = 0x80
        }

        //*****************************************************
        // Packet helper classes
        //*****************************************************
        public class CheckSum
        {
            /// <summary>
            /// Running XOR of the bytes covered by Calculate.
            /// </summary>
            public Byte A;

	        public CheckSum()
	        {
		        A = 0;
	        }

	        /// <summary>
            /// Calculate a checksum
            /// </summary>
            /// <param name="data">Input data</param>
            /// <param name="startIndex">Array index in data for start of checksum calculation</param>
            /// <param name="length">Number of bytes to calculate checksum for</param>
            /// <returns>Calculated CheckSum</returns>
            public CheckSum Calculate(Byte [] data, int startIndex, int length)
            {
                A = 0;
                // data checksum
                for (int i = 0; i < length; i++)
                {
                    A = (Byte)(A ^ data[startIndex + i]);
                }


                return this;
            }

            /// <summary>
            /// Returns a new array with the XOR appended, so {01} becomes {01, 01}; the input array
            /// is not changed.
            /// </summary>
            public static Byte [] AddCheckSum(Byte [] data)
            {
                CheckSum cs = new CheckSum();

                cs.Calculate(data, 0, data.Length);

                Byte [] new_packet = new Byte[data.Length+1];
                Array.Copy(data, new_packet, data.Length);
                new_packet[data.Length] = cs.A;
                return new_packet;
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
		public Product()
		{
		}

	    /// <summary>
	    /// The reply is read as an id byte, ASCII text, then two trailing bytes; a 6-byte reply
	    /// yields 3 characters from index 1. A reply of 3 bytes or fewer still returns true, with
	    /// version left null.
	    /// </summary>
	    public bool Get_Version(out string version)
        {
            Byte [] packet = { (Byte)CommandIDs.GET_VERSION };
            Byte [] newpacket;
            SerialProduct.WaitForObject wfo;

            newpacket = CheckSum.AddCheckSum(packet);

            version = null;

		    wfo = SetWaitForEvent((Byte)CommandIDs.GET_VERSION);
            Send_Packet(newpacket);
            if (WaitForResponse(wfo, 1000))
		    {
                if (wfo.data.Length > 3)
                    version = Encoding.ASCII.GetString(wfo.data, 1, wfo.data.Length-3);
                return true;
		    }
            return false;
        }

	    public bool Get_Product_Id(out UInt16 productId)
	    {
		    Byte [] packet = { (Byte)CommandIDs.GET_PRODUCT_ID };
		    Byte [] newpacket;
		    SerialProduct.WaitForObject wfo;

		    newpacket = CheckSum.AddCheckSum(packet);

		    productId = 0;

		    wfo = SetWaitForEvent((Byte)CommandIDs.GET_PRODUCT_ID);
		    Send_Packet(newpacket);
		    if (WaitForResponse(wfo, 1000))
		    {
			    // Needs more than 4 bytes and reads bytes 1 and 2 in the machine's byte order, as
			    // BitConverter does.
			    if (wfo.data.Length > 4)
				    productId = BitConverter.ToUInt16(wfo.data, 1);
			    return true;
		    }
		    return false;
	    }

        /// <summary>
        /// Layout: id, 4-byte address, 2-byte word count, 4 bytes per word, then checksum; two
        /// words give 1 + 4 + 2 + 8 = 15 bytes plus 1 checksum byte. The count is cast to UInt16,
        /// so counts above 65535 are truncated.
        /// </summary>
        public bool Write_Flash_Code(UInt32 address, UInt32 [] data)
        {
            Byte[] packet = new Byte[(data.Length*4) + 4 + 2 + 1];
            int index = 0;
            packet[index++] = (Byte)CommandIDs.WRITE_FLASH_CODE;
            Array.Copy(BitConverter.GetBytes(address), 0, packet, index, 4);
            index+=4;

            UInt16 length = (UInt16)data.Length;

            Array.Copy(BitConverter.GetBytes(length), 0, packet, index, 2);
            index+=2;

            for (int i = 0; i < data.Length; i++)
            {
				Array.Copy(BitConverter.GetBytes(data[i]), 0, packet, index, 4);
                index += 4;
            }

            Byte[] newpacket;
            SerialProduct.WaitForObject wfo;

            newpacket = CheckSum.AddCheckSum(packet);

		    wfo = SetWaitForEvent((Byte)CommandIDs.WRITE_FLASH_CODE);
            Send_Packet(newpacket);
		    // Uses a longer 2000 ms timeout and checks only that a reply with this id arrived, not
		    // what it contains.
		    if (WaitForResponse(wfo, 2000))
		    {
			    return true;
		    }
            return false;
        }

	    /// <summary>
	    /// Sends the id, the 4-byte start address in BitConverter byte order, and the checksum;
	    /// success means only that a matching reply arrived within 1000 ms.
	    /// </summary>
	    public bool Set_Program_Start(UInt32 program_start)
	    {
		    Byte[] packet = new Byte[4 + 1];

		    packet[0] = (Byte)CommandIDs.SET_PROGRAM_START;
		    Array.Copy(BitConverter.GetBytes(program_start), 0, packet, 1, 4);

		    Byte[] newpacket;
		    SerialProduct.WaitForObject wfo;

		    newpacket = CheckSum.AddCheckSum(packet);

		    wfo = SetWaitForEvent((Byte)CommandIDs.SET_PROGRAM_START);
		    Send_Packet(newpacket);
		    if (WaitForResponse(wfo, 1000))
		    {
			    return true;
		    }
		    return false;
	    }

    }
}
