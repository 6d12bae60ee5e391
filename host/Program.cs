// The start: does the game's part for the plug-in and nothing more. BepInEx's part loads the
// plug-in (its object and component, Info.Location = the plug-in DLL, a file config, a logger);
// the game's part loads the content, builds a floor and a wall, spawns the player's Might Guy
// from the survivor catalog through a master with a camera rig and HUD, then reads commands
// (one a line, from the script named on the command line, else from standard input) and steps
// frames.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using ExtraSkillSlots;
using MightGuyMod;
using RoR2;
using RoR2.ContentManagement;
using RoR2.UI;
using UnityEngine;

namespace MightGuyHost
{
    public static class Program
    {
        /// <summary>
        /// Script names for keys. A name not in this map throws, and nothing catches it, so the run
        /// ends there.
        /// </summary>
        static readonly Dictionary<string, KeyCode> Keys = new Dictionary<string, KeyCode>
        {
            ["m1"] = KeyCode.Mouse0, ["m2"] = KeyCode.Mouse1, ["shift"] = KeyCode.LeftShift, ["r"] = KeyCode.R,
            ["x"] = KeyCode.X, ["c"] = KeyCode.C, ["jump"] = KeyCode.Space, ["sprint"] = KeyCode.LeftControl,
        };
        /// <summary>
        /// Numbers are parsed and printed with the invariant culture, so "0.5" means the same on
        /// every machine locale.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        static CharacterMaster player;
        static PlayerCharacterMasterController controller;
        static CameraRigController rig;
        static LocalUser user;
        static NetworkUser networkUser;
        static GameObject enemyPrefab;
        static readonly List<KeyCode> tapped = new List<KeyCode>();
        /// <summary>
        /// Holds the last printed state type name per machine customName, so STATE lines appear
        /// only on a change.
        /// </summary>
        static readonly Dictionary<string, string> states = new Dictionary<string, string>();

        /// <summary>
        /// Null when there is no master, or when the master's body is gone or destroyed.
        /// </summary>
        static CharacterBody Body => player ? player.GetBody() : null;

        public static int Main(string[] args)
        {
            string script = null;
            // "--config PATH" overrides this default. Any other argument becomes the script, and
            // the last one wins. A trailing "--config" with nothing after it is taken as the
            // script name.
            string config = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config", Plugin.Id + ".cfg");
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--config" && i + 1 < args.Length) config = args[++i];
                else script = args[i];
            }
            Start(config);
            using (var input = script != null ? File.OpenText(script) : Console.In)
            {
                string line;
                while ((line = input.ReadLine()) != null) Command(line);
            }
            return 0;
        }

        static void Start(string config)
        {
            // Makes sure the config file's folder exists before the plug-in loads with that path.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(config)));
            // These printers are hooked before the plug-in and content load, so output from
            // loading and the first spawn is printed too.
            GlobalEventManager.onClientDamageNotified += m =>
            {
                var victim = m.victim ? m.victim.GetComponent<CharacterBody>() : null;
                Console.WriteLine("HIT " + (m.victim ? m.victim.name : "?") + " " + F(m.damage) +
                    " hp=" + (victim ? F(victim.healthComponent.combinedHealth) : "?"));
            };
            AkSoundEngine.Posted += (name, at) => Console.WriteLine("SOUND " + name);
            EffectManager.Spawned += prefab => Console.WriteLine("EFFECT " + prefab.name);

            // BepInEx's part.
            Chainloader.LoadPlugin(typeof(Plugin), typeof(Plugin).Assembly.Location, config);
            // The game's part: content, a stage with a floor and a wall, a run.
            ContentManager.LoadContent();
            foreach (var pack in ContentManager.allLoadedContentPacks)
                Console.WriteLine("CONTENT " + pack.identifier + " bodies=" + pack.bodyPrefabs.Length +
                    " masters=" + pack.masterPrefabs.Length + " survivors=" + pack.survivorDefs.Length +
                    " buffs=" + pack.buffDefs.Length + " skills=" + pack.skillDefs.Length +
                    " families=" + pack.skillFamilies.Length + " effects=" + pack.effectDefs.Length +
                    " states=" + pack.entityStateTypes.Length);
            new GameObject("GlobalEventManager").AddComponent<GlobalEventManager>();
            new GameObject("Run").AddComponent<Run>();
            World("Floor", new Vector3(0f, -0.5f, 0f), new Vector3(400f, 1f, 400f));
            World("Wall", new Vector3(0f, 10f, 30f), new Vector3(400f, 20f, 1f));

            // The player: a signed-in profile, a network user, a master that spawns the survivor.
            user = LocalUserManager.AddUser(new UserProfile("host"));
            var master = new GameObject("PlayerMaster");
            master.AddComponent<TeamComponent>().teamIndex = TeamIndex.Player;
            player = master.AddComponent<CharacterMaster>();
            player.loadout = user.userProfile.loadout;
            networkUser = master.AddComponent<NetworkUser>();
            networkUser.localUser = user;
            networkUser.isLocalPlayer = true;
            controller = master.AddComponent<PlayerCharacterMasterController>();
            controller.networkUser = networkUser;
            player.bodyPrefab = SurvivorCatalog.GetSurvivorDef(SurvivorCatalog.FindSurvivorIndex("MightGuy")).bodyPrefab;
            var body = player.SpawnBody(new Vector3(0f, 1f, 0f), Quaternion.identity);
            rig = new GameObject("CameraRig").AddComponent<CameraRigController>();
            rig.localUserViewer = user;
            rig.targetBody = body;
            new GameObject("HUD").AddComponent<HUD>().targetMaster = player;
            // Enemies spawn from a clone, so Spawn's edits to stats never touch the catalogued
            // CommandoBody.
            enemyPrefab = R2API.PrefabAPI.InstantiateClone(
                LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody"), "EnemyBody");
            // One frame is stepped so the new body's components have started before the first
            // command runs.
            Engine.Step();
        }

        static void World(string name, Vector3 center, Vector3 size)
        {
            var go = new GameObject(name);
            // The world layer is among the layers the bodies' motors collide with, so bodies stand
            // on these boxes.
            go.layer = LayerIndex.world.intVal;
            go.transform.position = center;
            go.AddComponent<BoxCollider>().size = size;
        }

        static void Command(string line)
        {
            // A null separator splits on any whitespace. Blank lines and lines starting with "#"
            // are skipped before being echoed.
            var a = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0 || a[0].StartsWith("#")) return;
            Console.WriteLine("> " + line.Trim());
            switch (a[0])
            {
                case "spawn": Spawn(a); break;
                case "aim": rig.yaw = P(a[1]); rig.pitch = P(a[2]); break;
                case "move": controller.moveInput = new Vector2(P(a[1]), P(a[2])); break;
                // The key is down for exactly one frame; Step lets it go. "hold" keeps it down
                // until "release", and steps no frame itself.
                case "press": Rewired.Keyboard.SetKey(Keys[a[1]], true); tapped.Add(Keys[a[1]]); Step(); break;
                case "hold": Rewired.Keyboard.SetKey(Keys[a[1]], true); break;
                case "release": Rewired.Keyboard.SetKey(Keys[a[1]], false); break;
                case "wait": Wait(P(a[1])); break;
                case "stage": Stage(); break;
                case "hurt": Hurt(P(a[1])); break;
                // "en" picks variant 1; any other word picks variant 0.
                case "voice": Voice(a[1] == "en" ? 1u : 0u); break;
                case "skin": Skin(uint.Parse(a[1], Inv)); break;
                case "lobby": Lobby(P(a[1])); break;
                case "bind": user.ApplyUserProfileBindingsToRewiredPlayer(); break;
                case "status": Status(); break;
                default: Console.WriteLine("unknown command " + a[0]); break;
            }
        }

        static void Wait(float seconds)
        {
            // Seconds are turned into fixed frames. With a fixedDeltaTime of 0.02, 1 second is 50
            // steps and 0.01 seconds rounds to 0 steps.
            for (int n = Mathf.RoundToInt(seconds / Time.fixedDeltaTime); n > 0; n--) Step();
        }

        static void Step()
        {
            Engine.Step();
            // Each change of the player's states, as the game's debug view shows it.
            var body = Body;
            if (body)
                foreach (var machine in body.gameObject.GetComponents<EntityStateMachine>())
                {
                    string now = machine.state != null ? machine.state.GetType().Name : "none";
                    // Machines that share a customName share one entry here.
                    if (states.TryGetValue(machine.customName, out var was) && was == now) continue;
                    states[machine.customName] = now;
                    Console.WriteLine("STATE " + machine.customName + " -> " + now);
                }
            // A pressed key is let go after the frame that saw it down.
            foreach (var k in tapped) Rewired.Keyboard.SetKey(k, false);
            tapped.Clear();
        }

        static void Spawn(string[] a)
        {
            var master = new GameObject(a[1] + "Master");
            master.AddComponent<TeamComponent>().teamIndex = TeamIndex.Monster;
            var m = master.AddComponent<CharacterMaster>();
            m.bodyPrefab = enemyPrefab;
            // The kind is the optional sixth word. Without it the enemy is plain: 400 hp, Human
            // hull, mass 100.
            var kind = a.Length > 5 ? a[5] : "";
            // The enemy's kind is set on the prefab it spawns from, as the game's bodies carry it.
            var stats = enemyPrefab.GetComponent<CharacterBody>();
            stats.baseMaxHealth = kind == "boss" || kind == "heavy" ? 1500f : 400f;
            stats.hullClassification = kind == "heavy" ? HullClassification.Golem : HullClassification.Human;
            stats.isChampion = kind == "boss";
            enemyPrefab.GetComponent<CharacterMotor>().mass = kind == "heavy" || kind == "boss" ? 900f : 100f;
            // A yaw of 180 degrees faces the body toward -z.
            var body = m.SpawnBody(new Vector3(P(a[2]), P(a[3]), P(a[4])), Quaternion.Euler(0f, 180f, 0f));
            body.name = a[1];
            body.isBoss = kind == "boss";
            body.isElite = kind == "elite";
        }

        static void Stage()
        {
            // A new stage is a new scene: every body goes, and the player's master spawns a new one.
            foreach (var b in CharacterBody.readOnlyInstancesList.ToArray())
                if (b) UnityEngine.Object.Destroy(b.gameObject);
            Step();
            Run.instance.AdvanceStage();
            // Cleared so the new body's machines print their first states again.
            states.Clear();
            rig.targetBody = player.SpawnBody(new Vector3(0f, 1f, 0f), Quaternion.identity);
            Step();
        }

        static void Hurt(float amount)
        {
            var body = Body;
            // No attacker is set, and the hit lands at the body's core.
            if (body) body.healthComponent.TakeDamage(new DamageInfo { damage = amount, position = body.corePosition });
        }

        static void Voice(uint variant)
        {
            // The voice is a loadout choice: the profile keeps it, and the next body spawns with it.
            var skills = Plugin.Body.GetComponents<GenericSkill>();
            // The slot is the position of the named skill among the body prefab's GenericSkill
            // components, in component order. The result is -1 when none carries that name.
            int slot = Array.FindIndex(skills, s => s.skillName == VoiceLoadout.SlotName);
            user.userProfile.loadout.bodyLoadoutManager.SetSkillVariant(BodyCatalog.FindBodyIndex(Plugin.Body), slot, variant);
        }

        static void Skin(uint skin)
        {
            // The skin is a loadout choice too: the next body spawns wearing it.
            user.userProfile.loadout.bodyLoadoutManager.SetSkinIndex(BodyCatalog.FindBodyIndex(Plugin.Body), skin);
        }

        /// <summary>The skin group the rig wears: its active Skin* child.</summary>
        static string Worn(CharacterBody body)
        {
            var visual = CharVisual.Find(body);
            if (visual && visual.Rig)
                foreach (Transform group in visual.Rig)
                    if (group.gameObject.activeSelf && group.name.StartsWith("Skin")) return group.name;
            return "none";
        }

        static void Lobby(float seconds)
        {
            networkUser.bodyIndexPreference = BodyCatalog.FindBodyIndex(Plugin.Body);
            var lobby = new GameObject("PreGameController").AddComponent<PreGameController>();
            // Character select shows the picked survivor's display model.
            var display = UnityEngine.Object.Instantiate(SurvivorCatalog.GetSurvivorDef(
                SurvivorCatalog.FindSurvivorIndex("MightGuy")).displayPrefab);
            // The lobby and display live for the given seconds of frames. The final Step lets
            // their destruction take effect.
            Wait(seconds);
            UnityEngine.Object.Destroy(display);
            UnityEngine.Object.Destroy(lobby.gameObject);
            Step();
        }

        static void Status()
        {
            var body = Body;
            if (!body) { Console.WriteLine("STATUS no body"); return; }
            var hc = body.healthComponent;
            var buffs = new List<string>();
            for (int i = 0; i < BuffCatalog.buffCount; i++)
            {
                var def = BuffCatalog.GetBuffDef((BuffIndex)i);
                int n = body.GetBuffCount(def);
                if (n > 0) buffs.Add(def.name + ":" + n);
            }
            Console.WriteLine("STATUS hp=" + F(hc.combinedHealth) + "/" + F(body.maxHealth) + " alive=" + hc.alive +
                " pos=" + V(body.transform.position) + " vel=" + V(body.characterMotor.velocity) +
                " grounded=" + body.characterMotor.isGrounded + " form=" + GuyGates.Form(body) + " skin=" + Worn(body) +
                " move=" + F(body.moveSpeed) + " damage=" + F(body.damage) + " buffs=[" + string.Join(",", buffs) + "]");
            Console.WriteLine("CAMERA yaw=" + F(rig.yaw) + " pitch=" + F(rig.pitch));
            foreach (var machine in body.gameObject.GetComponents<EntityStateMachine>())
                Console.WriteLine("STATE " + machine.customName + "=" + (machine.state != null ? machine.state.GetType().Name : "none"));
            var extra = body.GetComponent<ExtraSkillLocator>();
            var slots = new[] { ("m1", body.skillLocator.primary), ("m2", body.skillLocator.secondary),
                ("shift", body.skillLocator.utility), ("r", body.skillLocator.special),
                ("x", extra ? extra.extraFirst : null), ("c", extra ? extra.extraSecond : null) };
            foreach (var (key, s) in slots)
                if (s) Console.WriteLine("SKILL " + key + "=" + (s.skillDef ? s.skillDef.skillName : "none") +
                    " stock=" + s.stock + "/" + s.maxStock + " cooldown=" +
                    F(s.stock < s.maxStock ? s.CalculateFinalRechargeInterval() - s.rechargeStopwatch : 0f));
            foreach (var other in CharacterBody.readOnlyInstancesList)
                if (other && other != body)
                    Console.WriteLine("ENEMY " + other.name + " hp=" + F(other.healthComponent.combinedHealth) +
                        " pos=" + V(other.transform.position) + " vel=" + V(other.characterMotor.velocity));
            foreach (var hud in HUD.readOnlyInstanceList)
            {
                // Inactive children are included in the search, and only those active in the
                // hierarchy are printed.
                foreach (var ring in hud.GetComponentsInChildren<UnityEngine.UI.Image>(true))
                    if (ring.gameObject.activeInHierarchy)
                        Console.WriteLine("HUD " + ring.gameObject.name + " fill=" + F(ring.fillAmount));
                foreach (var icon in hud.GetComponentsInChildren<BuffIcon>(true))
                    if (icon.buffDef && icon.gameObject.activeInHierarchy)
                        Console.WriteLine("HUD buff " + icon.buffDef.name + " text=" + icon.stackCount.text);
            }
        }

        static float P(string s) => float.Parse(s, Inv);
        /// <summary>
        /// At most two decimals: 12.345 prints "12.35" and 3 prints "3".
        /// </summary>
        static string F(float f) => f.ToString("0.##", Inv);
        static string V(Vector3 v) => "(" + F(v.x) + "," + F(v.y) + "," + F(v.z) + ")";
    }
}
