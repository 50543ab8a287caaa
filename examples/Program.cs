/*
 * Calls each bridge method once against the encoders EncoderAction simulates per MAC address, then
 * makes one read that fails. All buffers are stackalloc memory, so the pointers stay valid only
 * until the method that made them returns. Every write erases the card on the encoder, so the
 * first ReadCard has to come between WriteCard and WriteAccessCard.
 */
using System;

namespace RalreRix.Example
{
    /// <summary>
    /// Plays a native caller's part once for each job of the bridge: it fills unmanaged buffers
    /// and hands their pointers to EVVETIASaflokUnmanagedInterface, here on the stand-in encoder
    /// from stubs/.
    /// </summary>
    public static unsafe class Program
    {
        public static void Main()
        {
            EVVETIASaflokUnmanagedInterface Bridge = new EVVETIASaflokUnmanagedInterface();

            sbyte* HostAddress = stackalloc sbyte[32];
            byte* MacAddress = stackalloc byte[6] { 0x00, 0x1A, 0x2B, 0x3C, 0x4D, 0x5E };
            // Kept all zero: EncoderAction finds no encoder at this address and returns
            // EncoderError.
            byte* NoMacAddress = stackalloc byte[6];

            // The literal brings its own terminating zero; its 10 bytes fit in the 16, and CopyTo
            // would throw on a shorter span.
            sbyte* EncoderIpAddress = stackalloc sbyte[16];
            "127.0.0.1\0"u8.CopyTo(new Span<byte>(EncoderIpAddress, 16));
            sbyte* PrintLines = stackalloc sbyte[32];
            "Room 101\0"u8.CopyTo(new Span<byte>(PrintLines, 32));

            // Bytes run from 0xA0 to 0xB0 (i = 16 gives 0xB0), so a read back shows each byte in
            // its place.
            byte* BasicAccess = stackalloc byte[17];
            for (int i = 0; i < 17; i++)
            {
                BasicAccess[i] = (byte)(0xA0 + i);
            }
            byte* POSData = stackalloc byte[48];
            new Span<byte>(POSData, 48).Fill(0x11);
            byte* ElevatorData = stackalloc byte[48];
            new Span<byte>(ElevatorData, 48).Fill(0x22);
            // sample data for three variable keys
            byte* VariableKeyData = stackalloc byte[4096];
            // Only 12 of the 4096 bytes are set.
            new Span<byte>(VariableKeyData, 12).Fill(0x33);

            byte* MagStrip1 = stackalloc byte[81];
            byte* MagStrip2 = stackalloc byte[41];
            byte* MagStrip3 = stackalloc byte[41];
            // The card's UID has seven bytes, so only the first seven of these sixteen come from
            // the card.
            byte* UID = stackalloc byte[16];
            byte MifareCardType = 0;

            // After the IP address come StartSector 1, the flags to write POS, elevator and
            // variable key data, card type 5 and 3 variable keys; a read at StartSector 1 gives
            // back the 5 and the 3.
            int iRetCode = Bridge.WriteCard(1, HostAddress, MacAddress, EncoderIpAddress, 1, 1, 1, 1, 5, BasicAccess, POSData, ElevatorData, VariableKeyData, 3,
                                            PrintLines, MagStrip1, MagStrip2, MagStrip3, UID, &MifareCardType);
            Console.WriteLine($"WriteCard: {iRetCode}, UID {Hex(UID, 16)}, Mifare type {MifareCardType}");

            // Uses the same encoder and StartSector 1, since EncoderAction's ReadCard fails unless
            // the sector matches the written card.
            ReadCard(Bridge, HostAddress, MacAddress);

            byte* AccessUID = stackalloc byte[8];
            // Erases the card written above; only WriteCard sets card type and variable key count,
            // so both drop to 0 here. The bridge returns 0 on success and 1 on failure.
            iRetCode = Bridge.WriteAccessCard(MacAddress, 1, BasicAccess, POSData, ElevatorData, VariableKeyData, AccessUID);
            Console.WriteLine($"WriteAccessCard: {iRetCode}, UID {Hex(AccessUID, 8)}");

            byte* InterrogationUID = stackalloc byte[8];
            // Replaces the access card with an empty card of type 0xFF on the same encoder.
            iRetCode = Bridge.WriteInterrogationCard(MacAddress, 1, InterrogationUID);
            Console.WriteLine($"WriteInterrogationCard: {iRetCode}, UID {Hex(InterrogationUID, 8)}");

            iRetCode = Bridge.ControlOperation(HostAddress, MacAddress, 1);
            Console.WriteLine($"ControlOperation: {iRetCode}");

            // No encoder answers at an all-zero MAC address: the outputs keep their 0xEE marks.
            ReadCard(Bridge, HostAddress, NoMacAddress);
        }

        /// <summary>
        /// Reads the card at StartSector 1 into buffers marked with 0xEE and prints the main values.
        /// </summary>
        private static void ReadCard(EVVETIASaflokUnmanagedInterface Bridge, sbyte* HostAddress, byte* MacAddress)
        {
            // 0xEE and 0xEEEE mark outputs the call leaves alone, so a failing read prints card
            // type 0xEE and a key count of 61166.
            byte SaflokCardType = 0xEE, MifareCardType = 0xEE;
            byte* BasicAccess = stackalloc byte[17];
            byte* POSData = stackalloc byte[48];
            byte* ElevatorData = stackalloc byte[48];
            byte* VariableKeyData = stackalloc byte[4096];
            byte* LogRecordsData = stackalloc byte[4096];
            byte* UID = stackalloc byte[16];
            new Span<byte>(BasicAccess, 17).Fill(0xEE);
            new Span<byte>(UID, 16).Fill(0xEE);
            ushort NumberOfVariableKey = 0xEEEE, NumberOfLogRecords = 0, LOCK_NB = 0;
            ushort LEN_LP1 = 0, LEN_LP2 = 0, LEN_LP3 = 0, LEN_PG = 0, LEN_LP4 = 0, LEN_LP5L = 0, LEN_LP5R = 0;
            byte* LP1 = stackalloc byte[16];
            byte* LP2 = stackalloc byte[4096];
            byte* LP3 = stackalloc byte[4096];
            byte* PG = stackalloc byte[16];
            byte* LP4 = stackalloc byte[4096];
            byte* LP5L = stackalloc byte[4096];
            byte* LP5R = stackalloc byte[4096];

            // Asks for POS and elevator data but no log records.
            int iRetCode = Bridge.ReadCard(HostAddress, MacAddress, 1, 1, 1, 0, &SaflokCardType, BasicAccess, POSData, ElevatorData, VariableKeyData, &NumberOfVariableKey,
                                           LogRecordsData, &NumberOfLogRecords, UID, &MifareCardType, &LOCK_NB, &LEN_LP1, &LEN_LP2, &LEN_LP3, &LEN_PG, &LEN_LP4, &LEN_LP5L, &LEN_LP5R,
                                           LP1, LP2, LP3, PG, LP4, LP5L, LP5R);
            Console.WriteLine($"ReadCard: {iRetCode}, card type 0x{SaflokCardType:X2}, UID {Hex(UID, 16)}, basic access {Hex(BasicAccess, 17)}, variable keys {NumberOfVariableKey}");
        }

        /// <summary>
        /// Gives uppercase text, two digits per byte: { 0xA0, 0x0B } gives "A00B". Length must not
        /// reach past the buffer's end.
        /// </summary>
        private static string Hex(byte* Buffer, int Length)
        {
            return Convert.ToHexString(new ReadOnlySpan<byte>(Buffer, Length));
        }
    }
}
