// Stand-in for the other mod (Konoha) that src/ItachiUnlock.cs finds by reflection: it announces that a
// character read the Uchiha tablet.
using System;

namespace KonohaMod
{
    public static class KonohaSignals
    {
        public static event Action<RoR2.CharacterBody, string> UchihaTabletRead;

        public static void ReadTablet(RoR2.CharacterBody reader, string path) => UchihaTabletRead?.Invoke(reader, path);
    }
}
