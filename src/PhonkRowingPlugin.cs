/*
 * Plays a folder of local audio files as a playlist while the local player is aboard a ship, and
 * keeps other clients in step through routed RPCs. Awake creates a persistent AudioSource and
 * starts three loops: loading clips from the music folder, checking every half second whether the
 * player is aboard (cached in _cachedIsOnShip), and registering the RPC handlers on each new
 * ZRoutedRpc instance. Each frame, Update reads that cached flag to show or hide an inventory-side
 * control panel and a HUD line, advance finished tracks, resume a track a peer announced, and
 * pause after two seconds off the ship. The prev, play/pause and next controls change playback
 * locally and broadcast it, while the RPC handlers apply incoming changes without rebroadcasting.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace PhonkRowingMod
{
    /// <summary>
    /// The same GUID string also names the Harmony instance in Awake. Jotunn is a hard dependency
    /// because its GUIManager builds all the UI below.
    /// </summary>
    [BepInPlugin("com.yourname.phonkrowing", "Phonk Rowing", "1.0.0")]
    [BepInDependency("com.jotunn.jotunn", BepInDependency.DependencyFlags.HardDependency)]
    public class PhonkRowingPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Points at the plugin created last, assigned first thing in Awake.
        /// </summary>
        public static PhonkRowingPlugin Instance;

        /// <summary>
        /// Filled in step with _trackNames by LoadAudio, so one index addresses both a clip and its
        /// display name.
        /// </summary>
        private List<AudioClip> _playlist = new List<AudioClip>();
        /// <summary>
        /// Names are file names without extension, and RPCs match tracks by them, so peers resolve
        /// a track only if they have a file with the same name.
        /// </summary>
        private List<string> _trackNames = new List<string>();
        /// <summary>
        /// Shared index into _playlist and _trackNames, moved by next, previous, incoming
        /// PlayTrack, the resume logic in Update, and LoadAudio.
        /// </summary>
        private int _currentTrackIndex = 0;
        private AudioSource _audioSource;
        /// <summary>
        /// Set by the pause button, the pause and stop RPCs and a reload; while true, Update
        /// neither advances to the next track nor resumes an announced one.
        /// </summary>
        private bool _isPausedByPlayer = false;
        /// <summary>
        /// Tells a clip that ran out apart from one that never started: when true and the source
        /// has stopped while aboard, Update treats it as the end of a track and advances.
        /// </summary>
        private bool _wasPlayingLastFrame = false;
        /// <summary>
        /// Seconds spent off the ship while music plays; reset while aboard or while the menu flag
        /// is set.
        /// </summary>
        private float _timeOffShip = 0f;
        /// <summary>
        /// The RPC instance the handlers were registered on, compared by reference to detect a new
        /// one.
        /// </summary>
        private ZRoutedRpc _registeredRpc = null;
        /// <summary>
        /// Keeps a second LoadAudio from running while one is still filling the lists.
        /// </summary>
        private bool _isLoading = false;

        /// <summary>
        /// Bound in Awake to a 0–1 range; the slider writes back to it.
        /// </summary>
        private ConfigEntry<float> _musicVolume;
        private bool _isPanelOpen = false;
        /// <summary>
        /// Playback position captured by ReloadPlaylist; 0 means nothing to restore, and LoadAudio
        /// resets it once used.
        /// </summary>
        private float _savedTime = 0f;
        /// <summary>
        /// Track index captured by ReloadPlaylist, restored only if it is still within the reloaded
        /// playlist.
        /// </summary>
        private int _savedIndex = 0;
        /// <summary>
        /// Grace period in seconds before music pauses after leaving the ship.
        /// </summary>
        private const float StopDelay = 2f;

        /// <summary>
        /// Written only by ShipCheckCoroutine; Update and RPC_PlayTrack read it, so both see
        /// aboard-state up to half a second late.
        /// </summary>
        private bool _cachedIsOnShip = false;
        /// <summary>
        /// Starts at -1 so the first non-forced name update always writes text.
        /// </summary>
        private int _lastDisplayedTrackIndex = -1;
        /// <summary>
        /// Fixed buffer for OverlapSphereNonAlloc: at most ten colliders are reported per query.
        /// </summary>
        private readonly Collider[] _overlapBuffer = new Collider[10];
        /// <summary>
        /// Position at the last physics check; small moves under 0.5 units skip re-querying.
        /// </summary>
        private Vector3 _lastPlayerPos = Vector3.zero;

        /// <summary>
        /// Read by Update to hide the panel and HUD; nothing in this class sets it.
        /// </summary>
        public bool IsMenuOpen = false;
        /// <summary>
        /// Read by Update: the panel needs it true and the HUD needs it false, so the two never
        /// show together.
        /// </summary>
        public bool IsInventoryOpen = false;
        public bool IsContainerOpen = false;

        /// <summary>
        /// Resolved once by reflection; null if the field doesn't exist, in which case the teleport
        /// check in ShipCheckCoroutine is skipped.
        /// </summary>
        private FieldInfo _attachStopTimeField;

        // UI Elements
        private GameObject _playerPanel;
        private RectTransform _panelRect;
        private Text _trackNameText;
        private Button _playPauseButton;
        private Text _playPauseText;
        private Slider _volumeSlider;
        /// <summary>
        /// Panel slides from _startPos to _targetPos, a 180-unit rise, in AnimatePanel.
        /// </summary>
        private Vector2 _targetPos = new Vector2(0f, -20f); 
        private Vector2 _startPos = new Vector2(0f, -200f);

        /// <summary>
        /// Top-of-screen line showing the current track while the inventory is closed.
        /// </summary>
        private GameObject _hudPanel;
        private Text _hudText;
        /// <summary>
        /// Outline whose colour pulses with the bass level in Update.
        /// </summary>
        private Outline _hudOutline;

        // Анимация битов
        private float[] _spectrumData = new float[256];
        /// <summary>
        /// Average of the lowest spectrum bins, refreshed every 0.1 s by BeatAnalysisCoroutine.
        /// </summary>
        private float _targetBassIntensity = 0f;
        /// <summary>
        /// Eased toward the target each frame in Update so the pulse doesn't jump in 0.1 s steps.
        /// </summary>
        private float _currentBassIntensity = 0f;
        /// <summary>
        /// Running slide-in animation, kept so it can be stopped when the panel closes mid-slide.
        /// </summary>
        private Coroutine _animationCoroutine;
        /// <summary>
        /// Last text written to the HUD, so the label is reassigned only when the track changes.
        /// </summary>
        private string _lastHudString = "";

        /// <summary>
        /// Order matters: the wait objects and the AudioSource must exist before the coroutines
        /// start, because each coroutine runs up to its first yield inside StartCoroutine.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            new Harmony("com.yourname.phonkrowing").PatchAll(Assembly.GetExecutingAssembly());

            _waitBeat = new WaitForSeconds(0.1f);
            _waitShipCheck = new WaitForSeconds(0.5f);
            _waitRpcCheck = new WaitForSeconds(1f);

            _musicVolume = Config.Bind("Audio", "Music Volume", 0.7f, 
                new ConfigDescription("Громкость музыки на корабле", new AcceptableValueRange<float>(0f, 1f)));

            GameObject audioObj = new GameObject("PhonkAudioSource");
            // Keeps the audio object across scene loads so the source survives world changes.
            DontDestroyOnLoad(audioObj);
            _audioSource = audioObj.AddComponent<AudioSource>();
            // No looping: a clip that ends leaves isPlaying false, which Update uses to advance to
            // the next track.
            _audioSource.loop = false;
            _audioSource.volume = _musicVolume.Value;
            
            // Public and non-public instance lookup, so the field is found whatever its access
            // level.
            _attachStopTimeField = typeof(Player).GetField("m_attachStopTime", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            
            StartCoroutine(LoadAudio());
            StartCoroutine(ShipCheckCoroutine());
            StartCoroutine(RpcRegistrationCoroutine());

            Logger.LogInfo("Мод Phonk Rowing загружен!");
        }
        
        /// <summary>
        /// Checks run cheapest first, and the first that decides the answer skips the rest via
        /// continue: standing on or steering a ship, sitting attached under a Ship, a wide search
        /// during an attach period, then a close search only after the player has moved.
        /// </summary>
        private IEnumerator ShipCheckCoroutine()
        {
            while(true)
            {
                yield return _waitShipCheck;
                Player player = Player.m_localPlayer;
                if (player == null) continue;

                // Direct ship contact also refreshes the reference position, so the movement test
                // below starts from here after the player steps off.
                if (player.GetStandingOnShip() != null || player.GetControlledShip() != null)
                {
                    _cachedIsOnShip = true;
                    _lastPlayerPos = player.transform.position;
                    continue;
                }

                // Covers seats: the player's parent transform or one of its ancestors carries a
                // Ship.
                if (player.IsSitting() && player.transform.parent != null && player.transform.parent.GetComponentInParent<Ship>() != null)
                {
                    _cachedIsOnShip = true;
                    continue;
                }

                // Защита от телепортов и валкирий
                if (_attachStopTimeField != null)
                {
                    float attachStopTime = (float)_attachStopTimeField.GetValue(player);
                    // While the attach stop time lies in the future a 10-unit sphere is searched;
                    // if no ship is found, control falls through to the close check below.
                    if (attachStopTime > Time.time)
                    {
                        _cachedIsOnShip = FastPhysicsShipCheck(player.transform.position, 10f);
                        if (_cachedIsOnShip) continue;
                    }
                }

                // Re-queries only after moving more than 0.5 units or while last marked aboard. A
                // player standing still on a dock, already marked off, costs no physics query; a
                // player marked aboard is re-checked every tick with the 2.5-unit radius until the
                // check fails.
                if (Vector3.Distance(player.transform.position, _lastPlayerPos) > 0.5f || _cachedIsOnShip)
                {
                    _lastPlayerPos = player.transform.position;
                    // УМЕНЬШЕННЫЙ РАДИУС: они должны быть ВНУТРИ корабля
                    _cachedIsOnShip = FastPhysicsShipCheck(player.transform.position, 2.5f); 
                }
            }
        }

        /// <summary>
        /// Sphere overlap against all layers; true on the first collider whose object or an
        /// ancestor has a Ship component, false when none of the reported hits do.
        /// </summary>
        private bool FastPhysicsShipCheck(Vector3 position, float radius)
        {
            int colliders = Physics.OverlapSphereNonAlloc(position, radius, _overlapBuffer);
            for (int i = 0; i < colliders; i++)
            {
                if (_overlapBuffer[i].GetComponent<Ship>() != null || _overlapBuffer[i].GetComponentInParent<Ship>() != null) return true;
            }
            return false;
        }

        private IEnumerator RpcRegistrationCoroutine()
        {
            // Every second, the handlers are registered on a network RPC instance that doesn't have
            // them yet. Each world the player joins brings a new instance.
            while (true)
            {
                // Registering only when the instance reference changes means each instance gets
                // the three handlers once.
                if (ZRoutedRpc.instance != null && ZRoutedRpc.instance != _registeredRpc)
                {
                    ZRoutedRpc.instance.Register<string, float>("PhonkRowing_PlayTrack", RPC_PlayTrack);
                    ZRoutedRpc.instance.Register("PhonkRowing_PauseTrack", RPC_PauseTrack);
                    ZRoutedRpc.instance.Register("PhonkRowing_StopTrack", RPC_StopTrack); 
                    _registeredRpc = ZRoutedRpc.instance;
                    Logger.LogInfo("Сетевые RPC методы зарегистрированы.");
                }
                // The wait comes after the check, so the first registration attempt happens as
                // soon as Awake starts the coroutine.
                yield return _waitRpcCheck;
            }
        }

        /// <summary>
        /// Runs the visibility of both UI parts, the beat pulse and the playback rules. Nothing
        /// happens until a local player exists.
        /// </summary>
        private void Update()
        {
            Player player = Player.m_localPlayer;
            if (player == null || _audioSource == null) return;

            // The UI is built lazily once the inventory GUI exists; CreatePlayerUI sets
            // _playerPanel, so this runs once.
            if (_playerPanel == null && InventoryGui.instance != null)
            {
                CreatePlayerUI();
            }

            // Управление видимостью
            if (_playerPanel != null)
            {
                bool isContainerOpen = InventoryGui.instance != null && InventoryGui.instance.IsContainerOpen();
                bool shouldBeOpen = _cachedIsOnShip && IsInventoryOpen && !isContainerOpen && !IsMenuOpen; 
                
                // Acts only on a change of state; a running slide is stopped first so an opening
                // and a closing never overlap.
                if (shouldBeOpen != _isPanelOpen)
                {
                    _isPanelOpen = shouldBeOpen;
                    if (_animationCoroutine != null) StopCoroutine(_animationCoroutine);
                    
                    if (_isPanelOpen)
                        _animationCoroutine = StartCoroutine(AnimatePanel());
                    else
                    {
                        // Hiding snaps the panel back to the start position so the next opening
                        // slides in from below again.
                        _playerPanel.SetActive(false);
                        _panelRect.anchoredPosition = _startPos; 
                    }
                }
            }

            // Обновление HUD
            if (_hudPanel != null)
            {
                bool isContainerOpen = InventoryGui.instance != null && InventoryGui.instance.IsContainerOpen();
                // Shown only while aboard, with tracks loaded, audio playing and no inventory,
                // container or menu open.
                bool showHud = _cachedIsOnShip && _playlist.Count > 0 && !IsMenuOpen && _audioSource.isPlaying && !IsInventoryOpen && !isContainerOpen;
                _hudPanel.SetActive(showHud);
                
                // Guards the index while the lists are emptied during a reload.
                if (showHud && _trackNames.Count > _currentTrackIndex)
                {
                    string newHudString = "🎵 PLAY: " + _trackNames[_currentTrackIndex]; // НАДПИСЬ НА АНГЛИЙСКОМ
                    if (_lastHudString != newHudString)
                    {
                        _hudText.text = newHudString;
                        _lastHudString = newHudString;
                    }
                    
                    if (_hudOutline != null && _audioSource.isPlaying)
                    {
                        // Moves a fraction deltaTime*10 of the remaining gap each frame; at 60 fps
                        // that is about a sixth of the way per frame.
                        _currentBassIntensity = Mathf.Lerp(_currentBassIntensity, _targetBassIntensity, Time.deltaTime * 10f);
                        float safeVolume = Mathf.Max(0.1f, _audioSource.volume); 
                        // Dividing by volume keeps the pulse similar at low volume; the 0.1 floor
                        // stops a near-zero volume from blowing it up. Example: bass 0.02 at
                        // volume 0.5 gives 0.04, times 10 is glow 0.4, scale 1.06 and red 0.64.
                        float normalizedBass = _currentBassIntensity / safeVolume;
                        float beatGlow = Mathf.Clamp01(normalizedBass * 10f); 
                        
                        float scale = 1.0f + (beatGlow * 0.15f);
                        _hudText.transform.localScale = new Vector3(scale, scale, 1f);

                        // Fixed while playing, replacing the 2-unit distance set when the HUD was
                        // created.
                        float dist = 3.5f; 
                        _hudOutline.effectDistance = new Vector2(dist, dist);

                        float r = Mathf.Lerp(0.4f, 1.0f, beatGlow);
                        _hudOutline.effectColor = new Color(r, 0f, 0f, 1f);
                    }
                }
                else
                {
                    // Resets any pulse scale left over from the last visible frame.
                    if (_hudText != null) _hudText.transform.localScale = Vector3.one;
                }
            }

            // Логика плеера
            if (IsMenuOpen)
            {
                // With the menu open, all playback rules are skipped and the off-ship timer is
                // held at zero.
                _timeOffShip = 0f; 
            }
            else
            {
                if (_cachedIsOnShip)
                {
                    _timeOffShip = 0f;
                    
                    // A track that ended while aboard triggers the next one; return skips the
                    // resume block for this frame.
                    if (_audioSource.isPlaying) 
                    {
                        _wasPlayingLastFrame = true;
                    }
                    else if (_wasPlayingLastFrame && !_isPausedByPlayer)
                    {
                        _wasPlayingLastFrame = false;
                        PlayNextTrackAndBroadcast();
                        return; 
                    }

                    // Resumes a track a peer announced, at the position it would have reached.
                    // Example: "PlayTrack X at 30 s" arrives at Time.time 100 and the player
                    // boards at 112, so playback starts at 42 s. A result at or past the clip
                    // length drops the announcement.
                    if (!_audioSource.isPlaying && !_isPausedByPlayer && _playlist.Count > 0 && !string.IsNullOrEmpty(_lastTrackName))
                    {
                        int trackIndex = _trackNames.IndexOf(_lastTrackName);
                        if (trackIndex != -1)
                        {
                            float trackTime = _lastTrackStartTime + (Time.time - _lastRpcTime);
                            if (trackTime >= 0f && trackTime < _playlist[trackIndex].length)
                            {
                                _currentTrackIndex = trackIndex;
                                _audioSource.clip = _playlist[_currentTrackIndex];
                                _audioSource.time = trackTime;
                                _audioSource.Play();
                                _wasPlayingLastFrame = true;
                                UpdateUITrackName(true);
                                UpdateUIButtonState();
                            }
                            else
                            {
                                _lastTrackName = null;
                            }
                        }
                    }
                }
                else
                {
                    // Off the ship only a playing source counts time; after StopDelay it is
                    // paused, not stopped, so the position is kept. Update itself starts it again
                    // only through the announced-track block above.
                    if (_audioSource.isPlaying)
                    {
                        _timeOffShip += Time.deltaTime;
                        if (_timeOffShip > StopDelay)
                        {
                            _audioSource.Pause(); 
                            _wasPlayingLastFrame = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Cached yield objects, created in Awake and reused on every loop pass.
        /// </summary>
        private WaitForSeconds _waitBeat;
        private WaitForSeconds _waitShipCheck;
        private WaitForSeconds _waitRpcCheck;

        /// <summary>
        /// Started by CreatePlayerUI. Every 0.1 s, while the HUD is visible and audio plays, it
        /// averages the first 10 of 256 spectrum bins; at a 48000 Hz output rate each bin spans
        /// about 94 Hz, so that covers roughly 0–940 Hz. Otherwise the target drops to 0.
        /// </summary>
        private IEnumerator BeatAnalysisCoroutine()
        {
            while(true)
            {
                if (_audioSource != null && _audioSource.isPlaying && _hudPanel != null && _hudPanel.activeSelf)
                {
                    // Unity requires a power-of-two buffer length for GetSpectrumData, which 256
                    // satisfies.
                    _audioSource.GetSpectrumData(_spectrumData, 0, FFTWindow.BlackmanHarris);
                    float bassSum = 0f;
                    for (int i = 0; i < 10; i++) 
                    {
                        bassSum += _spectrumData[i];
                    }
                    _targetBassIntensity = bassSum / 10f;
                }
                else
                {
                    _targetBassIntensity = 0f;
                }
                yield return _waitBeat;
            }
        }

        /// <summary>
        /// Slides the panel over 0.25 s with a smoothstep curve, so it eases in and out; at half
        /// time t stays 0.5 and the panel is halfway.
        /// </summary>
        private IEnumerator AnimatePanel()
        {
            float duration = 0.25f; 
            float elapsed = 0f;
            
            _playerPanel.SetActive(true);
            _panelRect.anchoredPosition = _startPos;
            
            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                float t = elapsed / duration;
                // Smoothstep 3t²−2t³; t can overshoot 1 on the last frame, which the final
                // assignment below corrects.
                t = t * t * (3f - 2f * t); 
                _panelRect.anchoredPosition = Vector2.Lerp(_startPos, _targetPos, t);
                yield return null;
            }
            _panelRect.anchoredPosition = _targetPos;
        }

        /// <summary>
        /// Clears and refills both lists from the music folder, one request per file, then selects
        /// a starting clip without playing it. Playback starts from the button, an RPC or the
        /// resume block in Update.
        /// </summary>
        private IEnumerator LoadAudio()
        {
            if (_isLoading) yield break;
            _isLoading = true;

            _playlist.Clear();
            _trackNames.Clear();

            string musicFolder = Path.Combine(Paths.PluginPath, "PhonkRowingMusic");
            // Creating the folder gives the user a place to drop files on first run.
            if (!Directory.Exists(musicFolder))
                Directory.CreateDirectory(musicFolder);

            string[] allFiles = Directory.GetFiles(musicFolder);
            string[] musicFiles = allFiles.Where(f => f.EndsWith(".ogg", StringComparison.OrdinalIgnoreCase) || 
                                                      f.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase) || 
                                                      f.EndsWith(".wav", StringComparison.OrdinalIgnoreCase)).ToArray();
            // GetFiles lists by name on Windows but in no set order on other file systems; sorting
            // keeps the playlist in name order everywhere.
            Array.Sort(musicFiles, StringComparer.OrdinalIgnoreCase);
            
            if (musicFiles.Length == 0)
            {
                // The empty-folder branch must also clear _isLoading, or every later reload would
                // be refused.
                Logger.LogError("В папке " + musicFolder + " нет .ogg, .mp3 или .wav файлов!");
                if (_trackNameText != null) _trackNameText.text = "Нет треков";
                _isLoading = false;
                yield break;
            }

            foreach (string file in musicFiles)
            {
                string url = "file://" + file;
                string ext = Path.GetExtension(file).ToLower();
                
                // OGG is the default, and only .ogg files reach it after the extension filter.
                AudioType audioType = AudioType.OGGVORBIS;
                if (ext == ".mp3") audioType = AudioType.MPEG;
                else if (ext == ".wav") audioType = AudioType.WAV;

                DownloadHandlerAudioClip downloadHandler = new DownloadHandlerAudioClip(url, audioType);
                // Decodes the whole clip before audioClip is read, instead of streaming it.
                downloadHandler.streamAudio = false;

                using (UnityWebRequest www = new UnityWebRequest(url, "GET", downloadHandler, null))
                {
                    yield return www.SendWebRequest();

                    // Files that fail to load are skipped entirely, so the two lists stay the same
                    // length.
                    if (www.result == UnityWebRequest.Result.Success)
                    {
                        AudioClip clip = downloadHandler.audioClip;
                        string trackName = Path.GetFileNameWithoutExtension(file);
                        _playlist.Add(clip);
                        _trackNames.Add(trackName);
                    }
                }
                
                // Yields a frame whenever the count is a multiple of 3, spreading the loading work
                // over frames.
                if (_playlist.Count % 3 == 0)
                    yield return null;
            }

            Logger.LogInfo($"Загружено треков: {_playlist.Count}");

            if (_playlist.Count > 0)
            {
                // Restores the pre-reload clip and position if the saved index still exists; a
                // shorter playlist falls back to the first track.
                if (_savedTime > 0f && _savedIndex < _playlist.Count)
                {
                    _currentTrackIndex = _savedIndex;
                    _audioSource.clip = _playlist[_currentTrackIndex];
                    _audioSource.time = _savedTime;
                    _savedTime = 0f;
                }
                else
                {
                    _currentTrackIndex = 0;
                    _audioSource.clip = _playlist[0];
                }
                UpdateUITrackName(true);
            }
            
            _isLoading = false;
        }

        /// <summary>
        /// Saves the position, stops and clears the clip, then loads again. Marking it
        /// player-paused keeps Update from advancing or resuming while the lists are empty. Nothing
        /// is broadcast.
        /// </summary>
        private void ReloadPlaylist()
        {
            if (_isLoading) return;

            _savedTime = _audioSource.time;
            _savedIndex = _currentTrackIndex;

            _audioSource.Stop();
            _audioSource.clip = null;
            
            _isPausedByPlayer = true;
            _wasPlayingLastFrame = false;
            UpdateUIButtonState();
            
            if (_trackNameText != null) _trackNameText.text = "Загрузка...";
            StartCoroutine(LoadAudio());
        }

        /// <summary>
        /// Last track announced by a PlayTrack RPC; cleared by the pause and stop RPCs and when its
        /// computed position runs past the clip.
        /// </summary>
        private string _lastTrackName = null;
        /// <summary>
        /// Position the sender gave, paired with _lastRpcTime so Update can add the time elapsed
        /// since.
        /// </summary>
        private float _lastTrackStartTime = 0f;
        private float _lastRpcTime = 0f;

        /// <summary>
        /// The announcement is recorded even off the ship, so boarding later resumes at the
        /// computed offset. Aboard, the track is looked up by name; an unknown name is ignored. The
        /// clip is seeked only when it differs, so a repeat for the current clip just unpauses it.
        /// </summary>
        private void RPC_PlayTrack(long sender, string trackName, float time)
        {
            _lastTrackName = trackName;
            _lastTrackStartTime = time;
            _lastRpcTime = Time.time;

            if (!_cachedIsOnShip) return;

            int trackIndex = _trackNames.IndexOf(trackName);
            if (trackIndex != -1)
            {
                if (_audioSource.clip != _playlist[trackIndex])
                {
                    _currentTrackIndex = trackIndex;
                    _audioSource.clip = _playlist[_currentTrackIndex];
                    _audioSource.time = time;
                }

                // UnPause continues a paused clip; if that leaves it stopped, Play starts it.
                _audioSource.UnPause();
                if (!_audioSource.isPlaying) _audioSource.Play();
                
                _isPausedByPlayer = false;
                _wasPlayingLastFrame = true;
                UpdateUIButtonState();
                UpdateUITrackName(true);
            }
        }

        /// <summary>
        /// Clearing the announcement keeps Update from resuming the track; the paused flag blocks
        /// auto-advance.
        /// </summary>
        private void RPC_PauseTrack(long sender)
        {
            _lastTrackName = null;
            if (_audioSource.isPlaying)
            {
                _audioSource.Pause();
                _isPausedByPlayer = true;
                _wasPlayingLastFrame = false;
                UpdateUIButtonState();
            }
        }

        /// <summary>
        /// Rewinds to the start and marks it player-paused, so nothing resumes or advances until a
        /// play command.
        /// </summary>
        private void RPC_StopTrack(long sender)
        {
            _lastTrackName = null;
            _audioSource.Stop();
            _audioSource.time = 0f;
            _isPausedByPlayer = true;
            _wasPlayingLastFrame = false;
            UpdateUIButtonState();
        }

        /// <summary>
        /// Pausing or resuming also broadcasts. Resume sends the current name and position so peers
        /// switch to the same clip and point; peers already on that clip just unpause.
        /// </summary>
        private void TogglePlayPause()
        {
            if (_audioSource.isPlaying)
            {
                _audioSource.Pause();
                _isPausedByPlayer = true;
                _wasPlayingLastFrame = false;
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, "PhonkRowing_PauseTrack");
            }
            else
            {
                _audioSource.UnPause();
                if (!_audioSource.isPlaying) _audioSource.Play();
                
                _isPausedByPlayer = false;
                _wasPlayingLastFrame = true;
                
                if (_playlist.Count > 0)
                {
                    ZRoutedRpc.instance.InvokeRoutedRPC(0L, "PhonkRowing_PlayTrack", _trackNames[_currentTrackIndex], _audioSource.time);
                }
            }
            UpdateUIButtonState();
        }

        /// <summary>
        /// Wraps around: with 5 tracks, index 4 goes to 0. Peers are told to play the new track
        /// from 0.
        /// </summary>
        private void PlayNextTrackAndBroadcast()
        {
            if (_playlist.Count == 0) return;

            _currentTrackIndex = (_currentTrackIndex + 1) % _playlist.Count;
            _audioSource.clip = _playlist[_currentTrackIndex];
            _audioSource.time = 0f;
            _audioSource.Play();
            
            _isPausedByPlayer = false;
            _wasPlayingLastFrame = true;
            UpdateUIButtonState();
            UpdateUITrackName(true);

            ZRoutedRpc.instance.InvokeRoutedRPC(0L, "PhonkRowing_PlayTrack", _trackNames[_currentTrackIndex], 0f);
        }

        /// <summary>
        /// Steps back, wrapping from the first track to the last, then broadcasts like the
        /// next-track path.
        /// </summary>
        private void PreviousTrack()
        {
            if (_playlist.Count == 0) return;

            _currentTrackIndex--;
            if (_currentTrackIndex < 0) _currentTrackIndex = _playlist.Count - 1;
            _audioSource.clip = _playlist[_currentTrackIndex];
            _audioSource.time = 0f;
            _audioSource.Play();
            
            _isPausedByPlayer = false;
            _wasPlayingLastFrame = true;
            UpdateUIButtonState();
            UpdateUITrackName(true);

            ZRoutedRpc.instance.InvokeRoutedRPC(0L, "PhonkRowing_PlayTrack", _trackNames[_currentTrackIndex], 0f);
        }

        /// <summary>
        /// Starts explorer.exe on the folder; any exception from Process.Start is caught and
        /// logged.
        /// </summary>
        private void OpenMusicFolder()
        {
            string musicFolder = Path.Combine(Paths.PluginPath, "PhonkRowingMusic");
            if (Directory.Exists(musicFolder))
            {
                try { Process.Start("explorer.exe", musicFolder); } 
                catch (Exception e) { Logger.LogError($"Не удалось открыть папку: {e.Message}"); }
            }
        }

        /// <summary>
        /// Writes "Play: name" when forced or when the index has changed; every call in this class
        /// passes true.
        /// </summary>
        private void UpdateUITrackName(bool force = false)
        {
            if (_trackNameText != null && _trackNames.Count > 0)
            {
                if (force || _lastDisplayedTrackIndex != _currentTrackIndex)
                {
                    _lastDisplayedTrackIndex = _currentTrackIndex;
                    _trackNameText.text = $"Play: {_trackNames[_currentTrackIndex]}";
                }
            }
        }

        /// <summary>
        /// Shows "||" while audio plays (pressing pauses) and "&gt;" otherwise.
        /// </summary>
        private void UpdateUIButtonState()
        {
            if (_playPauseText != null)
            {
                _playPauseText.text = _audioSource.isPlaying ? "||" : ">";
            }
        }

        /// <summary>
        /// Builds the HUD line and the control panel once, both hidden at first, and starts the
        /// beat analysis. The panel is parented to the inventory's grid container so it opens and
        /// closes with it.
        /// </summary>
        private void CreatePlayerUI()
        {
            if (_playerPanel != null || InventoryGui.instance == null) return;

            // --- 1. HUD ВИДЖЕТ ---
            _hudPanel = new GameObject("PhonkHudPanel");
            // Goes on Jotunn's front GUI canvas, anchored top-centre and 80 units down, 800 by 40.
            _hudPanel.transform.SetParent(GUIManager.CustomGUIFront.transform, false);
            RectTransform hudRect = _hudPanel.AddComponent<RectTransform>();
            hudRect.anchorMin = new Vector2(0.5f, 1f);
            hudRect.anchorMax = new Vector2(0.5f, 1f);
            hudRect.pivot = new Vector2(0.5f, 1f);
            hudRect.anchoredPosition = new Vector2(0, -80); 
            hudRect.sizeDelta = new Vector2(800, 40);

            _hudText = GUIManager.Instance.CreateText(
                "Загрузка...", _hudPanel.transform, 
                new Vector2(0, 0), new Vector2(1, 1), Vector2.zero, 
                GUIManager.Instance.AveriaSerifBold, 24, new Color(1f, 0.85f, 0.2f), true, Color.black, 
                800f, 40f, false
            ).GetComponent<Text>();
            
            _hudText.alignment = TextAnchor.MiddleCenter;

            _hudOutline = _hudText.gameObject.AddComponent<Outline>();
            _hudOutline.effectColor = Color.red;
            _hudOutline.effectDistance = new Vector2(2f, 2f);

            _hudPanel.SetActive(false);

            // Started here, not in Awake, so it runs once and only after the HUD exists.
            StartCoroutine(BeatAnalysisCoroutine());

            // --- 2. ПАНЕЛЬ ИГРОКА ---
            _playerPanel = new GameObject("PhonkPlayerPanel");
            
            // The player grid's parent, so the panel is laid out relative to the inventory;
            // without it the front canvas is used.
            Transform bgTransform = InventoryGui.instance.m_playerGrid.transform.parent;
            
            if (bgTransform != null)
            {
                _playerPanel.transform.SetParent(bgTransform, false);
            }
            else
            {
                _playerPanel.transform.SetParent(GUIManager.CustomGUIFront.transform, false);
            }
            
            // Last sibling is drawn last, on top of the other inventory elements.
            _playerPanel.transform.SetAsLastSibling(); 
            
            _panelRect = _playerPanel.AddComponent<RectTransform>();
            // Bottom-centre anchor with a top pivot: _targetPos y −20 puts the panel's top edge 20
            // units below the container's bottom, and _startPos −200 hides it further down.
            _panelRect.anchorMin = new Vector2(0.5f, 0f);
            _panelRect.anchorMax = new Vector2(0.5f, 0f);
            _panelRect.pivot = new Vector2(0.5f, 1f);
            _panelRect.sizeDelta = new Vector2(480, 150); 
            _panelRect.anchoredPosition = _startPos; 

            Image panelImg = _playerPanel.AddComponent<Image>();
            // Uses the game's panel sprite sliced when available, otherwise a plain translucent
            // brown fill.
            Sprite panelBkg = GUIManager.Instance.GetSprite("panel_bkg");
            if (panelBkg != null)
            {
                panelImg.sprite = panelBkg; 
                panelImg.type = Image.Type.Sliced;
            }
            else
            {
                panelImg.color = new Color(0.15f, 0.1f, 0.05f, 0.9f); 
            }
            
            // Текст
            GameObject nameObj = GUIManager.Instance.CreateText(
                "Загрузка...", _playerPanel.transform, 
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0, 45), 
                GUIManager.Instance.AveriaSerifBold, 18, Color.white, true, Color.black,
                450, 30, false
            );
            _trackNameText = nameObj.GetComponent<Text>();
            _trackNameText.alignment = TextAnchor.MiddleCenter; 

            // Кнопки создаются через GUIManager
            GameObject prevBtn = GUIManager.Instance.CreateButton("<<", _playerPanel.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(-125, 5), 40, 40);
            prevBtn.GetComponent<Button>().onClick.AddListener(PreviousTrack);

            GameObject playPauseBtnObj = GUIManager.Instance.CreateButton("||", _playerPanel.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(-75, 5), 40, 40);
            _playPauseButton = playPauseBtnObj.GetComponent<Button>();
            _playPauseButton.onClick.AddListener(TogglePlayPause);
            _playPauseText = _playPauseButton.GetComponentInChildren<Text>();
            UpdateUIButtonState();

            GameObject nextBtn = GUIManager.Instance.CreateButton(">>", _playerPanel.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(-25, 5), 40, 40);
            nextBtn.GetComponent<Button>().onClick.AddListener(PlayNextTrackAndBroadcast);

            // Created with an empty label and given a separate 13-point text child sized to the
            // button.
            GameObject reloadBtn = GUIManager.Instance.CreateButton("", _playerPanel.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(45, 5), 75, 35);
            reloadBtn.GetComponent<Button>().onClick.AddListener(ReloadPlaylist);
            GameObject reloadText = GUIManager.Instance.CreateText("Reload", reloadBtn.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, GUIManager.Instance.AveriaSerifBold, 13, Color.white, true, Color.black, 75, 35, false);
            reloadText.GetComponent<Text>().alignment = TextAnchor.MiddleCenter;
            
            GameObject folderBtn = GUIManager.Instance.CreateButton("", _playerPanel.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(130, 5), 75, 35);
            folderBtn.GetComponent<Button>().onClick.AddListener(OpenMusicFolder);
            GameObject folderText = GUIManager.Instance.CreateText("Folder", folderBtn.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, GUIManager.Instance.AveriaSerifBold, 13, Color.white, true, Color.black, 75, 35, false);
            folderText.GetComponent<Text>().alignment = TextAnchor.MiddleCenter;

            // --- ПОЛЗУНОК ГРОМКОСТИ (На абсолютных примитивах) ---
            GameObject sliderObj = new GameObject("VolumeSlider");
            sliderObj.transform.SetParent(_playerPanel.transform, false);
            RectTransform sliderRect = sliderObj.AddComponent<RectTransform>();
            sliderRect.anchorMin = new Vector2(0.5f, 0.5f);
            sliderRect.anchorMax = new Vector2(0.5f, 0.5f);
            sliderRect.anchoredPosition = new Vector2(0, -45); 
            sliderRect.sizeDelta = new Vector2(380, 20);

            // 1. Фон дорожки
            GameObject bgObj = new GameObject("Background");
            bgObj.transform.SetParent(sliderObj.transform, false);
            Image bgImg = bgObj.AddComponent<Image>();
            bgImg.color = new Color(0.15f, 0.15f, 0.15f, 0.8f); // Темный фон
            RectTransform bgRect = bgObj.GetComponent<RectTransform>();
            bgRect.anchorMin = Vector2.zero;
            bgRect.anchorMax = Vector2.one;
            // Stretch anchors with zero sizeDelta make the track fill the whole slider rect.
            bgRect.sizeDelta = Vector2.zero;

            // 2. Контейнер заливки
            GameObject fillAreaObj = new GameObject("Fill Area");
            fillAreaObj.transform.SetParent(sliderObj.transform, false);
            RectTransform fillAreaRect = fillAreaObj.AddComponent<RectTransform>();
            // The fill covers the middle half of the slider's height.
            fillAreaRect.anchorMin = new Vector2(0f, 0.25f);
            fillAreaRect.anchorMax = new Vector2(1f, 0.75f);
            fillAreaRect.sizeDelta = Vector2.zero;

            // 3. Само заполнение
            GameObject fillObj = new GameObject("Fill");
            fillObj.transform.SetParent(fillAreaObj.transform, false);
            Image fillImg = fillObj.AddComponent<Image>();
            fillImg.color = new Color(0.85f, 0.85f, 0.85f, 1f); // Светлая полоска
            RectTransform fillRect = fillObj.GetComponent<RectTransform>();
            fillRect.anchorMin = Vector2.zero;
            fillRect.anchorMax = Vector2.one;
            fillRect.sizeDelta = Vector2.zero;

            // 4. Хэндл
            GameObject slideAreaObj = new GameObject("Handle Slide Area");
            slideAreaObj.transform.SetParent(sliderObj.transform, false);
            RectTransform slideAreaRect = slideAreaObj.AddComponent<RectTransform>();
            slideAreaRect.anchorMin = new Vector2(0f, 0f);
            slideAreaRect.anchorMax = new Vector2(1f, 1f);
            slideAreaRect.sizeDelta = new Vector2(-20f, 0f); // отступ 10 пикселей, чтобы ползунок не вылезал

            GameObject handleObj = new GameObject("Handle");
            handleObj.transform.SetParent(slideAreaObj.transform, false);
            Image handleImg = handleObj.AddComponent<Image>();
            
            // Спрайт ползунка из игры, при отсутствии — сгенерированный кружок
            Sprite handleSprite = GUIManager.Instance.GetSprite("gui_slider_handle");
            // Tries two game sprite names, then falls back to a generated circle.
            if (handleSprite == null) handleSprite = GUIManager.Instance.GetSprite("slider_handle");
            if (handleSprite == null) handleSprite = CreateCircleSprite();

            handleImg.sprite = handleSprite;
            handleImg.color = new Color(0.9f, 0.55f, 0.1f, 1f); // Оранжевый цвет ползунка
            RectTransform handleRect = handleObj.GetComponent<RectTransform>();
            handleRect.sizeDelta = new Vector2(24, 24);

            // Настраиваем скрипт Slider
            Slider volumeSlider = sliderObj.AddComponent<Slider>();
            volumeSlider.fillRect = fillRect;
            volumeSlider.handleRect = handleRect;
            volumeSlider.targetGraphic = handleImg;
            volumeSlider.direction = Slider.Direction.LeftToRight;
            volumeSlider.minValue = 0f;
            volumeSlider.maxValue = 1f;
            // Starts from the source volume, which Awake took from the config.
            volumeSlider.value = _audioSource.volume;
            
            // Each change sets both the live volume and the config entry, so the value carries
            // over to later sessions.
            volumeSlider.onValueChanged.AddListener((val) => {
                _audioSource.volume = val;
                _musicVolume.Value = val;
            });
            _volumeSlider = volumeSlider;

            _playerPanel.SetActive(false);
        }

        /// <summary>
        /// Builds a 64×64 texture: pixels within 32 of the centre (32,32) are white, the rest
        /// transparent. Example: (0,32) lies exactly 32 away and is white; corner (0,0) is about
        /// 45.3 away and clear.
        /// </summary>
        private Sprite CreateCircleSprite()
        {
            int size = 64;
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            Color[] pixels = new Color[size * size];
            
            float center = size / 2f;
            float radius = size / 2f;
            
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dist = Vector2.Distance(new Vector2(x, y), new Vector2(center, center));
                    pixels[y * size + x] = dist <= radius ? Color.white : Color.clear;
                }
            }
            
            tex.SetPixels(pixels);
            tex.Apply();
            
            return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
        }

        /// <summary>
        /// The UI objects hang under game canvases, not under this plugin, so they are destroyed
        /// explicitly here.
        /// </summary>
        private void OnDestroy()
        {
            if (_playerPanel != null)
                Destroy(_playerPanel);
            if (_hudPanel != null)
                Destroy(_hudPanel);
        }
    }
}
