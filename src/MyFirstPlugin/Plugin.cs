using BepInEx;
using BepInEx.Configuration;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using BlackMagicAPI.Modules.Spells;
using BlackMagicAPI.Managers;
using BlackMagicAPI.Enums;
using System.IO;
using Steamworks;
using UnityEngine.UI;
using FishNet.Object;

namespace MyFirstPlugin
{
    [BepInPlugin("com.dorvivio.testiculartorsion", "Testicular Torsion", "1.0.0")]
    [BepInProcess("MageArena.exe")]
    [BepInDependency("com.magearena.modsync", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// The bundle is kept loaded for the plugin's lifetime, and the clips are loaded from it
        /// once.
        /// </summary>
        private static AssetBundle testicularTorsionBundle;
        public static AudioClip stretchSound;
        public static AudioClip flashSound;

        /// <summary>
        /// Assets are loaded before registration. Load failures are only logged, so the spell is
        /// still registered and the sound methods see null clips.
        /// </summary>
        private void Awake()
        {
            // Load assets first
            LoadTesticularTorsionAssets();

            // Register the spell with BlackmagicAPI
            BlackMagicManager.RegisterSpell(this, typeof(YourSpellData), typeof(YourSpellLogic));
            
            Logger.LogInfo("Plugin com.dorvivio.testiculartorsion is loaded!");
        }
        
        private void LoadTesticularTorsionAssets()
        {
            try
            {
                string pluginPath = Path.GetDirectoryName(Info.Location);
                // The bundle is expected at <plugin folder>/Assets/testebundle.
                string assetPath = Path.Combine(pluginPath, "Assets", "testebundle");
                
                if (File.Exists(assetPath))
                {
                    testicularTorsionBundle = AssetBundle.LoadFromFile(assetPath);
                    
                    if (testicularTorsionBundle != null)
                    {
                        // Load stretch sound
                        stretchSound = testicularTorsionBundle.LoadAsset<AudioClip>("testesStretch");
                        if (stretchSound == null)
                        {
                            Debug.LogWarning("[TungstenBalls] Could not find 'dong' audio clip in AssetBundle");
                        }
                        
                        // Load flash sound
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
                    Debug.LogError($"[TungstenBalls] AssetBundle file does not exist at path: {assetPath}");
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged. Any clip not loaded yet stays null, and each play
                // method checks for null.
                Debug.LogError($"[TungstenBalls] Error loading AssetBundle: {ex.Message}");
            }
        }

        // Define the spell data
        internal class YourSpellData : SpellData
        {
            public override SpellType SpellType => SpellType.Page;
            public override string Name => "Testicular Torsion";
            public override float Cooldown => 15;
            public override Color GlowColor => Color.magenta;
        }

        // Define the spell logic
        internal class YourSpellLogic : SpellLogic
        {
            /// <summary>
            /// This is static, so it is shared by every cast. Entries are keyed by PlayerMovement
            /// and are never removed.
            /// </summary>
            public static Dictionary<PlayerMovement, bool> affectedPlayers = new Dictionary<PlayerMovement, bool>();

            public override void CastSpell(GameObject playerObj, PageController page, Vector3 spawnPos, Vector3 viewDirectionVector, int castingLevel)
            {
                PlayerMovement casterMovement = playerObj.GetComponent<PlayerMovement>();
                // Casting does nothing if the caster object has no PlayerMovement.
                if (casterMovement == null) return;

                GameObject[] playerObjects = GameObject.FindGameObjectsWithTag("Player");
                Vector3 casterPosition = playerObj.transform.position;

                // Find our PlayerMovement by matching SteamFriends.GetPersonaName() to playername
                string localPersonaName = SteamFriends.GetPersonaName();
                PlayerMovement localPlayerMovement = null;
                PlayerMovement[] allPlayers = FindObjectsByType<PlayerMovement>(FindObjectsSortMode.None);
                foreach (var pm in allPlayers)
                {
                    if (pm.playername == localPersonaName)
                    {
                        localPlayerMovement = pm;
                        // The search stops at the first player whose name matches.
                        break;
                    }
                }

                foreach (GameObject player in playerObjects)
                {
                    // The caster is excluded by object identity, so only other tagged players can
                    // be hit.
                    if (player == playerObj) continue;

                    float distance = Vector3.Distance(casterPosition, player.transform.position);
                    // The radius is inclusive: a player exactly 15 units away is affected.
                    if (distance <= 15f)
                    {
                        PlayerMovement targetMovement = player.GetComponent<PlayerMovement>();
                        if (targetMovement != null)
                        {
                            affectedPlayers[targetMovement] = true;
                            // The coroutine runs on the target's own component, so it stops if
                            // that object is destroyed or disabled.
                            targetMovement.StartCoroutine(TesticularTorsionEffect(targetMovement));
                            
                            // Play sound at the target player's position
                            PlayTesticularTorsionSound(targetMovement.transform.position);
                        }
                    }
                }
            }

            public static IEnumerator TesticularTorsionEffect(PlayerMovement targetMovement)
            {
                // This is the flat 15 damage on hit. It is applied wherever this coroutine runs,
                // before the owner-only branch.
                targetMovement.NonRpcDamagePlayer(15f, null, "testiculartorsion");

                // Only do the flashbang effect for the owner (player who got hit)
                if (targetMovement.IsOwner)
                {
                    // Reduce the "stewspeedboost" field by 6 only for the owner
                    var stewspeedboostField = typeof(PlayerMovement).GetField("stewspeedboost", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    // If the private field cannot be found, the slow is skipped silently. The
                    // damage ticks and flash still run.
                    if (stewspeedboostField != null)
                    {
                        float currentValue = (float)stewspeedboostField.GetValue(targetMovement);
                        stewspeedboostField.SetValue(targetMovement, currentValue - 6f);
                    }

                    // Schedule a coroutine to add back 6 after debuffDuration
                    float debuffDuration = 7f;
                    // The restore does not receive targetMovement. After the wait it adds 6 back
                    // to the first PlayerMovement it finds whose IsOwner is true.
                    targetMovement.StartCoroutine(SubtractTesticularTorsionDebuff(debuffDuration));

                    // Start damage ticks capped at once every 0.3f seconds as long as speed is above 0.5f
                    targetMovement.StartCoroutine(TesticularTorsionDamageTicks(debuffDuration, targetMovement));

                    // Trigger the flashbang effect for the owner only
                    targetMovement.StartCoroutine(FlashbangEffect(0.07f, 0.1f, 2f, 0.8f));

                    // Play flash sound locally to the owner only
                    PlayFlashSoundLocally();
                }

                // Undo the effect for all clients
                var undoFrogRpcMethod = typeof(PlayerMovement).GetMethod("UndoFrogRpc", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                // This is a non-public method looked up by name and invoked with no arguments. If
                // it is absent, this step is skipped.
                if (undoFrogRpcMethod != null)
                {
                    undoFrogRpcMethod.Invoke(targetMovement, null);
                }

                // Cleanup
                if (affectedPlayers.ContainsKey(targetMovement))
                {
                    // The entry is set back to false at the end of the same frame it was set true.
                    // It stays in the dictionary rather than being removed.
                    affectedPlayers[targetMovement] = false;
                }

                // All of the work above runs synchronously when the coroutine starts. This single
                // yield only ends it one frame later.
                yield return null;
            }

            // Coroutine to apply damage ticks capped at once every 0.3f seconds as long as speed is above 0.5f
            private static IEnumerator TesticularTorsionDamageTicks(float duration, PlayerMovement targetMovement)
            {
                float damageCooldown = 0.3f;
                float damageTimer = 0f;
                float elapsedTime = 0f;
                float damageAmount = 1.2f;

                // The first tick can land on the very first frame, because damageTimer starts at
                // 0. The timer is only reduced after the yield, so ticks are at least 0.3 s apart.
                // At 60 fps that is about every 18 frames, giving at most about 24 ticks × 1.2 =
                // 28.8 damage over 7 s.
                while (elapsedTime < duration)
                {
                    // Damage is applied only while currentSpeed is above 0.5. A target that stands
                    // still takes no tick damage, and a pending tick fires as soon as they move
                    // again.
                    if (damageTimer <= 0f && targetMovement.currentSpeed > 0.5f)
                    {
                        targetMovement.NonRpcDamagePlayer(damageAmount, null, "testiculartorsion");
                        damageTimer = damageCooldown;
                    }

                    yield return null;
                    float delta = Time.deltaTime;
                    elapsedTime += delta;
                    damageTimer -= delta;
                }
            }

            private static IEnumerator SubtractTesticularTorsionDebuff(float duration)
            {
                yield return new WaitForSeconds(duration);

                // Add back 6 to "stewspeedboost" for the local player only
                var stewspeedboostField = typeof(PlayerMovement).GetField("stewspeedboost", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                // The same lookup as the subtraction means that if the field is missing, neither
                // the -6 nor the +6 happens.
                if (stewspeedboostField != null)
                {
                    var allPlayers = FindObjectsByType<PlayerMovement>(FindObjectsSortMode.None);
                    foreach (var player in allPlayers)
                    {
                        if (player.IsOwner) // Use FishNet's IsOwner property to identify the local player
                        {
                            float currentValue = (float)stewspeedboostField.GetValue(player);
                            stewspeedboostField.SetValue(player, currentValue + 6f);
                            break;
                        }
                    }
                }
            }

            // Flashbang effect with configurable parameters
            public static IEnumerator FlashbangEffect(
                float fadeInDuration = 0.07f,
                float holdDuration = 0.1f,
                float fadeOutDuration = 2f,
                float maxAlpha = 0.8f)
            {
                // Create a new canvas dynamically
                GameObject canvasObj = new GameObject("FlashbangCanvas");
                Canvas canvas = canvasObj.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                // A high sorting order draws this overlay over other screen-space canvases with
                // lower orders.
                canvas.sortingOrder = 9999; // Ensure it's above all UI elements

                CanvasScaler scaler = canvasObj.AddComponent<UnityEngine.UI.CanvasScaler>();
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;

                canvasObj.AddComponent<GraphicRaycaster>();

                // Create a new image for the flashbang effect
                GameObject imageObj = new GameObject("FlashbangImage");
                imageObj.transform.SetParent(canvasObj.transform, false);

                RectTransform rect = imageObj.AddComponent<RectTransform>();
                // Anchors at 0 and 1 with zero offsets stretch the image to cover the whole
                // canvas.
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                rect.offsetMin = Vector2.zero;
                rect.offsetMax = Vector2.zero;

                Image image = imageObj.AddComponent<Image>();
                image.color = new Color(1, 1, 1, 0); // Start with a clear image

                // Fade-in effect
                float elapsedTime = 0f; // Track the elapsed time
                while (elapsedTime < fadeInDuration)
                {
                    // The ratio elapsed/fadeInDuration runs from 0 toward 1, and Lerp clamps it.
                    // If a duration is 0 or less, its loop is skipped and the alpha jumps straight
                    // to the set value.
                    float alpha = Mathf.Lerp(0f, maxAlpha, elapsedTime / fadeInDuration); // Lerp alpha from 0 to maxAlpha
                    image.color = new Color(1, 1, 1, alpha); // Apply the alpha value

                    elapsedTime += Time.deltaTime; // Update the elapsed time
                    yield return null; // Wait for the next frame
                }

                // Hold at maxAlpha
                image.color = new Color(1, 1, 1, maxAlpha);

                yield return new WaitForSeconds(holdDuration);

                // Fade-out effect
                elapsedTime = 0f; // Reset elapsed time for fade-out
                while (elapsedTime < fadeOutDuration)
                {
                    float alpha = Mathf.Lerp(maxAlpha, 0f, elapsedTime / fadeOutDuration);
                    image.color = new Color(1, 1, 1, alpha);

                    elapsedTime += Time.deltaTime;
                    yield return null;
                }

                // Fully transparent at the end
                image.color = new Color(1, 1, 1, 0);
                // Destroying the canvas also removes the child image object.
                UnityEngine.Object.Destroy(canvasObj);
            }

            private static void PlayFlashSoundLocally()
            {
                // With no clip loaded, no sound object is created.
                if (Plugin.flashSound != null)
                {
                    // Create a temporary GameObject to play the sound locally
                    GameObject soundObject = new GameObject("FlashbangLocalSound");
                    AudioSource audioSource = soundObject.AddComponent<AudioSource>();
                    
                    // Set up the audio source
                    audioSource.clip = Plugin.flashSound;
                    audioSource.volume = 1.0f;
                    // A spatialBlend of 0 plays the sound at the same volume wherever the listener
                    // is.
                    audioSource.spatialBlend = 0f; // 2D sound (not affected by distance/position)
                    
                    // Play the sound
                    audioSource.Play();
                    
                    // Destroy the GameObject after the sound finishes playing
                    UnityEngine.Object.Destroy(soundObject, Plugin.flashSound.length + 0.1f);
                }
            }

            /// Plays the tungsten balls sound at the specified position
            private static void PlayTesticularTorsionSound(Vector3 position)
            {
                try
                {
                    if (Plugin.stretchSound != null)
                    {
                        // Create a temporary GameObject to play the 3D sound
                        GameObject soundObject = new GameObject("TungstenBallsAudio");
                        soundObject.transform.position = position;
                        
                        AudioSource audioSource = soundObject.AddComponent<AudioSource>();
                        audioSource.clip = Plugin.stretchSound;
                        audioSource.volume = 0.8f;
                        audioSource.spatialBlend = 1.0f; // Full 3D sound
                        audioSource.rolloffMode = AudioRolloffMode.Linear;
                        // The sound is at full volume within 5 units, then falls linearly to
                        // silence at 50 units.
                        audioSource.minDistance = 5f;
                        audioSource.maxDistance = 50f;
                        
                        audioSource.Play();
                        
                        // Destroy after sound plays
                        // The sound object is destroyed 0.1 s after the clip's length.
                        Destroy(soundObject, Plugin.stretchSound.length + 0.1f);
                    }
                }
                catch (Exception ex)
                {
                    Debug.LogError($"[TungstenBalls] Error playing sound: {ex.Message}");
                }
            }
        }
    }
}
