/*
 * Plays background music that follows the run phase, and one-shot UI sounds, from a single object
 * that persists across scene loads. Music and UI sounds use separate 2D audio sources; if none are
 * assigned in the Inspector, the sources are created at startup. Awake subscribes to
 * GameRunContext.PhaseChanged and immediately starts the clip for the current phase. If no run
 * context exists yet, nothing is subscribed, and SyncToRunContext must be called later to bind.
 */
using Brarinix;
using UnityEngine;

namespace Brarinix.Audio
{
    public class AudioManager : MonoBehaviour
    {
        /// <summary>
        /// Set by the first instance to run Awake; any later instance destroys itself instead of
        /// replacing it.
        /// </summary>
        public static AudioManager I { get; private set; }

        [Header("Music Clips By Phase")]
        [SerializeField] private AudioClip bootMusic;
        [SerializeField] private AudioClip phase1Music;
        [SerializeField] private AudioClip phase2Music;

        [Header("Sources")]
        [SerializeField] private AudioSource musicSource;
        [SerializeField] private AudioSource uiSfxSource;

        private GameRunContext _ctx;

        private void Awake()
        {
            if (I != null)
            {
                // Returning here keeps the duplicate from creating sources or subscribing to phase
                // changes.
                Destroy(gameObject);
                return;
            }

            I = this;
            DontDestroyOnLoad(gameObject);

            // Each fallback source is created only when that slot is empty, so an assigned source
            // keeps its Inspector settings.
            if (musicSource == null)
            {
                musicSource = gameObject.AddComponent<AudioSource>();
                musicSource.loop = true;
                musicSource.spatialBlend = 0f; // 2D
            }

            if (uiSfxSource == null)
            {
                uiSfxSource = gameObject.AddComponent<AudioSource>();
                uiSfxSource.loop = false;
                uiSfxSource.spatialBlend = 0f; // 2D
            }
            BindToRunContext();
        }

        private void OnDestroy()
        {
            // Removing this instance's handler does not detach a surviving instance, because each
            // subscription is tied to the object it was made from.
            UnbindFromRunContext();
        }

        private void BindToRunContext()
        {
             // With no run context there is nothing to follow; the method returns without
             // subscribing, and a later SyncToRunContext call retries.
             if (GameRunContext.Instance == null) return;

            // avoid double-subscribing if RunContext survives across scenes
            GameRunContext.Instance.PhaseChanged -= OnPhaseChanged;
            // Removing a handler that was never added has no effect, so this pair always leaves
            // exactly one subscription.
            GameRunContext.Instance.PhaseChanged += OnPhaseChanged;

            // immediately sync music to current phase
            OnPhaseChanged(GameRunContext.Instance.Phase);
        }

        private void UnbindFromRunContext()
        {
            if (GameRunContext.Instance == null) return;
            GameRunContext.Instance.PhaseChanged -= OnPhaseChanged;
        }

        // Call this right after you finish BootSelect and set Phase to Phase1
        public void SyncToRunContext()
        {
            BindToRunContext();
        }

        private void OnPhaseChanged(RunPhase phase)
        {
            // Phases without an entry here map to null and leave the current music untouched.
            var clip = phase switch
            {
                RunPhase.Boot => bootMusic,
                RunPhase.Phase1 => phase1Music,
                RunPhase.Phase2 => phase2Music,
                _ => null
            };
            Debug.Log($"Clip: {clip}");
            // Skipping the clip already loaded keeps a repeated phase from restarting its track,
            // for example when SyncToRunContext runs twice during Phase1.
            if (clip != null && musicSource.clip != clip)
            {
                PlayMusic(clip);
            }
        }

        /// <summary>
        /// Assigning the clip and calling Play starts it from the beginning; volume defaults to 0.3
        /// unless the caller passes one.
        /// </summary>
        public void PlayMusic(AudioClip clip, float volume = 0.3f)
        {
            if (clip == null) return;
            musicSource.clip = clip;
            musicSource.volume = volume;
            musicSource.Play();
        }

        public void StopMusic()
        {
            musicSource.Stop();
            // Clearing the clip means the next phase sync sees a mismatch and restarts music even
            // if the phase is unchanged.
            musicSource.clip = null;
        }

        public void PlayUiSfx(AudioClip clip, float volume = 1f)
        {
            if (clip == null) return;
            // PlayOneShot layers each sound on the source, so rapid UI clicks overlap instead of
            // cutting each other off.
            uiSfxSource.PlayOneShot(clip, volume);
        }
    }
}
