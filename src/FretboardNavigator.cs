using System;
using System.Collections.Generic;

namespace GuitarTrainerGUI
{
    // Builds the playable notes of the fretboard from the open-string frequencies
    public static class FretboardNavigator
    {
        private static readonly double[] OpenStringFrequencies = {
            329.63, // String 1
            246.94, // String 2
            196.00, // String 3
            146.83, // String 4
            110.00, // String 5
            82.41   // String 6
        };

        private static readonly string[] ChromaticNotes = {
            "C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B"
        };

        // Complex fingerpicking asymmetries: Frets 13-15 are hard on Strings 5/6
        public static int GetMaxStringForFret(int fret)
        {
            // String 1 is the highest (329.63 Hz) and string 6 the lowest, so a smaller return
            // value drops the low strings first. Fret 14 returns 5, which leaves string 6 out.
            if (fret <= 12) return 6;
            if (fret >= 13 && fret <= 15) return 5;
            if (fret >= 16 && fret <= 17) return 4;
            if (fret >= 18 && fret <= 19) return 3;
            return 2; // Frets 20-24
        }

        public static List<GuitarNote> GenerateFretboard(int maxFret)
        {
            var fretboard = new List<GuitarNote>();

            for (int s = 0; s < 6; s++)
            {
                // maxFret is inclusive and fret 0 is the open string. A negative maxFret gives an
                // empty list.
                for (int f = 0; f <= maxFret; f++)
                {
                    int maxStr = GetMaxStringForFret(f);

                    // Apply the Tablature Clamp: Only generate notes strictly playable under the finger rules
                    if (s + 1 <= maxStr)
                    {
                        // Equal temperament, one semitone per fret: string 5 (110 Hz) at fret 12
                        // gives 220 Hz.
                        double hz = OpenStringFrequencies[s] * Math.Pow(2.0, f / 12.0);
                        // Nearest MIDI number with A4 = 440 Hz = 69. For example, 110 Hz gives 45,
                        // and 45 % 12 = 9 picks "A".
                        int midi = (int)Math.Round(12 * Math.Log(hz / 440.0, 2.0) + 69);
                        string likelyLetter = ChromaticNotes[midi % 12];

                        fretboard.Add(new GuitarNote(likelyLetter, hz, likelyLetter, s + 1, f));
                    }
                }
            }

            return fretboard;
        }
    }
}
