using UnityEngine;
using DG.Tweening;
using System.Collections.Generic;

namespace Jam.Audio
{
    /// Звуки комнаты: ветер, треск свечей, гул тени, сердцебиение и карты.
    public class GameAudio : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Awake to whichever instance woke last.
        /// </summary>
        public static GameAudio I { get; private set; }

        [Header("Loops")]
        public AudioClip roomWind, candleCrackle, shadowDrone, heartbeat;
        [Header("Cards (Kenney, CC0)")]
        public AudioClip[] cardSlide, cardPlace, cardShove, cardFan;
        public AudioClip cardShuffle, packTakeOut;
        [Header("One-shots")]
        public AudioClip[] gust;
        public AudioClip extinguish, emberTick, impact, shadowExhale, stingWin, stingLose;

        [Header("Scene")]
        public CandleFlicker[] candles;     // треск — у каждой живой свечи
        public Transform shadow;            // источник шума тени

        AudioSource _room, _drone, _heart, _ui;
        AudioSource[] _crackles;
        AudioSource[] _pool;                // короткие эффекты — циклический пул
        int _poolIdx;
        float _danger;                      // 0..1: насколько близок провал
        /// <summary>
        /// Moves toward _danger by at most 0.5 per second, so a full swing from 0 to 1 takes two
        /// seconds.
        /// </summary>
        float _dangerSmoothed;

        void Awake()
        {
            I = this;
            // master is read only here, so changing it later in this class does not change the
            // listener volume.
            AudioListener.volume = master;   // один рычаг на всю игру; громкость каждого звука — отдельно

            _room = MakeLoop("Room", roomWind, transform, roomVolume);
            // Starts silent; Update raises it once smoothed danger passes 0.35.
            _heart = MakeLoop("Heartbeat", heartbeat, transform, 0f);
            _ui = gameObject.AddComponent<AudioSource>();
            _ui.playOnAwake = false;
            _ui.spatialBlend = 0f;
            // Parented to the shadow and partly spatial, so the drone follows it; with no shadow,
            // _drone stays null and Sting skips its tweens.
            if (shadow != null) _drone = MakeLoop("Drone", shadowDrone, shadow, droneVolume, 0.6f);

            // With no candles array the length is zero and no crackle sources are made.
            _crackles = new AudioSource[candles?.Length ?? 0];
            for (int i = 0; i < _crackles.Length; i++)
            {
                var a = MakeLoop("Crackle", candleCrackle, candles[i].transform, crackleVolume,
                    0.85f);
                // A random start offset keeps the candles' crackles out of phase with each other.
                a.time = Random.Range(0f, candleCrackle != null ? candleCrackle.length : 0f);
                a.minDistance = 0.25f; a.maxDistance = 4f;
                _crackles[i] = a;
            }

            // The pool has a fixed size; when every source is busy, Next takes one over instead of
            // adding more.
            _pool = new AudioSource[28];
            for (int i = 0; i < _pool.Length; i++)
            {
                var go = new GameObject("Sfx" + i);
                go.transform.SetParent(transform, false);
                var s = go.AddComponent<AudioSource>();
                s.playOnAwake = false;
                s.minDistance = 0.4f; s.maxDistance = 6f;
                s.rolloffMode = AudioRolloffMode.Logarithmic;
                _pool[i] = s;
            }
        }

        /// <summary>
        /// Creates a child object with a looping, linear-rolloff source and starts it only if a
        /// clip is given, so a missing clip still yields a usable silent source.
        /// </summary>
        AudioSource MakeLoop(string n, AudioClip clip, Transform parent, float vol, float spatial = 0f)
        {
            var go = new GameObject(n + "Loop");
            go.transform.SetParent(parent, false);
            var s = go.AddComponent<AudioSource>();
            s.clip = clip;
            s.loop = true;
            s.volume = vol;
            s.spatialBlend = spatial;
            s.rolloffMode = AudioRolloffMode.Linear;
            s.minDistance = 0.5f; s.maxDistance = 6f;
            s.playOnAwake = false;
            if (clip != null) s.Play();
            return s;
        }

        void Update()
        {
            // треск каждой свечи следует за её фактическим горением — как и свет
            for (int i = 0; i < _crackles.Length; i++)
            {
                var c = candles[i];
                if (c == null) continue;
                // With lit 1 and no duck, strength 0 gives 0.55 × 0.35 = 0.1925 and strength 1
                // gives 0.55; pitch ranges from 0.92 to 1.04.
                _crackles[i].volume = crackleVolume * c.lit * Mathf.Lerp(0.35f, 1f, c.strength) * _ambientDuck;
                _crackles[i].pitch = 0.92f + 0.12f * c.strength;
            }

            if (_room != null) _room.volume = roomVolume * _ambientDuck;

            // сердцебиение прорезается только при большой опасности
            _dangerSmoothed = Mathf.MoveTowards(_dangerSmoothed, _danger, Time.deltaTime * 0.5f);
            // Maps 0.35..1 onto 0..1: a smoothed value of 0.675 gives hb 0.5, so volume 0.275 and
            // pitch 1.125; at 1 the volume is 0.55 and the pitch 1.35.
            float hb = Mathf.Clamp01((_dangerSmoothed - 0.35f) / 0.65f);
            _heart.volume = hb * 0.55f * _ambientDuck;
            _heart.pitch = 0.9f + hb * 0.45f;
            // Playback starts only once audible and is never stopped here; it is only faded to
            // zero.
            if (_heart.volume > 0.001f && !_heart.isPlaying && heartbeat != null) _heart.Play();
        }

        /// <summary>
        /// Scans from _poolIdx and returns the first idle source, moving the cursor past it. If all
        /// sources are busy, it returns the one with the least real time left, (length − time) /
        /// pitch; for example, a 2 s clip at 1.5 s with pitch 0.5 has 1 s left.
        /// </summary>
        AudioSource Next()
        {
            AudioSource best = null;
            float oldest = float.MaxValue;
            for (int i = 0; i < _pool.Length; i++)
            {
                var s = _pool[(_poolIdx + i) % _pool.Length];
                if (!s.isPlaying) { _poolIdx = (_poolIdx + i + 1) % _pool.Length; return s; }
                // все заняты — забираем самый «дотлевший», а не случайный
                float rem = s.clip != null ? (s.clip.length - s.time) / Mathf.Max(0.01f, s.pitch) : 0f;
                if (rem < oldest) { oldest = rem; best = s; }
            }
            return best;
        }

        /// <summary>
        /// Returns true to drop the call when the same key played less than minGap ago. Dropped
        /// calls do not update the stamp, and unscaled time keeps the gap independent of time
        /// scale.
        /// </summary>
        bool Throttle(string key, float minGap)
        {
            float now = Time.unscaledTime;
            if (_lastPlay.TryGetValue(key, out var t) && now - t < minGap) return true;
            _lastPlay[key] = now;
            return false;
        }

        /// <param name="pos">null — звук со стороны (2D, UI-панель и т. п.)</param>
        void Play(AudioClip clip, Vector3? pos, float vol, float pitch = 1f, float spatial = 0.7f)
        {
            if (clip == null) return;
            var s = Next();
            // Needed because Next may hand back a source that is still playing.
            s.Stop();
            s.clip = clip;
            s.volume = vol;
            s.pitch = pitch;
            // A null position makes the sound fully 2D, and the spatial argument is ignored.
            if (pos != null) { s.transform.position = pos.Value; s.spatialBlend = spatial; }
            else s.spatialBlend = 0f;
            s.Play();
        }

        /// <summary>
        /// Returns null for a null or empty array, and Play then does nothing.
        /// </summary>
        static AudioClip Pick(AudioClip[] arr)
            => arr != null && arr.Length > 0 ? arr[Random.Range(0, arr.Length)] : null;

        // ---- API ----
        public void CardDeal(Vector3 pos) { if (!Throttle("deal", 0.06f)) Play(Pick(cardSlide), pos, 0.32f, Random.Range(0.95f, 1.12f), 0.5f); }
        public void CardPlace(Vector3 pos) { if (!Throttle("place", 0.05f)) Play(Pick(cardPlace), pos, 0.5f, Random.Range(0.92f, 1.05f), 0.5f); }
        public void CardPick() { if (!Throttle("pick", 0.05f)) Play(Pick(cardShove), null, 0.22f, Random.Range(1.05f, 1.2f)); }
        /// <summary>
        /// Unlike the other card sounds, this one is not throttled.
        /// </summary>
        public void CardFan() { Play(Pick(cardFan), null, 0.35f, Random.Range(0.95f, 1.05f)); }
        public void Shuffle()
        {
            // Both clips start at once, each on its own pool source.
            Play(packTakeOut, null, 0.5f);
            Play(cardShuffle, null, 0.5f);
        }
        /// <summary>
        /// Pitch rises 0.09 per index, so index 3 plays at 1.27.
        /// </summary>
        public void Tick(int index, Vector3 pos) => Play(emberTick, pos, 0.5f, 1f + index * 0.09f, 0.4f);

        public void Gust(Vector3 pos, bool big)
        {
            Play(Pick(gust), pos, big ? 0.9f : 0.65f, Random.Range(0.9f, 1.08f), 0.6f);
            if (big) Play(impact, null, 0.55f, 1f, 0.7f);
        }
        public void PlayerHit(bool big)
        {
            Play(impact, null, big ? 0.85f : 0.5f, big ? 0.85f : 1.05f, 0.7f);
            if (shadow != null) Play(shadowExhale, shadow.position + Vector3.up * 0.4f, 0.5f, Random.Range(0.85f, 1f), 0.8f);
        }
        public void Extinguish(Vector3 pos) => Play(extinguish, pos, 0.9f, 1f, 0.6f);

        public void Sting(bool win)
        {
            // A win ducks the ambient sound to 0.6 over 1.5 s and a loss to 0.15 over 4 s; nothing
            // in this class raises it back to 1.
            DuckAmbient(win ? 0.6f : 0.15f, win ? 1.5f : 4f);
            Play(win ? stingWin : stingLose, null, win ? 0.35f : 0.6f);
            if (!win && _drone != null) DOTween.To(() => _drone.volume, v => _drone.volume = v, 0.9f, 3f);
            if (win && _drone != null) DOTween.To(() => _drone.volume, v => _drone.volume = v, 0f, 2.5f);
        }

        public void SetDanger(float danger01) => _danger = Mathf.Clamp01(danger01);

        void DuckAmbient(float to, float duration)
        {
            // The duck factor scales the crackle, room and heartbeat volumes in Update, but not
            // the drone.
            DOTween.To(() => _ambientDuck, v => _ambientDuck = v, to, duration).SetEase(Ease.InOutSine);
        }

        // ---- Mix (tuned in the inspector) ----
        [Header("Mix")]
        [Range(0f, 1f)] public float master = 1f;
        public float roomVolume = 0.32f, crackleVolume = 0.55f, droneVolume = 0.45f;
        float _ambientDuck = 1f;
        /// <summary>
        /// Last accepted play time for each Throttle key, in unscaled seconds.
        /// </summary>
        readonly Dictionary<string, float> _lastPlay = new Dictionary<string, float>();
    }
}
