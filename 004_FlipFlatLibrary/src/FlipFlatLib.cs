/*
 * Drives a serial device with a cover and a light at 9600 baud, 8 data bits, no parity and one
 * stop bit, one request at a time. Every public command and property read goes through
 * getResponse. It sends '>' plus a four-character command and a carriage return, then spins until
 * either the receive handler has built a seven-character reply ended by a line feed or the 50 ms
 * receive timer fires. parseRxdString then copies fields from that reply into cached state that
 * the properties return. The device is found either directly with ConnectOnPort or by
 * FindFlipFlat, which waits while a 100 ms timer steps a port-scanning state machine kept in
 * static fields.
 */
using System;
using System.IO.Ports;
using System.Text;
using System.Timers;

namespace FlipFlatLibrary
{
    /// <summary>
    /// The caller's thread, the port's DataReceived and ErrorReceived events and both timers'
    /// Elapsed events all read and write the flags below as plain fields; only strbuf is accessed
    /// under a lock.
    /// </summary>
    public class FlipFlatLib
    {
        //type declarations
        public class rxdDataException : Exception
        {
            public rxdDataException(string Message) : base(Message) { }
        }
        /// <summary>
        /// Thrown by the port search when a port cannot be opened or closed; the message carries
        /// the inner exception text after a newline.
        /// </summary>
        public class serialPortException : Exception
        {
            public serialPortException(string Message) : base(Message) { }
        }

        //CONST
        private const char cr = '\r';
        private const char lf = '\n';
        /// <summary>
        /// Used only to join text in serialPortException messages.
        /// </summary>
        private string nl = Environment.NewLine;

        //boolean flags
        private bool rxdDataFlag = false;
        /// <summary>
        /// True while a search runs. FindFlipFlat spins on it, and each path in findFFDevice that
        /// ends the search clears it.
        /// </summary>
        private bool chkForDeviceFlag = false;
        /// <summary>
        /// The search result that FindFlipFlat returns; the success branch of state 2 sets it and
        /// the not-found paths clear it.
        /// </summary>
        private bool FFFoundFlag = false;
        /// <summary>
        /// While set, getResponse returns false at once without sending, so a second request cannot
        /// start while one is between send and parse.
        /// </summary>
        private bool busyFlag = false;
        /// <summary>
        /// Set by the receive timer or by a line error to end the spin in waitForRxdData.
        /// </summary>
        private bool rxdDataTimerTimeoutFlag = false;

        //fields
        private string libVersion;
        /// <summary>
        /// Holds the first seven characters of the last complete reply, or empty. parseRxdString,
        /// isFFHere and search state 2 all read it.
        /// </summary>
        private string rxdString = string.Empty;
        private char[] inbuf = new char[20];
        /// <summary>
        /// Collects raw reply bytes from the receive thread between sendCmd and the end of
        /// waitForRxdData.
        /// </summary>
        private StringBuilder strbuf = new StringBuilder();
        /// <summary>
        /// With a 50 ms interval and each Elapsed marking a timeout, a reply has roughly one
        /// interval after the wait starts to complete.
        /// </summary>
        private Timer rxdDataTimer = new Timer(50);
        /// <summary>
        /// Each 100 ms tick runs one state of findFFDevice. That state disables the timer first and
        /// re-enables it only when the scan should go on.
        /// </summary>
        private Timer findPortTimer = new Timer(100);

        //FF State
        bool isCoverOpen = false;
        /// <summary>
        /// With isCoverOpen, these cache the fields decoded from the last 'S', 'J' or 'V' reply. A
        /// query that gets no valid reply leaves them at their previous values.
        /// </summary>
        bool isCoverClosed = false;
        bool isCoverMoving = false;
        bool isTimeout = false;
        bool isLightOn = false;
        /// <summary>
        /// Also written directly by the Brightness setter, before the device has answered.
        /// </summary>
        int brightness = 0;
        string fwVersion;

        //port
        static int enumPort = 0;  //index into available ports
        /// <summary>
        /// Like enumPort, these scan fields are static, so every instance shares them, while the
        /// port, timers and flags belong to each instance.
        /// </summary>
        static int comState = 0;  //state of com port scanner
        static string[] availPorts = null;
        static string comName = string.Empty;
        /// <summary>
        /// Set to the port name when a device answers a ping, through ConnectOnPort or a search.
        /// </summary>
        string ffComPortName;

        /// <summary>
        /// Opened by isFFHere or search state 1 and left open after a device answers; Disconnect
        /// closes it.
        /// </summary>
        SerialPort serialPort1 = new SerialPort();

        //constructors
        public FlipFlatLib()
        {
            // Handlers are attached before any port is opened, and both timers stay off until
            // waitForRxdData or FindFlipFlat enables them.
            try
            {
                findPortTimer.Enabled = false;
                rxdDataTimer.Enabled = false;
                rxdDataTimer.Elapsed += new System.Timers.ElapsedEventHandler(rxdDataTimer_Tick);
                findPortTimer.Elapsed += new System.Timers.ElapsedEventHandler(findPortTimer_Tick);
                serialPort1.DataReceived += new SerialDataReceivedEventHandler(serialPort1_DataReceived);
                serialPort1.ErrorReceived += new SerialErrorReceivedEventHandler(serialPort1_ErrorReceived);

                // Sets line settings only; PortName is assigned later, when a port is tried.
                initSerialPort();

                //get library version
                libVersion = $"Version {System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString()}";
            }
            catch (Exception)
            {
                throw;
            }
        }

        //Read Only Properties
        public string LibVersion { get { return libVersion; } }

        /// <summary>
        /// Each status read sends a fresh "S" query and then returns the cached field, so a failed
        /// or refused query yields the value from the last successful one.
        /// </summary>
        public bool IsCoverOpen
        {
            get
            {
                getResponse("S");
                return isCoverOpen;
            }
        }

        public bool IsCoverClosed
        {
            get
            {
                getResponse("S");
                return isCoverClosed;
            }
        }

        public bool IsCoverMoving
        {
            get
            {
                getResponse("S");
                return isCoverMoving;
            }
        }

        /// <summary>
        /// True when the cover digit of the last "S" reply was '3', which also clears both the open
        /// and closed states.
        /// </summary>
        public bool IsTimeout
        {
            get
            {
                getResponse("S");
                return isTimeout;
            }
        }

        public bool IsLightOn
        {
            get
            {
                getResponse("S");
                return isLightOn;
            }
        }

        /// <summary>
        /// Reading sends "J". Setting stores the value and then sends it, raised to 0 if negative,
        /// through setBrightness, which caps it at 255.
        /// </summary>
        public int Brightness
        {
            get
            {
                getResponse("J");
                return brightness;
            }
            set
            {
                brightness = value;
                setBrightness(Math.Max(brightness, 0).ToString());
            }
        }

        public string FwVersion
        {
            get
            {
                getResponse("V");
                // Dots are inserted at positions 1 and 3, which needs at least three characters.
                // fwVersion keeps the raw reply, so a read whose "V" query fails dots it afresh.
                if (fwVersion != string.Empty && fwVersion != null)
                {
                    char[] insersion = new char[1] { '.' };
                    StringBuilder strbld = new StringBuilder(fwVersion);
                    // For a raw reply of "123", the first insert gives "1.23" and the second gives
                    // "1.2.3".
                    strbld.Insert(1, insersion, 0, 1);
                    strbld.Insert(3, insersion, 0, 1);
                    return strbld.ToString();
                }
                return fwVersion;
            }
        }

        public string FfComPortName { get { return ffComPortName; } set { ffComPortName = value; } }

        //publuc command methods
        public bool OpenCover()
        {
            // Each command returns true only when a seven-character reply arrives in time and its
            // letter is one that parseRxdString accepts; "O" goes out as ">O000" plus a carriage
            // return.
            return getResponse("O");
        }

        public bool CloseCover()
        {
            return getResponse("C");
        }

        public bool TurnLightOn()
        {
            return getResponse("L");
        }

        public bool TurnLightOff()
        {
            return getResponse("D");
        }

        public bool Halt()
        {
            return getResponse("H");
        }

        public bool Resume()
        {
            return getResponse("R");
        }

        public bool Ping()
        {
            return getResponse("P");
        }

        public bool ConnectOnPort(string portName)
        {
            bool connectFlag = false;

            // A bare number gets the prefix, so "3" becomes "COM3", while "com5" or "COM5" is
            // passed unchanged.
            if (!(portName.StartsWith("C") || portName.StartsWith("c")))
            {
                portName = "COM" + portName;
            }

            try
            {
                // On success the port stays open and ffComPortName is set. On a missing reply the
                // port is closed and false is returned.
                connectFlag = isFFHere(portName);
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return connectFlag;
        }

        public bool FindFlipFlat()
        {
            // Resetting comState makes the scan begin by listing ports. The loop then runs on the
            // caller's thread until a timer-driven state of findFFDevice clears chkForDeviceFlag.
            chkForDeviceFlag = true;
            comState = 0;
            findPortTimer.Enabled = true;

            do
            { } while (chkForDeviceFlag);

            return FFFoundFlag;
        }

        //public methods
        public bool Disconnect()
        {
            // Returns true whether or not Close throws, because any exception from it is
            // swallowed.
            bool connectFlag = true;
            try
            {
                if (serialPort1.IsOpen)
                {
                    serialPort1.Close();
                }

            }
            catch (Exception)
            {
            }

            return connectFlag;
        }

        //private methods
        private void ControlRTS(bool low)
        {
            if (low)
            {
                serialPort1.RtsEnable = true;
                serialPort1.Handshake = Handshake.RequestToSend;
            }
            else
            {
                serialPort1.Handshake = Handshake.None;
                serialPort1.RtsEnable = false;
            }
        }

        private bool getResponse(string cmd)
        {
            bool retFlag = false;

            // The busy test and the setting of busyFlag are separate steps. Whenever sendCmd
            // fails, getResponse returns false and skips the wait.
            if (!busyFlag)
            {
                busyFlag = true;
                if (sendCmd(cmd))
                {
                    retFlag = waitForRxdData();
                }
                busyFlag = false;
            }

            return retFlag;
        }

        private bool setBrightness(string brt)
        {
            // Pads to three digits and caps the value. "7" becomes "007" and "42" becomes "042",
            // while "300" or "1000" becomes "255"; the command sent is then "B007", "B042" or
            // "B255".
            if (brt.Length == 1)
            {
                brt = "00" + brt;
            }
            if (brt.Length == 2)
            {
                brt = "0" + brt;
            }
            if (Convert.ToInt32(brt) > 255)
            {
                brt = "255";
            }

            return getResponse("B" + brt);
        }

        private bool waitForRxdData()
        {
            bool retFlag = false;

            // The timer is started before the timeout flag is cleared. The loop ends when either a
            // complete reply or a timeout is flagged, and Sleep(0) only yields the thread.
            rxdDataTimer.Enabled = true;

            rxdDataTimerTimeoutFlag = false;
            while (!rxdDataFlag && !rxdDataTimerTimeoutFlag)
            {
                System.Threading.Thread.Sleep(0);
            }

            rxdDataTimer.Enabled = false;
            // On timeout rxdString is emptied, so parseRxdString reports failure.
            if (rxdDataTimerTimeoutFlag)
                rxdString = string.Empty;
            rxdDataFlag = false;

            // The receive buffer is cleared here so the next reply starts at position 0, which the
            // fixed-offset check in the receive handler needs. The receive thread appends to it
            // under the same lock.
            lock (strbuf)
            {
                strbuf.Remove(0, strbuf.Length);
            }

            // This parse result is what getResponse, and so every command and property query,
            // returns.
            retFlag = parseRxdString(rxdString);

            return retFlag;
        }

        //serial port methods
        private void initSerialPort()
        {
            try
            {
                serialPort1.BaudRate = 9600;
                serialPort1.DataBits = 8;
                serialPort1.Parity = Parity.None;
                serialPort1.StopBits = StopBits.One;
                // A threshold of 1 raises DataReceived as soon as a single byte is waiting. The
                // write timeout makes Write throw if it blocks for longer than a second.
                serialPort1.ReceivedBytesThreshold = 1;
                serialPort1.WriteTimeout = 1000;
            }
            catch (Exception)
            {
                throw;
            }
        }

        private bool sendCmd(string cmd)
        {
            // Single-letter commands are padded to four characters, so "S" becomes ">S000" plus a
            // carriage return, while "B042" is already four long and goes out as ">B042" plus a
            // carriage return.
            if (cmd.Length == 1)
            {
                cmd += "000";
            }
            string line = ">" + cmd + cr;
            char[] buf = line.ToCharArray();
            int bufLen = buf.Length;

            // The timer is stopped and the old reply, with any late one buffered after the last
            // wait, cleared before writing, so a late reply to an earlier command cannot satisfy
            // this one.
            rxdDataTimer.Enabled = false;
            lock (strbuf)
            {
                strbuf.Remove(0, strbuf.Length);
            }
            rxdString = string.Empty;
            rxdDataFlag = false;

            bool retstat = false;
            try
            {
                // Drops bytes the driver has received but that have not been read yet, so only
                // bytes arriving after the write are collected.
                serialPort1.DiscardInBuffer();
                serialPort1.Write(buf, 0, bufLen);
                retstat = true;
            }
            catch (Exception)
            {
                // busyFlag is cleared here because the exception skips the line in getResponse
                // that would reset it.
                busyFlag = false; throw;
            }

            return retstat;
        }

        //event handlers
        void serialPort1_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // Each event first clears the reply flag and string, and sets them again only if the
            // bytes gathered so far form a complete reply.
            rxdDataFlag = false;
            rxdString = string.Empty;
            try
            {
                // Only the bytes already waiting are read. A reply split across several events
                // builds up in strbuf until it is complete.
                int byteCnt = serialPort1.BytesToRead;
                lock (strbuf)
                {
                    if (byteCnt > 0)
                    {
                        for (int ii = 0; ii < byteCnt; ii++)
                        {
                            strbuf.Append(Convert.ToChar(serialPort1.ReadByte()));
                        }

                        // A reply counts as complete when the eighth character is a line feed.
                        // Seven characters followed by '\n' give rxdString those seven; if the
                        // eighth is anything else, no reply is flagged until strbuf is next
                        // cleared.
                        if (strbuf.ToString().Length > 7 && strbuf.ToString()[7] == lf)
                        {
                            rxdString = strbuf.ToString().Substring(0, 7);
                            rxdDataFlag = true;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private string[] findAllComs()
        {
            string[] ports = SerialPort.GetPortNames();

            return ports;
        }

        private bool findFFDevice()
        {
            bool retFlag = false;
            int maxPorts = 0;

            // Each tick runs one state. State 0 lists the ports, state 1 opens the next port and
            // pings it, and state 2 checks the reply and either ends the search or returns to
            // state 1.
            switch (comState)
            {
                case 0: //start search - get available ports
                    findPortTimer.Enabled = false;
                    availPorts = findAllComs();
                    if (availPorts != null)
                    {
                        enumPort = 0;
                        comName = string.Empty;
                        comState = 1;
                        findPortTimer.Enabled = true;
                    }
                    else
                    {
                        // If GetPortNames finds no ports, the else branch of state 1 ends the
                        // search on the next tick.
                        chkForDeviceFlag = false;  //no ports found 
                    }
                    break;

                case 1: //trying ports until a FF is found
                    findPortTimer.Enabled = false;
                    maxPorts = availPorts.Length;
                    if (enumPort < maxPorts)
                    {
                        // Ports are tried from the end of the list. With [COM1, COM3, COM4], an
                        // enumPort of 0 tries COM4, then 1 tries COM3 and 2 tries COM1.
                        comName = availPorts[maxPorts - 1 - enumPort];
                        try
                        {
                            serialPort1.PortName = comName;
                            serialPort1.Open();

                            //test for Flip-Flat port
                            getResponse("P");
                            comState = 2;
                            findPortTimer.Enabled = true;
                        }
                        catch (Exception ex)
                        {
                            try
                            {
                                if (serialPort1.IsOpen)
                                {
                                    serialPort1.Close();
                                }
                            }
                            catch (Exception)
                            {
                                // A port that cannot be closed ends the search as not found.
                                comState = 0;
                                FFFoundFlag = false;
                                chkForDeviceFlag = false;
                                throw new serialPortException("Failed to close 1" + nl + ex.ToString());
                            }
                            // The timer is re-enabled before the throw, so the next tick goes on
                            // to the next port.
                            enumPort++;
                            findPortTimer.Enabled = true;
                            throw new serialPortException("Port in use" + nl + ex.ToString());
                        }
                    }
                    else
                    {
                        findPortTimer.Enabled = false;
                        try
                        {
                            if (serialPort1.IsOpen)
                            {
                                serialPort1.Close();
                            }
                        }
                        catch (Exception ex)
                        {
                            throw new serialPortException("Failed to close 2" + nl + ex.ToString());
                        }
                        finally
                        {
                            comState = 0;
                            comName = string.Empty;
                            FFFoundFlag = false;
                            chkForDeviceFlag = false;  //indicates no FF
                        }
                    }

                    break;

                case 2: //process response
                    findPortTimer.Enabled = false;
                    // A port counts as the device only when the reply starts with "*P"; it stays
                    // open and its name is stored.
                    if (rxdString != string.Empty && rxdString.Substring(0, 2) == "*P")
                    {
                        findPortTimer.Enabled = false;

                        retFlag = true;
                        FFFoundFlag = true;
                        comState = 0;
                        ffComPortName = comName;
                        chkForDeviceFlag = false;  //indicates we found a FF
                    }
                    else
                    {
                        findPortTimer.Enabled = false;
                        try
                        {
                            if (serialPort1.IsOpen)
                            {
                                serialPort1.Close();
                            }
                            enumPort++;
                            // Going back to state 1 with enumPort advanced makes the next tick
                            // open the next port.
                            comState = 1;
                            findPortTimer.Enabled = true;
                        }
                        catch (Exception ex)
                        {
                            // A port that cannot be closed ends the search as not found.
                            comState = 0;
                            FFFoundFlag = false;
                            chkForDeviceFlag = false;
                            throw new serialPortException("Failed to find Flip-Flat" + nl + ex.ToString());
                        }
                    }

                    break;

                default:
                    break;
            }

            return retFlag;
        }

        /// <summary>
        /// Any failure to open or ping the port is rethrown to ConnectOnPort.
        /// </summary>
        private bool isFFHere(string comName)
        {
            bool retFlag = false;

            try
            {
                serialPort1.PortName = comName;
                serialPort1.Open();
                try
                {
                    getResponse("P");
                }
                catch
                {
                    // A ping that cannot be sent leaves the port closed, as a missing reply does.
                    serialPort1.Close();
                    throw;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            // rxdString is seven characters whenever it is not empty, so taking the first two
            // cannot run past its end.
            if (rxdString != string.Empty && rxdString.Substring(0, 2) == "*P")
            {
                retFlag = true;
                ffComPortName = comName;
            }
            else
            {
                try
                {
                    if (serialPort1.IsOpen)
                    {
                        serialPort1.Close();
                    }
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }

            return retFlag;
        }

        private bool parseRxdString(string rxdStr)
        {
            bool retFlag = true;
            string status = string.Empty;
            // A reply has its command letter at index 1 and three status characters at indexes 4
            // to 6. "B", "O", "C", "L", "D", "P", "H" and "R" are accepted without changing state,
            // and any other letter returns false.
            if (rxdStr != string.Empty)
            {
                status = rxdStr.Substring(4, 3); //common to all cmds

                switch (rxdStr.Substring(1, 1))
                {
                    case "B":
                        break;

                    case "O":
                        break;
                    case "C":
                        break;
                    case "L":
                        break;
                    case "D":
                        break;
                    case "P":
                        break;
                    case "H":
                        break;
                    case "R":
                        break;
                    case "V":
                        fwVersion = status;
                        break;
                    case "S":
                        // The third status digit gives the cover state: '0' neither open nor
                        // closed, '1' closed, '2' open, '3' timed out. Any other digit leaves all
                        // three fields unchanged.
                        switch (status[2])
                        {
                            case '0':
                                isCoverOpen = false;
                                isCoverClosed = false;
                                isTimeout = false;
                                break;
                            case '1':
                                isCoverOpen = false;
                                isCoverClosed = true;
                                isTimeout = false;
                                break;
                            case '2':
                                isCoverOpen = true;
                                isCoverClosed = false;
                                isTimeout = false;
                                break;
                            case '3':
                                isTimeout = true;
                                isCoverOpen = false;
                                isCoverClosed = false;
                                break;
                            default:
                                break;
                        }
                        // The second digit sets the light state and the first sets whether the
                        // cover is moving, with '1' true and '0' false. Any other character leaves
                        // that field as it was.
                        switch (status[1])
                        {
                            case '1':
                                isLightOn = true;
                                break;
                            case '0':
                                isLightOn = false;
                                break;
                            default:
                                break;
                        }
                        switch (status[0])
                        {
                            case '1':
                                isCoverMoving = true;
                                break;
                            case '0':
                                isCoverMoving = false;
                                break;
                            default:
                                break;
                        }
                        break;
                    case "J":
                        // When parsing fails, TryParse writes 0 into brightness.
                        int.TryParse(status, out brightness);
                        break;
                    default:
                        retFlag = false;
                        break;
                }
            }
            else
            {
                retFlag = false;
            }

            return retFlag;
        }

        /// <summary>
        /// Raised on a pool thread, where an exception would end the process. A line error
        /// ends the wait for the reply in flight as a failure instead.
        /// </summary>
        private void serialPort1_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            rxdDataTimerTimeoutFlag = true;
        }

        private void findPortTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                // Runs one state of the search per tick.
                findFFDevice();
            }
            catch (Exception)
            {
                throw;
            }
        }

        private void rxdDataTimer_Tick(object sender, EventArgs e)
        {
            // The timer keeps firing every 50 ms until waitForRxdData disables it, and each firing
            // sets the same flag.
            rxdDataTimerTimeoutFlag = true;
        }

    }
}
