// Stand-in for the Unity player, written for this game: starts the game's assembly as Unity would, runs the
// frames at a fixed step and takes typed commands (look, click, hover, key, slide, wait), so that every job can
// be played from the terminal. The tests drive the same player in process.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using DG.Tweening;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Player
{
    public sealed class GamePlayer
    {
        readonly float _frame;

        public GamePlayer(bool webgl = false, float frame = 1f / 60f)
        {
            _frame = frame;
            Application.platform = webgl ? RuntimePlatform.WebGLPlayer : RuntimePlatform.LinuxPlayer;
        }

        // Loads the game as a fresh start: the old scene's objects and tweens go, then Unity's start-up runs.
        public void Start()
        {
            DOTween.KillAll();
            PlayerLoop.Start(Assembly.Load("Jam"));
        }

        public void Frames(int n) { for (int i = 0; i < n; i++) PlayerLoop.Frame(_frame); }
        public void Wait(float seconds) => Frames(Math.Max(1, (int)Math.Ceiling(seconds / _frame - 1e-4)));

        // Runs one command line and returns what it prints.
        public string Run(string line)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) return "";
            int sp = line.IndexOf(' ');
            string cmd = sp < 0 ? line : line[..sp], arg = sp < 0 ? "" : line[(sp + 1)..].Trim();
            switch (cmd)
            {
                case "wait" when float.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out var s):
                    Wait(s);
                    return "";
                case "look": return Look();
                case "click": return Click(arg);
                case "hover": return Hover(arg);
                case "key" when arg == "enter" || arg == "space":
                    (arg == "enter" ? Keyboard.current.enterKey : Keyboard.current.spaceKey).Press();
                    Frames(1);
                    return "";
                case "slide": return Slide(arg);
                default: return $"error: unknown command '{line}'\n";
            }
        }

        static string Plain(string s) => Regex.Replace(s, "<[^>]*>", "").Replace("\n", " / ").Trim();

        static bool Shown(Component c) => CanvasGroup.Allows(c.transform, g => g.alpha >= 0.01f);

        static bool Pressable(Button b) => b.isActiveAndEnabled && b.interactable && Shown(b)
            && CanvasGroup.Allows(b.transform, g => g.interactable && g.blocksRaycasts);

        static IEnumerable<Collider> WorldColliders() =>
            UnityEngine.Object.FindObjectsByType<Collider>(FindObjectsSortMode.None).Where(c => c.enabled);

        static bool OnScreen(Vector3 world, out Vector2 screen)
        {
            var cam = Camera.main;
            var p = cam != null ? cam.WorldToScreenPoint(world) : new Vector3(-1, -1, -1);
            screen = p;
            return p.z > 0 && p.x >= 0 && p.x <= Screen.width && p.y >= 0 && p.y <= Screen.height;
        }

        public string Look()
        {
            var sb = new StringBuilder();
            foreach (var t in UnityEngine.Object.FindObjectsByType<Text>(FindObjectsSortMode.None))
                if (t.isActiveAndEnabled && !string.IsNullOrWhiteSpace(t.text) && t.color.a > 0.01f && Shown(t))
                    sb.Append(t.name).Append(": ").AppendLine(Plain(t.text));
            foreach (var b in UnityEngine.Object.FindObjectsByType<Button>(FindObjectsSortMode.None))
                if (Pressable(b)) sb.AppendLine($"({b.name})");
            // World objects left to right, as they are seen.
            foreach (var n in WorldColliders().Select(c => (c.name, on: OnScreen(c.bounds.center, out var p), p.x))
                         .Where(c => c.on).OrderBy(c => c.x).Select(c => c.name).Distinct())
                sb.AppendLine($"[{n}]");
            return sb.AppendLine().ToString();
        }

        string Point(string name, bool press)
        {
            if (name.Length > 0)
            {
                var col = WorldColliders().FirstOrDefault(c => c.name == name);
                if (col == null) return $"error: no '{name}' in view\n";
                if (!OnScreen(col.bounds.center, out var p)) return $"error: '{name}' is off screen\n";
                Mouse.current.position.Set(p);
            }
            if (press) Mouse.current.leftButton.Press();
            Frames(1);
            return "";
        }

        public string Click(string name)
        {
            var b = UnityEngine.Object.FindObjectsByType<Button>(FindObjectsSortMode.None).FirstOrDefault(x => x.name == name);
            if (b == null) return Point(name, true);
            if (!Pressable(b)) return $"error: '{name}' can't be pressed now\n";
            // Calls onClick directly instead of sending a pointer click through an event system as
            // Unity does, so a button that other UI covers still takes the click as long as
            // Pressable holds.
            b.onClick.Invoke();
            Frames(1);
            return "";
        }

        public string Hover(string name) => name.Length == 0 ? "error: hover what?\n" : Point(name, false);

        string Slide(string arg)
        {
            int sp = arg.LastIndexOf(' ');
            var s = sp < 0 ? null : UnityEngine.Object.FindObjectsByType<Slider>(FindObjectsSortMode.None).FirstOrDefault(x => x.name == arg[..sp]);
            if (s == null || !float.TryParse(arg[(sp + 1)..], NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
                return $"error: can't slide '{arg}'\n";
            s.value = v;
            Frames(1);
            return "";
        }
    }

    static class Program
    {
        static void Main(string[] args)
        {
            bool webgl = args.Contains("--webgl");
            int f = Array.IndexOf(args, "--frame");
            float frame = f >= 0 && f + 1 < args.Length ? float.Parse(args[f + 1], CultureInfo.InvariantCulture) : 1f / 60f;
            Console.OutputEncoding = Encoding.UTF8;
            var player = new GamePlayer(webgl, frame);
            player.Start();
            // What a person sees first is the first frame.
            player.Frames(1);
            string line;
            while ((line = Console.In.ReadLine()) != null && line.Trim() != "quit")
            {
                Console.Out.Write(player.Run(line));
                Console.Out.Flush();
            }
        }
    }
}
