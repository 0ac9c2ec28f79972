using System;
using System.Collections.Generic;

namespace GuitarTrainerGUI
{
    // Called the instant a new note challenge begins
    public class TrialStartedEventArgs : EventArgs
    {
        public int TrialNumber { get; set; }
        public int TotalTrials { get; set; }
        public GuitarNote Target { get; set; }
        public string ScaleDegreeLabel { get; set; }
        public string IntervalLabel { get; set; }
        public string DisplayNoteName { get; set; } // e.g. "E in octave 5" — no letter name
    }

    // Called every time a valid pitch is detected
    public class PitchDetectedEventArgs : EventArgs
    {
        public string NoteName { get; set; }
        public double Frequency { get; set; }
        public double Confidence { get; set; }
        public int Register { get; set; } // Scientific octave register (e.g. 4 for A4 = 440 Hz)
        public bool IsMatch { get; set; }
    }

    // Called when the failsafe timer runs out
    public class HintEventArgs : EventArgs
    {
        public int HintLevel { get; set; }
        public string HintText { get; set; }
    }

    // Called after the note is safely locked in and the master log is written.
    // Carries the analytics attempt plus the audio captured for analysis.
    // The caller (ViewModel) passes these to the Analyzer and QaLogger.
    public class TrialCompletedEventArgs : EventArgs
    {
        public NoteAttempt Attempt { get; set; }
        public float[] TrialAudio { get; set; }
    }

    // Called at the end of a full session
    public class SessionCompletedEventArgs : EventArgs
    {
        public List<NoteAttempt> SessionLog { get; set; }
        public string Key { get; set; }
        public string Difficulty { get; set; }

        // Zone bounds — used by the ViewModel to build a fretboard matching the trainer's range
        public int StartFret { get; set; }
        /// <summary>
        /// If passed to GenerateFretboard, this is treated as inclusive, because it loops from 0 to
        /// maxFret.
        /// </summary>
        public int MaxFret { get; set; }
        public int SemitoneRange { get; set; }

        public List<string> Scale { get; set; }


    }

    // Called when a note in the triad chord is played (Root → Third → Fifth)
    public class TriadNotePlayedEventArgs : EventArgs
    {
        public string NoteName { get; set; }
        /// <summary>
        /// -1 is the clear signal sent after a prebuilt triad, with NoteName empty and DurationMs
        /// 0.
        /// </summary>
        public int NoteIndex { get; set; }  // 0=Root, 1=Third, 2=Fifth
        public int TotalNotes { get; set; }
        /// <summary>
        /// On the prebuilt path this is the whole highlight window (600 ms for a 1350 ms triad),
        /// not a single note's length.
        /// </summary>
        public int DurationMs { get; set; }
        /// <summary>
        /// Set only by PlayPrebuiltTriad; the per-note events leave it null, so handlers must
        /// accept null.
        /// </summary>
        public string ChordLabel { get; set; }
    }

    // Called when the intro phase begins showing the first note
    public class IntroNoteEventArgs : EventArgs
    {
        public GuitarNote Target { get; set; }
        public string DisplayNoteName { get; set; }
        public string ScaleDegreeLabel { get; set; }
    }

    // Called after a note trial is matched correctly — carries data for encouragement display
    public class NoteMatchedEventArgs : EventArgs
    {
        public string DisplayNoteName { get; set; }   // e.g. "E in octave 5"
        public string IntervalLabel { get; set; }     // e.g. "up a minor 6th"
        /// <summary>
        /// Empty when there is no interval to describe, with IntervalLabel and IntervalName read
        /// alongside it.
        /// </summary>
        public string IntervalDirection { get; set; } // "up", "down", or ""
        public string IntervalName { get; set; }      // e.g. "minor 6th"
        public string FromNoteName { get; set; }      // previous note in the sequence
    }
}
