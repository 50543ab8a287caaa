// Stand-in for the encoder library and the key-card encoder device it drives, which this
// project does not have. It simulates encoders in memory for the life of the process: each
// encoder, named by its MAC address, holds one card in its slot. Nothing reaches a network,
// a printer or a mag stripe head.
using System;
using System.Collections.Generic;

namespace EVVETIASaflokEncoder
{
    public static class EncoderAction
    {
        /// <summary>
        /// The one error code: no encoder answers at an all-zero MAC address, or the card cannot
        /// be read.
        /// </summary>
        public const int EncoderError = 1;

        /// <summary>
        /// The Mifare type of every card in the stand-in's encoders.
        /// </summary>
        public const byte CardMifareType = 1;

        /// <summary>
        /// The card type that WriteInterrogationCard leaves on a card.
        /// </summary>
        public const byte InterrogationCardType = 0xFF;

        private class Card
        {
            public byte[] UID = new byte[7];
            public bool Blank = true;
            public byte StartSector, SaflokCardType;
            public byte[] BasicAccess, POSData, ElevatorData, VariableKeyData;
            public ushort NumberOfVariableKey;

            // Each write replaces everything that the card held before.
            public void Erase(byte NewStartSector)
            {
                Blank = false;
                StartSector = NewStartSector;
                SaflokCardType = 0;
                BasicAccess = new byte[17];
                POSData = new byte[48];
                ElevatorData = new byte[48];
                VariableKeyData = new byte[4096];
                NumberOfVariableKey = 0;
            }

            // Fills the caller's UID array, whose length the bridge fixes, from the front.
            public void HandBackUID(byte[] Target)
            {
                Array.Copy(UID, Target, Math.Min(UID.Length, Target.Length));
            }
        }

        private static readonly Dictionary<string, Card> Encoders = new Dictionary<string, Card>();

        /// <summary>
        /// The card in the slot of the encoder at MacAddress, or null when the address is all
        /// zero. An encoder's card gets a random UID when the encoder is first used.
        /// </summary>
        private static Card Slot(byte[] MacAddress)
        {
            if (Array.TrueForAll(MacAddress, b => b == 0))
            {
                return null;
            }

            lock (Encoders)
            {
                string Key = Convert.ToHexString(MacAddress);
                if (!Encoders.TryGetValue(Key, out Card SlotCard))
                {
                    SlotCard = new Card();
                    Random.Shared.NextBytes(SlotCard.UID);
                    Encoders[Key] = SlotCard;
                }
                return SlotCard;
            }
        }

        public static int WriteCard(byte EncoderType, byte[] HostAddress, byte[] MacAddress, string EncoderIpAddress, byte StartSector, byte WritePOSData, byte WriteElevatorData, byte WriteVariableKeyData, byte SaflokCardType,
                                    byte[] BasicAccess, byte[] POSData, byte[] ElevatorData, byte[] VariableKeyData, ushort NumberOfVariableKey, string PrintLines,
                                    byte[] MagStrip1, byte[] MagStrip2, byte[] MagStrip3, ref byte[] UID, ref byte MifareCardType)
        {
            Card SlotCard = Slot(MacAddress);
            if (SlotCard == null)
            {
                return EncoderError;
            }

            SlotCard.Erase(StartSector);
            SlotCard.SaflokCardType = SaflokCardType;
            SlotCard.BasicAccess = (byte[])BasicAccess.Clone();
            if (WritePOSData != 0)
            {
                SlotCard.POSData = (byte[])POSData.Clone();
            }
            if (WriteElevatorData != 0)
            {
                SlotCard.ElevatorData = (byte[])ElevatorData.Clone();
            }
            if (WriteVariableKeyData != 0)
            {
                SlotCard.VariableKeyData = (byte[])VariableKeyData.Clone();
                SlotCard.NumberOfVariableKey = NumberOfVariableKey;
            }

            SlotCard.HandBackUID(UID);
            MifareCardType = CardMifareType;
            return 0;
        }

        public static bool WriteAccessCard(byte[] MacAddress, byte StartSector, byte[] BasicAccess, byte[] POSData, byte[] ElevatorData, byte[] VariableKeyData, ref byte[] UID)
        {
            Card SlotCard = Slot(MacAddress);
            if (SlotCard == null)
            {
                return false;
            }

            SlotCard.Erase(StartSector);
            SlotCard.BasicAccess = (byte[])BasicAccess.Clone();
            SlotCard.POSData = (byte[])POSData.Clone();
            SlotCard.ElevatorData = (byte[])ElevatorData.Clone();
            SlotCard.VariableKeyData = (byte[])VariableKeyData.Clone();

            SlotCard.HandBackUID(UID);
            return true;
        }

        public static bool WriteInterrogationCard(byte[] MacAddress, byte StartSector, ref byte[] UID)
        {
            Card SlotCard = Slot(MacAddress);
            if (SlotCard == null)
            {
                return false;
            }

            SlotCard.Erase(StartSector);
            SlotCard.SaflokCardType = InterrogationCardType;

            SlotCard.HandBackUID(UID);
            return true;
        }

        public static int ControlOperation(byte[] HostAddress, byte[] MacAddress, byte Command)
        {
            return Slot(MacAddress) == null ? EncoderError : 0;
        }

        /// <summary>
        /// No lock has written to a card here, so there are no log records and no lock data:
        /// NumberOfLogRecords, LOCK_NB and every LEN_* stay 0.
        /// </summary>
        public static int ReadCard(byte[] HostAddress, byte[] MacAddress, byte StartSector, byte ReadPOSData, byte ReadElevatorData, byte ReadLogRecords,
                                   ref byte SaflokCardType, ref byte[] BasicAccess, ref byte[] POSData, ref byte[] ElevatorData,
                                   ref byte[] VariableKeyData, ref ushort NumberOfVariableKey, ref byte[] LogRecordsData, ref ushort NumberOfLogRecords,
                                   ref ushort LOCK_NB, ref ushort LEN_LP1, ref ushort LEN_LP2, ref ushort LEN_LP3, ref ushort LEN_PG, ref ushort LEN_LP4, ref ushort LEN_LP5L, ref ushort LEN_LP5R,
                                   ref byte[] LP1_DATA, ref byte[] LP2_DATA, ref byte[] LP3_DATA, ref byte[] PG_DATA, ref byte[] LP4_DATA, ref byte[] LP5L_DATA, ref byte[] LP5R_DATA,
                                   ref byte[] UID, ref byte MifareCardType)
        {
            Card SlotCard = Slot(MacAddress);
            if (SlotCard == null || SlotCard.Blank || SlotCard.StartSector != StartSector)
            {
                return EncoderError;
            }

            SaflokCardType = SlotCard.SaflokCardType;
            BasicAccess = (byte[])SlotCard.BasicAccess.Clone();
            if (ReadPOSData != 0)
            {
                POSData = (byte[])SlotCard.POSData.Clone();
            }
            if (ReadElevatorData != 0)
            {
                ElevatorData = (byte[])SlotCard.ElevatorData.Clone();
            }
            VariableKeyData = (byte[])SlotCard.VariableKeyData.Clone();
            NumberOfVariableKey = SlotCard.NumberOfVariableKey;

            SlotCard.HandBackUID(UID);
            MifareCardType = CardMifareType;
            return 0;
        }
    }
}
