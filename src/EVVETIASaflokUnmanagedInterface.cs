/*
 * Bridges unmanaged callers that pass raw pointers to the managed EncoderAction methods. Each
 * public method copies fixed-size blocks from the caller's buffers into new managed arrays and
 * reads zero-terminated strings into strings. It then calls the matching EncoderAction method and
 * writes the results back through the caller's pointers. No state is kept between calls, so the
 * methods can be called in any order. WriteCard, ControlOperation and ReadCard pass on the
 * library's integer code, while WriteAccessCard and WriteInterrogationCard turn its boolean into 0
 * for success or 1 for failure.
 */
using System;

using EVVETIASaflokEncoder;
using System.Runtime.InteropServices;

namespace RalreRix
{
    /// <summary>
    /// Has no fields; every method works only on its own arguments and the static EncoderAction
    /// calls.
    /// </summary>
    public class EVVETIASaflokUnmanagedInterface
    {
        /// <summary>
        /// Copies every input block into managed arrays and forwards them, with the flags, to
        /// EncoderAction.WriteCard. Marshal.Copy reads exactly the count it is given, whatever the
        /// real buffer size, so callers must pass buffers of at least 32, 6, 17, 48, 48, 4096, 81,
        /// 41 and 41 bytes for these inputs. UID must have room for 16 bytes.
        /// </summary>
        public unsafe int WriteCard(byte EncoderType, sbyte* HostAddress, byte* MacAddress, sbyte* EncoderIpAddress, byte StartSector, byte WritePOSData, byte WriteElevatorData, byte WriteVariableKeyData, byte SaflokCardType, byte* BasicAccess, byte* POSData, byte* ElevatorData, byte* VariableKeyData, ushort NumberOfVariableKey,
                                            sbyte* PrintLines, byte* MagStrip1, byte* MagStrip2, byte* MagStrip3, byte* UID, byte* pMifareCardType)
        {
            // The host address is copied as a fixed 32-byte block rather than read as a string, so
            // any bytes after a terminator are passed along too.
            byte[] ManagedHostAddress = new byte[32];
            IntPtr pManagedHostAddress = new IntPtr(HostAddress);
            Marshal.Copy(pManagedHostAddress, ManagedHostAddress, 0, 32);

            byte[] ManagedMacAddress = new byte[6];
            IntPtr pManagedMacAddress = new IntPtr(MacAddress);
            Marshal.Copy(pManagedMacAddress, ManagedMacAddress, 0, 6);

            string ManagedEncoderIPAddress;
            // The String(sbyte*) constructor reads up to the first zero byte, so the encoder IP
            // address must be zero-terminated.
            ManagedEncoderIPAddress = new string(EncoderIpAddress);

            byte[] ManagedBasicAccess = new byte[17];
            IntPtr pManagedBasicAccess = new IntPtr(BasicAccess);
            Marshal.Copy(pManagedBasicAccess, ManagedBasicAccess, 0, 17);

            byte[] ManagedPOSData = new byte[48];
            IntPtr pManagedPOSData = new IntPtr(POSData);
            Marshal.Copy(pManagedPOSData, ManagedPOSData, 0, 48);

            byte[] ManagedElevatorData = new byte[48];
            IntPtr pManagedElevatorData = new IntPtr(ElevatorData);
            Marshal.Copy(pManagedElevatorData, ManagedElevatorData, 0, 48);

            // Variable key data is always copied as 4096 bytes; NumberOfVariableKey is passed
            // separately and does not shorten this copy.
            byte[] ManagedVariableKeyData = new byte[4096];
            IntPtr pManagedVariableKeyData = new IntPtr(VariableKeyData);
            Marshal.Copy(pManagedVariableKeyData, ManagedVariableKeyData, 0, 4096);

            // These start empty and are filled by the library through the ref arguments below.
            byte[] ManagedUID = new byte[16];
            byte ManagedMifareCardtype = 0;

            // prepare print lines
            string ManagedPrintLines;
            // Print lines are likewise read only up to the first zero byte.
            ManagedPrintLines = new string(PrintLines);

            // The three track buffers are read as 81, 41 and 41 bytes; shorter caller buffers
            // would be read past their end.
            byte[] ManagedMagStrip1 = new byte[81];
            IntPtr pManagedMagStrip1 = new IntPtr(MagStrip1);
            Marshal.Copy(pManagedMagStrip1, ManagedMagStrip1, 0, 81);

            byte[] ManagedMagStrip2 = new byte[41];
            IntPtr pManagedMagStrip2 = new IntPtr(MagStrip2);
            Marshal.Copy(pManagedMagStrip2, ManagedMagStrip2, 0, 41);

            byte[] ManagedMagStrip3 = new byte[41];
            IntPtr pManagedMagStrip3 = new IntPtr(MagStrip3);
            Marshal.Copy(pManagedMagStrip3, ManagedMagStrip3, 0, 41);

            int iRetCode = EncoderAction.WriteCard(EncoderType, ManagedHostAddress, ManagedMacAddress, ManagedEncoderIPAddress,
                                                    StartSector, WritePOSData, WriteElevatorData, WriteVariableKeyData, SaflokCardType,
                                                    ManagedBasicAccess, ManagedPOSData, ManagedElevatorData,
                                                    ManagedVariableKeyData, NumberOfVariableKey, ManagedPrintLines,
                                                    ManagedMagStrip1, ManagedMagStrip2, ManagedMagStrip3,
                                                    ref ManagedUID, ref ManagedMifareCardtype);

            // The UID and Mifare card type are written back whatever iRetCode is, so the caller
            // receives them even after a failed write. The UID array as returned by the library
            // must hold at least 16 bytes, or Marshal.Copy throws.
            IntPtr pUID = new IntPtr(UID);
            Marshal.Copy(ManagedUID, 0, pUID, 16);

            *pMifareCardType = ManagedMifareCardtype;

            return iRetCode;
        }

        /// <summary>
        /// Copies bufferSize bytes from pBuffer into a new managed array. This is the same copy
        /// that the public methods write out inline.
        /// </summary>
        private unsafe byte[] ConvertByteArrayToManaged(byte* pBuffer, int bufferSize)
        {
            byte[] ManagedBuffer = new byte[bufferSize];

            IntPtr pManagedBuffer = new IntPtr(pBuffer);
            Marshal.Copy(pManagedBuffer, ManagedBuffer, 0, bufferSize);

            return ManagedBuffer;
        }

        /// <summary>
        /// Writes an access card from the MAC address, the start sector and the data blocks, using
        /// the same copy sizes as WriteCard. UID receives only 8 bytes here.
        /// </summary>
        public unsafe int WriteAccessCard(byte* MacAddress, byte StartSector, byte* BasicAccess, byte* POSData, byte* ElevatorData, byte* VariableKeyData, byte* UID)
        {
            byte[] ManagedMacAddress = new byte[6];
            IntPtr pManagedMacAddress = new IntPtr(MacAddress);
            Marshal.Copy(pManagedMacAddress, ManagedMacAddress, 0, 6);

            byte[] ManagedBasicAccess = new byte[17];
            IntPtr pManagedBasicAccess = new IntPtr(BasicAccess);
            Marshal.Copy(pManagedBasicAccess, ManagedBasicAccess, 0, 17);

            byte[] ManagedPOSData = new byte[48];
            IntPtr pManagedPOSData = new IntPtr(POSData);
            Marshal.Copy(pManagedPOSData, ManagedPOSData, 0, 48);

            byte[] ManagedElevatorData = new byte[48];
            IntPtr pManagedElevatorData = new IntPtr(ElevatorData);
            Marshal.Copy(pManagedElevatorData, ManagedElevatorData, 0, 48);

            byte[] ManagedVariableKeyData = new byte[4096];
            IntPtr pManagedVariableKeyData = new IntPtr(VariableKeyData);
            Marshal.Copy(pManagedVariableKeyData, ManagedVariableKeyData, 0, 4096);

            // Eight bytes, half the UID size used by WriteCard and ReadCard.
            byte[] ManagedUID = new byte[8];

            bool bRet = EncoderAction.WriteAccessCard(ManagedMacAddress, StartSector, ManagedBasicAccess, ManagedPOSData, ManagedElevatorData,
                                                    ManagedVariableKeyData, ref ManagedUID);

            // The UID is copied out only when the library reports success.
            if (bRet)
            {
                IntPtr pUID = new IntPtr(UID);
                Marshal.Copy(ManagedUID, 0, pUID, 8);
            }

            // 0 on success and 1 when the library reports failure.
            return bRet ? 0 : 1;
        }

        /// <summary>
        /// Writes an interrogation card from just the MAC address and start sector. The 8-byte UID
        /// is copied out only when the library returns true, so on failure the caller's buffer
        /// keeps its earlier contents.
        /// </summary>
        public unsafe int WriteInterrogationCard(byte* MacAddress, byte StartSector, byte* UID)
        {
            byte[] ManagedMacAddress = new byte[6];
            IntPtr pManagedMacAddress = new IntPtr(MacAddress);
            Marshal.Copy(pManagedMacAddress, ManagedMacAddress, 0, 6);

            byte[] ManagedUID = new byte[8];

            bool bRet = EncoderAction.WriteInterrogationCard(ManagedMacAddress, StartSector, ref ManagedUID);

            if (bRet)
            {
                IntPtr pUID = new IntPtr(UID);
                Marshal.Copy(ManagedUID, 0, pUID, 8);
            }

            // 0 on success and 1 when the library reports failure.
            return bRet ? 0 : 1;
        }

        /// <summary>
        /// Sends one command byte to the encoder identified by the host and MAC address, and
        /// returns the library's code unchanged. Nothing is written back through the pointers.
        /// </summary>
        public unsafe int ControlOperation(sbyte* HostAddress, byte*MacAddress, byte Command)
        {
            byte[] ManagedHostAddress = new byte[32];
            IntPtr pManagedHostAddress = new IntPtr(HostAddress);
            Marshal.Copy(pManagedHostAddress, ManagedHostAddress, 0, 32);

            byte[] ManagedMacAddress = new byte[6];
            IntPtr pManagedMacAddress = new IntPtr(MacAddress);
            Marshal.Copy(pManagedMacAddress, ManagedMacAddress, 0, 6);

            return EncoderAction.ControlOperation(ManagedHostAddress, ManagedMacAddress, Command);
        }

        /// <summary>
        /// Reads a card into the caller's buffers. The input buffers are first copied into managed
        /// arrays, so the library sees whatever the caller left in them. Outputs are written back
        /// only when the library returns 0; on any other code every output pointer is left
        /// untouched.
        /// </summary>
        public unsafe int ReadCard(sbyte* HostAddress, byte* MacAddress, byte StartSector, byte ReadPOSData, byte ReadElevatorData, byte ReadLogRecords,
                                    byte* pSaflokCardType, byte* BasicAccess, byte* POSData, byte* ElevatorData, byte* VariableKeyData, ushort* pNumberOfVariableKey, byte* LogRecordsData, ushort* pNumberOfLogRecords,
                                    byte* UID, byte* pMifareCardType, ushort * pLOCK_NB, ushort* pLEN_LP1, ushort * pLEN_LP2, ushort * pLEN_LP3, ushort * pLEN_PG, ushort * pLEN_LP4, ushort * pLEN_LP5L, ushort * pLEN_LP5R,
                                    byte* bLP1, byte*bLP2, byte* bLP3, byte*bPG, byte*bLP4, byte* bLP5L, byte* bLP5R)
        {
            byte[] ManagedHostAddress = new byte[32];
            IntPtr pManagedHostAddress = new IntPtr(HostAddress);
            Marshal.Copy(pManagedHostAddress, ManagedHostAddress, 0, 32);

            byte[] ManagedMacAddress = new byte[6];
            IntPtr pManagedMacAddress = new IntPtr(MacAddress);
            Marshal.Copy(pManagedMacAddress, ManagedMacAddress, 0, 6);

            byte[] ManagedBasicAccess = new byte[17];
            IntPtr pManagedBasicAccess = new IntPtr(BasicAccess);
            Marshal.Copy(pManagedBasicAccess, ManagedBasicAccess, 0, 17);

            byte[] ManagedPOSData = new byte[48];
            IntPtr pManagedPOSData = new IntPtr(POSData);
            Marshal.Copy(pManagedPOSData, ManagedPOSData, 0, 48);

            byte[] ManagedElevatorData = new byte[48];
            IntPtr pManagedElevatorData = new IntPtr(ElevatorData);
            Marshal.Copy(pManagedElevatorData, ManagedElevatorData, 0, 48);

            byte[] ManagedVariableKeyData = new byte[4096];
            IntPtr pManagedVariableKeyData = new IntPtr(VariableKeyData);
            Marshal.Copy(pManagedVariableKeyData, ManagedVariableKeyData, 0, 4096);

            // Log records get a 4096-byte block, the same size as the variable key data.
            byte[] ManagedLogRecordsData = new byte[4096];
            IntPtr pManagedLogRecordsData = new IntPtr(LogRecordsData);
            Marshal.Copy(pManagedLogRecordsData, ManagedLogRecordsData, 0, 4096);


            // The counts, lengths and card types start at zero and are set by the library through
            // ref.
            ushort ManagedNumberOfVariableKey = 0;
            ushort ManagedNumberOfLogRecords = 0;
            byte[] ManagedUID = new byte[16];
            byte ManagedMifareCardtype = 0;

            byte ManagedSaflokCardType = 0;
            ushort ManagedLOCK_NB = 0;


            ushort ManagedLEN_LP1 = 0, ManagedLEN_LP2 = 0, ManagedLEN_LP3 = 0, ManagedLEN_PG = 0, ManagedLEN_LP4 = 0, ManagedLEN_LP5L = 0, ManagedLEN_LP5R = 0;
            // LP1 and PG get 16-byte arrays and the other five get 4096 bytes; the library may
            // replace any of them through ref.
            byte[] ManagedLP1_DATA = new byte[16], ManagedLP2_DATA = new byte[4096], ManagedLP3_DATA = new byte[4096], ManagedPG_DATA = new byte[16], ManagedLP4_DATA = new byte[4096], ManagedLP5L_DATA = new byte[4096], ManagedLP5R_DATA = new byte[4096];


            int iRetCode = EncoderAction.ReadCard(ManagedHostAddress, ManagedMacAddress, StartSector, ReadPOSData, ReadElevatorData, ReadLogRecords,
                                                    ref ManagedSaflokCardType, ref ManagedBasicAccess, ref ManagedPOSData, ref ManagedElevatorData,
                                                    ref ManagedVariableKeyData, ref ManagedNumberOfVariableKey, ref ManagedLogRecordsData, ref ManagedNumberOfLogRecords,
                                                    ref ManagedLOCK_NB, ref ManagedLEN_LP1, ref ManagedLEN_LP2, ref ManagedLEN_LP3, ref ManagedLEN_PG, ref ManagedLEN_LP4, ref ManagedLEN_LP5L, ref ManagedLEN_LP5R,
                                                    ref ManagedLP1_DATA, ref ManagedLP2_DATA, ref ManagedLP3_DATA, ref ManagedPG_DATA, ref ManagedLP4_DATA, ref ManagedLP5L_DATA, ref ManagedLP5R_DATA,
                                                    ref ManagedUID, ref ManagedMifareCardtype);




            // Any nonzero code skips every write-back below.
            if (iRetCode == 0)
            {
                IntPtr pReadBasicAccess = new IntPtr(BasicAccess);
                // Copies the length of the array as it stands after the call, which may differ
                // from the 17 bytes sent in if the library replaced it, so the caller's buffer
                // must fit that length. The other fixed blocks below follow the same rule.
                Marshal.Copy(ManagedBasicAccess, 0, pReadBasicAccess, ManagedBasicAccess.Length);

                IntPtr pReadPOS = new IntPtr(POSData);
                Marshal.Copy(ManagedPOSData, 0, pReadPOS, ManagedPOSData.Length);

                IntPtr pReadElevator = new IntPtr(ElevatorData);
                Marshal.Copy(ManagedElevatorData, 0, pReadElevator, ManagedElevatorData.Length);

                IntPtr pReadVariableKey = new IntPtr(VariableKeyData);
                Marshal.Copy(ManagedVariableKeyData, 0, pReadVariableKey, ManagedVariableKeyData.Length);
                *pNumberOfVariableKey = ManagedNumberOfVariableKey;


                // Log data is copied in full, while the record count goes out separately through
                // its own pointer.
                IntPtr pReadLogRecords = new IntPtr(LogRecordsData);
                Marshal.Copy(ManagedLogRecordsData, 0, pReadLogRecords, ManagedLogRecordsData.Length);
                *pNumberOfLogRecords = ManagedNumberOfLogRecords;


                *pLOCK_NB = ManagedLOCK_NB;
                *pLEN_LP1 = ManagedLEN_LP1;
                *pLEN_LP2 = ManagedLEN_LP2;
                *pLEN_LP3 = ManagedLEN_LP3;
                *pLEN_PG = ManagedLEN_PG;
                *pLEN_LP4 = ManagedLEN_LP4;
                *pLEN_LP5L = ManagedLEN_LP5L;
                *pLEN_LP5R = ManagedLEN_LP5R;
                // copy content
                if (ManagedLEN_LP1 > 0)
                {
                    // Each block copies exactly its reported length; for example, a LEN_LP2 of 300
                    // copies 300 bytes to bLP2. A length of zero leaves that caller buffer
                    // untouched. If a reported length exceeds the returned array's size,
                    // Marshal.Copy throws.
                    IntPtr pData = new IntPtr(bLP1);
                    Marshal.Copy(ManagedLP1_DATA, 0, pData, ManagedLEN_LP1);
                }
                if (ManagedLEN_LP2 > 0)
                {
                    IntPtr pData = new IntPtr(bLP2);
                    Marshal.Copy(ManagedLP2_DATA, 0, pData, ManagedLEN_LP2);
                }
                if (ManagedLEN_LP3 > 0)
                {
                    IntPtr pData = new IntPtr(bLP3);
                    Marshal.Copy(ManagedLP3_DATA, 0, pData, ManagedLEN_LP3);
                }
                if (ManagedLEN_PG > 0)
                {
                    IntPtr pData = new IntPtr(bPG);
                    Marshal.Copy(ManagedPG_DATA, 0, pData, ManagedLEN_PG);
                }
                if (ManagedLEN_LP4 > 0)
                {
                    IntPtr pData = new IntPtr(bLP4);
                    Marshal.Copy(ManagedLP4_DATA, 0, pData, ManagedLEN_LP4);
                }
                if (ManagedLEN_LP5L > 0)
                {
                    IntPtr pData = new IntPtr(bLP5L);
                    Marshal.Copy(ManagedLP5L_DATA, 0, pData, ManagedLEN_LP5L);
                }
                if (ManagedLEN_LP5R > 0)
                {
                    IntPtr pData = new IntPtr(bLP5R);
                    Marshal.Copy(ManagedLP5R_DATA, 0, pData, ManagedLEN_LP5R);
                }

                // The UID is copied as 16 bytes here, as in WriteCard, while both card types go
                // out through single-byte pointers.
                IntPtr pUID = new IntPtr(UID);
                Marshal.Copy(ManagedUID, 0, pUID, 16);

                *pSaflokCardType = ManagedSaflokCardType;
                *pMifareCardType = ManagedMifareCardtype;
            }

           

            

            // Returns the library's code unchanged, whether or not any outputs were written.
            return iRetCode;
        }


    }
}
