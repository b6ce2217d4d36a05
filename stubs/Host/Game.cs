// The console host's game: it plays MelonLoader's part (loads the mod through its MelonInfo and
// calls its callbacks) and the game's part (the level, the player rig, the frame loop with its
// walking and physics, controller input, the BoneMenu and the HUD). The tests drive this class.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Host
{
    public class Game
    {
        public const float FrameStep = 1f / 90f;
        /// <summary>
        /// The game steps its physics at the headset's rate, one step a frame. (At Unity's default
        /// 0.02 s, gravity takes more from a standing player each step than the Ground Detector's
        /// flat-ground lift gives back, and the player sinks.)
        /// </summary>
        public const float FixedStep = 1f / 90f;
        public const float WalkSpeed = 2f;
        public const int PlayerLayer = 8;

        public const string Commands =
            "press left-b|right-b|right-a, stick X Y, look YAW [PITCH], key space, wait SECONDS, menu PATH [+|-], level, respawn, controller-rig off, status, quit";

        private readonly MelonMod mod;
        private double frameTime;
        private double fixedTime;
        private float lookYaw;
        private float lookPitch;

        /// <summary>Starts a fresh game: resets the stand-ins, loads the mod, then the level.</summary>
        public Game(string userDataDirectory = null)
        {
            foreach (GameObject existing in GameObject.World.ToArray()) UnityEngine.Object.Destroy(existing);
            Player.PhysicsRig = null;
            Player.LeftHand = Player.RightHand = null;
            Player.Head = null;
            Player.ControllerRig = null;
            Page.Root = null;
            Hooking.Reset();
            Time.time = Time.deltaTime = 0f;
            Time.fixedDeltaTime = FixedStep;
            Input.KeysDown.Clear();
            MelonPreferences.Reset(userDataDirectory ?? Path.Combine(Directory.GetCurrentDirectory(), "UserData"));

            Assembly assembly = Assembly.Load("NoClipMod");
            MelonInfoAttribute info = assembly.GetCustomAttribute<MelonInfoAttribute>();
            Console.WriteLine("Loading mod: " + info.Name + " v" + info.Version);
            mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            mod.OnInitializeMelon();

            BuildLevel();
            EnterLevel();
        }

        /// <summary>The text the mod drew in the last frame's GUI pass, "" when none.</summary>
        public string Hud { get; private set; } = "";

        public Transform Feet => Player.PhysicsRig.feet.transform;
        private Rigidbody Body => Player.PhysicsRig.GetComponent<Rigidbody>();
        public Collider[] RigColliders => Player.PhysicsRig.GetComponentsInChildren<Collider>(true);

        /// <summary>Runs one command line; false once the game has quit.</summary>
        public bool Execute(string line)
        {
            string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return true;
            try
            {
                switch (words[0])
                {
                    case "press" when words.Length == 2: Press(words[1]); return true;
                    case "stick" when words.Length == 3:
                        Player.LeftHand.Controller._thumbstickAxis = new Vector2(Mathf.Clamp(Number(words[1]), -1f, 1f), Mathf.Clamp(Number(words[2]), -1f, 1f));
                        return true;
                    case "look" when words.Length == 2 || words.Length == 3:
                        Look(Number(words[1]), words.Length == 3 ? Number(words[2]) : 0f);
                        return true;
                    case "key" when words.Length == 2 && words[1] == "space":
                        Input.KeysDown.Add(KeyCode.Space);
                        Frame();
                        return true;
                    case "wait" when words.Length == 2: Wait(Number(words[1])); return true;
                    case "menu": Menu(line.Trim().Substring(4).Trim()); return true;
                    case "level" when words.Length == 1:
                        Hooking.RaiseLevelUnloaded();
                        DestroyRig();
                        EnterLevel();
                        return true;
                    case "respawn" when words.Length == 1:
                        DestroyRig();
                        BuildRig();
                        return true;
                    case "controller-rig" when words.Length == 2 && words[1] == "off":
                        Player.ControllerRig.enabled = false;
                        return true;
                    case "status" when words.Length == 1: Console.WriteLine(Status()); return true;
                    case "quit" when words.Length == 1: Quit(); return false;
                }
                Console.WriteLine("Unknown command '" + line.Trim() + "'. Commands: " + Commands);
            }
            catch (Exception ex) when (ex is FormatException || ex is MenuException)
            {
                Console.WriteLine("Bad command '" + line.Trim() + "': " + ex.Message + " Commands: " + Commands);
            }
            return true;
        }

        private void Wait(float seconds)
        {
            for (int frames = (int)Math.Round(seconds / FrameStep); frames > 0; frames--) Frame();
        }

        public void Quit()
        {
            mod.OnDeinitializeMelon();
            MelonPreferences.Save();
        }

        private string Status()
        {
            int enabled = 0, disabled = 0;
            foreach (Collider collider in RigColliders)
                if (collider.enabled) enabled++; else disabled++;
            return "status: feet " + Feet.position + "  velocity " + Body.velocity + "  rig colliders: " + enabled
                + " enabled, " + disabled + " disabled  ControllerRig: " + (Player.ControllerRig.enabled ? "enabled" : "disabled");
        }

        /// <summary>
        /// One frame: the fixed steps that fall due (the game's walking, the mod, then physics),
        /// then the mod's update and GUI pass. Presses last for this frame only.
        /// </summary>
        private void Frame()
        {
            frameTime += FrameStep;
            while (fixedTime + FixedStep <= frameTime + 1e-9)
            {
                fixedTime += FixedStep;
                Time.time = (float)fixedTime;
                Time.deltaTime = FixedStep;
                Walk();
                mod.OnFixedUpdate();
                Physics.Simulate(FixedStep);
            }
            Time.time = (float)frameTime;
            Time.deltaTime = FrameStep;
            mod.OnUpdate();
            GUI.Drawn.Clear();
            mod.OnGUI();
            string hud = string.Join(" | ", GUI.Drawn);
            if (hud != Hud) Console.WriteLine("HUD: " + (hud.Length == 0 ? "(none)" : hud));
            Hud = hud;

            Input.KeysDown.Clear();
            foreach (Hand hand in new[] { Player.LeftHand, Player.RightHand })
                hand.Controller._aButtonDown = hand.Controller._bButtonDown = false;
        }

        /// <summary>The game's own locomotion: while the ControllerRig runs, the stick sets the planar velocity.</summary>
        private void Walk()
        {
            if (!Player.ControllerRig.enabled) return;
            Vector2 stick = Player.LeftHand.Controller._thumbstickAxis;
            Vector3 forward = Player.Head.forward;
            forward.y = 0f;
            forward.Normalize();
            Vector3 planar = forward * stick.y + Vector3.Cross(Vector3.up, forward) * stick.x;
            if (planar.magnitude > 1f) planar.Normalize();
            Vector3 velocity = Body.velocity;
            Body.velocity = new Vector3(planar.x * WalkSpeed, velocity.y, planar.z * WalkSpeed);
        }

        private void Press(string button)
        {
            switch (button)
            {
                case "left-b": Player.LeftHand.Controller._bButtonDown = true; break;
                case "right-b": Player.RightHand.Controller._bButtonDown = true; break;
                case "right-a": Player.RightHand.Controller._aButtonDown = true; break;
                default: throw new FormatException("no button '" + button + "'.");
            }
            Frame();
        }

        /// <summary>Turns the head by YAW about up, then pitches it PITCH degrees down about its own right axis.</summary>
        private void Look(float yaw, float pitch)
        {
            lookYaw = yaw;
            lookPitch = pitch;
            Player.Head.localRotation = Quaternion.AngleAxis(yaw, Vector3.up) * Quaternion.AngleAxis(pitch, new Vector3(1f, 0f, 0f));
        }

        /// <summary>The level, floor top at y = 0, +z ahead and +x to the right at the start.</summary>
        private static void BuildLevel()
        {
            AddBox("Floor", null, new Vector3(0f, -0.5f, 0f), new Vector3(40f, 1f, 40f));
            AddBox("Wall", null, new Vector3(0f, 1.5f, 3.15f), new Vector3(8f, 3f, 0.3f));
            AddBox("Step", null, new Vector3(0f, 0.125f, -3f), new Vector3(2f, 0.25f, 2f));
            AddBox("Platform", null, new Vector3(5.5f, 0.6f, 0.5f), new Vector3(3f, 1.2f, 3f));
        }

        /// <summary>A new scene and a new player rig standing at the origin, then the level-loaded event.</summary>
        private void EnterLevel()
        {
            SceneManager.LoadNewScene();
            BuildRig();
            Page.Root ??= new Page("BoneMenu", Color.white);
            Hooking.RaiseLevelLoaded(new LevelInfo());
        }

        /// <summary>A new player rig and ControllerRig standing at the origin.</summary>
        private void BuildRig()
        {
            GameObject root = new GameObject("PhysicsRig") { layer = PlayerLayer };
            PhysicsRig rig = root.AddComponent<PhysicsRig>();
            root.AddComponent<Rigidbody>();
            const float feetY = 0.08f;
            rig.feet = AddBox("Feet", root.transform, new Vector3(0f, feetY, 0f), new Vector3(0.24f, 0.16f, 0.24f)).gameObject;
            AddBox("Body", root.transform, new Vector3(0f, feetY + 0.925f, 0f), new Vector3(0.4f, 1.35f, 0.3f));
            Transform head = AddChild("Head", root.transform, new Vector3(0f, feetY + 1.7f, 0f));
            Player.PhysicsRig = rig;
            Player.Head = head;
            Player.LeftHand = AddHand("LeftHand", head, -0.3f);
            Player.RightHand = AddHand("RightHand", head, 0.3f);
            Player.ControllerRig = new GameObject("ControllerRig").AddComponent<ControllerRig>();
            Look(lookYaw, lookPitch);
        }

        private static void DestroyRig()
        {
            UnityEngine.Object.Destroy(Player.PhysicsRig.gameObject);
            UnityEngine.Object.Destroy(Player.ControllerRig.gameObject);
        }

        /// <summary>A hand 0.3 m to the side, 1.1 m above the feet and 0.3 m ahead, turning with the head.</summary>
        private static Hand AddHand(string name, Transform head, float side)
        {
            BoxCollider box = AddBox(name, head, new Vector3(side, -0.6f, 0.3f), new Vector3(0.1f, 0.1f, 0.1f));
            Hand hand = box.gameObject.AddComponent<Hand>();
            hand.Controller = new BaseController();
            return hand;
        }

        private static Transform AddChild(string name, Transform parent, Vector3 localPosition)
        {
            GameObject child = new GameObject(name) { layer = parent == null ? 0 : PlayerLayer };
            child.transform.SetParent(parent);
            child.transform.localPosition = localPosition;
            return child.transform;
        }

        private static BoxCollider AddBox(string name, Transform parent, Vector3 localPosition, Vector3 size)
        {
            BoxCollider box = AddChild(name, parent, localPosition).gameObject.AddComponent<BoxCollider>();
            box.size = size;
            return box;
        }

        /// <summary>
        /// PATH is page names and an element name joined by '/'; a name may itself hold a '/'. A page
        /// is listed; a function runs; a bool flips; a float steps up (+) or down (-). Where a page and
        /// another element share a name, the last part names the element, and a trailing '/' opens
        /// the page instead.
        /// </summary>
        private static void Menu(string argument)
        {
            int direction = argument.EndsWith(" +") ? 1 : argument.EndsWith(" -") ? -1 : 0;
            string rest = direction == 0 ? argument : argument.Substring(0, argument.Length - 2).Trim();
            Page page = Page.Root ?? throw new MenuException("the BoneMenu is not ready.");
            // What follows a page's name in the rest of the path: "" when the name is the whole
            // rest, the part after its '/' when it leads the rest, else null.
            string After(Element e) =>
                !rest.StartsWith(e.ElementName, StringComparison.Ordinal) ? null
                : rest.Length == e.ElementName.Length ? ""
                : rest.Substring(e.ElementName.Length).TrimStart() is string tail && tail.StartsWith('/') ? tail.Substring(1).Trim()
                : null;
            while (rest.Length > 0)
            {
                Element element = page.Elements.Find(e => !(e is PageLinkElement) && e.ElementName == rest)
                    ?? page.Elements.Find(e => e is PageLinkElement && After(e) != null)
                    ?? throw new MenuException("page '" + page.Name + "' has no '" + rest.Split('/')[0].Trim() + "'.");
                if (element is PageLinkElement link)
                {
                    rest = After(link);
                    page = link.LinkedPage;
                    continue;
                }
                Use(element, direction);
                return;
            }
            Console.WriteLine("menu: [" + page.Name + "]");
            foreach (Element element in page.Elements)
                Console.WriteLine("  " + element.ElementName + (element is PageLinkElement ? " >" : element.DisplayValue.Length > 0 ? ": " + element.DisplayValue : ""));
        }

        private static void Use(Element element, int direction)
        {
            switch (element)
            {
                case FunctionElement function: function.Invoke(); break;
                case BoolElement toggle: toggle.Toggle(); break;
                case FloatElement number when direction != 0: number.Step(direction); break;
                default: throw new MenuException("'" + element.ElementName + "' steps with + or -.");
            }
            Console.WriteLine("menu: " + element.ElementName + (element.DisplayValue.Length > 0 ? " = " + element.DisplayValue : " ran"));
        }

        private static float Number(string text) => float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);

        private class MenuException : Exception
        {
            public MenuException(string message) : base(message) { }
        }
    }
}
