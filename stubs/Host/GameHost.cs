// Stand-in for the game program with its mod loader: it builds the game's prefabs and world, loads the plug-ins and plays frames from commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using UnityEngine;

namespace Host
{
    public sealed class GameHost : IDisposable
    {
        private const float FrameTime = 1f / 60f;
        private const float StateRadius = 50f;
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        private readonly GameObject prefabRoot;
        private readonly Camera camera;
        private Vector3 lookDirection = Vector3.forward;

        /// <summary>Builds a new world, then loads the plug-ins the way the mod loader does. No frame has run yet.</summary>
        public GameHost()
        {
            Engine.Reset();
            Screen.width = 1920;
            Screen.height = 1080;
            GameObject game = new GameObject("_GameMain");
            game.AddComponent<ObjectDB>();
            game.AddComponent<ZNetScene>();
            game.AddComponent<MessageHud>();
            game.AddComponent<Chat>();
            game.AddComponent<Console>();
            prefabRoot = new GameObject("_Prefabs");
            prefabRoot.SetActive(false);
            BuildPrefabs();
            GameObject ground = new GameObject("Ground");
            ground.transform.position = new Vector3(0f, -0.5f, 0f);
            ground.AddComponent<Collider>().size = new Vector3(1000f, 1f, 1000f);
            camera = new GameObject("Main Camera").AddComponent<Camera>();
            SpawnPlayer(new Dictionary<string, string>());
            // Plug-ins come only from these two assemblies, the second loaded by name, where
            // BepInEx scans its plugins folder for assemblies.
            Chainloader.LoadPlugins(typeof(Jotunn.Main).Assembly, Assembly.Load("Metalbound"));
        }

        public static Player Player => Player.m_localPlayer;

        /// <summary>Runs one command a line until quit or the end of the input.</summary>
        public void Run(TextReader input)
        {
            string? line;
            while ((line = input.ReadLine()) != null && line.Trim() != "quit")
            {
                Execute(line);
            }
        }

        public void Execute(string line)
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return;
            }
            try
            {
                Command(words[0], words.Skip(1).ToArray());
            }
            catch (Exception exception) when (exception is FormatException or ArgumentException or IndexOutOfRangeException)
            {
                Print("bad command: " + line + " (" + exception.Message + ")");
            }
        }

        private void Command(string verb, string[] args)
        {
            switch (verb)
            {
                case "hold": Input.Hold(Key(args[0])); break;
                case "release": Input.Release(Key(args[0])); break;
                case "press": Input.Press(Key(args[0])); break;
                case "mouse": Input.MoveMouse(Number(args[0]), Number(args[1])); break;
                case "frames": Frames(int.Parse(args[0], Invariant)); break;
                case "look": lookDirection = Vector(args, 0); FollowCamera(); break;
                case "move": Player.transform.position = Vector(args, 0); FollowCamera(); break;
                case "velocity": Player.GetComponent<Rigidbody>()!.linearVelocity = Vector(args, 0); break;
                case "data": Player.m_customData[args[0]] = string.Join(" ", args.Skip(1)); break;
                case "give": Give(args[0], args.Length > 1 ? int.Parse(args[1], Invariant) : 1); break;
                case "use": Use(args[0]); break;
                case "craft": Craft(args[0]); break;
                case "spawn": Spawn(args); break;
                case "hit": Hit(args[0], Number(args[1])); break;
                case "chat": Chat.instance.m_hasFocus = args[0] == "on"; break;
                case "respawn": Respawn(); break;
                case "state": PrintState(); break;
                case "hud": PrintHud(); break;
                case "unload": Chainloader.UnloadPlugins(); break;
                default: Print("unknown command: " + verb); break;
            }
        }

        public void Frames(int count)
        {
            for (int frame = 0; frame < count; frame++)
            {
                FollowCamera();
                // The game frees the cursor each frame unless something locks it again.
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
                // Each frame advances by exactly FrameTime, a fixed sixtieth of a second, not by
                // measured time as in a running game.
                Engine.Frame(FrameTime);
            }
            FollowCamera();
        }

        public void Dispose()
        {
            Chainloader.UnloadPlugins();
            Engine.Reset();
        }

        private void FollowCamera()
        {
            if (Player != null)
            {
                camera.transform.position = Player.GetEyePoint();
                Vector3 flatLook = new Vector3(lookDirection.x, 0f, lookDirection.z);
                Player.transform.rotation = Quaternion.LookRotation(flatLook.sqrMagnitude > 0f ? flatLook : Player.transform.forward);
            }
            camera.transform.rotation = Quaternion.LookRotation(lookDirection);
        }

        private void BuildPrefabs()
        {
            Item("Coins", "$item_coins", 999, 0.01f);
            Item("BronzeNails", "$item_bronzenails", 100, 0.01f);
            Item("IronNails", "$item_ironnails", 100, 0.01f);
            ItemDrop.ItemData.SharedData mead = Item("MeadTasty", "$item_mead_tasty", 10, 1f);
            mead.m_foodStamina = 20f;
            mead.m_foodBurnTime = 600f;
            mead.m_consumeStatusEffect = Effect("SE_TastyMead", "Tasty");
            Item("Wishbone", "$item_wishbone", 1, 0.1f).m_equipStatusEffect = Effect("SE_Finder", "Wishbone");
            foreach (string material in new[] { "Iron", "Coal", "Honey", "Tin", "Silver", "Copper", "Wood" })
            {
                Item(material, "$item_" + material.ToLowerInvariant(), 50, 1f);
            }
            GameObject demister = Prefab("Demister");
            GameObject ball = new GameObject("demister_ball");
            ball.transform.SetParent(demister.transform, false);
            ball.AddComponent<Demister>();
            foreach (string sound in new[] { "sfx_metal_blocked", "sfx_coins_placed", "sfx_arbalest_fire", "sfx_drink", "sfx_gui_button" })
            {
                Prefab(sound).AddComponent<AudioSource>();
            }
            Piece("piece_gate", "Iron");
            Piece("piece_woodwall", "Wood");
            GameObject creature = Prefab("Creature");
            creature.AddComponent<Rigidbody>().isKinematic = true;
            Collider body = creature.AddComponent<Collider>();
            body.size = new Vector3(0.8f, 1.8f, 0.8f);
            body.center = new Vector3(0f, 0.9f, 0f);
            Character character = creature.AddComponent<Character>();
            character.m_health = character.m_maxHealth = 200f;
            GameObject arrow = Prefab("Arrow");
            arrow.AddComponent<Rigidbody>();
            arrow.AddComponent<Collider>().size = new Vector3(0.05f, 0.05f, 0.5f);
            arrow.AddComponent<Projectile>();
            Chest("TreasureChest", "Coins", "Coins", "Coins", "Honey");
            Chest("Barrel", "Honey", "Coal");
        }

        private GameObject Prefab(string name)
        {
            GameObject prefab = new GameObject(name);
            prefab.transform.SetParent(prefabRoot.transform, false);
            ZNetScene.instance.m_prefabs.Add(prefab);
            return prefab;
        }

        private ItemDrop.ItemData.SharedData Item(string name, string token, int maxStack, float weight)
        {
            GameObject prefab = Prefab(name);
            prefab.AddComponent<Rigidbody>();
            prefab.AddComponent<Collider>().size = new Vector3(0.1f, 0.02f, 0.1f);
            prefab.AddComponent<ZNetView>();
            ItemDrop.ItemData.SharedData shared = prefab.AddComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = token;
            shared.m_description = token + "_description";
            shared.m_maxStackSize = maxStack;
            shared.m_weight = weight;
            ObjectDB.instance.m_items.Add(prefab);
            return shared;
        }

        /// <summary>
        /// Effects are created with new here, while Unity expects ScriptableObject instances to
        /// come from ScriptableObject.CreateInstance and warns otherwise.
        /// </summary>
        private static StatusEffect Effect(string name, string displayName) => new StatusEffect { name = name, m_name = displayName };

        private void Piece(string name, string material)
        {
            GameObject prefab = Prefab(name);
            prefab.AddComponent<Collider>().size = new Vector3(2f, 2f, 0.2f);
            prefab.AddComponent<Piece>().m_resources = new[] { new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab(material)!.GetComponent<ItemDrop>(), m_amount = 2 } };
        }

        private void Chest(string name, params string[] items)
        {
            GameObject prefab = Prefab(name);
            prefab.AddComponent<Collider>().size = new Vector3(1f, 0.8f, 0.6f);
            prefab.AddComponent<ZNetView>();
            prefab.AddComponent<Container>().m_defaultItems = items.Select(item => ObjectDB.instance.GetItemPrefab(item)!).ToList();
        }

        /// <summary>The local player appears on the ground at the world's centre, with the given character data.</summary>
        private static void SpawnPlayer(Dictionary<string, string> data)
        {
            GameObject gameObject = new GameObject("Player");
            gameObject.AddComponent<Rigidbody>();
            Collider collider = gameObject.AddComponent<Collider>();
            collider.size = new Vector3(0.8f, 1.8f, 0.8f);
            collider.center = new Vector3(0f, 0.9f, 0f);
            gameObject.AddComponent<Player>().m_customData = data;
        }

        /// <summary>As after death: the old player object goes, and a new one comes with the same character data.</summary>
        private void Respawn()
        {
            Dictionary<string, string> data = new Dictionary<string, string>(Player.m_customData);
            UnityEngine.Object.Destroy(Player.gameObject);
            Engine.ProcessDestroys();
            SpawnPlayer(data);
            FollowCamera();
            Print("respawned");
        }

        private static GameObject? FindPrefab(string name) => ObjectDB.instance.GetItemPrefab(name) ?? ZNetScene.instance.GetPrefab(name);

        private static void Give(string name, int amount)
        {
            GameObject? prefab = ObjectDB.instance.GetItemPrefab(name);
            Print(prefab != null && Player.GetInventory().AddItem(prefab, amount) ? "gave " + amount + " " + name : "no item named " + name);
        }

        private static void Use(string name)
        {
            Inventory inventory = Player.GetInventory();
            ItemDrop.ItemData? item = inventory.GetAllItems().Find(candidate => candidate.m_dropPrefab != null && candidate.m_dropPrefab.name == name);
            if (item == null)
            {
                Print("no " + name + " in the inventory");
                return;
            }
            Print(Player.ConsumeItem(inventory, item) ? "used " + name : "did not use " + name);
        }

        /// <summary>Takes every requirement of the item's recipe from the inventory and adds the recipe's amount; takes nothing when one is short.</summary>
        private static void Craft(string name)
        {
            // The crafting station and its minimum level only appear in the message; no station
            // needs to be near, unlike in the game.
            Recipe? recipe = ObjectDB.instance.m_recipes.Find(candidate => candidate.m_item != null && candidate.m_item.name == name);
            if (recipe == null)
            {
                Print("no recipe for " + name);
                return;
            }
            Inventory inventory = Player.GetInventory();
            foreach (Piece.Requirement requirement in recipe.m_resources)
            {
                string token = requirement.m_resItem!.m_itemData.m_shared.m_name;
                if (inventory.CountItems(token) < requirement.m_amount)
                {
                    Print("cannot craft " + name + ": needs " + requirement.m_amount + " " + requirement.m_resItem.name);
                    return;
                }
            }
            foreach (Piece.Requirement requirement in recipe.m_resources)
            {
                inventory.RemoveItem(requirement.m_resItem!.m_itemData.m_shared.m_name, requirement.m_amount);
            }
            inventory.AddItem(recipe.m_item!.gameObject, recipe.m_amount);
            Print("crafted " + recipe.m_amount + " " + name + " at " + recipe.m_craftingStation);
        }

        private static void Spawn(string[] args)
        {
            GameObject? prefab = FindPrefab(args[0]);
            if (prefab == null)
            {
                Print("no prefab named " + args[0]);
                return;
            }
            GameObject spawned = UnityEngine.Object.Instantiate(prefab, Vector(args, 1), Quaternion.identity);
            Rigidbody? body = spawned.GetComponent<Rigidbody>();
            if (body != null && args.Length >= 7)
            {
                body.linearVelocity = Vector(args, 4);
            }
            Print("spawned " + spawned.name + " at " + spawned.transform.position);
        }

        /// <summary>A hit from in front of the player; physical kinds also push it back.</summary>
        private static void Hit(string kind, float amount)
        {
            HitData hit = new HitData { m_point = Player.GetCenterPoint(), m_dir = -Player.transform.forward };
            switch (kind)
            {
                case "blunt": hit.m_damage.m_blunt = amount; break;
                case "slash": hit.m_damage.m_slash = amount; break;
                case "pierce": hit.m_damage.m_pierce = amount; break;
                case "chop": hit.m_damage.m_chop = amount; break;
                case "pickaxe": hit.m_damage.m_pickaxe = amount; break;
                case "poison": hit.m_damage.m_poison = amount; break;
                case "fall": hit.m_damage.m_damage = amount; hit.m_hitType = HitData.HitType.Fall; break;
                default: throw new ArgumentException("unknown damage kind " + kind);
            }
            if (kind != "poison" && kind != "fall")
            {
                hit.m_pushForce = 10f;
            }
            Player.Damage(hit);
        }

        private void PrintState()
        {
            Player player = Player;
            Rigidbody body = player.GetComponent<Rigidbody>()!;
            StringBuilder state = new StringBuilder();
            state.Append("player at ").Append(player.transform.position).Append(" velocity ").Append(body.linearVelocity).Append(" health ").Append(F(player.m_health)).Append(" stamina ").Append(F(player.m_stamina)).Append(player.IsDead() ? " dead" : string.Empty).Append('\n');
            float weight = player.GetInventory().GetAllItems().Sum(item => item.m_shared.m_weight * item.m_stack);
            state.Append("carry weight ").Append(F(weight)).Append(" / ").Append(F(player.GetMaxCarryWeight())).Append(", run speed factor ").Append(F(player.GetRunSpeedFactor())).Append(", jog speed factor ").Append(F(player.GetJogSpeedFactor())).Append(", stealth factor ").Append(F(player.GetStealthFactor())).Append(", attacks started ").Append(player.m_attacksStarted).Append('\n');
            state.Append("status effects: ").Append(string.Join(", ", player.GetSEMan().GetStatusEffects().Select(effect => effect.m_name))).Append('\n');
            for (int index = 0; index < player.transform.childCount; index++)
            {
                GameObject child = player.transform.GetChild(index).gameObject;
                Light? light = child.GetComponent<Light>();
                Demister? demister = child.GetComponent<Demister>();
                state.Append("child ").Append(child.name).Append(light != null ? " light range " + F(light.range) + " intensity " + F(light.intensity) : string.Empty).Append(demister != null ? " demister range " + F(demister.m_range) : string.Empty).Append('\n');
            }
            foreach (KeyValuePair<string, string> entry in player.m_customData.OrderBy(entry => entry.Key, StringComparer.Ordinal))
            {
                state.Append("data ").Append(entry.Key).Append(" = ").Append(entry.Value).Append('\n');
            }
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                ItemDrop.ItemData.SharedData shared = item.m_shared;
                state.Append("item ").Append(shared.m_name).Append(" x").Append(item.m_stack).Append(" [").Append(item.m_dropPrefab?.name).Append("] max stack ").Append(shared.m_maxStackSize).Append(", weight ").Append(F(shared.m_weight)).Append(", food ").Append(F(shared.m_food + shared.m_foodStamina + shared.m_foodEitr + shared.m_foodRegen + shared.m_foodBurnTime)).Append(", consume effect ").Append(shared.m_consumeStatusEffect != null ? shared.m_consumeStatusEffect.m_name : "none").Append(": ").Append(shared.m_description).Append('\n');
            }
            state.Append("camera fov ").Append(F(camera.fieldOfView)).Append('\n');
            foreach (LineRenderer line in Engine.FindAll<LineRenderer>().Where(line => line.enabled))
            {
                state.Append("line ").Append(line.name).Append(' ').Append(line.GetPosition(0)).Append(" -> ").Append(line.GetPosition(1)).Append('\n');
            }
            state.Append("wind particles ").Append(Engine.FindAll<ParticleSystem>().Sum(system => system.particleCount)).Append('\n');
            foreach (GameObject gameObject in Engine.ActiveObjects().Where(candidate => candidate.transform.parent == null && candidate != player.gameObject && Vector3.Distance(candidate.transform.position, player.transform.position) <= StateRadius))
            {
                state.Append("object ").Append(gameObject.name).Append(" at ").Append(gameObject.transform.position);
                Rigidbody? objectBody = gameObject.GetComponent<Rigidbody>();
                Character? character = gameObject.GetComponent<Character>();
                Container? container = gameObject.GetComponent<Container>();
                ItemDrop? drop = gameObject.GetComponent<ItemDrop>();
                if (drop != null)
                {
                    state.Append(" stack ").Append(drop.m_itemData.m_stack);
                }
                if (objectBody != null)
                {
                    state.Append(" velocity ").Append(objectBody.linearVelocity).Append(" speed ").Append(F(objectBody.linearVelocity.magnitude));
                }
                if (character != null)
                {
                    state.Append(" health ").Append(F(character.m_health));
                }
                if (container != null)
                {
                    state.Append(" holds ").Append(string.Join(", ", container.GetInventory().GetAllItems().Select(item => item.m_shared.m_name + " x" + item.m_stack)));
                }
                string[] behaviours = gameObject.GetComponentsInChildren<MonoBehaviour>().Select(behaviour => behaviour.GetType().Name).ToArray();
                state.Append(behaviours.Length > 0 ? " with " + string.Join(", ", behaviours) : string.Empty).Append('\n');
            }
            Print(state.ToString().TrimEnd('\n'));
        }

        private static void PrintHud()
        {
            Print("cursor " + Cursor.lockState + (Cursor.visible ? " visible" : " hidden"));
            foreach (string drawn in GUI.LastFrame)
            {
                Print(drawn);
            }
        }

        private static void Print(string text) => System.Console.WriteLine(text);
        private static string F(float value) => value.ToString("0.###", Invariant);
        private static float Number(string text) => float.Parse(text, NumberStyles.Float, Invariant);
        private static Vector3 Vector(string[] args, int start) => new Vector3(Number(args[start]), Number(args[start + 1]), Number(args[start + 2]));
        private static KeyCode Key(string name) => Enum.Parse<KeyCode>(name, true);
    }
}
