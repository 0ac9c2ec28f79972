/*
 * Spells major scales with one letter for each degree and maps spellings to pitch classes, so
 * enharmonic names such as Db and C# compare equal. It also computes equal-temperament frequencies
 * and builds and labels the diatonic triad on a scale degree. Lookups compare by pitch class
 * through Semitone and PitchClass.
 */
using System;
using System.Collections.Generic;

namespace GuitarTrainerGUI
{
    // Music theory of the major keys: spelling, pitch classes, frequencies and diatonic triads
    public static class ScaleBrain
    {
        private const string Letters = "CDEFGAB";
        private static readonly int[] LetterSemitones = { 0, 2, 4, 5, 7, 9, 11 };
        private static readonly int[] MajorSteps = { 0, 2, 4, 5, 7, 9, 11 };

        private static readonly string[] ChromaticNotes = {
            "C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B"
        };

        // Semitones above C of the letter's octave; B# and Cb cross the octave on purpose
        private static int Semitone(string name)
        {
            int semitone = LetterSemitones[Letters.IndexOf(name[0])];
            foreach (char c in name.Substring(1))
                semitone += c == '#' ? 1 : c == 'b' ? -1 : 0;
            return semitone;
        }

        /// <summary>
        /// The double modulo keeps negative semitones in 0..11; for example, Cb is -1, which
        /// becomes 11.
        /// </summary>
        private static int PitchClass(string name) => (Semitone(name) % 12 + 12) % 12;

        // Seven consecutive letters from the key's, each raised or lowered to the major step
        public static List<string> GetMajorScale(string key)
        {
            int root = Semitone(key);
            int letter = Letters.IndexOf(key[0]);
            var scale = new List<string>();
            for (int i = 0; i < 7; i++)
            {
                int l = (letter + i) % 7;
                // The +18 and -6 fold the letter's offset into -6..5, giving the count of sharps
                // or flats. In D, degree 3 is F: 2 + 4 - 5 = 1, which gives F#. In F, degree 4 is
                // B: 5 + 5 - 11 = -1, which gives Bb.
                int shift = ((root + MajorSteps[i] - LetterSemitones[l]) % 12 + 18) % 12 - 6;
                scale.Add(Letters[l] + new string(shift > 0 ? '#' : 'b', Math.Abs(shift)));
            }
            return scale;
        }

        public static string ToSharp(string name) => ChromaticNotes[PitchClass(name)];

        /// <summary>
        /// Returns -1 when no scale note shares the name's pitch class.
        /// </summary>
        public static int ScaleIndexOf(List<string> scale, string name)
            => scale.FindIndex(n => PitchClass(n) == PitchClass(name));

        public static bool ScaleContains(List<string> scale, string name) => ScaleIndexOf(scale, name) >= 0;

        // Equal temperament, A4 = 440 Hz
        public static double NoteToFrequency(string name, int octave)
        {
            // MIDI numbering puts C4 at 60 and A4 at 69, so A4 gives exactly 440 Hz.
            int midi = (octave + 1) * 12 + Semitone(name);
            return 440.0 * Math.Pow(2.0, (midi - 69) / 12.0);
        }

        // The diatonic triad stacked in thirds on the note's scale degree
        public static (string root, string third, string fifth) GetTriadRootPosition(string note, List<string> scale)
        {
            int degree = ScaleIndexOf(scale, note);
            // The note must be in the scale; a degree of -1 makes the list indexer throw. The % 7
            // wraps upper degrees back to the start, so in C, B gives B, D, F.
            return (scale[degree], scale[(degree + 2) % 7], scale[(degree + 4) % 7]);
        }

        public static string GetChordLabel(string note, List<string> scale)
        {
            var (root, third, fifth) = GetTriadRootPosition(note, scale);
            // In C, D gives D, F and A, with a third of 3 and a fifth of 7, so the label is "Dm".
            // B gives a fifth of 6, so the label is "Bdim".
            int thirdSize = (PitchClass(third) - PitchClass(root) + 12) % 12;
            int fifthSize = (PitchClass(fifth) - PitchClass(root) + 12) % 12;
            if (fifthSize == 6) return root + "dim";
            return thirdSize == 3 ? root + "m" : root;
        }

        public static string GetDisplayName(string name, List<string> scale)
        {
            int index = ScaleIndexOf(scale, name);
            // Returns the scale's own spelling when the pitch class is in the scale; otherwise it
            // returns the name unchanged.
            return index >= 0 ? scale[index] : name;
        }
    }
}
