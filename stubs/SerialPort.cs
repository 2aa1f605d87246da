// Stand-in for System.IO.Ports.SerialPort, compiled in by src/EVRAFEN.csproj on non-Windows builds only.
// Mono's own SerialPort never raises DataReceived (its Unix stream has no event thread), so
// SerialProduct.ReceiveData would never run, and it cannot open a pseudo-terminal (Open fails with
// "Inappropriate ioctl for device" when it sets DTR). This one opens the port name as a file.
// Baud rate, parity, data bits and stop bits are kept but not applied: a pseudo-terminal has none.
using System.Collections.Generic;
using System.Threading;

namespace System.IO.Ports
{
    /// <summary>
    /// Serial port read and written as a file, raising DataReceived from a background thread
    /// </summary>
    class SerialPort
    {
        private string portName;
        private int baudRate;
        private Parity parity;
        private int dataBits;
        private StopBits stopBits;

        private FileStream readStream;
        private FileStream writeStream;
        private Queue<Byte> received = new Queue<Byte>();

        public event SerialDataReceivedEventHandler DataReceived;

        public SerialPort(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits)
        {
            this.portName = portName;
            this.baudRate = baudRate;
            this.parity = parity;
            this.dataBits = dataBits;
            this.stopBits = stopBits;
        }

        public bool IsOpen
        {
            get { return writeStream != null; }
        }

        /// <summary>
        /// Number of received bytes not read yet
        /// </summary>
        public int BytesToRead
        {
            get { lock (received) return received.Count; }
        }

        /// <summary>
        /// Open the port, and start the thread that reads what arrives
        /// </summary>
        public void Open()
        {
            readStream = new FileStream(portName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            writeStream = new FileStream(portName, FileMode.Open, FileAccess.Write, FileShare.ReadWrite);
            Thread thread = new Thread(ReadPort);
            thread.IsBackground = true;
            thread.Start(readStream);
        }

        public void Close()
        {
            if (writeStream != null)
            {
                readStream.Close();
                writeStream.Close();
                writeStream = null;
            }
        }

        /// <summary>
        /// Keep what arrives and raise DataReceived, until the port is closed
        /// </summary>
        private void ReadPort(object stream)
        {
            Byte[] buffer = new Byte[4096];
            try
            {
                int count;
                while ((count = ((FileStream)stream).Read(buffer, 0, buffer.Length)) > 0)
                {
                    lock (received)
                    {
                        for (int i = 0; i < count; i++)
                        {
                            received.Enqueue(buffer[i]);
                        }
                    }
                    if (DataReceived != null)
                    {
                        // Raised with null event arguments, where System.IO.Ports.SerialPort
                        // passes a SerialDataReceivedEventArgs.
                        DataReceived(this, null);
                    }
                }
            }
            catch (Exception)
            {
                // the port was closed
            }
        }

        /// <summary>
        /// With nothing queued this returns 0 at once, unlike System.IO.Ports.SerialPort, which
        /// blocks until a byte arrives or ReadTimeout passes.
        /// </summary>
        public int Read(Byte[] buffer, int offset, int count)
        {
            lock (received)
            {
                int n = Math.Min(count, received.Count);
                for (int i = 0; i < n; i++)
                {
                    buffer[offset + i] = received.Dequeue();
                }
                return n;
            }
        }

        public void Write(Byte[] buffer, int offset, int count)
        {
            writeStream.Write(buffer, offset, count);
            writeStream.Flush();
        }
    }
}
