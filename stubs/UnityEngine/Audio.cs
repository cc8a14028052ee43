// Stand-in for Unity's audio (UnityEngine.AudioModule). Nothing is heard: a clip keeps its
// samples, and every play of a source (and a change of level while it plays) is written to the
// console with the clip's name and level, or that the source is muted, so what the cockpit would
// hear can be read.
using System;

namespace UnityEngine
{
    public class AudioClip : Object
    {
        private float[] data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length { get { return frequency > 0 ? (float)samples / frequency : 0f; } }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency,
                data = new float[lengthSamples * channels] };
        }

        public bool SetData(float[] source, int offsetSamples)
        {
            int n = Math.Min(source.Length, data.Length - offsetSamples * channels);
            if (n <= 0) return false;
            Array.Copy(source, 0, data, offsetSamples * channels, n);
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        private float level = 1f;
        public bool mute;
        public bool loop;
        public bool playOnAwake = true;
        public float spatialBlend;
        public float dopplerLevel = 1f;
        public bool bypassListenerEffects;
        private bool playing;
        private float endTime;

        /// <summary>A change while the source plays is reported too, as it changes what is heard.</summary>
        public float volume
        {
            get { return level; }
            set
            {
                bool changed = Math.Abs(value - level) > 0.005f;
                level = value;
                if (changed && isPlaying) Report(clip, level, "level");
            }
        }

        public bool isPlaying
        {
            get { return playing && (loop || clip == null || Time.time < endTime); }
        }

        public void Play()
        {
            playing = true;
            endTime = Time.time + (clip != null ? clip.length : 0f);
            Report(clip, volume, loop ? "loop" : "play");
        }

        public void Stop() { playing = false; }

        public void PlayOneShot(AudioClip oneShot, float volumeScale = 1f)
        {
            Report(oneShot, volume * volumeScale, "play");
        }

        private void Report(AudioClip c, float level, string how)
        {
            string clipName = c != null ? c.name : "(no clip)";
            Console.WriteLine(mute ? "AUDIO " + how + " " + clipName + " muted"
                : "AUDIO " + how + " " + clipName + " " + level.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
        }
    }
}
