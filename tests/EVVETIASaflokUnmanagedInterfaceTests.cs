/*
 * Checks each bridge call through pinned managed arrays, with every output buffer filled with 0xEE
 * first so that a buffer the bridge leaves alone stays 0xEE. WriteCard and ReadCard go through
 * helpers that pin all their buffers for one call; the other calls are pinned inline.
 * EncoderAction keeps its encoders in one static dictionary for the whole process, so each test
 * uses its own Encoder(1) through Encoder(5), and a card written in one test is never seen by
 * another.
 */
using System;
using System.Linq;
using System.Text;

using EVVETIASaflokEncoder;
using Xunit;

namespace RalreRix.Tests
{
    /// <summary>
    /// Drives the bridge as a native caller does, through pinned buffers, against the stand-in
    /// encoder in stubs/. Each test uses its own encoder, since the stand-in keeps its cards for
    /// the life of the process.
    /// </summary>
    public unsafe class EVVETIASaflokUnmanagedInterfaceTests
    {
        /// <summary>
        /// All zero, so EncoderAction finds no encoder and every call on it fails.
        /// </summary>
        private static readonly byte[] NoEncoder = new byte[6];

        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets its own bridge.
        /// </summary>
        private readonly EVVETIASaflokUnmanagedInterface Bridge = new EVVETIASaflokUnmanagedInterface();

        /// <summary>
        /// Only the last byte differs, giving each encoder a distinct dictionary key such as
        /// 001A2B3C4D01.
        /// </summary>
        private static byte[] Encoder(byte Number) => new byte[] { 0x00, 0x1A, 0x2B, 0x3C, 0x4D, Number };

        private static byte[] Filled(int Length, byte Value = 0xEE) => Enumerable.Repeat(Value, Length).ToArray();

        private static byte[] Text(string Value) => Encoding.ASCII.GetBytes(Value + "\0");

        private static readonly byte[] BasicAccess = Enumerable.Range(1, 17).Select(i => (byte)i).ToArray();
        private static readonly byte[] POSData = Filled(48, 0x11), ElevatorData = Filled(48, 0x22);
        /// <summary>
        /// Padded to 4096 bytes so that it can equal the 4096-byte buffer a read fills.
        /// </summary>
        private static readonly byte[] VariableKeyData = Filled(12, 0x33).Concat(new byte[4096 - 12]).ToArray();

        /// <summary>
        /// The outputs of one ReadCard, each filled with 0xEE beforehand so that untouched
        /// buffers show.
        /// </summary>
        private class ReadOutputs
        {
            /// <summary>
            /// LockData is one buffer handed to all seven lock data outputs.
            /// </summary>
            public byte[] SaflokCardType = Filled(1), BasicAccess = Filled(17), POSData = Filled(48), ElevatorData = Filled(48),
                          VariableKeyData = Filled(4096), LogRecordsData = Filled(4096), UID = Filled(16), MifareCardType = Filled(1), LockData = Filled(4096);
            // NumberOfVariableKey, NumberOfLogRecords, LOCK_NB and the seven LEN_* in turn.
            public ushort[] Counts = Enumerable.Repeat((ushort)0xEEEE, 10).ToArray();
        }

        private int WriteCard(byte[] MacAddress, byte[] UID, byte[] MifareCardType)
        {
            byte[] HostAddress = new byte[32], IpAddress = Text("127.0.0.1"), PrintLines = Text("Room 101"), MagStrip1 = new byte[81], MagStrip2 = new byte[41], MagStrip3 = new byte[41];
            // Pinning keeps the garbage collector from moving the arrays while the bridge holds
            // their addresses.
            fixed (byte* pHost = HostAddress, pMac = MacAddress, pIp = IpAddress, pBasic = BasicAccess, pPOS = POSData, pElevator = ElevatorData, pKeys = VariableKeyData,
                         pLines = PrintLines, pMag1 = MagStrip1, pMag2 = MagStrip2, pMag3 = MagStrip3, pUID = UID, pMifare = MifareCardType)
            {
                // Uses the same arguments as Program: StartSector 1, card type 5 and 3 variable
                // keys.
                return Bridge.WriteCard(1, (sbyte*)pHost, pMac, (sbyte*)pIp, 1, 1, 1, 1, 5, pBasic, pPOS, pElevator, pKeys, 3,
                                        (sbyte*)pLines, pMag1, pMag2, pMag3, pUID, pMifare);
            }
        }

        private int ReadCard(byte[] MacAddress, byte StartSector, ReadOutputs Outputs)
        {
            byte[] HostAddress = new byte[32];
            fixed (byte* pHost = HostAddress, pMac = MacAddress, pType = Outputs.SaflokCardType, pBasic = Outputs.BasicAccess, pPOS = Outputs.POSData, pElevator = Outputs.ElevatorData,
                         pKeys = Outputs.VariableKeyData, pLog = Outputs.LogRecordsData, pUID = Outputs.UID, pMifare = Outputs.MifareCardType, pLock = Outputs.LockData)
            fixed (ushort* n = Outputs.Counts)
            {
                // Because n is a ushort pointer, n + k addresses Counts[k]: Counts[0] is
                // NumberOfVariableKey, [1] NumberOfLogRecords, [2] LOCK_NB, and [3] to [9] are the
                // LEN_* values.
                return Bridge.ReadCard((sbyte*)pHost, pMac, StartSector, 1, 1, 1, pType, pBasic, pPOS, pElevator, pKeys, n, pLog, n + 1,
                                       pUID, pMifare, n + 2, n + 3, n + 4, n + 5, n + 6, n + 7, n + 8, n + 9,
                                       pLock, pLock, pLock, pLock, pLock, pLock, pLock);
            }
        }

        [Fact]
        public void WriteCardFillsTheUIDAndWritesItBackOnError()
        {
            byte[] UID = Filled(16), MifareCardType = Filled(1);
            Assert.Equal(0, WriteCard(Encoder(1), UID, MifareCardType));
            Assert.NotEqual(new byte[7], UID.Take(7));
            Assert.Equal(EncoderAction.CardMifareType, MifareCardType[0]);

            // The failing call reuses the buffers that already hold the first UID, and the test
            // expects them zeroed with Mifare type 0, so these outputs are written back even on
            // error.
            Assert.Equal(EncoderAction.EncoderError, WriteCard(NoEncoder, UID, MifareCardType));
            Assert.Equal(new byte[16], UID);
            Assert.Equal(0, MifareCardType[0]);
        }

        [Fact]
        public void ReadCardGivesBackWhatWasWrittenAndLeavesEveryOutputOnError()
        {
            ReadOutputs Blank = new ReadOutputs(), Untouched = new ReadOutputs();
            // Encoder 2's card is still blank, so the read fails, and strict equivalence with
            // fresh outputs shows that no buffer or count moved.
            Assert.Equal(EncoderAction.EncoderError, ReadCard(Encoder(2), 1, Blank));
            Assert.Equivalent(Untouched, Blank, strict: true);

            byte[] UID = Filled(16), MifareCardType = Filled(1);
            Assert.Equal(0, WriteCard(Encoder(2), UID, MifareCardType));
            ReadOutputs Read = new ReadOutputs();
            Assert.Equal(0, ReadCard(Encoder(2), 1, Read));
            Assert.Equal(5, Read.SaflokCardType[0]);
            Assert.Equal(BasicAccess, Read.BasicAccess);
            Assert.Equal(POSData, Read.POSData);
            Assert.Equal(ElevatorData, Read.ElevatorData);
            Assert.Equal(VariableKeyData, Read.VariableKeyData);
            Assert.Equal(3, Read.Counts[0]);
            // The whole 16-byte UID must match, not only the first seven bytes.
            Assert.Equal(UID, Read.UID);
            Assert.Equal(MifareCardType, Read.MifareCardType);
        }

        [Fact]
        public void WriteAccessCardFillsTheUIDOnlyOnSuccessAndReportsFailure()
        {
            byte[] UID = Filled(8), Untouched = Filled(8);
            fixed (byte* pMac = Encoder(3), pNoMac = NoEncoder, pBasic = BasicAccess, pPOS = POSData, pElevator = ElevatorData, pKeys = VariableKeyData, pUID = UID, pUntouched = Untouched)
            {
                // Writes at StartSector 2, which the read below must repeat, because EncoderAction
                // fails a read at any other sector; success is 0 and failure is 1.
                Assert.Equal(0, Bridge.WriteAccessCard(pMac, 2, pBasic, pPOS, pElevator, pKeys, pUID));
                // Fails on the all-zero address, returning 1, and the 0xEE marks in Untouched show
                // that the bridge wrote nothing back, unlike WriteCard.
                Assert.Equal(1, Bridge.WriteAccessCard(pNoMac, 2, pBasic, pPOS, pElevator, pKeys, pUntouched));
            }
            Assert.Equal(Filled(8), Untouched);

            ReadOutputs Read = new ReadOutputs();
            Assert.Equal(0, ReadCard(Encoder(3), 2, Read));
            Assert.Equal(BasicAccess, Read.BasicAccess);
            // The first eight bytes of the read UID match the eight-byte buffer that
            // WriteAccessCard filled.
            Assert.Equal(Read.UID.Take(8), UID);
        }

        [Fact]
        public void WriteInterrogationCardFillsTheUIDOnlyOnSuccessAndReportsFailure()
        {
            byte[] UID = Filled(8), Untouched = Filled(8);
            fixed (byte* pMac = Encoder(4), pNoMac = NoEncoder, pUID = UID, pUntouched = Untouched)
            {
                Assert.Equal(0, Bridge.WriteInterrogationCard(pMac, 3, pUID));
                Assert.Equal(1, Bridge.WriteInterrogationCard(pNoMac, 3, pUntouched));
            }
            Assert.Equal(Filled(8), Untouched);

            ReadOutputs Read = new ReadOutputs();
            Assert.Equal(0, ReadCard(Encoder(4), 3, Read));
            // The card written at StartSector 3 reads back with type 0xFF.
            Assert.Equal(EncoderAction.InterrogationCardType, Read.SaflokCardType[0]);
            Assert.Equal(Read.UID.Take(8), UID);
        }

        [Fact]
        public void ControlOperationPassesTheEncoderCodeThrough()
        {
            byte[] HostAddress = new byte[32];
            fixed (byte* pHost = HostAddress, pMac = Encoder(5), pNoMac = NoEncoder)
            {
                Assert.Equal(0, Bridge.ControlOperation((sbyte*)pHost, pMac, 1));
                // The encoder's error code reaches the caller unchanged.
                Assert.Equal(EncoderAction.EncoderError, Bridge.ControlOperation((sbyte*)pHost, pNoMac, 1));
            }
        }
    }
}
