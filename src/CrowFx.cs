using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace ItachiMod {
  /// <summary>Crow and feather bursts for a swap between bodies.</summary>
  public static class CrowFx {
    /// <summary>Full swap burst of both bodies.</summary>
    public static void Swap(Vector3 fromFoot, Vector3 toFoot, int seed) {
      // From where he'd been standing: crows lift away plus a feather flurry.
      Crows.Burst(fromFoot, Crow.SwapCrows, Vector3.zero, seed);
      ItachiFx.Feathers(fromFoot + Vector3.up, 10, 0.5f);
      // A negative seed yields a value in -359..0, since C# % keeps the dividend's sign. On the
      // arrival quad below, seed * 7 wraps for seeds above int.MaxValue / 7.
      ItachiFx.Quad(ItachiFx.SmokeMat, fromFoot + Vector3.up * 0.9f, 1.8f, 0.45f, seed % 360, 1.9f, 40f, alphaPow: 1.2f);
      // The arrival: crows burst out at the destination.
      Crows.Burst(toFoot, Crow.SwapCrows - 2, Vector3.up * 0.8f, seed + 3);
      ItachiFx.Feathers(toFoot + Vector3.up, 8, 0.45f, Vector3.up * 0.4f);
      ItachiFx.Quad(ItachiFx.SmokeMat, toFoot + Vector3.up * 0.9f, 1.6f, 0.4f, (seed * 7) % 360, 1.8f, -40f, alphaPow: 1.2f);
    }
  }
}
