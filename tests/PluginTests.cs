using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BlackMagicAPI.Enums;
using Example;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static BlackMagicAPI.Managers.BlackMagicManager;
using Object = UnityEngine.Object;

// The scene, the registry and the plugins' clips are static, as they are in the game.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class PluginTests
    {
        /// <summary>
        /// The folder of the TesticularTorsion assembly, where the missing-bundle test renames the
        /// bundle and PNG files.
        /// </summary>
        private static readonly string pluginFolder = Path.GetDirectoryName(typeof(TesticularTorsion.TesticularTorsion).Assembly.Location);

        // Loads the plugin class as a fresh start of the game would: empty scene, nothing registered, no clips.
        private static RegisteredSpell Start(string pluginClass)
        {
            // Clearing before Load keeps Spells.Last() on this plugin's spell and keeps earlier
            // tests' objects, routines and timed destroys out of this one.
            Engine.Reset();
            Spells.Clear();
            // Static AudioClip fields outlive a test, so each is nulled to make the clip
            // assertions depend on this load alone.
            foreach (Type pluginType in new[] { typeof(TesticularTorsion.TesticularTorsion), typeof(TesticularTorsion.Plugin), typeof(MyFirstPlugin.Plugin) })
            {
                foreach (FieldInfo clip in Clips(pluginType))
                    clip.SetValue(null, null);
            }
            return Program.Load(pluginClass);
        }

        private static FieldInfo[] Clips(Type pluginType)
        {
            return pluginType.GetFields(BindingFlags.Static | BindingFlags.Public).Where(f => f.FieldType == typeof(AudioClip)).ToArray();
        }

        private static void RunFor(float seconds)
        {
            // A duration is rounded to whole 1/60 s frames: 1.05 s runs 63 frames, 0.1 s runs 6
            // and 9 s runs 540.
            for (int i = 0; i < Math.Round(seconds * 60f); i++)
                Engine.RunFrame(1f / 60f);
        }

        private static AudioSource[] Sounds(string clipName)
        {
            // A sound whose GameObject was destroyed has left the scene, so it drops out of this
            // list.
            return Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None).Where(s => s.clip.name == clipName).ToArray();
        }

        [Theory]
        [InlineData("TesticularTorsion.TesticularTorsion", SpellType.Resource, true)]
        [InlineData("TesticularTorsion.Plugin", SpellType.Fire, true)]
        [InlineData("MyFirstPlugin.Plugin", SpellType.Page, false)]
        public void StartRegistersTheSpellAndLoadsBothClips(string pluginClass, SpellType spellType, bool hasTextures)
        {
            TextWriter console = Console.Out;
            StringWriter log = new StringWriter();
            Console.SetOut(log);
            RegisteredSpell spell = Start(pluginClass);
            Console.SetOut(console);

            Assert.Contains("Plugin com.dorvivio.testiculartorsion is loaded!", log.ToString());
            Assert.Equal("Testicular Torsion", spell.Data.Name);
            Assert.Equal(spellType, spell.Data.SpellType);
            Assert.Equal(15f, spell.Data.Cooldown);
            Assert.Equal(new Color(1f, 0f, 1f, 1f), spell.Data.GlowColor);
            // A missing texture counts as 0, which is what lets the third plugin pass with
            // hasTextures false; 64 is the size read from the PNG header.
            Assert.Equal(hasTextures ? 64 : 0, spell.MainTexture?.width ?? 0);
            Assert.Equal(hasTextures ? 64 : 0, spell.EmissionTexture?.height ?? 0);
            // The clip fields are looked up on the class that declares the logic type, and both
            // clips must be loaded under the bundle's entry names.
            Assert.Equal(new[] { "testesStretch", "flashbang" }, Clips(spell.LogicType.DeclaringType).Select(f => ((AudioClip)f.GetValue(null)).name));
        }

        [Theory]
        [InlineData("TesticularTorsion.TesticularTorsion", true)]
        [InlineData("TesticularTorsion.Plugin", true)]
        [InlineData("MyFirstPlugin.Plugin", false)]
        public void WithoutBundleOrTexturesTheSpellStillRegistersAndCastsSilently(string pluginClass, bool hasTextures)
        {
            // Both bundle locations and both PNGs are renamed with a .away suffix, and the finally
            // block renames them back even when the load throws.
            string[] assets = { "testebundle", Path.Combine("Assets", "testebundle"), "TesticularTorsion_Main.png", "TesticularTorsion_Emission.png" };
            TextWriter console = Console.Out;
            StringWriter log = new StringWriter();
            RegisteredSpell spell;
            try
            {
                foreach (string asset in assets)
                    File.Move(Path.Combine(pluginFolder, asset), Path.Combine(pluginFolder, asset + ".away"));
                Console.SetOut(log);
                spell = Start(pluginClass);
            }
            finally
            {
                Console.SetOut(console);
                foreach (string asset in assets)
                    File.Move(Path.Combine(pluginFolder, asset + ".away"), Path.Combine(pluginFolder, asset));
            }

            Assert.Contains("[Error] [TungstenBalls] AssetBundle file does not exist at path:", log.ToString());
            Assert.Equal("Testicular Torsion", spell.Data.Name);
            // Without the files beside the DLL, the textures are BlackMagicAPI's own.
            Assert.Equal(hasTextures ? 64 : 0, spell.MainTexture?.width ?? 0);
            Assert.Equal(hasTextures ? 64 : 0, spell.EmissionTexture?.height ?? 0);
            // With every clip field null, the cast below must still damage the player at 5 m while
            // creating no AudioSource at all.
            Assert.All(Clips(spell.LogicType.DeclaringType), f => Assert.Null(f.GetValue(null)));

            PlayerMovement[] players = Program.PlacePlayers(new[] { 5f });
            Program.Cast(spell, players[0].gameObject);
            Assert.True(players[1].playerHealth < 100f);
            Assert.Empty(Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None));
        }

        [Theory]
        [InlineData("TesticularTorsion.TesticularTorsion", false)]
        [InlineData("TesticularTorsion.Plugin", true)]
        [InlineData("MyFirstPlugin.Plugin", true)]
        public void CastHitsOtherPlayersWithinFifteenMetres(string pluginClass, bool undoesFrog)
        {
            RegisteredSpell spell = Start(pluginClass);
            PlayerMovement[] players = Program.PlacePlayers(new[] { 5f, 15f, 15.5f });
            // Stopping the owned player keeps its health change to the cast's 15 alone, so the
            // expected values are exact.
            players[1].currentSpeed = 0f;
            // A Player-tagged object without PlayerMovement stands within range at 3 m; the cast
            // must pass it over without throwing.
            GameObject noMovement = new GameObject("Tagged") { tag = "Player" };
            noMovement.transform.position = new Vector3(3f, 0f, 0f);

            Program.Cast(spell, players[0].gameObject);

            // The order is caster, 5 m, 15 m and 15.5 m: the caster is spared, 15 m is still in
            // range and 15.5 m is not.
            Assert.Equal(new[] { 100f, 85f, 85f, 100f }, players.Select(p => p.playerHealth));
            Assert.Equal(new[] { !undoesFrog, !undoesFrog, true }, players.Skip(1).Select(p => p.isFrog));
            AudioSource[] stretch = Sounds("testesStretch");
            // There is one 3D stretch sound at each victim's position and none at the caster or
            // the player out of range.
            Assert.Equal(new[] { 5f, 15f }, stretch.Select(s => s.transform.position.x));
            Assert.All(stretch, s => Assert.True(s.isPlaying && s.spatialBlend == 1f && s.rolloffMode == AudioRolloffMode.Linear));

            // The stretch clip is 1 s long, so its sounds go 1.1 s after the cast.
            RunFor(1.05f);
            // After 63 frames the clock is at 1.05 s, before the 1.1 s destroy; 6 more frames
            // reach 1.15 s, past it.
            Assert.Equal(2, Sounds("testesStretch").Length);
            RunFor(0.1f);
            Assert.Empty(Sounds("testesStretch"));

            // A victim that this client does not own takes the 15 damage only.
            RunFor(9f);
            // PlacePlayers makes only index 1 the owner, so after 10.15 s in all this player still
            // has only the 85 and never got the slow.
            Assert.Equal(85f, players[2].playerHealth);
            Assert.Equal(0f, Program.StewSpeedBoost(players[2]));
        }

        [Theory]
        [InlineData("TesticularTorsion.TesticularTorsion")]
        [InlineData("TesticularTorsion.Plugin")]
        [InlineData("MyFirstPlugin.Plugin")]
        public void CasterWithoutPlayerMovementCastsNothing(string pluginClass)
        {
            RegisteredSpell spell = Start(pluginClass);
            PlayerMovement[] players = Program.PlacePlayers(new[] { 5f });
            // This caster is tagged and at the origin but has no PlayerMovement; the caster from
            // PlacePlayers stays in the scene untouched.
            GameObject caster = new GameObject("Caster") { tag = "Player" };

            Program.Cast(spell, caster);

            Assert.Equal(100f, players[1].playerHealth);
            Assert.Empty(Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None));
        }

        [Theory]
        [InlineData("TesticularTorsion.TesticularTorsion")]
        [InlineData("TesticularTorsion.Plugin")]
        [InlineData("MyFirstPlugin.Plugin")]
        public void OwnedVictimIsSlowedForSevenSecondsAndHurtWhileItMoves(string pluginClass)
        {
            RegisteredSpell spell = Start(pluginClass);
            PlayerMovement[] players = Program.PlacePlayers(new[] { 5f });
            PlayerMovement victim = players[1];
            Program.Cast(spell, players[0].gameObject);
            Assert.Equal(-6f, Program.StewSpeedBoost(victim));

            // It moves for 3 s, then stands; a tick lands on the cast's frame and then at most every 0.3 s.
            int lastTick = 0;
            // Health is read after the cast, so the tick on the cast's frame is already counted in
            // ticks = 1 and the loop sees only later changes.
            int ticks = 1;
            float health = victim.playerHealth;
            // 480 frames cover 8 s; speed drops to 0 before frame 180 runs, so the victim moves
            // through frames 1 to 179.
            for (int frame = 1; frame <= 480; frame++)
            {
                if (frame == 180)
                    victim.currentSpeed = 0f;
                Engine.RunFrame(1f / 60f);
                if (victim.playerHealth != health)
                {
                    // Each tick takes 1.2 health, to three decimals.
                    Assert.Equal(1.2f, health - victim.playerHealth, 3);
                    Assert.True(frame - lastTick >= 18, $"tick at frame {frame} after {lastTick}");
                    lastTick = frame;
                    ticks++;
                    health = victim.playerHealth;
                }
                // Frame 417 is about 6.95 s, just short of seven seconds, so the slow must still
                // hold there and be gone by frame 480 at 8 s.
                if (frame == 417)
                    Assert.Equal(-6f, Program.StewSpeedBoost(victim));
            }
            // Ten is the cast-frame tick plus nine while moving: at one per 18 frames, frames 18,
            // 36 up to 162 come before the stop at 180.
            Assert.Equal(10, ticks);
            Assert.Equal(0f, Program.StewSpeedBoost(victim));
        }

        [Theory]
        [InlineData("TesticularTorsion.TesticularTorsion")]
        [InlineData("TesticularTorsion.Plugin")]
        [InlineData("MyFirstPlugin.Plugin")]
        public void OwnedVictimSeesTheFlashbangFadeAndHearsIt(string pluginClass)
        {
            RegisteredSpell spell = Start(pluginClass);
            PlayerMovement[] players = Program.PlacePlayers(new[] { 5f });
            Program.Cast(spell, players[0].gameObject);

            // Single demands exactly one canvas and one image in the scene.
            Canvas canvas = Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None).Single();
            Assert.Equal("FlashbangCanvas", canvas.gameObject.name);
            Assert.Equal(RenderMode.ScreenSpaceOverlay, canvas.renderMode);
            Image image = Object.FindObjectsByType<Image>(FindObjectsSortMode.None).Single();
            Assert.Equal(canvas.transform, image.transform.parent);
            AudioSource flash = Sounds("flashbang").Single();
            Assert.True(flash.isPlaying && flash.spatialBlend == 0f);
            Assert.Equal("FlashbangLocalSound", flash.gameObject.name);

            // The flash clip is 0.5 s long, so its sound goes 0.6 s after the cast; the overlay peaks at the
            // end of its 0.07 s fade-in and goes with its image after the 0.1 s hold and the 2 s fade-out.
            float peakAt = -1f;
            float soundGoneAt = -1f;
            float overlayGoneAt = -1f;
            for (int frame = 1; frame <= 660; frame++)
            {
                Engine.RunFrame(1f / 60f);
                if (peakAt < 0f && image.color.a == 0.8f)
                    peakAt = frame / 60f;
                if (soundGoneAt < 0f && Sounds("flashbang").Length == 0)
                    soundGoneAt = frame / 60f;
                if (overlayGoneAt < 0f && Object.FindObjectsByType<Image>(FindObjectsSortMode.None).Length == 0)
                    overlayGoneAt = frame / 60f;
            }
            // The windows allow for 1/60 s frames: the peak follows the 0.07 s fade-in, the
            // sound's 0.6 s destroy shows by frame 36 or 37, and the overlay's 0.07 + 0.1 + 2 =
            // 2.17 s end may slip by a few frames.
            Assert.InRange(peakAt, 0.07f, 0.12f);
            Assert.InRange(soundGoneAt, 0.6f, 0.62f);
            Assert.InRange(overlayGoneAt, 2.17f, 2.32f);
            // The canvas has gone as well by the end of the 11 s run.
            Assert.Empty(Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None));
        }
    }
}
