using System;

namespace GuitarTrainerGUI
{
    // Data structure for a single note on the 6-string, 24-fret array
    public class GuitarNote
    {
        public string Name { get; set; }
        public double TargetHz { get; set; }
        public string SimpleName { get; set; }

        // The 2D Matrix Coordinates
        public int StringNumber { get; set; } // 1 through 6
        public int FretNumber { get; set; }   // 0 through 24

        public int Register { get; set; } // Scientific octave (e.g. 4 for A4, 3 for G3)

        public GuitarNote(string name, double hz, string simple, int s, int f)
        {
            Name = name;
            TargetHz = hz;
            SimpleName = simple;
            StringNumber = s;
            FretNumber = f;
            // Uses the same nearest-semitone rounding as the fretboard. 440 Hz gives MIDI 69 and
            // register 4; the open low string at 82.41 Hz gives 40 and register 2.
            int midi = (int)Math.Round(12 * Math.Log(hz / 440.0, 2.0) + 69);
            Register = (midi / 12) - 1;
        }
    }


}
