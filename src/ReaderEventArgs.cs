/*
 * Carries one reader notification: its kind, a message, a close reason for disconnects, and for
 * frame events a copy of the frame payload with the framing bytes removed. Reader builds it on the
 * serial handler thread from rcvBuf and the received byte count.
 */
using System;

namespace weltetra.reader.api
{
    public class ReaderEventArgs : EventArgs
    {
        #region Field
        private ReaderEventKind kind;
        private string message;
        private byte[] payload;
        private CloseType closeType;
        #endregion

        #region Constructor
        /// <summary>
        /// Strips the frame layout that matches packetType. Default drops two leading bytes and two
        /// trailing ones (checksum and end byte), so a 6-byte frame yields 2 bytes from index 2;
        /// Bitek drops four leading and two trailing. A null packet leaves Payload null. The copy
        /// stays valid after Reader reuses its receive buffer.
        /// </summary>
        public ReaderEventArgs(PacketType packetType, ReaderEventKind kind, string message, byte[] packet, int length)
        {
            this.kind = kind;
            this.message = message;

            if (packet != null)
            {
                if (packetType == PacketType.Default)
                {
                    payload = new byte[length - 4];
                    Array.Copy(packet, 2, payload, 0, length - 4);
                }
                else if (packetType == PacketType.Bitek)
                {
                    payload = new byte[length - 6];
                    Array.Copy(packet, 4, payload, 0, length - 6);
                }
            }
        }

        /// <summary>
        /// Used for Disconnected events, which have no payload, only a close reason.
        /// </summary>
        public ReaderEventArgs(PacketType packetType, ReaderEventKind kind, string message, CloseType closeType)
            : this (packetType, kind, message, null, 0)
        {
            this.closeType = closeType;
        }
        #endregion

        #region Property
        /// <summary>
        /// Settable so ConnectSerial can switch a prepared failure report to Connected.
        /// </summary>
        public ReaderEventKind Kind
        {
            get { return kind; }
            set { kind = value; }
        }

        public string Message
        {
            get { return message; }
            set { message = value; }
        }

        public byte[] Payload
        {
            get { return payload; }
        }

        public CloseType CloseType
        {
            get { return closeType; }
            set { closeType = value; }
        }
        #endregion
    }
}
