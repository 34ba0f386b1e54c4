// Stand-in for R2API's SoundAPI (helper mod not available here): keeps every bank handed to it and
// returns the bank id read from the Wwise bank header (BKHD chunk), or 0 when the data is no bank.
using System;
using System.Collections.Generic;

namespace R2API
{
    public static class SoundAPI
    {
        public static class SoundBanks
        {
            public static readonly Dictionary<uint, byte[]> Loaded = new Dictionary<uint, byte[]>();

            // BKHD layout: "BKHD", uint32 chunk size, uint32 bank version, uint32 bank id (little-endian).
            public static uint Add(byte[] bank)
            {
                if (bank == null || bank.Length < 16 || bank[0] != 'B' || bank[1] != 'K' || bank[2] != 'H' || bank[3] != 'D')
                    return 0;
                uint id = BitConverter.ToUInt32(bank, 12);
                Loaded[id] = bank;
                return id;
            }
        }
    }
}
