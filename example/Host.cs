// The game's part around the plug-in, and no more: it starts the plug-in as the loader does, runs the
// content load, builds a plain level (a floor and a wall), spawns characters, drives the local player's
// inputs from commands and prints what the plug-in and the game report as it happens.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Logging;
using EntityStates;
using ItachiMod;
using RoR2;
using RoR2.CharacterAI;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;

namespace ItachiExample
{
    public sealed class Host
    {
        /// <summary>
        /// Every printed line goes here; W also copies it into the capture of the Run in progress.
        /// </summary>
        public TextWriter Out;
        public Plugin Plugin { get; private set; }
        public LocalUser User { get; private set; }
        public UserProfile Profile => User.userProfile;
        /// <summary>
        /// The local user's current body, so it changes on each spawn; Step and SpawnEnemy check it
        /// with Unity's bool test because it may be null or destroyed.
        /// </summary>
        public CharacterBody Survivor => User.cachedBody;
        // Every body the host has seen, by the name it prints (survivor, enemy1, monster1, ItachiCrowDecoy#12 ...).
        public readonly Dictionary<string, CharacterBody> Bodies = new Dictionary<string, CharacterBody>();
        /// <summary>
        /// Bodies from the enemy and monster commands, in spawn order. Entries can become destroyed
        /// objects, so Clear tests each one before destroying it.
        /// </summary>
        public readonly List<CharacterBody> Enemies = new List<CharacterBody>();
        /// <summary>
        /// Null leaves the input bank's aim untouched. When AimBody is set, Step reads its
        /// corePosition again on every frame, so the aim follows the body as it moves.
        /// </summary>
        public Vector3? AimPoint;
        public CharacterBody AimBody;
        /// <summary>
        /// World-space move vector pushed into the input bank on every Step until the next move
        /// command; the move command always sets y to 0.
        /// </summary>
        public Vector3 Move;

        /// <summary>
        /// Command key names mapped to InputBankTest field names, which Step reads by reflection. x
        /// and c are left out because they go through Input.SetKey instead.
        /// </summary>
        static readonly Dictionary<string, string> Keys = new Dictionary<string, string> {
            ["m1"] = "skill1", ["m2"] = "skill2", ["shift"] = "skill3", ["r"] = "skill4", ["jump"] = "jump", ["sprint"] = "sprint" };
        // Held buttons: steps left down (a press is one step).
        readonly Dictionary<string, int> held = new Dictionary<string, int>();
        /// <summary>
        /// Body to printed name; together with Bodies it forms a two-way map that only Name and
        /// Label fill.
        /// </summary>
        readonly Dictionary<CharacterBody, string> names = new Dictionary<CharacterBody, string>();
        /// <summary>
        /// Last buff text printed per body. A key here also means the body's SPAWN line has been
        /// printed, and removing the key prints GONE.
        /// </summary>
        readonly Dictionary<CharacterBody, string> buffsSeen = new Dictionary<CharacterBody, string>();
        readonly Dictionary<EntityStateMachine, string> statesSeen = new Dictionary<EntityStateMachine, string>();
        readonly Dictionary<BaseAI, GameObject> targetsSeen = new Dictionary<BaseAI, GameObject>();
        /// <summary>
        /// Numbering for enemy1, monster1 and so on. Clear and NewStage reset it, so a later spawn
        /// reuses a label and overwrites its Bodies entry.
        /// </summary>
        int enemyCount, monsterCount;
        Camera cam;

        public string ConfigPath { get; }
        /// <summary>
        /// Relies on Unity's bool test, so this is false while Plugin is null or destroyed.
        /// </summary>
        public bool Started => Plugin;
        /// <summary>
        /// Non-null only while Run is executing a line.
        /// </summary>
        StringBuilder captured;

        void W(string line) { Out.WriteLine(line); captured?.AppendLine(line); }

        // Nothing runs until Start (or the first command other than cfg): cfg lines before it edit the .cfg.
        public Host(string configDir, TextWriter output)
        {
            Out = output;
            Directory.CreateDirectory(configDir);
            // The directory is created now so that cfg lines given before Start can append to the
            // file.
            ConfigPath = Path.Combine(configDir, Plugin.Id + ".cfg");
        }

        public static Host Start(string configDir, TextWriter output) { var h = new Host(configDir, output); h.Start(); return h; }

        // The plug-in loads once per process (its content is static, like the game's): use one Host, and NewStage()
        // for a fresh scene.
        public void Start()
        {
            // A second call is a no-op. A second Host in the same process throws below, because
            // Plugin.Instance is already set.
            if (Started) return;
            if (Plugin.Instance) throw new InvalidOperationException("the plug-in is already loaded in this process; reuse its Host");
            // The hooks are attached before the plug-in is created, so lines logged by its Awake
            // are printed too. They are never detached, which is another reason to keep one Host.
            ManualLogSource.LogWritten += l => W(l);
            Application.logMessageReceived += (msg, stack, type) => W("UNITY " + type + ": " + msg);
            Combat.Trace = l => W("TRACE " + l);
            AkSoundEngine.OnPosted += (ev, go) => W("SOUND " + ev + " on " + (go ? go.name : "?"));
            GlobalEventManager.onClientDamageNotified += OnDamage;
            GlobalEventManager.onCharacterDeathGlobal += r => W("DEATH " + Name(r.victimBody) + " killed by " + Name(r.attackerBody));

            // The loader: the plug-in's DLL location (Assets/ beside it) and its .cfg, then AddComponent runs Awake.
            BaseUnityPlugin.NextLocation = typeof(Plugin).Assembly.Location;
            // Both values are set before AddComponent, so the plug-in's Awake reads the .cfg that
            // the earlier cfg commands wrote.
            BaseUnityPlugin.NextConfigPath = ConfigPath;
            var loader = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(loader);
            Plugin = loader.AddComponent<Plugin>();
            // The game's start-up, its signed-in player, then the stage.
            RoR2Application.LoadGame();
            // The signed-in player must exist before the stage is built; SpawnSurvivor later reads
            // its network user and profile.
            User = LocalUserManager.AddLocalUser(new UserProfile());
            BuildStage();
        }

        // A fresh stage: the clock back to 0 and every scene object gone (the loaded content and the player stay).
        public void NewStage()
        {
            Start();
            // Only what this Host remembers is reset here, so the next Watch treats every body it
            // finds as new and prints SPAWN for it.
            Time.Reset();
            Bodies.Clear(); Enemies.Clear(); names.Clear(); buffsSeen.Clear(); statesSeen.Clear(); targetsSeen.Clear(); held.Clear();
            enemyCount = monsterCount = 0; AimPoint = null; AimBody = null; Move = Vector3.zero;
            BuildStage();
        }

        // The scene: the event manager, a camera, the floor and the wall.
        void BuildStage()
        {
            new GameObject("GlobalEventManager").AddComponent<GlobalEventManager>();
            cam = new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
            // A floor centred at y=-0.5 with a height of 1 has its top at y=0.
            Block("Floor", new Vector3(0f, -0.5f, 0f), new Vector3(200f, 1f, 200f));
            // Centre x=-10.5 with a width of 1 puts the faces at -11 and -10. Depth 60 spans z
            // from -30 to 30, and centre y=5 with a height of 10 spans y from 0 to 10, which
            // matches the LEVEL line.
            Block("Wall", new Vector3(-10.5f, 5f, 0f), new Vector3(1f, 10f, 60f));
            W("LEVEL floor top y=0 (200x200 m), wall face x=-10 from z=-30 to 30, 10 m high");
        }

        // Before the start: "cfg Section | Key = Value" writes the entry into the .cfg, as a person edits it.
        // After: "cfg TEXT" prints the .cfg lines holding TEXT.
        void Cfg(string rest)
        {
            // "cfg General | Enabled = false" appends "[General]", then "Enabled = false", then a
            // blank line. bar > 0 needs text before the bar. A repeated entry adds a new block,
            // and the last one read wins.
            int bar = rest.IndexOf('|');
            if (!Started && bar > 0)
            {
                File.AppendAllText(ConfigPath, "[" + rest.Substring(0, bar).Trim() + "]\n" + rest.Substring(bar + 1).Trim() + "\n\n");
                W("cfg: wrote " + rest.Substring(bar + 1).Trim() + " under [" + rest.Substring(0, bar).Trim() + "] in " + ConfigPath);
                return;
            }
            // Any other form starts the plug-in first, so the search runs on the file as the
            // plug-in's binds rewrote it. An empty TEXT matches every non-comment line.
            Start();
            string section = "";
            foreach (string l in File.ReadAllLines(ConfigPath))
            {
                if (l.StartsWith("[")) section = l;
                else if (!l.StartsWith("#") && l.IndexOf(rest, StringComparison.OrdinalIgnoreCase) >= 0) W("cfg: " + section + " " + l);
            }
        }

        static void Block(string name, Vector3 center, Vector3 size)
        {
            // The world layer is used so the game's ground and wall checks see these boxes.
            var go = new GameObject(name) { layer = LayerIndex.world.intVal };
            go.transform.position = center;
            go.AddComponent<BoxCollider>().size = size;
        }

        // Runs one command line; returns what it printed (also written to Out).
        public string Run(string line)
        {
            captured = new StringBuilder();
            Execute(line.Trim());
            string text = captured.ToString();
            captured = null;
            return text;
        }

        void Execute(string line)
        {
            // Blank lines and comment lines are skipped without being echoed.
            if (line.Length == 0 || line.StartsWith("#")) return;
            W("> " + line);
            // A null separator array splits on any whitespace, so the words can be separated by
            // several spaces.
            string[] a = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            string cmd = a[0].ToLowerInvariant();
            try
            {
                // Every command except cfg starts the host, so cfg can edit the file only until
                // the first other command.
                if (cmd != "cfg") Start();
                switch (cmd)
                {
                    // Skips the three letters of the command word; cmd is lower-cased, so "CFG"
                    // works as well.
                    case "cfg": Cfg(line.Substring(3).Trim()); break;
                    // With fewer than three coordinates the survivor spawns at the origin.
                    case "spawn": SpawnSurvivor(a.Length >= 4 ? V(a, 1) : Vector3.zero); break;
                    // The number is taken before the coordinates are parsed, so a line that fails
                    // on them still uses up a number. Words from the fifth onward are the flags.
                    case "enemy": SpawnEnemy(MasterCatalog.FindMasterPrefab("MercMonsterMaster"), "enemy" + ++enemyCount, V(a, 1), a.Skip(4)); break;
                    case "monster": SpawnEnemy(MasterCatalog.FindMasterPrefab("ItachiMonsterMaster"), "monster" + ++monsterCount, V(a, 1), a.Skip(4)); break;
                    case "aim": Aim(a); break;
                    case "press": Hold(a[1], 1); break;
                    // Seconds become frames: "hold m1 0.5" keeps m1 down for Steps(0.5) frames.
                    case "hold": Hold(a[1], Steps(F(a[2]))); break;
                    case "jump": Hold("jump", 1); break;
                    case "move": Move = new Vector3(F(a[1]), 0f, F(a[2])); W("moving " + Move.ToString("0.0")); break;
                    case "wait": Wait(F(a[1])); break;
                    case "hurt": Hurt(Find(a[1]), F(a[2])); break;
                    // Lobby, loadout and skin are each a single word, because the line is split on
                    // spaces.
                    case "lobby": Lobby(a.Length > 1 ? a[1] : "Itachi"); if (a.Length > 2) Loadout(a[2]); if (a.Length > 3) Skin(a[3]); break;
                    // The Step afterwards lets the Destroy take effect.
                    case "leave": if (PreGameController.instance) UnityEngine.Object.Destroy(PreGameController.instance.gameObject); Step(); break;
                    case "loadout": Loadout(string.Join(" ", a.Skip(1))); break;
                    case "skin": Skin(string.Join(" ", a.Skip(1))); break;
                    case "tablet": KonohaMod.KonohaSignals.ReadTablet(Survivor, a.Length > 1 ? a[1] : "Konoha/UchihaTablet"); break;
                    case "status": Status(); break;
                    case "clear": Clear(); break;
                    case "stage": NewStage(); break;
                    default: W("unknown command " + cmd); break;
                }
            }
            catch (Exception e) when (!(e is OutOfMemoryException)) { W("error: " + e.GetType().Name + ": " + e.Message); }
        }

        /// <summary>
        /// Invariant culture, so "0.5" parses the same way on any machine locale.
        /// </summary>
        static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
        static Vector3 V(string[] a, int i) => new Vector3(F(a[i]), F(a[i + 1]), F(a[i + 2]));
        /// <summary>
        /// Seconds are rounded to whole frames, with at least one. If fixedDeltaTime were 0.02, 0.5
        /// s gives 25 frames and 0.001 s gives 1.
        /// </summary>
        static int Steps(float seconds) => Mathf.Max(1, Mathf.RoundToInt(seconds / Time.fixedDeltaTime));

        /// <summary>
        /// Throws both for a name never registered and for a body that has since been destroyed.
        /// </summary>
        public CharacterBody Find(string name) =>
            Bodies.TryGetValue(name, out var b) && b ? b : throw new ArgumentException("no body named " + name);

        public string Name(CharacterBody b)
        {
            if (!b) return "none";
            if (!names.TryGetValue(b, out string n))
            {
                // The prefab name without "(Clone)", plus the network id; for example
                // "ItachiCrowDecoy#12". The name is fixed the first time the body is seen.
                n = b.name.Replace("(Clone)", "") + "#" + b.netId.Value;
                names[b] = n; Bodies[n] = b;
            }
            return n;
        }

        /// <summary>
        /// Overwrites the name. When a label is reused, the old body keeps its old entry in names.
        /// </summary>
        void Label(CharacterBody b, string n) { names[b] = n; Bodies[n] = b; }

        // The run's player spawn: a master for the local user with the profile's loadout and the lobby's pick
        // (Itachi when nothing was picked), then its body.
        void SpawnSurvivor(Vector3 at)
        {
            NetworkUser nu = User.currentNetworkUser;
            // A new spawn replaces the player's previous master and body, as a new stage does.
            if (nu.masterObject)
            {
                if (nu.master.GetBodyObject()) UnityEngine.Object.Destroy(nu.master.GetBodyObject());
                UnityEngine.Object.Destroy(nu.masterObject);
                // One Step lets the Destroy calls take effect before the new master is spawned.
                Step();
            }
            // With no lobby pick the catalog lookup gives null, and the plug-in's own body is
            // used.
            GameObject bodyPrefab = BodyCatalog.GetBodyPrefab(nu.bodyIndexPreference) ?? Plugin.Body;
            W("spawn: " + bodyPrefab.name + " for " + Profile.name + (nu.bodyIndexPreference == BodyIndex.None ? " (no lobby pick)" : " (lobby pick)"));
            var go = new GameObject("PlayerMaster");
            go.AddComponent<NetworkIdentity>();
            var m = go.AddComponent<CharacterMaster>();
            go.AddComponent<PlayerCharacterMasterController>();
            m.bodyPrefab = bodyPrefab;
            m.teamIndex = TeamIndex.Player;
            // The profile's loadout is copied into the new master, so loadout and skin commands
            // apply from the next spawn.
            Profile.loadout.Copy(m.loadout);
            NetworkServer.Spawn(go);
            nu.masterObject = go;
            CharacterBody b = m.SpawnBody(at, Quaternion.identity);
            // Marks the body as the local player's.
            b.GetComponent<NetworkIdentity>().isLocalPlayer = true;
            Label(b, "survivor");
            Arrive(b);
        }

        // The body arrives through its spawn state, which ends in its main state.
        void Arrive(CharacterBody b)
        {
            Step();
            EntityStateMachine m = EntityStateMachine.FindByCustomName(b.gameObject, "Body");
            if (!m) return;
            // Steps until the "Body" machine has no pending state and is in its main state, for at
            // most 250 frames. It stops early if the body is destroyed. A body without that
            // machine gets one frame only.
            for (int i = 0; i < 250 && b && (m.HasPendingState() || !m.IsInMainState()); i++) Step();
        }

        // A monster master from the catalog and its body on the monster team, facing the player ("away": the
        // other way); "still" switches its AI off (it keeps looking where it faces), "boss" marks it as the game
        // marks a teleporter boss, "level=N" sets the level the run would give it.
        void SpawnEnemy(GameObject masterPrefab, string label, Vector3 at, IEnumerable<string> flags)
        {
            GameObject go = UnityEngine.Object.Instantiate(masterPrefab);
            var m = go.GetComponent<CharacterMaster>();
            // The boss flag and the AI switch are applied before the network spawn.
            m.isBoss = flags.Contains("boss");
            if (flags.Contains("still")) foreach (var ai in go.GetComponents<BaseAI>()) ai.enabled = false;
            NetworkServer.Spawn(go);
            // Horizontal direction toward the survivor. With no survivor, at + forward - at gives
            // +z.
            Vector3 face = (Survivor ? Survivor.transform.position : at + Vector3.forward) - at; face.y = 0f;
            if (flags.Contains("away")) face = -face;
            // A survivor standing almost exactly above or below the spawn point gives a near-zero
            // vector, which falls back to +z.
            CharacterBody b = m.SpawnBody(at, Quaternion.LookRotation(face.sqrMagnitude > 0.01f ? face : Vector3.forward));
            // Aiming along the facing direction makes a "still" monster keep looking the way it
            // was turned.
            if (b.inputBank) b.inputBank.aimDirection = b.transform.forward;
            // Applied after the body spawns; when several level= flags are given, the last one
            // wins.
            foreach (string f in flags) if (f.StartsWith("level=")) b.level = F(f.Substring(6));
            Label(b, label);
            Enemies.Add(b);
            Arrive(b);
        }

        // The crosshair: on a point, or kept on a body ("aim enemy1").
        void Aim(string[] a)
        {
            // "aim enemy1" follows a body and "aim x y z" fixes a point. A bare "aim" throws on
            // the missing coordinates and prints an error.
            AimBody = a.Length == 2 ? Find(a[1]) : null;
            AimPoint = AimBody ? AimBody.corePosition : V(a, 1);
            W("aiming at " + (AimBody ? a[1] + " " : "") + AimPoint.Value.ToString("0.0"));
        }

        // The stage's monsters go (bodies and masters).
        void Clear()
        {
            foreach (CharacterBody b in Enemies)
                if (b) { if (b.masterObject) UnityEngine.Object.Destroy(b.masterObject); UnityEngine.Object.Destroy(b.gameObject); }
            Enemies.Clear();
            enemyCount = monsterCount = 0;
            Step();
        }

        void Hold(string key, int steps)
        {
            // The key names are case-insensitive.
            key = key.ToLowerInvariant();
            if (!Keys.ContainsKey(key) && key != "x" && key != "c") throw new ArgumentException("keys: m1 m2 shift r x c jump sprint");
            // This replaces any count still running. The Step below already uses it, so a press
            // (1) is down for exactly that one frame.
            held[key] = steps;
            Step();
        }

        public void Wait(float seconds) { for (int i = Steps(seconds); i > 0; i--) Step(); }

        // One frame: the player's inputs into the body (as the player controller does), then the engine step.
        public void Step()
        {
            CharacterBody s = Survivor;
            InputBankTest bank = s ? s.inputBank : null;
            if (bank)
            {
                if (AimBody) AimPoint = AimBody.corePosition;
                // A vector from the aim origin to the point; it is reassigned every frame, so it
                // stays on target while the body moves.
                if (AimPoint.HasValue) bank.aimDirection = AimPoint.Value - bank.aimOrigin;
                bank.moveVector = Move;
                foreach (var kv in Keys)
                {
                    // Each button field is read, changed and written back. This keeps the change
                    // even when ButtonState is a value type.
                    var f = typeof(InputBankTest).GetField(kv.Value);
                    var st = (InputBankTest.ButtonState)f.GetValue(bank);
                    st.PushState(held.TryGetValue(kv.Key, out int n) && n > 0);
                    f.SetValue(bank, st);
                }
                // The camera sits four aim lengths back along the aim and one metre up, looking
                // along the aim.
                cam.transform.position = bank.aimOrigin - bank.aimDirection * 4f + Vector3.up;
                cam.transform.rotation = Quaternion.LookRotation(bank.aimDirection);
            }
            // x and c are set even when there is no survivor body.
            Input.SetKey(KeyCode.X, held.TryGetValue("x", out int x) && x > 0);
            Input.SetKey(KeyCode.C, held.TryGetValue("c", out int c) && c > 0);
            // Every count drops by one each frame and goes below zero; only counts above zero mean
            // down. A hold of 3 frames is down on frames 1 to 3.
            foreach (var k in held.Keys.ToList()) held[k]--;
            Time.Step(Time.fixedDeltaTime);
            Watch();
        }

        // Prints bodies appearing and going, buff changes and state changes after each frame.
        void Watch()
        {
            // Works on a copy, so bodies that appear or go while lines are printed don't break the
            // loop. Name registers every body it meets.
            foreach (CharacterBody b in CharacterBody.readOnlyInstancesList.ToList())
            {
                if (!buffsSeen.ContainsKey(b))
                {
                    buffsSeen[b] = "";
                    // Bodies given a label have no '#' in their name, so their prefab name is
                    // added in parentheses.
                    W("SPAWN " + Name(b) + (Name(b).Contains("#") ? "" : " (" + b.name.Replace("(Clone)", "") + ")") + " team=" + (b.teamComponent ? b.teamComponent.teamIndex.ToString() : "?") +
                        " at " + b.transform.position.ToString("0.0") + " hp=" + Hp(b));
                }
                string buffs = Buffs(b);
                if (buffs != buffsSeen[b]) { W("BUFFS " + Name(b) + ": " + (buffs == "" ? "none" : buffs)); buffsSeen[b] = buffs; }
                foreach (BaseAI ai in b.master ? b.master.GetComponents<BaseAI>() : new BaseAI[0])
                {
                    GameObject t = ai.currentEnemy?.gameObject;
                    // Only target changes print. The first look at an AI always prints, including
                    // "none".
                    if (targetsSeen.TryGetValue(ai, out GameObject was) && was == t) continue;
                    targetsSeen[ai] = t;
                    W("TARGET " + Name(b) + " -> " + (t ? Name(t.GetComponent<CharacterBody>()) : "none"));
                }
                foreach (var esm in b.GetComponents<EntityStateMachine>())
                {
                    string st = esm.state != null ? esm.state.GetType().Name : "none";
                    if (statesSeen.TryGetValue(esm, out string was) && was == st) continue;
                    // The first state a machine is seen in prints only for the survivor; other
                    // bodies print only on later changes.
                    if (was != null || b == Survivor) W("STATE " + Name(b) + " " + esm.customName + ": " + st);
                    statesSeen[esm] = st;
                }
            }
            // Destroyed and inactive bodies both count as gone. A body that turns active again is
            // treated as new and printed with SPAWN again.
            foreach (var b in buffsSeen.Keys.Where(b => !b || !b.isActiveAndEnabled).ToList())
            {
                W("GONE " + names.GetValueOrDefault(b, "?"));
                buffsSeen.Remove(b);
            }
        }

        /// <summary>
        /// The "0.#" format gives 110 for 110 and 87.5 for 87.5.
        /// </summary>
        static string Hp(CharacterBody b) => b.healthComponent ? b.healthComponent.health.ToString("0.#") + "/" + b.healthComponent.fullHealth.ToString("0.#") : "?";

        static string Buffs(CharacterBody b)
        {
            var l = new List<string>();
            // Walks buff indices from 0 and stops at the first index with no BuffDef. Stacks print
            // as, for example, "namex3".
            for (int i = 0; BuffCatalog.GetBuffDef((BuffIndex)i) is BuffDef d; i++)
                if (b.GetBuffCount(d) > 0) l.Add(d.name + (b.GetBuffCount(d) > 1 ? "x" + b.GetBuffCount(d) : ""));
            return string.Join(" ", l);
        }

        void OnDamage(DamageDealtMessage m)
        {
            var v = m.victim ? m.victim.GetComponent<CharacterBody>() : null;
            W("HIT " + Name(v) + " -" + m.damage.ToString("0.0") + (m.crit ? " CRIT" : "") + " by " +
                Name(m.attacker ? m.attacker.GetComponent<CharacterBody>() : null) + " [" + m.damageType.damageSource + "] hp=" + (v ? Hp(v) : "?"));
        }

        // Damage from the world (a fall, a hazard): no attacker.
        void Hurt(CharacterBody b, float amount)
        {
            // A zero proc coefficient, bypassed armor and a Hazard source; no attacker is set.
            b.healthComponent.TakeDamage(new DamageInfo { damage = amount, position = b.corePosition, procCoefficient = 0f,
                damageType = new DamageTypeCombo(DamageType.BypassArmor, DamageTypeExtended.Generic, DamageSource.Hazard) });
            Step();
        }

        // Character select: the lobby opens, and the local user picks the survivor (refused while locked).
        void Lobby(string survivor)
        {
            PreGameController.EnterLobby();
            Step();
            var sel = PreGameController.instance.GetComponent<CharacterSelectController>();
            SurvivorIndex i = SurvivorCatalog.FindSurvivorIndex(survivor);
            // "refused" covers both a locked survivor and an unknown name, as well as a missing
            // select controller.
            W("lobby: pick " + survivor + (sel && sel.SelectSurvivor(i) ? " accepted" : " refused (locked or unknown)"));
            Step();
        }

        /// <summary>
        /// The lobby pick, or else the plug-in's body, which is the same choice SpawnSurvivor
        /// makes.
        /// </summary>
        BodyIndex PickedBody => User.currentNetworkUser.bodyIndexPreference != BodyIndex.None
            ? User.currentNetworkUser.bodyIndexPreference : BodyCatalog.FindBodyIndex(Plugin.Body);

        // The loadout screen: picks, in the picked body's slots, the variant whose shown name starts with the words.
        void Loadout(string words)
        {
            BodyIndex body = PickedBody;
            GenericSkill[] slots = BodyCatalog.GetBodyPrefabSkillSlots(body);
            // Slots are searched in order, and the first variant whose shown name starts with the
            // words wins. A prefix matching variants in two slots sets only the lower slot.
            for (int s = 0; s < slots.Length; s++)
            {
                var vs = slots[s].skillFamily ? slots[s].skillFamily.variants : new RoR2.Skills.SkillFamily.Variant[0];
                for (int v = 0; v < vs.Length; v++)
                {
                    if (!Language.GetString(vs[v].skillDef.skillNameToken).StartsWith(words, StringComparison.OrdinalIgnoreCase)) continue;
                    // A modified clone is set on the profile, not changed in place, so the profile
                    // takes it as a new loadout.
                    var l = Profile.loadout.Clone();
                    l.bodyLoadoutManager.SetSkillVariant(body, s, (uint)v);
                    Profile.SetLoadout(l);
                    W("loadout: slot " + s + " = " + Language.GetString(vs[v].skillDef.skillNameToken));
                    Step();
                    return;
                }
            }
            W("loadout: no variant named " + words);
        }

        void Skin(string words)
        {
            BodyIndex body = PickedBody;
            SkinDef[] skins = BodyCatalog.GetBodySkins(body);
            // Same case-insensitive prefix match as for loadouts. When nothing matches, the
            // available skin names are listed.
            int i = Array.FindIndex(skins, d => Language.GetString(d.nameToken).StartsWith(words, StringComparison.OrdinalIgnoreCase));
            if (i < 0) { W("skin: none named " + words + " (" + string.Join(", ", skins.Select(d => Language.GetString(d.nameToken))) + ")"); return; }
            var l = Profile.loadout.Clone();
            l.bodyLoadoutManager.SetSkinIndex(body, (uint)i);
            Profile.SetLoadout(l);
            W("skin: " + i + " = " + Language.GetString(skins[i].nameToken));
            Step();
        }

        public void Status()
        {
            // Only living, active bodies are listed, with their names from Bodies.
            foreach (var kv in Bodies.Where(kv => kv.Value && kv.Value.isActiveAndEnabled))
            {
                CharacterBody b = kv.Value;
                W("  " + kv.Key + " hp=" + Hp(b) + " at " + b.transform.position.ToString("0.0") + " buffs=[" + Buffs(b) + "]");
            }
            CharacterBody s = Survivor;
            Transform mdl = s && s.modelLocator ? s.modelLocator.modelTransform : null;
            if (mdl)
            {
                var msc = mdl.GetComponent<ModelSkinController>();
                CharVisual v = CharVisual.Find(s);
                // The skin index on the body, the one the model's skin controller applied and the
                // one CharVisual reports; -1 where a component is missing.
                W("  survivor skin=" + s.skinIndex + " applied=" + (msc ? msc.currentSkinIndex : -1) + " shown=" + (v ? v.ShownSkin : -1) +
                    " outfit parts on: " + string.Join(" ", mdl.GetComponentsInChildren<Transform>(true).Where(t => t.name.StartsWith("Skin") && t.gameObject.activeInHierarchy).Select(t => t.name)) +
                    "; voice=" + VoiceLoadout.Get(s));
            }
            if (s)
                foreach (GenericSkill g in s.GetComponents<GenericSkill>())
                    W("  slot " + (g.skillDef ? g.skillDef.skillName : g.skillName) + " stock=" + g.stock + "/" + g.maxStock + " cooldown=" + g.cooldownRemaining.ToString("0.0"));
            var unlocked = new List<string>();
            // The same walk as Buffs, which stops at the first index with no definition.
            for (int i = 0; UnlockableCatalog.GetUnlockableDef((UnlockableIndex)i) is UnlockableDef d; i++)
                unlocked.Add(d.cachedName + "=" + Profile.HasUnlockable(d));
            W("  profile unlockables: " + string.Join(" ", unlocked) + "; achievements: " +
                string.Join(" ", AchievementManager.allAchievementDefs.Select(d => d.identifier + "=" + Profile.HasAchievement(d.identifier))));
        }
    }
}
