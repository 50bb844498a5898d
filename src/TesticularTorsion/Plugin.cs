/*
 * Registers a custom spell with the game's spell framework from a BepInEx plugin and supplies its
 * textures, sounds and effects. Awake loads two audio clips from an AssetBundle beside the DLL
 * into static fields, then registers the data and logic classes. When the spell is cast, the logic
 * finds every other tagged player within 15 units of the caster, plays a positional sound at each
 * one and starts an effect coroutine on it. That coroutine deals immediate damage and, only on the
 * client that owns the target, lowers a private speed field for 7 seconds, runs damage ticks that
 * apply while the target moves and shows a white screen flash with a local sound. The static clip
 * fields are the only state shared between the loader and the play methods, which skip playback
 * when a clip is null.
 */
using System.Collections.Generic;
using System; // Required for Exception
using System.IO;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using System.Collections;
using BlackMagicAPI.Interfaces;
using BlackMagicAPI.Managers;
using BlackMagicAPI.Helpers;
using System.Reflection;
using BlackMagicAPI.Modules.Spells;
using BlackMagicAPI.Enums;
using Steamworks;
using UnityEngine.UI;

namespace TesticularTorsion
{
    /// <summary>
    /// The plugin only loads inside the named game process and after the listed dependency plugin.
    /// </summary>
    [BepInPlugin("com.dorvivio.testiculartorsion", "Testicular Torsion", "1.0.1")]
    [BepInProcess("MageArena.exe")]
    [BepInDependency("com.magearena.modsync")]
    public class Plugin : BaseUnityPlugin
    {
        // AssetBundle and audio clip references
        private static AssetBundle testicularTorsionBundle;
        /// <summary>
        /// Both clips stay null if the bundle or an asset is missing; every reader checks for null
        /// before playing.
        /// </summary>
        public static AudioClip stretchSound;
        public static AudioClip flashSound;
        
        /// <summary>
        /// Assets are loaded before registration, but a load failure is only logged, so the spell
        /// still registers and works without sound.
        /// </summary>
        private void Awake()
        {
            // Load AssetBundle and audio clip
            LoadTesticularTorsionAssets();
            
            // Register the spell using BlackMagicAPI
            BlackMagicManager.RegisterSpell(this, typeof(TesticularTorsionData), typeof(TesticularTorsionLogic));

            Logger.LogInfo($"Plugin {Info.Metadata.GUID} is loaded!");
        }
        
        /// <summary>
        /// Any exception during loading is caught and logged, so Awake always goes on to register
        /// the spell.
        /// </summary>
        private void LoadTesticularTorsionAssets()
        {
            try 
            {
                // Get the directory where this DLL is located
                string dllDirectory = System.IO.Path.GetDirectoryName(Info.Location);
                // The bundle file has no extension and must sit in the same folder as the plugin
                // DLL.
                string bundlePath = System.IO.Path.Combine(dllDirectory, "testebundle");
                
                // A missing file is logged as an error and leaves both clips null instead of
                // throwing.
                if (System.IO.File.Exists(bundlePath))
                {
                    // Load the AssetBundle
                    testicularTorsionBundle = AssetBundle.LoadFromFile(bundlePath);
                    
                    // LoadFromFile returns null on failure; that case is logged separately from a
                    // missing file.
                    if (testicularTorsionBundle != null)
                    {
                        // Load the audio clip
                        stretchSound = testicularTorsionBundle.LoadAsset<AudioClip>("testesStretch");
                        // Each clip is looked up independently, so one missing asset does not
                        // prevent the other from loading.
                        if (stretchSound == null)
                        {
                            Debug.LogWarning("[TungstenBalls] Could not find 'dong' audio clip in AssetBundle");
                        }
                        // This clip is played only on the target's own client by
                        // PlayFlashSoundLocally.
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
        
        // Spell data class
        internal class TesticularTorsionData : SpellData
        {
            /// <summary>
            /// These overrides are read by the spell framework to build the spell page: element
            /// type, display name, cooldown in seconds and glow colour.
            /// </summary>
            public override SpellType SpellType => SpellType.Fire;
            public override string Name => "Testicular Torsion";
            public override float Cooldown => 15;
            public override Color GlowColor => Color.magenta;
            
            /// <summary>
            /// The file name is derived from Name with spaces removed, e.g. "Testicular Torsion"
            /// becomes "TesticularTorsion_Main.png" next to the DLL.
            /// </summary>
            public override Texture2D GetMainTexture()
            {
                string dllFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string itemMainPath = Path.Combine(dllFolder, Name.Replace(" ", "") + "_Main.png");
                if (File.Exists(itemMainPath))
                    return Utils.LoadTextureFromDisk(itemMainPath);

                // With no image on disk, the framework's own embedded default texture is used, so
                // a texture is always returned.
                return Utils.LoadTextureFromResources(typeof(Utils).Assembly, "BlackMagicAPI.Resources.Items.Item_Main.png");
            }

            /// <summary>
            /// Same lookup as GetMainTexture, using the "_Emission.png" suffix and the framework's
            /// default emission texture as fallback.
            /// </summary>
            public override Texture2D GetEmissionTexture()
            {
                string dllFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string itemEmissionPath = Path.Combine(dllFolder, Name.Replace(" ", "") + "_Emission.png");
                if (File.Exists(itemEmissionPath))
                    return Utils.LoadTextureFromDisk(itemEmissionPath);

                return Utils.LoadTextureFromResources(typeof(Utils).Assembly, "BlackMagicAPI.Resources.Items.Item_Emission.png");
            }
        }
        
        // Spell logic class
        internal class TesticularTorsionLogic : SpellLogic
        {
            // Track affected players for debuff timing
            public static Dictionary<PlayerMovement, bool> affectedPlayers = new Dictionary<PlayerMovement, bool>();
            
            /// <summary>
            /// Runs once per cast; castingLevel, page, spawnPos and viewDirectionVector do not
            /// change the result, so every cast hits the same radius with the same strength.
            /// </summary>
            public override void CastSpell(GameObject playerObj, PageController page, Vector3 spawnPos, Vector3 viewDirectionVector, int castingLevel)
            {
                // Get the PlayerMovement component instead of player number
                PlayerMovement playerMovement = playerObj.GetComponent<PlayerMovement>();
                // Without a PlayerMovement on the caster object the cast does nothing.
                if (playerMovement == null)
                {
                    return;
                }
                
                // Find all players in the scene using direct system approach
                GameObject[] playerObjects = GameObject.FindGameObjectsWithTag("Player");
                // The caster's position is captured once, so all range checks measure from where
                // the caster stood at cast time.
                Vector3 playerPosition = playerObj.transform.position;
                
                // Get player name from current PlayerMovement (matching Archaic Arm logic)
                string myName = Steamworks.SteamFriends.GetPersonaName();
                // Filled from the Steam persona name; the loop stops at the first PlayerMovement
                // whose playername matches.
                PlayerMovement thisPlayerMovement = null;
                
                // Find the local player's persistent PlayerMovement
                PlayerMovement[] allPlayerMovements = UnityEngine.Object.FindObjectsByType<PlayerMovement>(FindObjectsSortMode.None);
                foreach (var pm in allPlayerMovements)
                {
                    if (pm.playername == myName)
                    {
                        thisPlayerMovement = pm;
                        break;
                    }
                }
                
                // Only objects tagged "Player" are considered; a tagged object without a
                // PlayerMovement is skipped.
                foreach (GameObject player in playerObjects)
                {
                    // The caster is excluded by comparing GameObject references, so the caster
                    // never hits itself.
                    if (player == playerObj) continue; // Skip caster
                    
                    // Check distance from caster
                    float distance = Vector3.Distance(playerPosition, player.transform.position);
                    // The range is inclusive: a target at exactly 15 units is hit, one at 15.01 is
                    // not.
                    if (distance <= 15f)
                    {
                        PlayerMovement targetMovement = player.GetComponent<PlayerMovement>();
                        // The coroutine is started on the target's own component, so it stops if
                        // that component's object is disabled or destroyed.
                        if (targetMovement != null)
                        {
                            // Mark as affected before starting the effect
                            affectedPlayers[targetMovement] = true;
                            // Start the effect on the target
                            targetMovement.StartCoroutine(TesticularTorsionEffect(targetMovement));
                            
                            // Play sound at target player's position
                            PlayTesticularTorsionSound(targetMovement.transform.position);
                        }
                    }
                }
            }
            
            // Applies the spell's effects to a target; client-side effects run only where the target is the owner
            public static System.Collections.IEnumerator TesticularTorsionEffect(PlayerMovement targetMovement)
            {
                // Apply damage to the target (works on all clients)
                targetMovement.NonRpcDamagePlayer(15f, null, "testiculartorsion");
                
                // Client-side effects (only run on the target's local client)
                if (targetMovement.IsOwner)
                {
                    // Apply speed reduction immediately - matching Stew
                    var stewspeedboostField = typeof(PlayerMovement).GetField("stewspeedboost", 
                        BindingFlags.NonPublic | BindingFlags.Instance);
                    
                    // The field is private and looked up by name through reflection; if it is not
                    // found, no slow is applied here and the restore coroutine also does nothing.
                    if (stewspeedboostField != null)
                    {
                        float currentValue = (float)stewspeedboostField.GetValue(targetMovement);
                        // Subtracting from the current value lets the slow stack with whatever
                        // boost is already present; SubtractTesticularTorsionDebuff adds the same
                        // 6 back later.
                        stewspeedboostField.SetValue(targetMovement, currentValue - 6f);
                    }
                    
                    // Apply debuff duration
                    float debuffDuration = 7f;
                    
                    // Apply blur effect and damage ticks - all run simultaneously
                    targetMovement.StartCoroutine(SubtractTesticularTorsionDebuff(debuffDuration));
                    // The ticks, the restore timer and the flash run as separate coroutines, so
                    // they overlap rather than run one after another.
                    targetMovement.StartCoroutine(TesticularTorsionDamageTicks(debuffDuration, targetMovement));
                    // Arguments give about 0.07 s fade in, 0.1 s hold and 2 s fade out at 80%
                    // opacity, roughly 2.17 s of flash.
                    targetMovement.StartCoroutine(FlashbangEffect(0.07f, 0.1f, 2f, 0.8f));
                    
                    // Play flash sound locally for target
                    PlayFlashSoundLocally();
                }
                
                // Invoke UndoFrogRpc on the target
                var undoFrogRpcMethod = typeof(PlayerMovement).GetMethod("UndoFrogRpc", 
                    BindingFlags.NonPublic | BindingFlags.Instance);
                // Like the speed field, the private method is found by name; if it is not found,
                // the call is skipped silently.
                if (undoFrogRpcMethod != null)
                {
                    undoFrogRpcMethod.Invoke(targetMovement, null);
                }
                
                // Reset player tracking
                if (affectedPlayers.ContainsKey(targetMovement))
                {
                    // The body up to this line runs inside StartCoroutine before its first yield,
                    // so the entry set to true in CastSpell is already false when StartCoroutine
                    // returns.
                    affectedPlayers[targetMovement] = false;
                }
                
                // The single yield only ends the coroutine on the next frame; all of its work is
                // done before it.
                yield return null;
            }
            
            /// <summary>
            /// Deals 1.2 damage at most once every 0.3 s while the target's currentSpeed is above
            /// 0.5, for duration seconds.
            /// </summary>
            private static IEnumerator TesticularTorsionDamageTicks(float duration, PlayerMovement targetMovement)
            {
                // Over 7 s of constant movement this allows roughly 24 ticks, about 28.8 damage;
                // standing still deals none.
                float damageCooldown = 0.3f;
                float damageTimer = 0f;
                float elapsedTime = 0f;
                float damageAmount = 1.2f;
                
                // The timer starts at 0, so a moving target is hit on the first frame.
                while (elapsedTime < duration)
                {
                    // Apply damage only if timer has expired AND player is moving
                    if (damageTimer <= 0f && targetMovement.currentSpeed > 0.5f)
                    {
                        // After a hit the timer is reset to the full cooldown, and it must reach 0
                        // before the next hit.
                        targetMovement.NonRpcDamagePlayer(damageAmount, null, "testiculartorsion");
                        damageTimer = damageCooldown; // Reset cooldown
                    }
                    
                    yield return null;
                    
                    // Time is added after the yield, so the first frame always counts as elapsed 0
                    // whatever its length.
                    float deltaTime = Time.deltaTime;
                    elapsedTime += deltaTime;
                    damageTimer -= deltaTime; // Decrease cooldown timer
                }
            }

            
            /// <summary>
            /// Runs only on the target's own client, where TesticularTorsionEffect started it.
            /// </summary>
            private static IEnumerator SubtractTesticularTorsionDebuff(float duration)
            {
                // Wait for the debuff duration 
                yield return new WaitForSeconds(duration);
                
                // Restore movement speed by finding the local player's PlayerMovement
                var stewspeedboostField = typeof(PlayerMovement).GetField("stewspeedboost", 
                    BindingFlags.NonPublic | BindingFlags.Instance);
                
                // The field is looked up again here; if it is missing, nothing is restored,
                // matching the skipped slow.
                if (stewspeedboostField != null)
                {
                    // Since this coroutine runs on the target's client, find their PlayerMovement
                    PlayerMovement[] allPlayers = UnityEngine.Object.FindObjectsByType<PlayerMovement>(FindObjectsSortMode.None);
                    // The restore goes to the first PlayerMovement whose IsOwner is true, found at
                    // the moment the timer ends, not to a reference passed in.
                    foreach (PlayerMovement player in allPlayers)
                    {
                        // The break ensures the 6 is added back to at most one player.
                        if (player.IsOwner) // Only affect the local player
                        {
                            float currentValue = (float)stewspeedboostField.GetValue(player);
                            stewspeedboostField.SetValue(player, currentValue + 6f); // Restore 6 movement speed
                            break;
                        }
                    }
                }
            }
            
            /// <summary>
            /// Builds a temporary full-screen overlay, fades it to white, holds it, fades it out,
            /// then destroys it.
            /// </summary>
            public static IEnumerator FlashbangEffect(
                float fadeInDuration = 0.07f,
                float holdDuration = 0.1f,
                float fadeOutDuration = 2f,
                float maxAlpha = 0.8f
            )
            {
                // The canvas is a new root object owned by this coroutine, and it is destroyed at
                // the end.
                GameObject canvasObj = new GameObject("FlashbangCanvas");
                Canvas canvas = canvasObj.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                // A very high sorting order keeps the flash above other overlay canvases with
                // lower order.
                canvas.sortingOrder = 9999;

                CanvasScaler scaler = canvasObj.AddComponent<CanvasScaler>();
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;

                canvasObj.AddComponent<GraphicRaycaster>();

                GameObject imageObj = new GameObject("FlashbangImage");
                // Passing false keeps the local layout instead of the world position when
                // parenting.
                imageObj.transform.SetParent(canvasObj.transform, false);

                // Anchors from 0 to 1 with zero offsets stretch the image to cover the whole
                // canvas.
                RectTransform rect = imageObj.AddComponent<RectTransform>();
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                rect.offsetMin = Vector2.zero;
                rect.offsetMax = Vector2.zero;

                Image image = imageObj.AddComponent<Image>();
                image.color = new Color(1f, 1f, 1f, 0f);

                // Fade in
                float elapsed = 0f;
                // If fadeInDuration is 0 the loop is skipped and the colour jumps straight to
                // maxAlpha.
                while (elapsed < fadeInDuration)
                {
                    // Example: halfway through a 0.07 s fade in with maxAlpha 0.8, alpha is 0.4.
                    float alpha = Mathf.Lerp(0f, maxAlpha, elapsed / fadeInDuration);
                    image.color = new Color(1f, 1f, 1f, alpha);
                    elapsed += Time.deltaTime;
                    yield return null;
                }
                // Sets the exact target alpha, because the last loop step can stop short of
                // maxAlpha.
                image.color = new Color(1f, 1f, 1f, maxAlpha);

                // Hold
                yield return new WaitForSeconds(holdDuration);

                // Fade out
                elapsed = 0f;
                // Same frame-stepped loop in reverse, e.g. after 1 s of a 2 s fade out alpha is
                // 0.4.
                while (elapsed < fadeOutDuration)
                {
                    float alpha = Mathf.Lerp(maxAlpha, 0f, elapsed / fadeOutDuration);
                    image.color = new Color(1f, 1f, 1f, alpha);
                    elapsed += Time.deltaTime;
                    yield return null;
                }

                // Forces full transparency before the canvas is destroyed, since the loop can end
                // above 0.
                image.color = new Color(1f, 1f, 1f, 0f);
                UnityEngine.Object.Destroy(canvasObj);
            }

            
            // Play flash sound locally for the target
            private static void PlayFlashSoundLocally()
            {
                // With no clip loaded, no object is created and the flash is silent.
                if (Plugin.flashSound != null)
                {
                    GameObject audioObj = new GameObject("FlashbangLocalSound");
                    AudioSource audioSource = audioObj.AddComponent<AudioSource>();
                    
                    audioSource.clip = Plugin.flashSound;
                    audioSource.volume = 1.0f; // Reasonable volume for self-hearing
                    // A spatial blend of 0 makes this a 2D sound, so position has no effect; it is
                    // heard only on the client that calls it.
                    audioSource.spatialBlend = 0f; // Make it audible regardless of distance for the target
                    audioSource.Play();
                    
                    // Destroy the object after the sound finishes playing
                    UnityEngine.Object.Destroy(audioObj, Plugin.flashSound.length + 0.1f);
                }
            }
            
            /// <summary>
            /// Plays on the calling client at the target's position; any exception is caught so a
            /// failed sound does not abort the cast loop.
            /// </summary>
            private static void PlayTesticularTorsionSound(Vector3 position)
            {
                try
                {
                    if (Plugin.stretchSound != null)
                    {
                        GameObject audioObj = new GameObject("TesticularTorsionAudio");
                        audioObj.transform.position = position;
                        
                        AudioSource audioSource = audioObj.AddComponent<AudioSource>();
                        audioSource.clip = Plugin.stretchSound;
                        audioSource.volume = 0.8f; // Reasonable volume for effect
                        audioSource.spatialBlend = 1.0f; // Full 3D sound
                        // With linear rolloff the clip is at full volume within 5 units and fades
                        // to silent at 50 units.
                        audioSource.rolloffMode = AudioRolloffMode.Linear;
                        audioSource.minDistance = 5f;
                        audioSource.maxDistance = 50f;
                        audioSource.Play();
                        
                        // Destroy the object after the sound finishes playing
                        // The object outlives the clip by 0.1 s so the tail is not cut.
                        UnityEngine.Object.Destroy(audioObj, Plugin.stretchSound.length + 0.1f);
                    }
                }
                catch (System.Exception ex)
                {
                    // Only the exception message is logged; the cast continues with the next
                    // target.
                    UnityEngine.Debug.LogError($"[TesticularTorsion] Error playing sound: {ex.Message}");
                }
            }
        }

    }

}
