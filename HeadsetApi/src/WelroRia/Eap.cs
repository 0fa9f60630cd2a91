using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace WelroRia
{
    public class Eap
    {
        // MAX_EAP_LENGTH defined in HS and EBC code base
        private const UInt16 MAX_EAP_LENGTH = 1024;

        /// <summary>
        /// Fixed frame-start byte; incoming frames may instead use a negotiated DLE from the range
        /// below.
        /// </summary>
        private const byte WELRORIA_FIXED_DLE = 0x10;
        private const byte WELRORIA_RANDOM_DLE_START = 0x40;
        /// <summary>
        /// Inclusive range: any first byte from 0x40 to 0x9F is accepted as a candidate new DLE.
        /// </summary>
        private const byte WELRORIA_RANDOM_DLE_END = 0x9F;

        /// <summary>
        /// Primitive value that confirms a DLE change; it is read little-endian from bytes 6 and 7
        /// of the report.
        /// </summary>
        private const int WELRORIA_DLE_CFM = 0xF0F9;

        /// <summary>
        /// Four-bit sequence counters packed into one header byte, TxSeq high nibble and RxSeq low
        /// nibble. mRxSeqNumber is never changed here, so it stays 0.
        /// </summary>
        private byte mTxSeqNumber;
        private byte mRxSeqNumber;

        /// <summary>
        /// Length announced by the frame being reassembled; 0 means no multi-report frame is in
        /// progress.
        /// </summary>
        private int currentFrameLength;

        private byte[] frameBuffer;

        private bool startFrameCharacterDetected = false;

        private UInt16 activeDLE;

        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        // Constructor
        public Eap()
        {
            mTxSeqNumber = 0;
            mRxSeqNumber = 0;

            currentFrameLength = 0;
            // The buffer is 63 bytes, and reports are appended with Concat rather than written
            // into it, so an assembled frame includes these 63 bytes followed by every later
            // report.
            frameBuffer = new byte[63];

            startFrameCharacterDetected = false;
            // Every instance starts with the fixed DLE until a confirmation frame switches it.
            activeDLE = WELRORIA_FIXED_DLE;
        }

        public byte[] CreateFrame(byte dstTask, byte programId, byte[] mail)
        {
            // The argument order is swapped on purpose: AddFrameHeader takes (mail, progId,
            // taskId).
            return AddFrameHeader(mail, programId, dstTask);
        }

        /// <summary>
        /// Strip the 6 byte header from the frame and return the payload that
        /// will contain other header(s) + data
        /// </summary>
        /// <param name="buf"></param>
        /// <returns></returns>
        public byte[] GetFramePayload(byte[] buf)
        {
            // Returns null while a multi-report frame is still incomplete, and for skipped
            // reports, so callers must treat null as "nothing yet".
            byte[] frame = AssembleFrame(buf);

            byte[] payload = null;

            if (frame != null)
            {
                // Assumes the frame has at least the 6 header bytes; a shorter single report would
                // make the length negative and throw.
                payload = new byte[frame.Length - 6];
                Array.Copy(frame, 6, payload, 0, frame.Length - 6);
            }

            return payload;
        }

        // This frame encoding will work for everything sent by the host side
        //  any frame larger than 60 bytes will not be correct and MUST be
        //  implemented differently

        private byte[] AddFrameHeader(byte[] mail, byte progId, byte taskId)
        {
            int mailLen = mail.Length;
            // Layout: DLE, length MSB, length LSB, sequence byte, program id, task id, then mail.
            byte[] headerAndMail = new byte[6 + mailLen];

            // Send frame start char
            headerAndMail[0] = WELRORIA_FIXED_DLE;

            // Length = length of frame after length field
            int frameLen = mailLen + 3;
            // Length counts the bytes after the length field: sequence, program id, task id plus
            // the mail. For example, 10 mail bytes give 13, stored as 0x00 0x0D.
            headerAndMail[1] = (byte)(frameLen >> 8);
            headerAndMail[2] = (byte)(frameLen);

            // Byte ordering:  TxSeq: RxSeq
            headerAndMail[3] = (byte)((mTxSeqNumber++ << 4) | mRxSeqNumber);

            // Wraps the counter to 0-15 so it always fits the high nibble. Example: after 15 the
            // post-increment makes 16, and the modulo turns it back into 0.
            mTxSeqNumber %= 16;

            // Program ID + Task ID
            headerAndMail[4] = progId;
            // Mail is copied byte by byte with no size check against MAX_EAP_LENGTH or the report
            // size.
            headerAndMail[5] = taskId;

            // Append mail to header
            for (int i = 0; i < mailLen; i++)
            {
                headerAndMail[i + 6] = mail[i];
            }

            return headerAndMail;
        }

        /// <summary>
        /// Reassembles frames that span several USB reports. A report is either a complete frame,
        /// the start of a long frame, a continuation, or a DLE-change frame; null is returned
        /// whenever no complete frame is ready.
        /// </summary>
        private byte[] AssembleFrame(byte[] report)
        {
            // If the start frame character has been detected (0x10),
            // Merge the next 63 bytes into a single frame until the current
            // frame length is hit
            if (startFrameCharacterDetected)
            {
                // The whole report is appended, padding included, so the buffer can grow past
                // the frame's end; completion is tested with >=.
                frameBuffer = (frameBuffer.Concat(report)).ToArray();

                // The announced length counts the bytes after the DLE and the two length bytes,
                // so the frame is complete once the buffer holds the length plus those three.
                if (frameBuffer.Length >= currentFrameLength + 3)
                {
                    // Resetting before returning makes the next report be treated as a new frame
                    // start.
                    startFrameCharacterDetected = false;
                    currentFrameLength = 0;

                    byte[] returnBuf = frameBuffer;
                    // A fresh buffer is allocated instead of cleared, so the returned array is not
                    // reused under the caller.
                    frameBuffer = new byte[63];

                    return returnBuf;
                }
            }
            else
            {
                // If a Report file we received happens to start with 0x10
                // (WELRORIA_FIXED_DLE), it is then considered a start of a
                // EAP frame, hence the below check

                if (report[0] == activeDLE)
                {
                    // Reads bytes 1 and 2 without a length check; a report shorter than 3 bytes
                    // would throw here.
                    startFrameCharacterDetected = true;

                    // In case the frame containing the Data Length Field is
                    // not received, one must be very careful creating tests
                    // for this in Main()

                    short lenMsb = (short)(report[1] & 0xFF);
                    short lenLsb = (short)(report[2] & 0xFF);

                    // Big-endian length; for example bytes 0x00 0x48 give 72, which is longer than
                    // one report and starts reassembly.
                    currentFrameLength = ((lenMsb) << 8) + lenLsb;

                    // Frames of 60 bytes or less fit in one report and are returned as they are,
                    // padding included.
                    if (currentFrameLength <= 60)
                    {
                        startFrameCharacterDetected = false;
                        currentFrameLength = 0;
                        // The caller's array is returned itself, not a copy.
                        return report;
                    }
                    else
                    {
                        // If greater than 60 bytes (the size of a USB Report),
                        // then create a new buffer and copy report that starts
                        // with 0x10 to start the frame
                        report.CopyTo(frameBuffer, 0);
                    }
                }
                else
                {
                    // Else the first byte should be equal to dle. If it is not, it means
                    // the first incoming byte of the report was not detected good enough.
                    // HOWEVER, in this case the report is correct and the data is just not sent here

                    // Incoming reports with 0x10 as first entry lead here. If follows software flow for 0x10
                    // because incoming report has that as first entry.
                    // activeDLE is and must always be the right character.

                    if (report[0] == WELRORIA_FIXED_DLE ||
                       (report[0] >= WELRORIA_RANDOM_DLE_START && report[0] <= WELRORIA_RANDOM_DLE_END))
                    {
                        // The primitive sits at bytes 6-7, so shorter reports are dropped without
                        // a log entry.
                        if (report.Length >= 8)
                        {
                            short lsb = (short)(report[6] & 0xFF);
                            short msb = (short)(report[7] & 0xFF);
                            int prim = (msb << 8) + lsb;

                            if (prim == WELRORIA_DLE_CFM)
                            {
                                // Adopt the new DLE only when the report carries the confirmation
                                // primitive; the confirmation report itself is not returned as a
                                // frame.
                                activeDLE = report[0];
                                logger.Debug("Setting DLE to 0x{0:X2}", activeDLE);
                            }
                            else
                            {
                                logger.Debug("Bad DLE 0x{0:X2} expected 0x{1:X2}, primitive=0x{2:X4}. SKIPPING THE FRAME................", report[0], activeDLE, prim);
                            }
                        }
                    }
                    else
                    {
                        logger.Debug("Bad DLE 0x{0:X2} expected 0x{1:X2}. SKIPPING THE FRAME................", report[0], activeDLE);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Deserializes mail of the given type from the passed byte array (starting at the passed position)
        /// </summary>
        /// <param name="data">Byte array that has a mail</param>
        /// <param name="position">position where the mail start</param>
        /// <param name="mailType">Type of the mail</param>
        /// <returns>Deserialized mail</returns>
        public static object DeserializeMail(byte[] data, int position, Type mailType)
        {
            // The size comes from the marshalled layout of mailType, not its managed size, so mail
            // types need explicit layout attributes.
            int size = Marshal.SizeOf(mailType);

            // Returns null rather than throwing when the struct would read past the end of data or
            // the position is negative.
            if (position < 0 || size > data.Length - position)
                return null;

            // If Copy or PtrToStructure throws, this unmanaged buffer is not freed, because there
            // is no try/finally.
            IntPtr ptr = Marshal.AllocHGlobal(size);
            Marshal.Copy(data, position, ptr, size);
            object mail = Marshal.PtrToStructure(ptr, mailType);
            Marshal.FreeHGlobal(ptr);
            return mail;
        }

        /// <summary>
        /// Serializes the given mail
        /// </summary>
        /// <param name="mail">Mail to be serialized</param>
        /// <returns>Cooked mail</returns>
        public static byte[] SerializeMail(object mail)
        {
            int rawSize = Marshal.SizeOf(mail);
            IntPtr rawDatas = Marshal.AllocHGlobal(rawSize);
            // fDeleteOld is false because the buffer is newly allocated and holds no earlier
            // structure to release.
            Marshal.StructureToPtr(mail, rawDatas, false);
            byte[] rawDatasBytes = new byte[rawSize];
            Marshal.Copy(rawDatas, rawDatasBytes, 0, rawSize);
            Marshal.FreeHGlobal(rawDatas);
            return rawDatasBytes;
        }
    }
}
