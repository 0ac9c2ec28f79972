/*
 * Tests that ScaleBrain spells each major scale with the sharps or flats its key uses, and matches
 * notes by pitch whatever their spelling. It also tests converting a note and octave to a
 * frequency, and building diatonic triads with their chord labels.
 */
using System.Collections.Generic;
using Xunit;

namespace GuitarTrainerGUI.Tests
{
    public class ScaleBrainTests
    {
        [Fact]
        public void KeysAreSpelledAsTheKeyWantsAndComparedByPitch()
        {
            var f = ScaleBrain.GetMajorScale("F");
            Assert.Equal(new List<string> { "F", "G", "A", "Bb", "C", "D", "E" }, f);
            Assert.Equal(new List<string> { "D", "E", "F#", "G", "A", "B", "C#" }, ScaleBrain.GetMajorScale("D"));

            Assert.Equal("A#", ScaleBrain.ToSharp("Bb"));
            // A# is found at index 3 even though the scale stores Bb, so lookup goes by pitch.
            Assert.Equal(3, ScaleBrain.ScaleIndexOf(f, "A#"));
            Assert.Equal("Bb", ScaleBrain.GetDisplayName("A#", f));
            // B is not in F major, whose fourth degree is Bb.
            Assert.False(ScaleBrain.ScaleContains(f, "B"));
            Assert.Equal(440.0, ScaleBrain.NoteToFrequency("A", 4), 6);
            // Bb2 is one semitone above A2 at 110 Hz: 110·2^(1/12) ≈ 116.54.
            Assert.Equal(116.54, ScaleBrain.NoteToFrequency("Bb", 2), 2);
        }

        [Fact]
        public void DiatonicTriadsAndTheirLabels()
        {
            var c = ScaleBrain.GetMajorScale("C");
            // The triad stacks every other scale degree from the root: D, F, A.
            Assert.Equal(("D", "F", "A"), ScaleBrain.GetTriadRootPosition("D", c));
            Assert.Equal("Dm", ScaleBrain.GetChordLabel("D", c));
            Assert.Equal(("B", "D", "F"), ScaleBrain.GetTriadRootPosition("B", c));
            // B-D-F has a minor third and a diminished fifth, hence the dim label.
            Assert.Equal("Bdim", ScaleBrain.GetChordLabel("B", c));
            Assert.Equal("G", ScaleBrain.GetChordLabel("G", c));

            // Degrees wrap past the seventh, spelled as in the key
            var f = ScaleBrain.GetMajorScale("F");
            // The third comes out as Bb rather than A#, so triad notes take the key's spelling.
            Assert.Equal(("G", "Bb", "D"), ScaleBrain.GetTriadRootPosition("G", f));
        }
    }
}
