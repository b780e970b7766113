/*
 * Drives an RFID reader over a serial port, framing outgoing commands in one of two packet formats
 * and turning incoming frames into ReaderEvent notifications. Command methods build a payload,
 * wrap it in a PACKET and add it to a locked queue. A background thread started by ConnectSerial
 * sends one queued frame per loop pass and reads the port one byte at a time until Analyzable sees
 * a complete frame. Analyze then either releases the ack event or raises ReaderEvent tagged with
 * currentEvent, the kind set by the latest command method. A Stopwatch shared by both threads
 * measures how long a reply is pending and raises Timeout after twelve seconds; ConnectSerial must
 * run, with a handler subscribed, before any command method.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.IO.Ports;
using System.Threading;
using System.Diagnostics;
using System.Windows.Forms;

namespace weltetra.reader.api
{
    /// <summary>
    /// Signature of ReaderEvent; for frames, timeouts and disconnects the handler runs on the
    /// serial handler thread, not on the caller's thread.
    /// </summary>
    public delegate void ReaderEventHandler(object sender, ReaderEventArgs e);

    /// <summary>
    /// One outgoing frame, built once from a payload and kept in Reader's queue until the handler
    /// thread copies it out and sends it.
    /// </summary>
    public class PACKET
    {
        /// <summary>
        /// When true, the handler thread starts the reply stopwatch after sending this frame, so a
        /// missing answer raises Timeout.
        /// </summary>
        public bool bResponseRequired = false;
        public byte[] packet;

        /// <summary>
        /// Frames the first length bytes of payload. Default layout is 0x7e, length+1, payload, XOR
        /// of the payload, 0x7d, four bytes of overhead: payload {0x60,0x65} gives 7e 03 60 65 05
        /// 7d. Bitek layout is 02 01 FF, length, payload, checksum, 03, six bytes of overhead. Any
        /// other packetType leaves packet null.
        /// </summary>
        public PACKET(PacketType packetType, byte[] payload, int length, bool bResponseRequired)
        {
            this.bResponseRequired = bResponseRequired;

            if (packetType == PacketType.Default)
            {
                packet = new byte[length + 4];
                packet[0] = 0x7e;
                // The count byte is payload length plus one; the cast keeps only the low eight
                // bits.
                packet[1] = (byte)(length + 1);
                Array.Copy(payload, 0, packet, 2, length);
                packet[length + 2] = XOR(packetType, payload, length);
                packet[length + 3] = 0x7d;
            }
            else if (packetType == PacketType.Bitek)
            {
                packet = new byte[length + 6];
                packet[0] = 0x02;
                packet[1] = 0x01;
                packet[2] = 0xFF;
                packet[3] = (byte)(length);
                Array.Copy(payload, 0, packet, 4, length);
                // The Bitek checksum runs over the frame being built, not the bare payload; the
                // checksum slot is still zero here and lies outside the range XOR folds.
                packet[length + 4] = XOR(packetType, packet, packet.Length);
                packet[length + 5] = 0x03;
            }
        }

        /// <summary>
        /// For Default, XORs bytes 0 to length-1. For Bitek, length is the whole frame size and the
        /// loop covers index 1 through length-3: the 01, FF and count bytes plus the payload,
        /// skipping the start byte and the two trailing slots. A 2-byte Bitek payload makes an
        /// 8-byte frame, and bytes 1 to 5 are folded.
        /// </summary>
        private byte XOR(PacketType packetType, byte[] payload, int length)
        {
            byte result = 0x00;

            if (packetType == PacketType.Default)
            {
                for (int i = 0; i < length; i++)
                {
                    result ^= payload[i];
                }
            }
            else if (packetType == PacketType.Bitek)
            {
                for (int i = 1; i < length - 2; i++)
                {
                    result ^= payload[i];
                }
            }

            return result;
        }
    }

    public class Reader : IDisposable
    {
        #region Field
        /// <summary>
        /// Fallback text returned by Responses for unrecognised codes and used as the message when
        /// an unexpected exception type is caught.
        /// </summary>
        public const string Unknown = "Unknown";
        #endregion

        #region Win32
        [DllImport("User32.dll", CharSet = CharSet.Auto)]
        static extern bool MessageBeep(uint beepType);
        #endregion

        #region Match
        /// <summary>
        /// Maps a reply status, written as two uppercase hex digits, to readable text; filled once
        /// by the static constructor and only read afterwards.
        /// </summary>
        private static Dictionary<string, string> responses = new Dictionary<string, string>();
        static Reader()
        {
            responses["01"] = "Success";
            responses["00"] = "Other error";
            responses["03"] = "Memory overrun";
            responses["04"] = "Memory locked";
            responses["05"] = "Not detect";
            responses["06"] = "Data error";
            responses["0B"] = "Insufficient power";
            responses["0F"] = "Non-specific error";
            responses["10"] = "Frame error";
            responses["11"] = "Format error";
            responses["12"] = "BCC error";
            responses["21"] = "Setup error";
            responses["22"] = "Command error";
            responses["23"] = "HEX format error";
            responses["24"] = "Verify error";
            responses["25"] = "FPGA write error";
            responses["70"] = "Communication ACK";
            responses["71"] = "Read error";
            responses["72"] = "Write error";
            responses["73"] = "No tag error";
            responses["74"] = "Address error";
            responses["76"] = "Not used tag";
            responses["77"] = "Write error 2";
            responses["78"] = "Memory full error";
            responses["79"] = "MAX timeout error";
            responses["80"] = "RF H/W setup error";
        }

        /// <summary>
        /// Null, empty or unlisted codes return Unknown, and so do lowercase spellings such as
        /// "0b", because the dictionary compares keys case-sensitively.
        /// </summary>
        public static string Responses(string code)
        {
            string result = null;

            if (!(String.IsNullOrEmpty(code)))
            {
                responses.TryGetValue(code, out result);
            }

            return String.IsNullOrEmpty(result) ? Unknown : result;
        }
        #endregion

        #region Property
        /// <summary>
        /// Read at each use by PACKET, Analyzable, Analyze and ReaderEventArgs, so a change takes
        /// effect for the next frame built and the next byte parsed.
        /// </summary>
        private PacketType packetType;

        public PacketType PacketType
        {
            get { return this.packetType; }
            set { this.packetType = value; }
        }

        #region Event
        /// <summary>
        /// Replaced on each ConnectSerial and used both from the caller's thread (Awake,
        /// StopOperation, public Send) and from the handler thread.
        /// </summary>
        private SerialPort port = null;
        /// <summary>
        /// Backing delegate for ReaderEvent; several methods invoke it without a null check, so a
        /// subscriber is expected before connecting.
        /// </summary>
        private ReaderEventHandler readerEvent;
        /// <summary>
        /// Kind attached to every non-ack frame Analyze reports; each command method sets it before
        /// queuing, so replies are labelled by whichever command set it last.
        /// </summary>
        private ReaderEventKind currentEvent = ReaderEventKind.None;
        /// <summary>
        /// Copied into the Disconnected event raised when the handler thread stops; Close sets it
        /// before closing the port, and Initialize resets it to None.
        /// </summary>
        private CloseType closeType = CloseType.None;

        /// <summary>
        /// The add and remove accessors are synchronized on the instance, so subscribing from
        /// several threads doesn't lose handlers.
        /// </summary>
        public event ReaderEventHandler ReaderEvent
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                readerEvent = (ReaderEventHandler)Delegate.Combine(readerEvent, value);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                readerEvent = (ReaderEventHandler)Delegate.Remove(readerEvent, value);
            }
        }
        #endregion

        #region Reader state
        private TagType tagType = TagType.ISO18000_6C_GEN2;

        public TagType TagType
        {
            get { return this.tagType; }
            set { this.tagType = value; }
        }

        private ModelType modelType = ModelType.NL_RD600;

        public ModelType ModelType
        {
            get { return this.modelType; }
            set { this.modelType = value; }
        }

        public bool IsAwakeSeries
        {
            get { return AwakeSeries(this.modelType, this.packetType); }
        }

        /// <summary>
        /// True for NL_RD400, NL_RD600 and NL_RF300 with either format, and for NL_RM100 only with
        /// Default; NL_RM400 and None are never in the series. StopOperation sends its stop byte
        /// only for these models.
        /// </summary>
        public static bool AwakeSeries(ModelType modelType, PacketType packetType)
        {
            return ((modelType == ModelType.NL_RD400 || modelType == ModelType.NL_RD600 || modelType == ModelType.NL_RF300)
                || (modelType == ModelType.NL_RM100 && packetType == PacketType.Default));
        }

        /// <summary>
        /// Bit flags from ReaderState; the Set, UnSet and Get methods touch it only under
        /// lockReaderState.
        /// </summary>
        private ReaderState readerState = ReaderState.None;
        private object lockReaderState = new object();

        /// <summary>
        /// ORs the bits in, so setting a flag twice is harmless and other flags are kept.
        /// </summary>
        public void SetReaderState(ReaderState state)
        {
            lock (lockReaderState)
            {
                this.readerState |= state;
            }
        }

        /// <summary>
        /// Clears only the given bits; ReaderState.All clears Handling and Inventorying together.
        /// </summary>
        public void UnSetReaderState(ReaderState state)
        {
            lock (lockReaderState)
            {
                this.readerState &= ~state;
            }
        }

        public ReaderState GetReaderState()
        {
            ReaderState result;

            lock (lockReaderState)
            {
                result = this.readerState;
            }

            return result;
        }

        /// <summary>
        /// True while the serial handler loop is running; the thread sets the flag on start and
        /// clears all flags when it exits.
        /// </summary>
        public bool IsHandling
        {
            get { return (GetReaderState() & ReaderState.Handling) > 0; }
        }

        /// <summary>
        /// Set by ReadTagId and cleared by StopOperation or when the handler thread stops.
        /// </summary>
        public bool IsInventorying
        {
            get { return (GetReaderState() & ReaderState.Inventorying) > 0; }
        }
        #endregion

        #region Timer
        /// <summary>
        /// Created lazily on the first SetTimer and then reused; a Windows Forms timer raises Tick
        /// through the message loop of the thread that created it, so SetTimer belongs on a UI
        /// thread.
        /// </summary>
        private System.Windows.Forms.Timer timer = null;
        private string timerMessage = String.Empty;

        /// <summary>
        /// Starts a one-shot countdown of interval milliseconds, which must be at least 1. Calling
        /// it again before the tick replaces the message and sets the new interval.
        /// </summary>
        public void SetTimer(int interval, string message)
        {
            if (this.timer == null)
            {
                this.timer = new System.Windows.Forms.Timer();
                timer.Tick += new EventHandler(TimerHandler);
            }

            this.timerMessage = message;
            this.timer.Interval = interval;
            this.timer.Enabled = true;
        }

        public void StopTimer()
        {
            if (this.timer != null)
            {
                this.timer.Enabled = false;
            }
        }

        /// <summary>
        /// Disables the timer first so it fires once, then raises a Timer event carrying the stored
        /// message and no payload.
        /// </summary>
        private void TimerHandler(object sender, System.EventArgs e)
        {
            this.timer.Enabled = false;
            if (readerEvent != null)
            {
                readerEvent(this, new ReaderEventArgs(this.packetType,
                    ReaderEventKind.Timer, this.timerMessage, null, 0));
            }
        }

        /// <summary>
        /// True from SetTimer until the tick fires or StopTimer runs.
        /// </summary>
        public bool IsTiming
        {
            get
            {
                return this.timer != null && this.timer.Enabled;
            }
        }
        #endregion
        #endregion

        #region Process
        #region Private member
        /// <summary>
        /// Receive and send buffer sizes in bytes; a received run longer than M_RCVBUF without a
        /// frame end wraps back to index 0.
        /// </summary>
        static readonly int M_RCVBUF = 5120;
        static readonly int M_SNDBUF = 5120;
        /// <summary>
        /// Milliseconds a reply may stay pending, as measured by watch, before the handler thread
        /// raises Timeout.
        /// </summary>
        static readonly int M_TIMEOUT = 12000;
        /// <summary>
        /// Milliseconds to wait for an ack and for a write. The read timeout is an eighth of it,
        /// 2664 / 8 = 333 ms, which bounds how long a queued packet waits before the loop reaches
        /// its send step.
        /// </summary>
        static readonly int M_WAITING = 2664;

        /// <summary>
        /// Runs while a reply is awaited or a frame is partly received; used by the handler thread
        /// and by command methods that start it after an ack.
        /// </summary>
        Stopwatch watch = new Stopwatch();

        //Packet
        List<PACKET> packets = new List<PACKET>();
        /// <summary>
        /// Guards packets: command methods add on the caller's thread while the handler thread
        /// removes.
        /// </summary>
        object lockOfPackets = new object();

        /// <summary>
        /// Released by Analyze when an ack frame arrives. Because it auto-resets, it frees a single
        /// waiter, and an ack that arrives with no waiter stays signalled for the next
        /// WaitingForAck.
        /// </summary>
        AutoResetEvent ack = new AutoResetEvent(false);

        /// <summary>
        /// Bytes of the current incoming frame stored so far in rcvBuf; reset after each complete
        /// frame, on timeout and on wrap.
        /// </summary>
        int nTotalReceive;
        /// <summary>
        /// Bytes written by the latest private Send, or 0 if that write failed.
        /// </summary>
        int nTotalSend;

        /// <summary>
        /// Allocated by the first Initialize and kept across reconnects.
        /// </summary>
        byte[] rcvBuf;
        byte[] sndBuf;
        #endregion

        #region Constructor/Destructor
        /// <summary>
        /// Only the frame format is chosen here; the port opens in ConnectSerial.
        /// </summary>
        public Reader(PacketType packetType)
        {
            this.packetType = packetType;
        }

        /// <summary>
        /// The finalizer passes false, so it leaves the port alone.
        /// </summary>
        ~Reader()
        {
            Dispose(false);
        }
        #endregion

        #region  IDisposable
        /// <summary>
        /// Closing the port makes the handler thread's next read fail, which ends its loop with a
        /// Disconnected event.
        /// </summary>
        public void Dispose()
        {
            GC.SuppressFinalize(this);
            Dispose(true);
        }

        /// <summary>
        /// Stores closeType first so the Disconnected event raised by the handler thread reports
        /// why the port closed.
        /// </summary>
        public void Close(CloseType closeType)
        {
            this.closeType = closeType;
            Dispose();
        }

        /// <summary>
        /// Locks the instance, the same monitor the synchronized event accessors use.
        /// </summary>
        private void Dispose(bool disposing)
        {
            lock (this)
            {
                if (disposing)
                {
                    if (port != null)
                    {
                        port.Close();
                    }
                }
            }
        }
        #endregion

        #region common
        /// <summary>
        /// Clears per-connection state before a new port opens: the pending kind, the close reason,
        /// the state flags, the stopwatch, the byte counts and the queued packets.
        /// </summary>
        private void Initialize()
        {
            this.currentEvent = ReaderEventKind.None;
            this.closeType = CloseType.None;
            this.readerState = ReaderState.None;
            this.watch.Reset();
            nTotalReceive = 0;
            nTotalSend = 0;
            packets.Clear();

            if (rcvBuf == null)
            {
                rcvBuf = new byte[M_RCVBUF];
                sndBuf = new byte[M_SNDBUF];
            }
        }
        #endregion

        #region Communication
        /// <summary>
        /// Opens portName at baudRate with 8 data bits, no parity and one stop bit, starts the
        /// handler thread and reports the result once through ReaderEvent. Success gives Connected
        /// with the message "Connected". Failure gives Disconnected with the exception's message,
        /// or Unknown for an unexpected exception type, and returns false.
        /// </summary>
        public bool ConnectSerial(string portName, int baudRate)
        {
            this.Initialize();

            bool isConnected = false;
            // Starts out as a failure report; only the success path switches the kind.
            ReaderEventArgs args = new ReaderEventArgs(this.packetType, ReaderEventKind.Disconnected, "Connected", null, 0);

            try
            {
                // Closing an earlier port also ends the previous handler thread, whose read then
                // fails.
                if (port != null)
                {
                    port.Close();
                }

                port = new SerialPort(portName, baudRate,
                    System.IO.Ports.Parity.None, 8, System.IO.Ports.StopBits.One);
                port.Open();

                // Timeouts are set after Open; the short read timeout keeps the handler loop
                // turning so it can reach its send step.
                port.ReadTimeout = M_WAITING / 8;
                port.WriteTimeout = M_WAITING;

                // Started only after the port is open, so its first Read has a live port.
                Thread handler = new Thread(new ParameterizedThreadStart(SerialHandler));
                handler.Start(this);

                isConnected = true;
                args.Kind = ReaderEventKind.Connected;
            }
            catch (System.IO.IOException e)
            {
                args.Message = e.Message;
            }
            catch (UnauthorizedAccessException e)
            {
                args.Message = e.Message;
            }
            catch (InvalidOperationException e)
            {
                args.Message = e.Message;
            }
            catch (Exception)
            {
                args.Message = Unknown;
            }

            readerEvent(this, args);

            return isConnected;
        }

        /// <summary>
        /// Each pass checks the reply timeout, reads at most one byte, hands a complete frame to
        /// Analyze, then sends at most one queued packet. A read timeout only lets the loop
        /// continue. Any other exception clears all state flags, raises Disconnected with closeType
        /// and ends the thread.
        /// </summary>
        private void SerialHandler(object state)
        {
            this.SetReaderState(ReaderState.Handling);

            while (true)
            {
                // A reply pending longer than twelve seconds discards any partial frame and raises
                // Timeout; resetting the stopwatch makes the event fire once per wait.
                if (watch.IsRunning && watch.ElapsedMilliseconds > M_TIMEOUT)
                {
                    watch.Reset();
                    nTotalReceive = 0;
                    if (readerEvent != null)
                    {
                        readerEvent(this, new ReaderEventArgs(this.packetType,
                            ReaderEventKind.Timeout, ReaderEventKind.Timeout.ToString(), null, 0));
                    }
                }

                // Keeps the next read inside rcvBuf; after 5120 bytes with no frame end, storage
                // restarts at index 0.
                if (nTotalReceive >= rcvBuf.Length)
                {
                    nTotalReceive = 0;
                }

                try
                {
                    // Reading one byte per call lets Analyzable check for a frame end after every
                    // byte.
                    int nReceive = port.Read(rcvBuf, nTotalReceive, 1);
                    if (nReceive > 0)
                    {

                        if (Analyzable(nReceive) == false)
                        {
                            // Start does nothing on a running stopwatch, so the first byte of a
                            // frame starts the clock and later bytes keep it running.
                            watch.Start();
                        }
                        else
                        {
                            watch.Reset();
                            // Analyze reads rcvBuf and nTotalReceive, so the count is cleared only
                            // after it returns.
                            Analyze(rcvBuf);
                            nTotalReceive = 0;
                        }
                    }
                }
                catch (TimeoutException)
                {

                }
                catch (System.IO.IOException e)
                {
                    this.UnSetReaderState(ReaderState.All);
                    readerEvent(this, new ReaderEventArgs(this.packetType,
                        ReaderEventKind.Disconnected, e.Message, this.closeType));
                    break;
                }
                catch (ObjectDisposedException e)
                {
                    this.UnSetReaderState(ReaderState.All);
                    readerEvent(this, new ReaderEventArgs(this.packetType,
                        ReaderEventKind.Disconnected, e.Message, this.closeType));
                    break;
                }
                catch (System.Exception)
                {
                    this.UnSetReaderState(ReaderState.All);
                    readerEvent(this, new ReaderEventArgs(this.packetType,
                        ReaderEventKind.Disconnected, Unknown, this.closeType));
                    break;
                }

                bool bResponseRequired;
                // Dequeues into sndBuf; a length of 0 means nothing is queued.
                int length = GetPacket(sndBuf, out bResponseRequired);
                if (length > 0)
                {
                    bool bSent = Send(port, sndBuf, length);
                    if (bSent == true)
                    {
                        if (bResponseRequired)
                        {
                            watch.Start();
                        }
                    }
                    else if (bResponseRequired)
                    {
                        // A packet that could not be written times out as an unanswered one does.
                        watch.Start();
                    }
                }
            }

            this.UnSetReaderState(ReaderState.All);
        }

        /// <summary>
        /// Adds nReceive to the count and reports whether rcvBuf now ends a frame. Default needs
        /// more than four bytes and a last byte of 0x7d. Bitek needs more than six bytes, a last
        /// byte of 0x03, and the count byte at index 3 equal to the total minus six; for an 8-byte
        /// frame, byte 3 must be 2.
        /// </summary>
        private bool Analyzable(int nReceive)
        {
            bool result = false;

            nTotalReceive += nReceive;

            if (packetType == PacketType.Default)
            {
                if (nTotalReceive > 4 && rcvBuf[nTotalReceive - 1] == 0x7d)
                {
                    result = true;
                }
            }
            else if (packetType == PacketType.Bitek)
            {
                if (nTotalReceive > 6 && (rcvBuf[nTotalReceive - 1] == 0x03 && rcvBuf[3] == nTotalReceive - 6))
                {
                    result = true;
                }
            }

            return result;
        }

        /// <summary>
        /// A 5-byte Default frame whose first payload byte is 0x90 counts as an ack: it releases
        /// WaitingForAck and raises no event. Every other Default frame, and every Bitek frame,
        /// goes out as a ReaderEvent of kind currentEvent, and ReaderEventArgs copies the payload
        /// out of rcvBuf before the buffer is reused.
        /// </summary>
        private void Analyze(byte[] packet)
        {
            if (packetType == PacketType.Default)
            {
                bool bHandled = false;
                if (nTotalReceive == 5)
                {
                    byte code = rcvBuf[2];
                    if (code == 0x90)
                    {
                        ack.Set();
                        bHandled = true;
                    }
                }

                if (bHandled == false)
                {
                    readerEvent(this, new ReaderEventArgs(this.packetType, currentEvent, null, rcvBuf, nTotalReceive));
                }
            }
            else if (packetType == PacketType.Bitek)
            {
                readerEvent(this, new ReaderEventArgs(this.packetType, currentEvent, null, rcvBuf, nTotalReceive));
            }
        }

        /// <summary>
        /// Writes on the calling thread and turns any exception into false, so callers learn only
        /// success or failure.
        /// </summary>
        private bool Send(SerialPort port, byte[] packet, int nLength)
        {
            bool bSent = false;

            nTotalSend = 0;

            try
            {
                port.Write(packet, 0, nLength);
                nTotalSend = nLength;
                bSent = true;
            }
            catch (InvalidOperationException)
            {

            }
            catch (TimeoutException)
            {

            }
            catch (Exception)
            {

            }

            return bSent;
        }

        /// <summary>
        /// Writes the bytes as given, with no PACKET framing and no queue, on the caller's thread.
        /// </summary>
        public bool Send(byte[] packet, int nLength)
        {
            return Send(port, packet, nLength);
        }

        /// <summary>
        /// Frames with the packetType in force now; a later change of packetType doesn't alter
        /// frames already queued.
        /// </summary>
        private void AddPacket(byte[] payload, int length, bool bResponseRequired)
        {
            lock (lockOfPackets)
            {
                packets.Add(new PACKET(this.packetType, payload, length, bResponseRequired));
            }
        }

        /// <summary>
        /// Removes the oldest queued frame (first in, first out) into packet and returns its
        /// length. When the queue is empty it returns 0 with bResponseRequired false.
        /// </summary>
        private int GetPacket(byte[] packet, out bool bResponseRequired)
        {
            int nLength;

            lock (lockOfPackets)
            {
                bResponseRequired = false;
                nLength = 0;
                if (packets.Count > 0)
                {
                    PACKET pk = packets[0];
                    bResponseRequired = pk.bResponseRequired;
                    nLength = pk.packet.Length;
                    Array.Copy(pk.packet, packet, nLength);
                    packets.RemoveAt(0);
                }
            }

            return nLength;
        }

        //Sync에 대한 ACK 신호.
        public bool WaitingForAck(int nTimeout)
        {
            // Blocks the calling thread for up to nTimeout ms; on expiry it also raises a Timeout
            // event before returning false.
            bool bResult = ack.WaitOne(nTimeout);
            if (bResult == false)
            {
                readerEvent(this, new ReaderEventArgs(this.packetType,
                    ReaderEventKind.Timeout, ReaderEventKind.Timeout.ToString(), null, 0));
            }
            return bResult;
        }
        #endregion

        #region Protocol for NL series
        /// <summary>
        /// Sends the single unframed byte 0x01 straight to the port and waits up to 2664 ms for an
        /// ack; command methods queue their frame only when this returns true.
        /// </summary>
        public bool Awake()
        {
            byte[] packet = { 0x01 };
            Send(port, packet, 1);
            return WaitingForAck(M_WAITING);
        }

        /// <summary>
        /// Marks Inventorying, labels replies TagId, wakes the reader, then queues {0x60, code} and
        /// waits for a second ack. The code byte depends on tagType and on whether one or many tags
        /// are wanted. The caller can block for up to two 2664 ms waits. Inventorying stays set
        /// even if Awake fails, until StopOperation or a disconnect clears it.
        /// </summary>
        public void ReadTagId(ReadType readType)
        {
            SetReaderState(ReaderState.Inventorying);

            currentEvent = ReaderEventKind.TagId;

            if (Awake())
            {
                byte code;

                if (tagType == TagType.ISO18000_6C_GEN2)
                {
                    code = (readType == ReadType.One) ? (byte)0x65 : (byte)0x67;
                }
                else
                {
                    code = (readType == ReadType.One) ? (byte)0x6F : (byte)0x76;
                }

                byte[] payload = new byte[] { 0x60, code };
                // Queued without the response flag, so the twelve-second reply timeout isn't
                // started for the inventory.
                AddPacket(payload, 2, false);

                WaitingForAck(M_WAITING);
            }
        }

        /// <summary>
        /// Clears Inventorying, then for awake-series models writes the byte 0x23 directly; other
        /// models send nothing and report true.
        /// </summary>
        public bool StopOperation()
        {
            UnSetReaderState(ReaderState.Inventorying);
            bool bResult = true;

            if (IsAwakeSeries)
            {
                byte[] packet = new byte[] { 0x23 };
                bResult = Send(port, packet, 1);
            }

            return bResult;
        }

        //"r bank location length [options]",Read Memory,bank 1:EPC,2:TID,3:USER,location,length, words to read.
        public void ReadTagMemory(uint bank, uint location, uint length, string password)
        {
            // Replies are reported as GetTagMemory events.
            currentEvent = ReaderEventKind.GetTagMemory;

            if (packetType == PacketType.Default)
            {
                if (tagType == TagType.ISO18000_6C_GEN2)
                {
                    // Bank 2, location 0, length 6 and no password give "r 2 0 6": 7 ASCII bytes
                    // behind the 0x60 prefix, an 8-byte payload and a 12-byte frame.
                    string cmd = "r " + bank + " " + location + " " + length;
                    if (!String.IsNullOrEmpty(password))
                    {
                        cmd += " " + password;
                    }

                    // The buffer is fixed at 32 bytes, so the text after the prefix must fit in 31
                    // bytes or GetBytes throws ArgumentException.
                    byte[] payload = new byte[32];
                    payload[0] = 0x60;

                    int nLength = Encoding.ASCII.GetBytes(cmd, 0, cmd.Length, payload, 1);

                    if (Awake() == true)
                    {
                        // Only the prefix and the encoded text are framed, not the unused tail of
                        // the buffer.
                        AddPacket(payload, nLength + 1, false);
                        // The stopwatch starts once the command is acknowledged, so the memory
                        // reply must arrive within twelve seconds.
                        if (WaitingForAck(M_WAITING) == true)
                        {
                            watch.Start();
                        }
                    }
                }
            }
            else if (packetType == PacketType.Bitek)
            {
                //R [EPC 0], Read EPC memory [length] word, start from [location] word
                byte[] payload = new byte[] { 0x52, 0x42, 0x00, 0x00, (byte)location, (byte)length };
                // The casts keep the low eight bits of location and length, so 300 would be sent
                // as 44. The frame is marked response required, so the handler starts the reply
                // timer after sending.
                AddPacket(payload, payload.Length, true);
            }
        }

        //"w bank location data ([options])", Write Memory, bank 1:EPC, location, data
        public void WriteTagMemory(uint bank, uint location, string data, string password)
        {
            // Replies are reported as SetTagMemory events.
            currentEvent = ReaderEventKind.SetTagMemory;

            if (packetType == PacketType.Default)
            {
                if (tagType == TagType.ISO18000_6C_GEN2)
                {
                    // The text command starts with a backtick and, unlike ReadTagMemory, has no
                    // 0x60 prefix byte.
                    string cmd = "`w " + bank + " " + location + " " + data;
                    if (!String.IsNullOrEmpty(password))
                    {
                        cmd += " " + password;
                    }

                    byte[] payload = Encoding.ASCII.GetBytes(cmd);

                    if (Awake() == true)
                    {
                        AddPacket(payload, payload.Length, false);
                        if (WaitingForAck(M_WAITING) == true)
                        {
                            watch.Start();
                        }
                    }
                }
            }
            else if (packetType == PacketType.Bitek)
            {
                // The Bitek write payload is four fixed bytes, then the location, the byte count
                // and the data bytes; this 128-byte buffer holds at most 122 data bytes.
                byte[] payload = new byte[128];
                payload[0] = 0x57;
                payload[1] = 0x42;
                payload[2] = 0x00;
                payload[3] = 0x00;
                payload[4] = (byte)location;
                // data holds two hex digits per byte, so half its length is the byte count;
                // "3000ABCD" gives 4.
                payload[5] = (byte)(data.Length >> 1);

                int j = 6;
                // Each pair is parsed as base 16, so data must contain an even number of valid hex
                // digits or Substring or Convert.ToByte throws. For "3000ABCD", j ends at 10,
                // which is the payload length passed on.
                for (int i = 0; i < data.Length; i += 2, ++j)
                {
                    payload[j] = Convert.ToByte(data.Substring(i, 2), 16);
                }

                AddPacket(payload, j, true);
            }
        }

        /// <summary>
        /// Converts the text with MakeEpcHexFromText and sends the Default text command for bank 1,
        /// location 1, whatever tagType or packetType is set. In Gen2 the EPC bank holds the
        /// protocol-control word at word 1, so the generated header lands there and the text
        /// follows it.
        /// </summary>
        public void WriteTagMemory(string data, string password)
        {
            currentEvent = ReaderEventKind.SetTagMemory;

            int bank = 1;
            int location = 1;

            string cmd = "`w " + bank + " " + location + " " + MakeEpcHexFromText(data);
            if (!String.IsNullOrEmpty(password))
            {
                cmd += " " + password;
            }

            byte[] payload = Encoding.ASCII.GetBytes(cmd);

            if (Awake() == true)
            {
                AddPacket(payload, payload.Length, false);
                if (WaitingForAck(M_WAITING) == true)
                {
                    watch.Start();
                }
            }
        }

        /// <summary>
        /// Sends the text command "`l mask action [password]" after a wake-up ack; mask and action
        /// are passed through as given, and replies are reported as LockTag.
        /// </summary>
        public void LockTag(string mask, string action, string password)
        {
            currentEvent = ReaderEventKind.LockTag;

            string cmd = "`l " + mask + " " + action;
            if (!String.IsNullOrEmpty(password))
            {
                cmd += " " + password;
            }

            byte[] payload = Encoding.ASCII.GetBytes(cmd);

            if (Awake() == true)
            {
                AddPacket(payload, payload.Length, false);
                if (WaitingForAck(M_WAITING) == true)
                {
                    watch.Start();
                }
            }
        }

        /// <summary>
        /// Sends "`k " followed by password, which is appended even when it is empty; replies are
        /// reported as KillTag.
        /// </summary>
        public void KillTag(string password)
        {
            currentEvent = ReaderEventKind.KillTag;

            string cmd = "`k " + password;
            byte[] payload = Encoding.ASCII.GetBytes(cmd);

            if (Awake() == true)
            {
                AddPacket(payload, payload.Length, false);
                if (WaitingForAck(M_WAITING) == true)
                {
                    watch.Start();
                }
            }
        }

        /// <summary>
        /// Queues a settings query and labels the reply with type. Default sends {0x6D, code}.
        /// Bitek always sends the same four bytes, so for Bitek every Get method sends one request
        /// and the methods differ only in the event kind.
        /// </summary>
        private void GetSetting(ReaderEventKind type, byte code)
        {
            currentEvent = type;

            byte[] payload;
            if (packetType == PacketType.Default)
            {
                payload = new byte[] { 0x6D, code };
            }
            else
            {
                payload = new byte[] { 0x48, 0x52, 0x00, 0x00 };
            }

            // The query is marked response required, so an unanswered query raises Timeout after
            // twelve seconds.
            AddPacket(payload, payload.Length, true);
        }

        /// <summary>
        /// Each getter passes its own code byte to GetSetting, and its reply arrives as the
        /// matching ReaderEvent kind.
        /// </summary>
        public void GetPower() { GetSetting(ReaderEventKind.Power, 0x70); }
        public void GetQValue() { GetSetting(ReaderEventKind.QValue, 0x71); }
        public void GetContinueMode() { GetSetting(ReaderEventKind.ContinueMode, 0x63); }
        public void GetBuzzer() { GetSetting(ReaderEventKind.Buzzer, 0x62); }
        public void GetScanTime() { GetSetting(ReaderEventKind.ScanTime, 0x74); }
        public void GetHopping() { GetSetting(ReaderEventKind.Hopping, 0x66); }
        public void GetSession() { GetSetting(ReaderEventKind.Session, 0x73); }

        /// <summary>
        /// For example, code 0x70 with value 200 gives "lp 200". The same text is built for either
        /// packetType, and the reply is raised as Command.
        /// </summary>
        private void SetSetting(byte code, int value)
        {
            currentEvent = ReaderEventKind.Command;

            string cmd = "l" + Convert.ToChar(code) + " " + value.ToString();
            byte[] payload = Encoding.ASCII.GetBytes(cmd);

            AddPacket(payload, payload.Length, true);
        }

        /// <summary>
        /// Default goes through SetSetting and reports Command. Bitek sends an 8-byte binary
        /// payload with the level in its last byte and reports SetPower.
        /// </summary>
        public void SetPower(int value)
        {
            if (packetType == PacketType.Default)
            {
                SetSetting(0x70, value);
            }
            else if (packetType == PacketType.Bitek)
            {
                currentEvent = ReaderEventKind.SetPower;
                byte[] payload = { 0x48, 0x53, 0x00, 0x00, 0x01, 0x03, 0x00, 0x00 };
                // Only the low eight bits of value fit, so 300 would be sent as 44.
                payload[7] = (byte)value;
                AddPacket(payload, payload.Length, true);
            }
        }

        /// <summary>
        /// These setters send the text command through SetSetting for either packetType.
        /// </summary>
        public void SetQValue(int value) { SetSetting(0x71, value); }
        public void SetContinueMode(int value) { SetSetting(0x63, value); }
        public void SetBuzzer(int value) { SetSetting(0x62, value); }
        public void SetScanTime(int value) { SetSetting(0x74, value); }
        public void SetHopping(int value) { SetSetting(0x66, value); }
        public void SetSession(int value) { SetSetting(0x73, value); }

        private void SetDefault(byte code, int value)
        {
            byte[] payload = new byte[] { 0x6C, 0x64 };
            AddPacket(payload, payload.Length, true);
        }
        #endregion

        #region Utility
        /// <summary>
        /// Builds the hex string written by WriteTagMemory: a Gen2 protocol-control header followed
        /// by the UTF-8 bytes in uppercase hex, where the header's top five bits give the EPC
        /// length in 16-bit words. A 6-byte text gives 12 hex digits, epcLength 12/4+1 = 4,
        /// wordCount 2 and nRem 0, so the header is "1800", meaning three words.
        /// </summary>
        public string MakeEpcHexFromText(string tagId)
        {
            byte[] buffer = Encoding.UTF8.GetBytes(tagId);
            string epcHex = BitConverter.ToString(buffer).Replace("-", "");

            // An odd byte count is padded with 0x20 so the EPC fills whole 16-bit words; 3 bytes
            // become 4.
            if ((epcHex.Length >> 1) % 2 > 0)
            {
                epcHex += "20";
            }

            // epcLength counts the data words plus one for the header. The odd and even cases are
            // formatted differently so the header always equals the word count shifted left by 11:
            // 4 bytes make 2 words, epcLength 3, wordCount 1, nRem 1, header "1000".
            int epcLength = (epcHex.Length >> 2) + 1;
            int wordCount = epcLength >> 1;
            int nRem = epcLength % 2;

            string epcHeader = (nRem == 0) ? String.Format("{0:X}800", wordCount - 1) : String.Format("{0:X}000", wordCount);

            return epcHeader + epcHex;
        }

        /// <summary>
        /// Reverses MakeEpcHexFromText: returns empty for an odd number of digits, otherwise packs
        /// each pair into a byte and decodes the bytes as UTF-8. Digits are expected as 0-9 and
        /// uppercase A-F, the form BitConverter.ToString produces.
        /// </summary>
        public string MakeTextFromHex(string hex)
        {
            if (hex.Length % 2 > 0)
            {
                return String.Empty;
            }

            byte[] buffer = new byte[hex.Length >> 1];

            for (int i = 0; i < hex.Length; i += 2)
            {
                char highDigit = hex[i];
                char lowDigit = hex[i + 1];
                byte highNibble = (byte)((highDigit >= 'A') ? highDigit - 'A' + 10 : highDigit - '0');
                byte lowNibble = (byte)((lowDigit >= 'A') ? lowDigit - 'A' + 10 : lowDigit - '0');
                buffer[i >> 1] = (byte)((highNibble << 4) + lowNibble);
            }

            // GetCharCount sizes the char array so the decoded text fits exactly.
            Decoder decoder = Encoding.UTF8.GetDecoder();
            int size = decoder.GetCharCount(buffer, 0, buffer.Length);
            char[] charBuffer = new char[size];
            size = decoder.GetChars(buffer, 0, buffer.Length, charBuffer, 0);

            return new String(charBuffer);
        }
        #endregion
        #endregion
    }
}
