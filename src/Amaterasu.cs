/*
 * Implements the Amaterasu skill for RoR2. A skill def keeps the skill unready while Pick finds no
 * target along the aim. The cast state picks on the authority, sends victim, point and seed to
 * other peers, and shows the ignition effects on every peer. Damage happens only on the server.
 * AmaterasuServer deals impact damage, then either attaches an AmaBurn that ticks until it expires
 * or the victim dies, or spawns a ground AmaPatch. A burn victim's death also spawns a patch, and
 * each caster may hold only a few patches at once.
 */
using System.Collections.Generic;using System.Linq;
using UnityEngine;using UnityEngine.Networking;
using RoR2;using R2API;using EntityStates;
using RoR2.Skills;

namespace ItachiMod {
  public static class Ama {
    /// <summary>
    /// IgniteAt and CastTime are seconds of state age, Cone is the angle filter for the search,
    /// TickEvery is the burn interval and EyeSeconds is the eye effect duration.
    /// </summary>
    public static float IgniteAt = 0.2f, CastTime = 0.48f, Cone = 5f, TickEvery = 0.5f, EyeSeconds = 1.8f;
    public static int MaxPatchesPerCaster = 3;
    /// <summary>
    /// Counters that this file only increments: once per cast, per impact, per burn tick and per
    /// patch spawned.
    /// </summary>
    public static int Casts, Ignitions, Ticks, Patches;
    /// <summary>
    /// Tries three ways in order: a direct ray hit on a valid hurtbox, then the candidate nearest
    /// the crosshair by angle, then a bare surface point. The last returns true with hb null, so
    /// the cast still lands as a patch. Range is always measured from the caster's core, not from
    /// the aim origin.
    /// </summary>
    public static bool Pick(CharacterBody b, Ray aim, out HurtBox hb, out Vector3 point) {
      hb = null; point = Vector3.zero; if (!b) return false;
      float rg = Tuning.AmaRange.Value;
      // The probe reaches 12 units past range, so a hit just beyond it is found and then rejected
      // by the core-distance check.
      if (Combat.AimHit(aim, b, rg + 12f, out var rh, true) && rh.collider) {
        var h = rh.collider.GetComponent<HurtBox>();
        if (h && Combat.Target(h, b) && (rh.point - b.corePosition).magnitude <= rg) { hb = h; point = rh.point; return true; }
      }
      var s = new BullseyeSearch { searchOrigin = aim.origin, searchDirection = aim.direction,
        maxDistanceFilter = rg + 12f, maxAngleFilter = Cone, teamMaskFilter = TeamMask.all, filterByLoS = true,
        sortMode = BullseyeSearch.SortMode.Angle, viewer = b };
      // Dropping the caster's own team keeps allies out of the candidates.
      s.teamMaskFilter.RemoveTeam(b.teamComponent.teamIndex);
      s.RefreshCandidates(); s.FilterOutGameObject(b.gameObject);
      // Results are sorted by angle, so the first to pass is closest to the crosshair. Bodies
      // carrying IllusionLure are skipped here, though the direct ray hit above does not skip
      // them.
      foreach (var h in s.GetResults())
        if (h && Combat.Target(h, b) && (h.transform.position - b.corePosition).magnitude <= rg
            && !h.healthComponent.GetComponent<IllusionLure>()) { hb = h; point = h.transform.position; return true; }
      if (Combat.AimHit(aim, b, rg + 12f, out var rt, false) && (rt.point - b.corePosition).magnitude <= rg)
        { point = rt.point; return true; }
      return false;
    }
  }

  /// How Amaterasu's hits read: numbers in the death-mark colour, and the burn ticks flagged as
  /// damage over time.
  public static class AmaDamage {
    public const DamageColorIndex AmaMark = DamageColorIndex.DeathMark;
    public const DamageType AmaBurn = DamageType.DoT;
  }

  public class AmaterasuSkillDef : SkillDef {
    /// <summary>
    /// Per-slot cache of the owner's body and input, plus the last Pick result and when it may next
    /// be recomputed.
    /// </summary>
    class Data : BaseSkillInstanceData { public CharacterBody body; public InputBankTest input; public float next; public bool ok; }
    public override BaseSkillInstanceData OnAssigned(GenericSkill s) =>
      new Data { body = s.GetComponent<CharacterBody>(), input = s.GetComponent<InputBankTest>() };
    /// <summary>
    /// Returns true when the cache is incomplete, leaving the base rules to decide. Otherwise it
    /// reruns Pick at most every 0.1 s: a query at t=5.03 after one at t=5.00 reuses the result
    /// stored then.
    /// </summary>
    static bool Has(GenericSkill s) {
      if (!(s.skillInstanceData is Data d) || !d.body || !d.input) return true;
      if (Time.time >= d.next) { d.next = Time.time + 0.1f; d.ok = Ama.Pick(d.body, new Ray(d.input.aimOrigin, d.input.aimDirection), out _, out _); }
      return d.ok;
    }
    public override bool CanExecute(GenericSkill s) => Has(s) && base.CanExecute(s);
    /// <summary>
    /// Base is checked first, so the short-circuit skips Pick while the skill is not ready anyway.
    /// </summary>
    public override bool IsReady(GenericSkill s) => base.IsReady(s) && Has(s);
  }

  public sealed class AmaterasuCast : BaseSkillState {
    /// <summary>
    /// The authority fills victim, point and seed; OnSerialize carries them to the other peers.
    /// </summary>
    public GameObject victim; public Vector3 point; public ushort seed; bool ignited, ok;
    public override void OnEnter() {
      base.OnEnter();
      if (isAuthority) {
        ok = Ama.Pick(characterBody, GetAimRay(), out var hb, out point);
        victim = ok && hb && hb.healthComponent ? hb.healthComponent.gameObject : null;
        // Never zero, and it fits a ushort. Every peer gets the same seed.
        seed = (ushort)Random.Range(1, 65000);
        // A failed pick adds one stock back to the slot that activated the state.
        if (!ok && activatorSkillSlot) activatorSkillSlot.AddOneStock();
      } else ok = victim || point != Vector3.zero;
      // Aim mode runs 0.5 s past the cast so the body keeps facing the target.
      StartAimMode(Ama.CastTime + 0.5f, false);
      characterBody.SetAimTimer(Ama.CastTime + 0.5f);
      if (ok) {
        var cv = CharVisual.Find(characterBody);
        EyeSwap.Mangekyo(cv, Ama.EyeSeconds); AmaFx.EyeGlint(cv, true); Snd.Sfx("AmaSting", gameObject); Snd.Voice(characterBody, "Amaterasu", 1.7f, false, 2, false); Ama.Casts++;
      }
      Combat.Trace?.Invoke("AMA_CAST victim=" + (victim ? victim.name : "none") + " point=" + point.ToString("0.0")
        + " authority=" + isAuthority + " server=" + NetworkServer.active);
    }
    public override void FixedUpdate() {
      base.FixedUpdate();
      // Runs once, at 0.2 s of state age. Visuals and sound play on every peer, but only the
      // server applies damage.
      if (ok && !ignited && fixedAge >= Ama.IgniteAt) {
        ignited = true;
        AmaFx.Ignition(victim ? AmaFx.Centre(victim) : point, victim, seed);
        Snd.Sfx("AmaIgnite", victim ? victim : gameObject);
        if (NetworkServer.active) AmaterasuServer.Ignite(characterBody, victim, point);
      }
      // The authority leaves at CastTime (0.48 s), or after 0.1 s when nothing was picked.
      if (isAuthority && fixedAge >= (ok ? Ama.CastTime : 0.1f)) outer.SetNextStateToMain();
    }
    public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    /// <summary>
    /// Write order must match the read order in OnDeserialize.
    /// </summary>
    public override void OnSerialize(NetworkWriter w) { base.OnSerialize(w); w.Write(victim); w.Write(point); w.Write(seed); }
    public override void OnDeserialize(NetworkReader r) { base.OnDeserialize(r); victim = r.ReadGameObject(); point = r.ReadVector3(); seed = r.ReadUInt16(); }
  }

  public static class AmaterasuServer {
    /// <summary>
    /// Validates the victim again on the server before any damage, because victim and point come
    /// from the authority.
    /// </summary>
    public static void Ignite(CharacterBody caster, GameObject victimGo, Vector3 point) {
      if (!NetworkServer.active || !caster) return;
      var hc = victimGo ? victimGo.GetComponent<HealthComponent>() : null;
      if (hc && hc.alive) {
        var vb = hc.body; var hb = vb ? vb.mainHurtBox : null;
        if (!hb) hb = victimGo.GetComponentInChildren<HurtBox>();
        // The tolerance is looser than Pick's: with an AmaRange of 30, a hurtbox up to 55 units
        // from the core is accepted.
        if (!hb || !Combat.Target(hb, caster) || (hb.transform.position - caster.corePosition).magnitude > Tuning.AmaRange.Value * 1.5f + 10f) { Combat.Trace?.Invoke("AMA_SERVER rejected"); return; }
        bool crit = caster.RollCrit();
        Combat.Source = "Amaterasu.ignite";
        // The crit roll made here is reused by the burn, so a critical impact also makes every
        // burn tick critical.
        Combat.Deal(caster, hb, AmaFx.Centre(victimGo), Tuning.AmaIgnite.Value, 1f, crit, default, DamageType.PercentIgniteOnHit, null, AmaDamage.AmaMark, DamageSource.Special);
        Ama.Ignitions++;
        // A lethal impact must still spawn the ground patch.
        if (!hc.alive) AmaPatch.Spawn(caster, vb ? vb.footPosition : hb.transform.position);
        else AmaBurn.Begin(caster, hc, crit);
      } else if (point != Vector3.zero) AmaPatch.Spawn(caster, point, Tuning.AmaPatchSeconds.Value + 1f);
    }
  }

  /// <summary>
  /// Server-side burn on the victim's object. Begin reuses one instance per caster, and All tracks
  /// the enabled instances.
  /// </summary>
  public sealed class AmaBurn : MonoBehaviour {
    public static readonly List<AmaBurn> All = new List<AmaBurn>();
    public const float Forever = 100000f;
    /// <summary>
    /// Non-boss burns use AmaDuration, and a value of 0 or less means until death. Bosses and
    /// champions use AmaBossDuration with a floor of 0.5 s.
    /// </summary>
    public static float Seconds(CharacterBody vb, out bool boss) {
      boss = vb && (vb.isChampion || vb.isBoss);
      float c = Tuning.AmaDuration.Value;
      if (!boss) return c > 0f ? c : Forever;
      return Mathf.Max(0.5f, Tuning.AmaBossDuration.Value);
    }
    CharacterBody caster; CharacterMaster casterMaster; TeamIndex team; float casterDamage;
    HealthComponent hc; float until, next, started; bool crit, boss;
    public static void Begin(CharacterBody caster, HealthComponent hc, bool crit) {
      // Matching by master as well finds the old burn after the caster's body has been replaced. A
      // refresh moves the expiry but keeps started.
      var old = hc.GetComponents<AmaBurn>().FirstOrDefault(x => x.caster == caster || (x.casterMaster && caster && x.casterMaster == caster.master));
      var b = old ?? hc.gameObject.AddComponent<AmaBurn>();
      bool fresh = b.started <= 0f;
      b.caster = caster; b.casterMaster = caster ? caster.master : null;
      b.team = caster && caster.teamComponent ? caster.teamComponent.teamIndex : TeamIndex.Player;
      // Without a caster, 12 stands in as the base damage used by Orphan.
      b.casterDamage = caster ? caster.damage : 12f; b.hc = hc; b.crit = crit;
      float seconds = Seconds(hc.body, out b.boss);
      b.until = Time.fixedTime + seconds;
      // Only a new burn schedules its first tick, so a refresh never delays the next tick.
      if (b.next <= 0f) b.next = Time.fixedTime + Ama.TickEvery;
      if (fresh) b.started = Time.fixedTime;
      var vb = hc.body;
      // The buff is cleared and re-added so its timer matches the new duration.
      if (vb && Deception.Burning) { vb.ClearTimedBuffs(Deception.Burning); vb.AddTimedBuff(Deception.Burning, seconds); }
      Combat.Trace?.Invoke("AMA_BURN start/refresh " + hc.name + " boss=" + b.boss + " until+" + (seconds >= Forever ? "death" : seconds.ToString("0.0")));
    }
    void OnEnable() { All.Add(this); }
    void OnDisable() { All.Remove(this); }
    void OnDestroy() {
      // The buff is cleared only if no other enabled burn is left on the victim.
      if (NetworkServer.active && hc && hc.body && Deception.Burning
          && !hc.GetComponents<AmaBurn>().Any(x => x != this && x.enabled))
        hc.body.ClearTimedBuffs(Deception.Burning);
    }
    void FixedUpdate() {
      if (!NetworkServer.active) { Destroy(this); return; }
      if (!hc) { Destroy(this); return; }
      // A burn that ends in death also leaves a ground patch, if the caster still exists.
      if (!hc.alive) { if (caster) AmaPatch.Spawn(caster, hc.body ? hc.body.footPosition : transform.position);
        Combat.Trace?.Invoke("AMA_BURN end=death " + hc.name + " after=" + (Time.fixedTime - started).ToString("0.0") + "s"); Destroy(this); return; }
      // The burn outlives its expiry by the same 0.01 margin as the ticks, so a tick due at the
      // expiry step still lands.
      if (Time.fixedTime >= until + 0.01f) { Combat.Trace?.Invoke("AMA_BURN end=time " + hc.name + " after=" + (Time.fixedTime - started).ToString("0.0") + "s"); Destroy(this); return; }
      // If the body is gone, the burn rebinds to the master's current body.
      if (!caster && casterMaster) { var cb = casterMaster.GetBody(); if (cb) caster = cb; }
      // The caster's damage and team are refreshed every step, so Orphan uses the last known
      // values.
      if (caster) { casterDamage = caster.damage; if (caster.teamComponent) team = caster.teamComponent.teamIndex; }
      // The loop catches up on missed ticks. With TickEvery 0.5 and an AmaBurn of 4 per second,
      // each tick deals a coefficient of 2.
      while (Time.fixedTime >= next && Time.fixedTime < until + 0.01f && hc && hc.alive) {
        next += Ama.TickEvery;
        var vb = hc.body; var hb = vb ? vb.mainHurtBox : null; if (!hb) break;
        Combat.Source = "Amaterasu.burn";
        float tickCoef = Tuning.AmaBurn.Value * Ama.TickEvery;
        if (caster) Combat.Deal(caster, hb, AmaFx.Centre(hc.gameObject), tickCoef, Tuning.AmaBurnProc.Value, crit, default, AmaDamage.AmaBurn, null, AmaDamage.AmaMark, DamageSource.Special);
        else Orphan(hb, tickCoef);
        Ama.Ticks++;
      }
    }
    void Orphan(HurtBox hb, float coef) {
      // Skips victims on the burn's own team, since there is no attacker to filter teams.
      var vb = hc.body; if ((vb && vb.teamComponent ? vb.teamComponent.teamIndex : hb.teamIndex) == team) return;
      // With no attacker, procCoefficient 0 and no force, the tick deals plain damage of
      // casterDamage times coef.
      var di = new DamageInfo { attacker = null, inflictor = gameObject, damage = casterDamage * coef, crit = crit,
        position = AmaFx.Centre(hc.gameObject), force = Vector3.zero, procCoefficient = 0,
        damageType = new DamageTypeCombo(AmaDamage.AmaBurn, DamageTypeExtended.Generic, DamageSource.Special), damageColorIndex = AmaDamage.AmaMark };
      float before = hc.combinedHealth; hc.TakeDamage(di);
      Combat.Trace?.Invoke("DAMAGE source=Amaterasu.burn.orphan slot=Special victim=" + (vb ? vb.name : hc.name) + " coef=" + coef.ToString("0.00") + " loss=" + (before - hc.combinedHealth).ToString("0.0"));
    }
  }

  /// Server-ticked patch owned by the caster.
  public sealed class AmaPatch : MonoBehaviour {
    static readonly List<AmaPatch> all = new List<AmaPatch>();
    CharacterBody caster; Vector3 c; float r, until, next;
    /// <summary>
    /// A negative seconds value means the configured default, and 0 or less spawns nothing. The
    /// spot is snapped to ground within 6 units.
    /// </summary>
    public static void Spawn(CharacterBody caster, Vector3 at, float seconds = -1f) {
      if (!NetworkServer.active || !caster) return;
      if (seconds < 0f) seconds = Tuning.AmaPatchSeconds.Value;
      if (seconds <= 0f) return;
      if (Combat.TryGround(at + Vector3.up * 0.5f, 6f, out var g)) at = g;
      // Destroyed patches are pruned before counting. Sorting by until makes index 0 the patch
      // that would expire soonest.
      all.RemoveAll(x => !x); var mine = all.Where(x => x.caster == caster).OrderBy(x => x.until).ToList();
      // With a cap of 3, a fourth spawn destroys this caster's soonest-ending patch first.
      while (mine.Count >= Ama.MaxPatchesPerCaster) { Destroy(mine[0].gameObject); mine.RemoveAt(0); }
      var p = new GameObject("ItachiAmaterasuPatch").AddComponent<AmaPatch>();
      // The first damage lands 0.25 s after spawn, then every 0.5 s.
      p.caster = caster; p.c = at; p.r = Tuning.AmaPatchRadius.Value; p.until = Time.fixedTime + seconds; p.next = Time.fixedTime + 0.25f;
      all.Add(p); Ama.Patches++;
      Fx.Emit(AmaFx.PatchFx, at, p.r, at + Vector3.up, seconds);
      Combat.Trace?.Invoke("AMA_PATCH at " + at.ToString("0.0") + " s=" + seconds.ToString("0.0"));
    }
    void FixedUpdate() {
      // A patch ends early if its caster is gone.
      if (!caster || Time.fixedTime >= until) { Destroy(gameObject); return; }
      if (Time.fixedTime < next) return;
      next += 0.5f;
      foreach (var hb in Combat.Around(caster, c + Vector3.up * 0.6f, r, false)) {
        // Targets more than 2.6 units above the patch centre are spared.
        var p = Combat.Point(hb, c); if (p.y > c.y + 2.6f) continue;
        Combat.Source = "Amaterasu.patch";
        // Each 0.5 s tick deals half of AmaPatchDamage, so that value reads as per second. Ticks
        // never crit and use a proc coefficient of 0.1.
        Combat.Deal(caster, hb, p, Tuning.AmaPatchDamage.Value * 0.5f, 0.1f, false, default, AmaDamage.AmaBurn, null, AmaDamage.AmaMark, DamageSource.Special);
      }
    }
  }
}
