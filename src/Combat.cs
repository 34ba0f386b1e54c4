using System;
using System.Collections.Generic;
using R2API;
using RoR2;
using RoR2.Navigation;
using UnityEngine;
using UnityEngine.Networking;

namespace ItachiMod {
  /// <summary>Shared combat helpers: target filtering, spheres / capsules / boxes / cones with sight checks,
  /// damage construction with rightful attribution, plus ground finding.</summary>
  public static class Combat {
    /// <summary>Name of the cast currently dealing damage; written into trace records.</summary>
    public static string Source = "";

    // Reused, so the gameplay hot paths (blink, sweep) don't allocate one per hit-scan.
    static readonly Collider[] buffer = new Collider[512];
    /// <summary>
    /// RaycastNonAlloc stops filling at the array length, so hits past the 32nd on one ray are
    /// dropped.
    /// </summary>
    static readonly RaycastHit[] rayHits = new RaycastHit[32];

    /// <summary>Per-physics-step cap on the hits dealt by SpreadDealer.</summary>
    public static int PerStep = 6;

    /// <summary>Debug sink: every dealt hit gets a one-line record. Null = silent.</summary>
    public static Action<string> Trace;

    /// <summary>Hurtbox target rules — used on the server, where damage actually lands. A character is identified
    /// by its <b>HealthComponent</b>, never its hurtbox object, since several hurtboxes share one body.</summary>
    public static bool Target(HurtBox hurt, CharacterBody attacker) {
      if (!hurt || !hurt.healthComponent || !hurt.healthComponent.alive || !attacker || !attacker.teamComponent) return false;
      // Comparing health components excludes every hurtbox of the attacker's own body, not just
      // one.
      if (hurt.healthComponent == attacker.healthComponent) return false;
      HealthComponent hc = hurt.healthComponent;
      CharacterBody victim = hc.body;
      // When the victim has no body or team component, the hurtbox's own team index stands in.
      TeamIndex team = victim && victim.teamComponent ? victim.teamComponent.teamIndex : hurt.teamIndex;
      // A match on either reading rejects, so a body-less hurtbox is still filtered by its own
      // team.
      if (team == attacker.teamComponent.teamIndex || hurt.teamIndex == attacker.teamComponent.teamIndex) return false;
      // Same-team cases have already returned false, so this only decides the remaining cross-team
      // hits.
      return FriendlyFireManager.ShouldDirectHitProceed(hc, attacker.teamComponent.teamIndex);
    }

    /// <summary>Body-level relation test — for effects that act on a character itself (afflictions, star marks, return logic), not through hurtboxes.</summary>
    public static bool TargetBody(CharacterBody victim, CharacterBody attacker) {
      if (!victim || !attacker || victim == attacker || !victim.healthComponent || !victim.healthComponent.alive || !attacker.teamComponent) return false;
      // A victim without a team component counts as None, so it passes unless the attacker is also
      // on None.
      TeamIndex team = victim.teamComponent ? victim.teamComponent.teamIndex : TeamIndex.None;
      if (team == attacker.teamComponent.teamIndex) return false;
      return FriendlyFireManager.ShouldDirectHitProceed(victim.healthComponent, attacker.teamComponent.teamIndex);
    }

    // The world layer only.
    public static bool Visible(Vector3 a, Vector3 b) {
      // Only world geometry blocks sight; characters and triggers never do.
      return !Physics.Linecast(a, b, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
    }

    /// <summary>
    /// Nearest point on the hurtbox collider; falls back to its transform, and a null hurtbox
    /// returns the query point itself.
    /// </summary>
    public static Vector3 Point(HurtBox h, Vector3 from) {
      Collider c = h ? h.collider : null;
      return c ? c.ClosestPoint(from) : (h ? h.transform.position : from);
    }

    /// <summary>Attribute and convert one hit. Crits, force and type come from the caller — most attacks are <see cref="CharacterBody.RollCrit"/> rolls.</summary>
    public static bool Deal(CharacterBody attacker, HurtBox hurt, Vector3 position, float coefficient, float proc, bool crit, Vector3 force, DamageType type = DamageType.Generic, GameObject inflictor = null, DamageColorIndex color = DamageColorIndex.Default, DamageSource damageSource = DamageSource.NoneSpecified) {
      // Only the server applies damage. Target is checked again because deferred hits may reach a
      // target that died after it was picked.
      if (!NetworkServer.active || !Target(hurt, attacker)) return false;
      DamageInfo d = new DamageInfo {
        attacker = attacker.gameObject,
        inflictor = inflictor ? inflictor : attacker.gameObject,
        // Scales with the LIVE damage stat.
        damage = attacker.damage * coefficient,
        crit = crit,
        position = position, force = force,
        procCoefficient = proc,
        damageType = new DamageTypeCombo(type, DamageTypeExtended.Generic, damageSource),
        damageColorIndex = color
      };
      HealthComponent hc = hurt.healthComponent;
      float before = hc.combinedHealth;
      // Prime must run before TakeDamage; Settle runs after it, and only when Prime returned true.
      bool deceived = Deception.Prime(d, hc, damageSource);
      hc.TakeDamage(d);
      if (deceived) Deception.Settle(d, hc, damageSource);
      // Hit events fire only for damage that was not rejected.
      if (!d.rejected) {
        GlobalEventManager.instance?.OnHitEnemy(d, hc.gameObject);
        GlobalEventManager.instance?.OnHitAll(d, hc.gameObject);
      }
      // The string is built only when a sink is attached. Loss spans Prime, TakeDamage and Settle
      // together.
      if (Trace != null) Trace("DAMAGE source=" + Source + " slot=" + damageSource + " victim=" + (hc.body ? hc.body.name : hc.name)
        + " team=" + (hc.body && hc.body.teamComponent ? hc.body.teamComponent.teamIndex.ToString() : "?")
        + " coef=" + coefficient.ToString("0.00") + " loss=" + (before - hc.combinedHealth).ToString("0.0")
        + " rejected=" + d.rejected);
      // True means not rejected, not that health actually dropped.
      return !d.rejected;
    }

    /// <summary>Capsule sweep — for blink / tracking path hits. Collects targets, dedupes by health component.</summary>
    public static int Capsule(CharacterBody attacker, Vector3 a, Vector3 b, float radius, List<HurtBox> into, HashSet<HealthComponent> exclude) {
      // Collide includes trigger colliders; results past 512 are dropped.
      int n = Physics.OverlapCapsuleNonAlloc(a, b, radius, buffer, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
      int added = 0;
      for (int i = 0; i < n; i++) {
        HurtBox hurt = buffer[i].GetComponent<HurtBox>();
        // exclude must not be null. It carries health components already hit across separate
        // sweeps.
        if (!Target(hurt, attacker) || exclude.Contains(hurt.healthComponent)) continue;
        // into is never cleared, so entries from earlier calls also count as duplicates.
        bool dup = false; foreach (HurtBox x in into) if (x.healthComponent == hurt.healthComponent) { dup = true; break; }
        if (!dup) { into.Add(hurt); added++; }
      }
      // Counts only hurtboxes added by this call.
      return added;
    }

    /// <summary>All valid targets inside a sphere, deduped to ONE hurtbox per character (nearest body surface),
    /// nearest first. Optionally requires line of sight from <paramref name="origin"/>; inside arm's reach is always reachable.</summary>
    public static List<HurtBox> Around(CharacterBody attacker, Vector3 origin, float radius, bool sight = true) {
      Dictionary<HealthComponent, HurtBox> best = new Dictionary<HealthComponent, HurtBox>();
      int n = Physics.OverlapSphereNonAlloc(origin, radius, buffer, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
      for (int i = 0; i < n; i++) {
        HurtBox h = buffer[i].GetComponent<HurtBox>();
        if (!Target(h, attacker)) continue;
        Vector3 bodyPt = buffer[i].ClosestPoint(origin);
        // Within 0.5 m (0.25 squared) no sight check is made, so a target pressed against the
        // origin is reachable through geometry.
        if (sight && (bodyPt - origin).sqrMagnitude > 0.25f && !Visible(origin, bodyPt)) continue;
        // Keeps the hurtbox whose surface is nearer the origin; on a tie the first one found
        // stays.
        if (best.TryGetValue(h.healthComponent, out HurtBox other)
          && (Point(h, origin) - origin).sqrMagnitude >= (Point(other, origin) - origin).sqrMagnitude) continue;
        best[h.healthComponent] = h;
      }
      List<HurtBox> result = new List<HurtBox>(best.Values);
      result.Sort((x, y) => (Point(x, origin) - origin).sqrMagnitude.CompareTo((Point(y, origin) - origin).sqrMagnitude));
      return result;
    }

    /// <summary>
    /// Deal damage to every target in a sphere, radially. Returns how many were hit. Optionally provide <paramref name="once"/> so
    /// a target already hit by an earlier sweep isn't double-damaged (e.g. a swap clone approaching along the same path).
    /// </summary>
    public static int Blast(CharacterBody attacker, Vector3 center, float radius, float coefficient, float proc, float force, DamageType type = DamageType.Generic, HashSet<HealthComponent> once = null, GameObject inflictor = null, float upward = 0.35f, DamageSource damageSource = DamageSource.NoneSpecified, bool sight = true) {
      // Clients get 0 and deal nothing.
      if (!NetworkServer.active || !attacker) return 0;
      // One crit roll per CAST, not per target.
      bool crit = attacker.RollCrit();
      int n = 0;
      List<HurtBox> targets = Around(attacker, center, radius, sight);
      foreach (HurtBox hurt in targets) {
        // Add returns false for a character already in the set. It also records the character
        // before Deal, so a rejected hit still blocks later sweeps.
        if (once != null && !once.Add(hurt.healthComponent)) continue;
        Vector3 p = Point(hurt, center);
        // The push is flattened, then tilted up. Example: dir (1,0,0), upward 0.35 gives about
        // (0.944, 0.330, 0); with force 1000 that is 944 outward and 330 up.
        Vector3 dir = p - center; dir.y = 0f;
        // A target within 0.1 m horizontally of the center is pushed straight up.
        dir = dir.sqrMagnitude < 0.01f ? Vector3.up : dir.normalized;
        if (Deal(attacker, hurt, p, coefficient, proc, crit, ((dir + Vector3.up * upward).normalized) * force, type, inflictor, damageSource: damageSource)) n++;
      }
      return n;
    }

    /// <summary>Deferred burst cast: resolves the targets now and hands them to a <see cref="SpreadDealer"/>, which deals
    /// a bounded number of them per physics step. Returns how many targets were resolved.</summary>
    public static int BlastSpread(CharacterBody attacker, Vector3 center, float radius, float coefficient, float proc, float force, DamageType type = DamageType.Generic, float upward = 0.35f, string source = null, DamageSource damageSource = DamageSource.NoneSpecified) {
      if (!NetworkServer.active || !attacker) return 0;
      // Resolve the target list ONCE on this frame; later frames only apply what was resolved here.
      List<HurtBox> targets = Around(attacker, center, radius, true);
      // No targets means no dealer object is created.
      if (targets.Count == 0) return 0;
      SpreadDealer spread = new GameObject("ItachiBlastSpread").AddComponent<SpreadDealer>();
      spread.attacker = attacker; spread.center = center; spread.coef = coefficient; spread.proc = proc;
      // Crit is rolled once here and shared by every deferred hit.
      spread.force = force; spread.type = type; spread.upward = upward; spread.crit = attacker.RollCrit();
      // Captured now because the static Source may have changed before later steps run.
      spread.source = source ?? Source;
      spread.damageSource = damageSource;
      spread.targets.AddRange(targets);
      // Returns the resolved count, not the hits dealt.
      return targets.Count;
    }

    /// <summary>Deferred burst-cast workhorse behind <see cref="BlastSpread"/>: holds the resolved target list and
    /// deals at most <see cref="PerStep"/> of them per physics step, with the crit captured at cast time.
    /// Destroys itself once the list is drained or the attacker is gone.</summary>
    public sealed class SpreadDealer : MonoBehaviour {
      /// <summary>
      /// Consumed from the front, so hits land in Around's nearest-first order.
      /// </summary>
      public readonly List<HurtBox> targets = new List<HurtBox>();
      public CharacterBody attacker;
      public Vector3 center;
      public float coef, proc, force, upward;
      public DamageType type;
      public bool crit; public string source;
      public DamageSource damageSource;
      void FixedUpdate() {
        // Only live targets count against PerStep, so dead entries can be dropped beyond the cap.
        // Example: 14 live targets with PerStep 6 are dealt 6, 6, then 2 over three steps.
        int done = 0;
        // Source is set right before each Deal, since a nested cast triggered inside Deal may have changed it.
        while (targets.Count > 0 && done < PerStep) {
          HurtBox hurt = targets[0]; targets.RemoveAt(0);
          if (!hurt || !hurt.healthComponent || !hurt.healthComponent.alive || !attacker) continue;
          done++;
          Vector3 p = Point(hurt, center);
          Vector3 dir = p - center; dir.y = 0f;
          dir = dir.sqrMagnitude < 0.01f ? Vector3.up : dir.normalized;
          Vector3 push = (dir + Vector3.up * upward).normalized * force;
          Source = source;
          Deal(attacker, hurt, p, coef, proc, crit, push, type, damageSource: damageSource);
        }
        // If the attacker is gone, the remaining targets are abandoned.
        if (targets.Count == 0 || !attacker) Destroy(gameObject);
      }
    }

    /// <summary>Aim / build / combat raycast — returns whether anything valid (world OR a target) lies along the ray, and the hit. Skips self and self-children so a held prop never blocks the ground.</summary>
    public static bool AimHit(Ray ray, CharacterBody owner, float range, out RaycastHit best, bool entities = true) {
      best = default;
      float bestDist = float.MaxValue;
      int mask = LayerIndex.world.mask | (entities ? LayerIndex.entityPrecise.mask : 0);
      int n = Physics.RaycastNonAlloc(ray, rayHits, range, mask, QueryTriggerInteraction.Ignore);
      for (int i = 0; i < n; i++) {
        // RaycastNonAlloc results are not in distance order, so the nearest valid hit is tracked
        // by hand.
        RaycastHit hit = rayHits[i]; if (hit.distance >= bestDist || !hit.collider) continue;
        HurtBox h = hit.collider.GetComponent<HurtBox>();
        // Hurtboxes that are not valid targets, including the owner's own, are skipped, letting
        // the ray pass through them.
        if (h) { if (!Target(h, owner)) continue; }
        else if (owner && hit.collider.transform.IsChildOf(owner.gameObject.transform)) continue;
        best = hit; bestDist = hit.distance;
      }
      return bestDist < float.MaxValue;
    }

    /// <summary>Bracket-mark box: all valid targets in an oriented volume, DEDUPED to one hurtbox per character
    /// (bullseye preferred).</summary>
    public static int Box(CharacterBody attacker, Vector3 center, Vector3 half, Quaternion rot, Dictionary<HealthComponent, HurtBox> into) {
      // Cleared on every call, so into holds only this box's results.
      into.Clear();
      int n = Physics.OverlapBoxNonAlloc(center, half, buffer, rot, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
      for (int i = 0; i < n; i++) {
        HurtBox h = buffer[i].GetComponent<HurtBox>();
        if (!Target(h, attacker)) continue;
        // The first hurtbox per character stays unless a bullseye replaces it. Among several
        // bullseyes, the last one wins.
        if (!into.ContainsKey(h.healthComponent) || h.isBullseye) into[h.healthComponent] = h;
      }
      return into.Count;
    }

    /// <summary>All valid targets in a forward cone (origin → +dir, <paramref name="halfAngle"/> degrees off the axis), optionally by sight (same rule as <see cref="Around"/>).</summary>
    public static List<HurtBox> Cone(CharacterBody attacker, Vector3 origin, Vector3 dir, float range, float halfAngle, bool sight = false) {
      List<HurtBox> result = new List<HurtBox>();
      // Example: halfAngle 30 gives cos ≈ 0.866.
      dir = dir.normalized; float cos = Mathf.Cos(halfAngle * Mathf.Deg2Rad);
      // Sight defaults to false here, unlike Around; results keep its nearest-first order.
      foreach (HurtBox h in Around(attacker, origin, range, sight)) {
        Vector3 d = Point(h, origin) - origin;
        float dist = d.magnitude;
        // Within 2.5 m any angle passes. Max(0.01) guards the division at zero distance.
        if (dist < 2.5f || Vector3.Dot(d / Mathf.Max(0.01f, dist), dir) >= cos) result.Add(h);
      }
      return result;
    }

    /// <summary>Targets in a forward CYLINDER: within <paramref name="range"/> horizontally and within
    /// [<paramref name="minUp"/>,<paramref name="maxUp"/>] meters above the given feet position. The vertical
    /// band is what makes downward air-cast strikes usable instead of the 360° fling they turn into when aimed down.</summary>
    public static List<HurtBox> Front(CharacterBody attacker, Vector3 origin, Vector3 fwd, float range, float halfAngle, float minUp, float maxUp) {
      List<HurtBox> result = new List<HurtBox>();
      // If fwd is vertical it flattens to zero. Then only targets within 2 m pass when halfAngle
      // is below 90°.
      fwd.y = 0f; fwd = fwd.normalized;
      float cos = Mathf.Cos(halfAngle * Mathf.Deg2Rad);
      // A sphere at mid-band height just covers the cylinder. Example: range 6, band 0..4 gives
      // center 2 m up and radius √(36 + 4) ≈ 6.32.
      foreach (HurtBox h in Around(attacker, origin + Vector3.up * ((minUp + maxUp) * 0.5f), Mathf.Sqrt(range * range + (maxUp - minUp) * (maxUp - minUp) * 0.25f), sight: false)) {
        // Height and distance are measured from the feet position, not the sphere center.
        Vector3 d = Point(h, origin) - origin;
        float up = d.y;
        d.y = 0f;
        float dist = d.magnitude;
        if (up < minUp || up > maxUp || dist > range) continue;
        if (dist < 2f || Vector3.Dot(d / Mathf.Max(0.01f, dist), fwd) >= cos) result.Add(h);
      }
      return result;
    }

    /// <summary>Find the ground beneath a point; returns the point itself if nothing found.</summary>
    public static Vector3 Ground(Vector3 p, float down = 60f) {
      // Starts 3 m above p, so ground up to 3 m higher is found; the default reaches 57 m below p.
      if (Physics.Raycast(p + Vector3.up * 3f, Vector3.down, out RaycastHit hit, down, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) return hit.point;
      return p;
    }

    /// <summary>Like Ground, but reports whether a surface was actually found.</summary>
    public static bool TryGround(Vector3 p, float down, out Vector3 g) {
      // Starts 1.5 m above p, so it reaches down minus 1.5 m below p.
      if (Physics.Raycast(p + Vector3.up * 1.5f, Vector3.down, out RaycastHit hit, down, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) { g = hit.point; return true; }
      g = p; return false;
    }

    /// <summary>True for champion / boss / heavy bodies — used to give heavier enemies subtler launches.</summary>
    public static bool IsHeavy(CharacterBody b) {
      // Either a motor or a rigidbody mass at or above 700 counts.
      return b && (b.isChampion || b.isBoss || (b.characterMotor && b.characterMotor.mass >= 700f) || (b.rigidbody && b.rigidbody.mass >= 700f));
    }

    /// <summary>
    /// b must not be null, unlike IsHeavy. The motor is preferred, then the rigidbody, else 100.
    /// </summary>
    public static float Mass(CharacterBody b) {
      return b.characterMotor ? b.characterMotor.mass : (b.rigidbody ? b.rigidbody.mass : 100f);
    }
  }
}
