/*
 * Runs a serial link to a VISCA device on a background task. Open starts doWork, which opens COMn
 * at 9600 baud, 8 data bits, no parity and one stop bit. It then loops until Close cancels the
 * token: it sends whatever the VISCA object offers, sleeps 1 ms, and polls for received bytes.
 * Incoming bytes are collected in messageBuffer up to each 0xFF and handed to the VISCA object.
 * Status lines go to sharedData.portStatus, and when bLog is set, timestamped hex records go to
 * sharedData.rawInput.
 */
using System;
using System.Diagnostics;       // stopwatch
using System.Windows;           // MessageBox
using System.Threading;
using System.Threading.Tasks;
using System.IO.Ports;

namespace LizardControl
{
    class ComPort
    {
        /// <summary>
        /// When false, Log drops its records; status messages from messageToOwner still go out.
        /// </summary>
        public bool bLog { get; set; }
        /// <summary>
        /// Started in the constructor and never reset; Timestamp reads it modulo 10000 ms and
        /// SendMessage modulo 1000 ms.
        /// </summary>
        Stopwatch watch;
        /// <summary>
        /// Last stopwatch reading modulo 1000, kept between SendMessage calls to measure the gap;
        /// starts at 0.
        /// </summary>
        int prev_time_ms;


        Task workerTask;
        CancellationTokenSource tokenSource;
        SharedData sharedData;

        /// <summary>
        /// Static, so one port object serves every ComPort instance; OpenSerialPort assigns it and
        /// it stays assigned after closing.
        /// </summary>
        static SerialPort _serialPort;
        string portConfigText;
        /// <summary>
        /// Holds the bytes of a message still arriving; messageBufferIndex is the next free slot
        /// and returns to 0 after each 0xFF terminator or overrun.
        /// </summary>
        byte[] messageBuffer;  // buffer for one incoming message
        int messageBufferIndex;

        private VISCA _visca;


        public ComPort(SharedData data)
        {
            sharedData = data;
            _visca = new VISCA(data);

            watch = Stopwatch.StartNew();
            messageBuffer = new byte[100];
            messageBufferIndex = 0;
            bLog = true;
        }
        ~ComPort()
        {
        }

        public string StatusText()
        {
            // Returns the current status (port configuration and open state)
            string s;
            if ((_serialPort == null) || (portConfigText == null))
            {
                s = "[ No COM-port is selected ]";
            }
            else
            {
                s = portConfigText;
                s += _serialPort.IsOpen ? "  Open " : "  Closed ";
            }
                
            return s;
        }
        public bool IsOpen()
        {
            bool b;
            if (_serialPort==null)
                b = false;
            else
                b = _serialPort.IsOpen;
            return b;
        }
        /// <summary>
        /// Starts a worker only when none exists or the previous one has finished. While a worker
        /// runs the call does nothing, so Open(3) during a COM1 session keeps COM1.
        /// </summary>
        public void Open(int portNo)
        {
            if (workerTask == null || workerTask.IsCompleted)
            {
                if (workerTask != null)
                {
                    // Dispose previously completed task before replacing it.
                    workerTask.Dispose();
                    workerTask = null;
                }

                if (tokenSource != null)
                {
                    // Dispose previous cancellation token before replacing it.
                    tokenSource.Dispose();
                    tokenSource = null;
                }

                // Create a new cancellation token and pass it to the new task through factory method arguments.
                // Will use this token to request cancellation.
                tokenSource = new CancellationTokenSource();
                CancellationToken token = tokenSource.Token;
                workerTask = Task.Factory.StartNew(() => doWork(token, portNo));
            }
        }
        /// <summary>
        /// Only signals cancellation and returns at once; the worker closes the port after its
        /// current pass, so IsOpen can stay true briefly.
        /// </summary>
        public void Close()
        {
            if (tokenSource != null)
            {
                tokenSource.Cancel(false);
            }
        }

        /// <summary>
        /// If the port fails to open, the method returns at once and the task completes, so a later
        /// Open can retry.
        /// </summary>
        private void doWork(CancellationToken token, int portNo)
        {
            // A usertoken was supplied when starting the new Task. Can use it to cancel the task.              
            if (OpenSerialPort(portNo))
            {
                _visca.reset();
                while (!token.IsCancellationRequested)
                {
                    SendMessage();
                    Thread.Sleep(1);
                    ReceiveMessage();
                }

                CloseSerialPort();
            }
        }

        private void messageToOwner(string s)
        {
            // Log stuff
            sharedData.portStatus.Enqueue(s);
        }

        /// <summary>
        /// Example: 12345 ms elapsed gives "2345:   "; the value wraps every 10 seconds.
        /// </summary>
        private string Timestamp()
        {
            // returns a timespan in ms
            int t = (int)watch.ElapsedMilliseconds % 10000;
            return t.ToString("D4") + ":   ";
        }
        private void Log(string record)
        {
            // add a timestamp and log a record
            string s = Timestamp() + record;
            if (bLog)
                sharedData.rawInput.Enqueue(s);
        }

        /// <summary>
        /// Any exception from construction or Open is caught; portConfigText is then cleared so
        /// StatusText reports no port.
        /// </summary>
        bool OpenSerialPort(int portNo)
        {
            try
            {
                string portName = string.Format("COM{0}", portNo);
                _serialPort = new SerialPort(portName);
                _serialPort.BaudRate = 9600;  // hard-wired for this camera
                _serialPort.Parity = Parity.None;
                _serialPort.DataBits = 8;
                _serialPort.StopBits = StopBits.One;
                _serialPort.Handshake = Handshake.None;
                _serialPort.Open();

                portName = _serialPort.PortName;
                portConfigText = string.Format("[ {0}: {1}, {2}, {3}, {4} ] ", portName,
                                                        _serialPort.BaudRate,
                                                        _serialPort.Parity,
                                                        _serialPort.DataBits,
                                                        _serialPort.StopBits);
                messageToOwner(portName + " opened\n");
                Log("PORT OPENED");
                return true;
            }
            catch
            {
                portConfigText = null;
                messageToOwner(string.Format("Failed to open serial port COM{0}", portNo));
                Log("FAILED TO OPEN PORT!");
                return false;
            }
        }
        void CloseSerialPort()
        {
            // Cleanly close the port serial
            try
            {
                _serialPort.Close();
                messageToOwner("Port Closed\n");
                Log("PORT CLOSED");
            }
            catch
            {
                messageToOwner("FAILED TO CLOSE PORT");
                Log("FAILED TO CLOSE PORT");
            }
        }

        void SendMessage()
        {
            // The stopwatch is continuously running.  Rather than resetting the 
            // stop watch for each message, we measure the time betweenn message.
            // At 60Hz frame rate, we want to (re)transmit every 17ms.
            // The timing might be slightly off, but will average out over a second.
            int now = (int)watch.ElapsedMilliseconds % 1000;
            // Example: a previous reading of 990 and now 5 gives 1000 + 5 - 990 = 15 ms; because
            // readings wrap at 1000, a gap of 1 s or more is seen modulo 1000.
            int delta_ms = now < prev_time_ms ? 1000 + now - prev_time_ms : now - prev_time_ms;
            prev_time_ms = now;


            // The VISCA object decides from the elapsed time whether anything is due; null means
            // nothing is sent this pass.
            byte[] message = _visca.messageToSend(delta_ms);
            if (message != null)
            {
                try
                {
                    _serialPort.Write(message, 0, message.Length);
                    Log(ToHexString(message) + "  →");
                }
                catch
                {
                    messageToOwner("TRANSMIT ERROR    →");
                    Log("TRANSMIT ERROR    →");
                }
            }
        }


        void ReceiveMessage()
        {
            // Because the serial port doesn't provide event notifications, we continously
            // poll looking for new bytes.

            if (_serialPort!=null && _serialPort.IsOpen)
            {
                try
                {
                    // Reads only what has arrived so far; a message may span several calls, so the
                    // partial message stays in messageBuffer between them.
                    Int32 cAvail = _serialPort.BytesToRead;
                    if (cAvail>0)
                    {
                        byte[] bytes = new byte[cAvail];
                        Int32 c = _serialPort.Read(bytes, 0, cAvail);
                        for (int i=0; i<c; ++i)
                        {
                            // look for '0xFF' to signify the end of a VISCA message

                            messageBuffer[messageBufferIndex++] = bytes[i];
                            // The terminator is included in the length passed on; for bytes 90 41
                            // FF the VISCA object gets the buffer with length 3.
                            if (bytes[i] == 0xFF)
                            {
                                _visca.messageReceive(messageBuffer, messageBufferIndex);
                                Log(ToHexString(messageBuffer, messageBufferIndex));
                                messageBufferIndex = 0;
                            }
                            else
                            {
                                // Checked only after a non-terminator, so a 0xFF arriving as the
                                // 100th byte is still delivered; otherwise 100 bytes without a
                                // terminator are logged and discarded, and no write ever reaches
                                // index 100.
                                if (messageBufferIndex >= messageBuffer.Length)
                                {
                                    // overrun: flush the buffer
                                    Log(ToHexString(messageBuffer, messageBuffer.Length));
                                    Log("RECEIVE OVERRUN");
                                    messageBufferIndex = 0;
                                }
                            }
                        }
                    }
                }
                catch
                {
                    messageToOwner("RECEIVE ERROR");
                    Log("RECEIVE ERROR");
                }
            }
        }

        public static string ToHexString(byte[] bytes)
        {
            return ToHexString(bytes, bytes.Length);
        }
        /// <summary>
        /// Writes two uppercase hex digits per byte, high nibble first, with no separator; for
        /// example, {0x81, 0x01} gives "8101". n must not exceed bytes.Length.
        /// </summary>
        public static string ToHexString(byte[] bytes, int n)
        {
            char[] c = new char[n * 2];
            for (int i=0; i<n; ++i)
            {
                int num = bytes[i];
                c[i * 2] = hexDigits[num >> 4];
                c[i * 2 + 1] = hexDigits[num & 0x0F];
            }
            return new string(c);
        }
        static char[] hexDigits = {'0', '1', '2', '3', '4', '5', '6', '7',
                                   '8', '9', 'A', 'B', 'C', 'D', 'E', 'F'};
    }
}
