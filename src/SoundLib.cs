/*
 * Synthesises short mono sound effects at 44.1 kHz as float sample arrays and turns them into
 * Unity AudioClips. Generators build raw arrays from oscillators, decaying sines and filtered
 * noise, and Concat, Mix and Repeat join or overlay them. Make can pass the result through the
 * Speaker filter, which rewrites the array in place, before copying it into a clip. Noise and
 * ServoLoop draw from one seeded random generator, so the order of calls decides which noise each
 * one gets.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BDArmoryCommandRPM
{
    public static class SoundLib
    {
        public enum Wave
        {
            Sine,
            Soft,   // fundamental + soft harmonics
            Square
        }

        /// <summary>
        /// Used both to turn seconds into sample counts and as the clip frequency in Make, so
        /// durations stay in seconds.
        /// </summary>
        public const int Rate = 44100;
        /// <summary>
        /// The fixed seed gives the same noise on every run, as long as the calls come in the same
        /// order.
        /// </summary>
        private static readonly System.Random rng = new System.Random(1234);

        // ----- primitive generators (all return mono float arrays) -----

        private static float Osc(Wave w, double phase)
        {
            // Soft adds the third and fifth harmonics at 1/4 and 1/10 of the fundamental and
            // scales by 0.75, keeping the peak close to 1. Square takes ±0.6 from the sign of the
            // sine.
            double s = Math.Sin(phase);
            switch (w)
            {
                case Wave.Soft:
                    return (float)(s + Math.Sin(3 * phase) / 4d + Math.Sin(5 * phase) / 10d) * 0.75f;
                case Wave.Square:
                    return s >= 0 ? 0.6f : -0.6f;
                default:
                    return (float)s;
            }
        }

        public static float[] Tone(float freq, float dur, float vol = 0.6f, Wave w = Wave.Soft, float attack = 0.004f, float release = 0.02f)
        {
            return Sweep(freq, freq, dur, vol, w, attack, release);
        }

        public static float[] Sweep(float f0, float f1, float dur, float vol = 0.6f, Wave w = Wave.Soft, float attack = 0.004f, float release = 0.02f)
        {
            // Always at least one sample, even for zero duration; 0.1 s gives 4410 samples.
            int n = Mathf.Max(1, (int)(dur * Rate));
            var d = new float[n];
            double phase = 0;
            for (int i = 0; i < n; i++)
            {
                // t runs from 0 to just under 1, so the last sample's frequency approaches f1
                // without quite reaching it.
                float t = i / (float)n;
                float f = Mathf.Lerp(f0, f1, t);
                phase += 2 * Math.PI * f / Rate;   // continuous phase across the sweep
                d[i] = Osc(w, phase) * vol * Envelope(i, n, attack, release);
            }
            return d;
        }

        public static float[] Chime(float freq, float dur, float vol = 0.6f)
        {
            // Sine + ringing overtone with a fast decay.
            int n = (int)(dur * Rate);
            var d = new float[n];
            for (int i = 0; i < n; i++)
            {
                double t = i / (double)Rate;
                double env = Math.Exp(-t * 5.0) * Math.Min(1.0, t / 0.003);
                // The overtone at 2.01 times the frequency is slightly off an exact octave. The
                // sum can reach 1.3, so it is scaled by 0.8.
                d[i] = (float)((Math.Sin(2 * Math.PI * freq * t) + 0.3 * Math.Sin(2 * Math.PI * freq * 2.01 * t)) * env) * vol * 0.8f;
            }
            return d;
        }

        public static float[] Warble(float fa, float fb, float step, float dur, float vol = 0.6f, Wave w = Wave.Soft)
        {
            var list = new List<float[]>();
            bool high = true;
            // Alternates fa and fb in whole steps until the running time reaches dur, so dur 0.25
            // with step 0.1 gives three segments, 0.3 s. Step must be positive for the loop to
            // end.
            for (float t = 0; t < dur; t += step)
            {
                list.Add(Tone(high ? fa : fb, step, vol, w, 0.002f, 0.004f));
                high = !high;
            }
            return Concat(list.ToArray());
        }

        public static float[] Noise(float dur, float vol, float smooth)
        {
            // Low-passed noise for a "static" or "datalink" flavour.
            int n = (int)(dur * Rate);
            var d = new float[n];
            float acc = 0;
            for (int i = 0; i < n; i++)
            {
                float white = (float)(rng.NextDouble() * 2 - 1);
                // A one-pole low pass: smooth 1 passes white noise unchanged, and smaller values
                // give darker, slower noise.
                acc += (white - acc) * smooth;
                d[i] = acc * vol * Envelope(i, n, 0.001f, 0.004f);
            }
            return d;
        }

        public static float[] Silence(float dur)
        {
            // At least one sample, so the array is never empty.
            return new float[Mathf.Max(1, (int)(dur * Rate))];
        }

        /// <summary>
        /// The result is as long as all parts together, with the parts in argument order.
        /// </summary>
        public static float[] Concat(params float[][] parts)
        {
            int n = 0;
            foreach (var p in parts) n += p.Length;
            var d = new float[n];
            int o = 0;
            foreach (var p in parts)
            {
                Array.Copy(p, 0, d, o, p.Length);
                o += p.Length;
            }
            return d;
        }

        /// <summary>
        /// Sums sample by sample into an array as long as the longest part; shorter parts simply
        /// end early. Nothing clamps the sum, so it can exceed ±1 until Speaker's tanh bounds it.
        /// </summary>
        public static float[] Mix(params float[][] parts)
        {
            int n = 0;
            foreach (var p in parts) n = Math.Max(n, p.Length);
            var d = new float[n];
            foreach (var p in parts)
                for (int i = 0; i < p.Length; i++)
                    d[i] += p[i];
            return d;
        }

        /// <summary>Repeat a part with a gap between repetitions.</summary>
        public static float[] Repeat(float[] part, float gap, int times)
        {
            var list = new List<float[]>();
            for (int i = 0; i < times; i++)
            {
                list.Add(part);
                // Gaps go only between parts, so n repeats give n - 1 gaps; times 0 gives an empty
                // array.
                if (i < times - 1) list.Add(Silence(gap));
            }
            return Concat(list.ToArray());
        }

        private static float Envelope(int i, int n, float attack, float release)
        {
            // Converts attack and release from seconds to samples (0.004 s is 176.4 samples) for
            // linear ramps. Where the ramps overlap in a short sound, the smaller value wins.
            float att = attack * Rate, rel = release * Rate;
            float env = 1;
            if (att > 0 && i < att) env = i / att;
            if (rel > 0 && i > n - rel) env = Mathf.Min(env, (n - i) / rel);
            return Mathf.Clamp01(env);
        }

        /// <summary>
        /// Shape samples for a small speaker: a gentle low pass, a high pass that
        /// removes the sub-bass, and symmetric tanh saturation for fullness.
        /// </summary>
        public static float[] Speaker(float[] d)
        {
            return Speaker(d, 1f, 0.85f);
        }

        /// <param name="drive">Saturation depth; higher means more upper harmonics.</param>
        /// <param name="ceiling">Peak output level.</param>
        public static float[] Speaker(float[] d, float drive, float ceiling)
        {
            // Filter state carries across samples. The input array is overwritten and then
            // returned, so the caller's data changes too.
            float lp = 0, band = 0, prev = 0;
            for (int i = 0; i < d.Length; i++)
            {
                lp += (d[i] - lp) * 0.35f;                 // low pass
                float hp = 0.985f * (prev + lp - band);    // high pass: no sub-bass
                band = lp; prev = hp;
                // tanh keeps the output within ±ceiling; drive 1 applies a gain of 1.3 before
                // saturation.
                d[i] = (float)Math.Tanh(hp * 1.3f * drive) * ceiling;
            }
            return d;
        }

        public static AudioClip Make(string name, float[] data, bool speaker = true, bool alarm = false)
        {
            // Alarms use a heavier drive (2.2) and a higher ceiling (0.97) than the default of 1
            // and 0.85.
            if (speaker) data = alarm ? Speaker(data, 2.2f, 0.97f) : Speaker(data);
            // Creates a mono, non-streamed clip with one sample frame per array element.
            var clip = AudioClip.Create("BDArmoryCommandRPM_" + name, data.Length, 1, Rate, false);
            clip.SetData(data, 0);
            return clip;
        }

        /// <summary>
        /// One second of a continuously looping servo whine: three harmonic tones
        /// over smoothed noise.
        /// </summary>
        public static float[] ServoLoop()
        {
            int len = Rate;               // one clean second, so speed is exact
            float[] noise = new float[len];
            // Takes Rate values from the shared generator, so later Noise calls get a different
            // sequence.
            for (int i = 0; i < len; i++) noise[i] = (float)(rng.NextDouble() * 2 - 1);
            var rough = new float[len];
            float acc = 0;
            // acc carries over from the first pass into the second, so the second pass starts from
            // the value the first ended on. This brings the first and last smoothed samples close
            // together when the second loops.
            for (int pass = 0; pass < 2; pass++)
                for (int i = 0; i < len; i++) { acc += (noise[i] - acc) * 0.08f; rough[i] = acc; }

            var d = new float[len];
            for (int i = 0; i < len; i++)
            {
                double t = i / (double)Rate;
                // 180, 360 and 1440 Hz each complete whole cycles in one second, so the tones join
                // at the loop point.
                d[i] = (float)(Math.Sin(2 * Math.PI * 180 * t) * 0.22
                    + Math.Sin(2 * Math.PI * 360 * t) * 0.12
                    + Math.Sin(2 * Math.PI * 1440 * t) * 0.05) + rough[i] * 0.35f;
            }
            return d;
        }
    }
}
