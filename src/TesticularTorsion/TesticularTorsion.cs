/*
 * Registers a resource-type spell with BlackMagicAPI and implements its effect. On plugin start,
 * Awake loads two audio clips from an asset bundle beside the plugin into static fields, then
 * registers the spell's data and logic classes. When cast, the logic finds every other tagged
 * player within 15 units and, for each, plays a positional stretch sound and starts an effect
 * coroutine that deals 15 damage. On the client whose IsOwner is true for a target, that coroutine
 * cuts a private speed field by 6 for 7 seconds, runs movement-gated damage ticks, and shows a
 * white screen flash with a local sound. The clips are shared through statics, and a clip that
 * fails to load only skips its playback.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using BepInEx;
using UnityEngine;
using UnityEngine.UI;
using FishNet.Managing;
using FishNet.Connection;
using FishNet.Transporting;
using FishNet.Object;
using BlackMagicAPI.Enums;
using BlackMagicAPI.Helpers;
using BlackMagicAPI.Managers;
using BlackMagicAPI.Modules.Spells;

namespace TesticularTorsion
{
    [BepInPlugin("com.dorvivio.testiculartorsion", "Testicular Torsion", "1.0.4")]
    [BepInProcess("MageArena.exe")]
    [BepInDependency("com.magearena.modsync", BepInDependency.DependencyFlags.HardDependency)]
    public class TesticularTorsion : BaseUnityPlugin
    {
        /// <summary>
        /// Kept in a static field after loading; the two clips below are read from it once, in
        /// LoadTesticularTorsionAssets.
        /// </summary>
        private static AssetBundle testicularTorsionBundle;
        /// <summary>
        /// Set by LoadTesticularTorsionAssets and read by the logic class; it stays null if the
        /// bundle or asset is missing, and PlayTesticularTorsionSound then does nothing.
        /// </summary>
        public static AudioClip stretchSound;
        /// <summary>
        /// Same as stretchSound, but read by PlayFlashSoundLocally, which plays nothing while it is
        /// null.
        /// </summary>
        public static AudioClip flashSound;

        private void Awake()
        {
            // Assets load before registration, but a load failure is only logged, so the spell is
            // registered either way.
            LoadTesticularTorsionAssets();
            BlackMagicManager.RegisterSpell(this, typeof(TesticularTorsionData), typeof(TesticularTorsionLogic));
            Logger.LogInfo("Plugin com.dorvivio.testiculartorsion is loaded!");
        }
        /// <summary>
        /// Looks for a file named "testebundle" in the folder holding this plugin's assembly and
        /// pulls the two clips out of it by asset name. Every failure (no file, null bundle,
        /// missing clip, exception) logs and continues, leaving the affected static null instead of
        /// stopping plugin start-up.
        /// </summary>
        private void LoadTesticularTorsionAssets()
        {
            try
            {
                string pluginFolder = Path.GetDirectoryName(this.Info.Location);
                string bundlePath = Path.Combine(pluginFolder, "testebundle");

                if (File.Exists(bundlePath))
                {
                    testicularTorsionBundle = AssetBundle.LoadFromFile(bundlePath);

                    if (testicularTorsionBundle != null)
                    {
                        stretchSound = testicularTorsionBundle.LoadAsset<AudioClip>("testesStretch");
                        if (stretchSound == null)
                        {
                            Debug.LogWarning("[TungstenBalls] Could not find 'dong' audio clip in AssetBundle");
                        }
                        flashSound = testicularTorsionBundle.LoadAsset<AudioClip>("flashbang");
                        if (flashSound == null)
                        {
                            Debug.LogWarning("[TungstenBalls] Could not find 'flash' audio clip in AssetBundle");
                        }
                    }
                    else
                    {
                        Debug.LogError("[TungstenBalls] Failed to load AssetBundle");
                    }
                }
                else
                {
                    Debug.LogError($"[TungstenBalls] AssetBundle file does not exist at path: {bundlePath}");
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"[TungstenBalls] Error loading AssetBundle: {ex.Message}");
            }
        }

        /// <summary>
        /// Static description of the spell read by BlackMagicAPI: type, name, cooldown, glow colour
        /// and the two textures.
        /// </summary>
        internal class TesticularTorsionData : SpellData
        {
            public override SpellType SpellType => SpellType.Resource;
            public override string Name => "Testicular Torsion";
            public override float Cooldown => 15f;
            public override Color GlowColor => Color.magenta;

            public override Texture2D GetMainTexture()
            {
                string pluginFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                // The spaces are stripped from Name, giving "TesticularTorsion_Main.png" in the
                // plugin folder. Without that file, the texture embedded in BlackMagicAPI is used.
                string textureFileName = $"{Name.Replace(" ", "")}_Main.png";
                string texturePath = Path.Combine(pluginFolder, textureFileName);

                if (File.Exists(texturePath))
                    return Utils.LoadTextureFromDisk(texturePath);

                return Utils.LoadTextureFromResources(typeof(Utils).Assembly, "BlackMagicAPI.Resources.Items.Item_Main.png");
            }

            /// <summary>
            /// Same lookup as GetMainTexture with an _Emission suffix:
            /// TesticularTorsion_Emission.png beside the assembly, else the embedded
            /// Item_Emission.png.
            /// </summary>
            public override Texture2D GetEmissionTexture()
            {
                string pluginFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string emissionFileName = $"{Name.Replace(" ", "")}_Emission.png";
                string emissionPath = Path.Combine(pluginFolder, emissionFileName);

                if (File.Exists(emissionPath))
                    return Utils.LoadTextureFromDisk(emissionPath);

                return Utils.LoadTextureFromResources(typeof(Utils).Assembly, "BlackMagicAPI.Resources.Items.Item_Emission.png");
            }

        }

        /// <summary>
        /// Holds the cast behaviour and every coroutine and helper it starts; the helpers are
        /// static and act on the PlayerMovement passed in or found in the scene.
        /// </summary>
        internal class TesticularTorsionLogic : SpellLogic
        {
            /// <summary>
            /// Shared across all casts. CastSpell sets a target's entry to true and
            /// TesticularTorsionEffect sets it back to false; since StartCoroutine runs a
            /// coroutine's body up to its first yield before returning, the entry is already false
            /// again when the StartCoroutine call in CastSpell returns.
            /// </summary>
            public static Dictionary<PlayerMovement, bool> affectedPlayers = new Dictionary<PlayerMovement, bool>();
            /// <summary>
            /// Ignores a caster without PlayerMovement and any hit object without one. A target
            /// counts when its distance to the caster is at most 15, so a player exactly 15 units
            /// away is included and one at 15.01 is not.
            /// </summary>
            public override void CastSpell(GameObject playerObj, PageController page, Vector3 spawnPos, Vector3 viewDirectionVector, int castingLevel)
            {
                PlayerMovement casterMovement = playerObj.GetComponent<PlayerMovement>();
                if (casterMovement == null) return;
                // Only objects tagged "Player" are considered; the caster's own object is skipped
                // by reference below.
                GameObject[] players = GameObject.FindGameObjectsWithTag("Player");
                Vector3 casterPosition = playerObj.transform.position;

                foreach (GameObject player in players)
                {
                    if (player == playerObj) continue;
                    float dist = Vector3.Distance(casterPosition, player.transform.position);
                    if (dist <= 15f)
                    {
                        PlayerMovement targetMovement = player.GetComponent<PlayerMovement>();
                        if (targetMovement != null)
                        {
                            affectedPlayers[targetMovement] = true;
                            // The coroutine runs on the target's own component, so Unity stops it
                            // if that object is destroyed or deactivated.
                            targetMovement.StartCoroutine(TesticularTorsionEffect(targetMovement));
                            // Played on this machine at the target's position, once per target
                            // hit.
                            PlayTesticularTorsionSound(targetMovement.transform.position);
                        }
                    }
                }
            }
            /// <summary>
            /// Deals the 15 immediate damage wherever it runs, then, only where the target's
            /// IsOwner is true, applies the slow, starts the damage ticks and the flash, and plays
            /// the flash sound. It yields a single frame and ends; the lasting effects live in the
            /// coroutines it starts on the target.
            /// </summary>
            public static IEnumerator TesticularTorsionEffect(PlayerMovement targetMovement)
            {
                targetMovement.NonRpcDamagePlayer(15, null, "testiculartorsion");
                if (targetMovement.IsOwner)
                {
                    // The private float stewspeedboost is read and written by reflection; the
                    // unboxing cast throws if the field holds another type. If the field is
                    // missing, no slow is applied and the later restore also finds nothing to
                    // change.
                    FieldInfo stewspeedboostField = typeof(PlayerMovement).GetField("stewspeedboost",
                        BindingFlags.Instance | BindingFlags.NonPublic);
                    if (stewspeedboostField != null)
                    {
                        float currentValue = (float)stewspeedboostField.GetValue(targetMovement);
                        stewspeedboostField.SetValue(targetMovement, currentValue - 6f);
                    }

                    float debuffDuration = 7f;
                    // Gives the 6 back after the same 7 seconds that the damage ticks run for.
                    targetMovement.StartCoroutine(SubtractTesticularTorsionDebuff(debuffDuration));
                    targetMovement.StartCoroutine(TesticularTorsionDamageTicks(debuffDuration, targetMovement));
                    targetMovement.StartCoroutine(FlashbangEffect());
                    PlayFlashSoundLocally();
                }

                if (affectedPlayers.ContainsKey(targetMovement))
                {
                    affectedPlayers[targetMovement] = false;
                }
                yield return null;

            }
            /// <summary>
            /// Deals 1.2 damage at most once per 0.3 seconds, and only in frames where the target's
            /// currentSpeed exceeds 0.5, until the duration passes. The timer keeps counting down
            /// while the player stands still, so moving again hits at once. Moving the whole time
            /// gives ticks near 0, 0.3, ... 6.9 seconds, about 24 ticks or roughly 28.8 damage,
            /// depending on frame timing.
            /// </summary>
            private static IEnumerator TesticularTorsionDamageTicks(float duration, PlayerMovement targetMovement)
            {
                float damageCooldown = 0.3f;
                float damageTimer = 0f;
                float elapsedTime = 0f;
                float damageAmount = 1.2f;

                while (elapsedTime < duration)
                {
                    if (damageTimer <= 0f && targetMovement.currentSpeed > 0.5f)
                    {
                        targetMovement.NonRpcDamagePlayer(damageAmount, null, "testiculartorsion");
                        damageTimer = damageCooldown;
                    }

                    // Yielding before adding deltaTime lets the first check run in the starting
                    // frame with zero elapsed time.
                    yield return null;
                    float delta = Time.deltaTime;
                    elapsedTime += delta;
                    damageTimer -= delta;
                }
            }

            /// <summary>
            /// Adds the 6 back to the first PlayerMovement found whose IsOwner is true, not to a
            /// stored reference; the scan stops at that first match.
            /// </summary>
            private static IEnumerator SubtractTesticularTorsionDebuff(float duration)
            {
                yield return new WaitForSeconds(duration);
                FieldInfo stewspeedboostField = typeof(PlayerMovement).GetField("stewspeedboost",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                if (stewspeedboostField != null)
                {
                    PlayerMovement[] allPlayers = UnityEngine.Object.FindObjectsByType<PlayerMovement>(FindObjectsSortMode.None);
                    foreach (PlayerMovement player in allPlayers)
                    {
                        if (player.IsOwner)
                        {
                            float currentValue = (float)stewspeedboostField.GetValue(player);
                            stewspeedboostField.SetValue(player, currentValue + 6f);
                            break;
                        }
                    }
                }
            }
            /// <summary>
            /// Builds a full-screen white overlay, ramps its alpha from 0 to maxAlpha over
            /// fadeInDuration, holds for holdDuration, fades back to 0 over fadeOutDuration, then
            /// destroys the canvas. With the defaults the flash lasts about 2.17 seconds.
            /// </summary>
            public static IEnumerator FlashbangEffect(float fadeInDuration = 0.07f, float holdDuration = 0.1f, float fadeOutDuration = 2f, float maxAlpha = 0.8f)
            {
                GameObject canvasObj = new GameObject("FlashbangCanvas");
                Canvas canvas = canvasObj.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                // A high sorting order draws this overlay above screen-space overlay canvases with
                // lower orders.
                canvas.sortingOrder = 9999;

                CanvasScaler scaler = canvasObj.AddComponent<CanvasScaler>();
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;

                canvasObj.AddComponent<GraphicRaycaster>();

                GameObject imageObj = new GameObject("FlashbangImage");
                imageObj.transform.SetParent(canvasObj.transform, false);

                RectTransform rect = imageObj.AddComponent<RectTransform>();
                // Anchors at the canvas corners with zero offsets stretch the image over the whole
                // screen.
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                rect.offsetMin = Vector2.zero;
                rect.offsetMax = Vector2.zero;

                UnityEngine.UI.Image image = imageObj.AddComponent<UnityEngine.UI.Image>();
                // Starts fully transparent so the fade-in ramps up from zero. The loop may stop
                // short of maxAlpha, so the line after the loop sets it exactly.
                image.color = new Color(1f, 1f, 1f, 0f);

                float elapsed = 0f;
                while (elapsed < fadeInDuration)
                {
                    float alpha = Mathf.Lerp(0f, maxAlpha, elapsed / fadeInDuration);
                    image.color = new Color(1f, 1f, 1f, alpha);
                    elapsed += Time.deltaTime;
                    yield return null;
                }

                image.color = new Color(1f, 1f, 1f, maxAlpha);

                yield return new WaitForSeconds(holdDuration);

                elapsed = 0f;
                while (elapsed < fadeOutDuration)
                {
                    // Example: one second into the default 2-second fade-out, alpha is Lerp(0.8,
                    // 0, 0.5) = 0.4.
                    float alpha = Mathf.Lerp(maxAlpha, 0f, elapsed / fadeOutDuration);
                    image.color = new Color(1f, 1f, 1f, alpha);
                    elapsed += Time.deltaTime;
                    yield return null;
                }

                // Destroying the canvas object also removes its child image.
                image.color = new Color(1f, 1f, 1f, 0f);
                UnityEngine.Object.Destroy(canvasObj);
            }

            /// <summary>
            /// A spatialBlend of 0 makes this a 2D sound heard at the same volume wherever the
            /// listener is; the temporary object is destroyed 0.1 seconds after the clip's length.
            /// </summary>
            private static void PlayFlashSoundLocally()
            {
                if (flashSound != null)
                {
                    GameObject audioObj = new GameObject("FlashbangLocalSound");
                    AudioSource audioSource = audioObj.AddComponent<AudioSource>();
                    audioSource.clip = flashSound;
                    audioSource.volume = 1f;
                    audioSource.spatialBlend = 0f;
                    audioSource.Play();
                    UnityEngine.Object.Destroy(audioObj, flashSound.length + 0.1f);
                }
            }

            /// <summary>
            /// Creates a 3D source at the given point: full 0.8 volume within 5 units, fading
            /// linearly to silence at 50. Any exception is logged and the cast carries on.
            /// </summary>
            private static void PlayTesticularTorsionSound(Vector3 position)
            {
                try
                {
                    if (TesticularTorsion.stretchSound != null)
                    {
                        GameObject audioObj = new GameObject("TesticularTorsionAudio");
                        audioObj.transform.position = position;

                        AudioSource audioSource = audioObj.AddComponent<AudioSource>();
                        audioSource.clip = TesticularTorsion.stretchSound;
                        audioSource.volume = 0.8f;
                        audioSource.spatialBlend = 1f;
                        audioSource.rolloffMode = AudioRolloffMode.Linear;
                        audioSource.minDistance = 5f;
                        audioSource.maxDistance = 50f;

                        audioSource.Play();

                        UnityEngine.Object.Destroy(audioObj, TesticularTorsion.stretchSound.length + 0.1f);
                    }
                }
                catch (System.Exception ex)
                {
                    UnityEngine.Debug.LogError($"[TesticularTorsion] Error playing sound: {ex.Message}");
                }
            }
        }
    }
}
