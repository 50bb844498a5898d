// The host's part, and no more: what BepInEx, the game and BlackMagicAPI do to load one of the plugin classes,
// cast its spell among players placed at the given distances, and run the frames that follow.
// Usage: mono Example.exe [plugin class] [distance ...]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BlackMagicAPI.Modules.Spells;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using static BlackMagicAPI.Managers.BlackMagicManager;

namespace Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string pluginClass = args.Length > 0 ? args[0] : "TesticularTorsion.TesticularTorsion";
            float[] distances = args.Length > 1
                ? args.Skip(1).Select(a => float.Parse(a, CultureInfo.InvariantCulture)).ToArray()
                : new float[] { 5f, 15f, 20f };

            RegisteredSpell spell = Load(pluginClass);
            Console.WriteLine($"Registered: {spell.Data.Name}, type {spell.Data.SpellType}, cooldown {spell.Data.Cooldown}, glow {spell.Data.GlowColor}");
            Console.WriteLine($"Main texture: {Describe(spell.MainTexture)}; emission texture: {Describe(spell.EmissionTexture)}");

            PlayerMovement[] players = PlacePlayers(distances);
            Cast(spell, players[0].gameObject);
            Console.WriteLine("After the cast:");
            foreach (PlayerMovement player in players)
            {
                Console.WriteLine($"  {player.playername} at {player.transform.position.x} m: health {player.playerHealth}, frog {player.isFrog}");
            }
            foreach (AudioSource sound in Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None).Where(s => s.isPlaying))
            {
                Console.WriteLine($"  sound {sound.gameObject.name}: {sound.clip.name} at {sound.transform.position}, {sound.clip.length} s");
            }

            // Frames of 1/60 s for 10 s, shown at a few moments.
            int[] shownFrames = { 0, 30, 120, 300, 450, 600 };
            for (int frame = 0; frame <= 600; frame++)
            {
                if (frame > 0)
                    Engine.RunFrame(1f / 60f);
                if (!shownFrames.Contains(frame))
                    continue;
                Image overlay = Object.FindObjectsByType<Image>(FindObjectsSortMode.None).FirstOrDefault();
                Console.WriteLine($"At {frame / 60f:F1} s: {players[1].playername} health {players[1].playerHealth:F1}, stewspeedboost {StewSpeedBoost(players[1])}; "
                    + string.Join(", ", players.Where(p => p != players[1]).Select(p => $"{p.playername} {p.playerHealth:F1}"))
                    + $"; overlay {(overlay == null ? "gone" : "alpha " + overlay.color.a.ToString("F2"))}"
                    + $"; sounds: {string.Join(", ", Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None).Select(s => s.gameObject.name))}");
            }
        }

        // The loader adds the plugin class to a new GameObject, and Unity calls its Awake.
        public static RegisteredSpell Load(string pluginClass)
        {
            Type pluginType = new[] { typeof(TesticularTorsion.TesticularTorsion).Assembly, typeof(MyFirstPlugin.Plugin).Assembly }
                .Select(a => a.GetType(pluginClass)).First(t => t != null);
            new GameObject(pluginClass).AddComponent(pluginType);
            return Spells.Last();
        }

        // The caster stands at the origin, each other player at its distance along x; the first of them is
        // this client's own and moving. All but the caster are in frog form.
        public static PlayerMovement[] PlacePlayers(float[] distances)
        {
            List<PlayerMovement> players = new List<PlayerMovement>();
            for (int i = 0; i <= distances.Length; i++)
            {
                GameObject playerObj = new GameObject(i == 0 ? "Caster" : "Player" + i) { tag = "Player" };
                playerObj.transform.position = new Vector3(i == 0 ? 0f : distances[i - 1], 0f, 0f);
                PlayerMovement movement = playerObj.AddComponent<PlayerMovement>();
                movement.playername = playerObj.name;
                movement.isFrog = i > 0;
                movement.IsOwner = i == 1;
                movement.currentSpeed = i == 1 ? 5f : 0f;
                players.Add(movement);
            }
            return players.ToArray();
        }

        // BlackMagicAPI adds the registered logic to a new GameObject for a cast and hands it the caster's page.
        public static void Cast(RegisteredSpell spell, GameObject caster)
        {
            SpellLogic logic = (SpellLogic)new GameObject(spell.LogicType.Name).AddComponent(spell.LogicType);
            PageController page = new GameObject("Page").AddComponent<PageController>();
            logic.CastSpell(caster, page, caster.transform.position, caster.transform.forward, 1);
        }

        public static float StewSpeedBoost(PlayerMovement player)
        {
            return (float)typeof(PlayerMovement).GetField("stewspeedboost", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(player);
        }

        private static string Describe(Texture2D texture)
        {
            return texture == null ? "none" : $"{texture.width}x{texture.height}";
        }
    }
}
