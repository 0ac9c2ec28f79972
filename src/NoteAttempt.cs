using System;
using static GuitarTrainerGUI.ScaleBrain;

namespace GuitarTrainerGUI
{
    // The "Session Log" data class
    public class NoteAttempt
    {
        public string TargetNote { get; set; }
        public int StringNumber { get; set; }
        public int FretNumber { get; set; }
        public int ScaleDegree { get; set; }        // 1=root, 2=second, ..., 7=leading tone
        public double TotalTimeToMatch { get; set; }
        public int HintLevel { get; set; }

        public string IntervalFromPrevious { get; set; }
        public string ScaleDegreeLabel { get; set; }
        public string IntervalLabel { get; set; }
        public int Register { get; set; } // Octave register (e.g. 4 for A4) — needed for renote playback

        // Sequential trial number for display (1, 2, 3...) - guaranteed unique order
        public int TrialNumber { get; set; }

        public float[] RecordedAudio { get; set; }

        // ---- PERFORMANCE METRICS (from post-session analytics) ----
        public int DetectionCount { get; set; }           // frames above confidence threshold
        public int BelowThresholdCount { get; set; }      // frames below threshold
        public double ConfidenceSum { get; set; }          // sum of all confidences above threshold
        /// <summary>
        /// Starts at 1.0 so the first detection lowers it; with DetectionCount 0 it stays 1.0.
        /// </summary>
        public double MinConfidence { get; set; } = 1.0;   // minimum confidence above threshold ever seen
        public double MaxConfidence { get; set; }          // maximum confidence ever seen
        public double MsToFirstDetection { get; set; }     // ms from trial start to first confident detection
        public double MsToMatch { get; set; }              // ms from trial start to match declaration
        public int SilentCallbackCount { get; set; }       // STREAM_CHUNK_MS gaps with no audio chunk delivered
        public double PeakSignalLevel { get; set; }        // max |sample| seen across all audio chunks
        /// <summary>
        /// Averaged only over frames above threshold, rounded to 4 places, with 0 when there were
        /// none. A sum of 2.7 over 3 detections gives 0.9.
        /// </summary>
        public double AvgConfidence => DetectionCount > 0 ? Math.Round(ConfidenceSum / DetectionCount, 4) : 0;

        // QA fields
        public bool IntervalicReference { get; set; }          // was this trial marked as referenced from a prior note?
        /// <summary>
        /// Starts as an empty list so entries can be added without a null check. Each entry is the
        /// name heard, its register and its time in ms.
        /// </summary>
        public System.Collections.Generic.List<(string nameHeard, int register, double timeMs)> IncorrectAttempts { get; set; } = new();
        public bool ChordFallbackUsed { get; set; }             // did MatchChord rescue this trial?
        /// <summary>
        /// An empty string goes with ChordFallbackUsed being false.
        /// </summary>
        public string ChordFallbackReason { get; set; } = "";   // e.g. "AmbiguousChord", "TypeDetermined", ""
    }
}
