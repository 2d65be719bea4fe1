// Stand-in for Unity written for this game: audio clips, sources and the listener volume. Nothing is heard;
// a source's playing state and position follow the clock.
using System;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear }

    public sealed class AudioClip : Object
    {
        AudioClip() { }
        public int samples { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, frequency = frequency };
    }

    public class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
    }

    // Playback runs on unscaled time, as Unity's audio keeps playing when timeScale is 0. The position is
    // _offset at _start plus elapsed time times pitch; changing pitch or seeking re-bases it.
    public class AudioSource : Behaviour
    {
        AudioClip _clip;
        bool _playing, _loop;
        float _start, _offset, _volume = 1f, _pitch = 1f;

        public bool playOnAwake = true;
        public float spatialBlend, minDistance = 1f, maxDistance = 500f;
        public AudioRolloffMode rolloffMode = AudioRolloffMode.Logarithmic;
        public int playCount;   // stub-only: successful Play calls

        float Pos => _playing ? _offset + (Time.unscaledTime - _start) * _pitch : _offset;
        float Length => _clip != null ? _clip.length : 0f;
        void Rebase(float pos) { _offset = pos; _start = Time.unscaledTime; }

        // A different clip stops the source, as in Unity.
        public AudioClip clip { get => _clip; set { if (!ReferenceEquals(value, _clip)) Stop(); _clip = value; } }
        public bool loop { set { if (_loop && !value) Rebase(time); _loop = value; } }
        public float volume { get => _volume; set => _volume = Math.Clamp(value, 0f, 1f); }
        public float pitch { get => _pitch; set { Rebase(Pos); _pitch = value; } }

        public float time
        {
            get
            {
                float p = Pos, l = Length;
                if (l <= 0f) return 0f;
                return _loop ? p % l : p < l ? p : 0f;
            }
            set => Rebase(value);
        }

        public bool isPlaying => _playing && _clip != null && isActiveAndEnabled && (_loop || Pos < Length);

        // Restarts from 0 if already started; a stopped source starts where time was set.
        public void Play()
        {
            if (_clip == null || !isActiveAndEnabled) return;
            Rebase(_playing ? 0f : _offset);
            _playing = true;
            playCount++;
        }

        public void Stop() { _playing = false; _offset = 0f; }
    }
}
