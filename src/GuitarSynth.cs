/*
 * Plays piano WAV samples from a "piano_samples_48k" folder beside the executable, choosing the
 * file by rounding a frequency to the nearest equal-tempered note name. PlayNote and the phrase,
 * fanfare and chord methods built on it start one sample through PianoSamplePlayer and then block
 * the calling thread for the note's length; an optional keepGoing callback lets those waits end
 * early. Each new piano sample stops and disposes the previous output under pianoLock, so piano
 * samples never overlap each other. Triads take a separate path: PreloadTriad mixes three WAVs
 * into one float buffer, and PlayPrebuiltTriad plays it through its own lock-protected
 * WaveOutEvent while raising UI events before and after. MasterVolume and OutputDeviceNumber are
 * shared by both paths and read at play time.
 */
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System;
using System.Collections.Generic;
using System.Threading;

namespace GuitarTrainerGUI
{
    // ====================================================================
    // GUITAR SYNTHESIZER
    // Plays piano samples for the player to match
    // ====================================================================
    public static class GuitarSynth
    {

        // Gets or sets the Windows Audio Device to send sound to (-1 = default)
        public static int OutputDeviceNumber { get; set; } = -1;

        // Master volume — 0.0 to 1.0. Set this before playing to control output level.
        public static float MasterVolume { get; set; } = 0.25f;

        // Interruptible wait: sleeps in 20ms increments, returns early if keepGoing
        // returns false. A sustained note holds its last value until the next note
        // overwrites it, so a few-ms stop latency is inaudible.
        internal static void InterruptibleWait(int durationMs, Func<bool> keepGoing)
        {
            // Time is counted in 20 ms steps, so a wait rounds up to the next multiple of 20: a
            // 109 ms wait sleeps 120 ms. keepGoing is checked before each sleep, so a false result
            // returns without sleeping, and a zero or negative duration returns at once.
            int elapsed = 0;
            while (elapsed < durationMs && keepGoing())
            {
                Thread.Sleep(20);
                elapsed += 20;
            }
        }

        /// <summary>
        /// Used when no keepGoing is given: one sleep of exactly durationMs that cannot be cut
        /// short.
        /// </summary>
        private static void InterruptibleWait(int durationMs)
        {
            Thread.Sleep(durationMs);
        }

        // ====================================================================
        // SYNTHESIZER ENGINE (plays notes for the player to match)
        // ====================================================================
        public static void PlayNote(double hz, int durationMs, float volume = 0.2f,
                                    int stringNum = 0, int fret = 0, string note = "",
                                    Func<bool> keepGoing = null)
        {
            // The caller's volume is scaled against the default MasterVolume of 0.25, so at the
            // default it passes through unchanged; with MasterVolume 0.5, a volume of 0.2 becomes
            // 0.4. The result is clamped to 0..1.
            float adjustedVol = Math.Max(0f, Math.Min(1f, volume * MasterVolume / 0.25f));
            // The frequency is rounded to a note name (110 Hz gives "A2"); if that WAV does not
            // exist nothing sounds, but the wait below still runs for the full duration.
            PianoSamplePlayer.PlaySampleWithVolume(PianoSamplePlayer.FrequencyToNoteName(hz), durationMs, adjustedVol);
            if (keepGoing != null) InterruptibleWait(durationMs, keepGoing);
            else InterruptibleWait(durationMs);
        }

        // Plays a note but returns immediately — doesn't wait for the note to finish.
        public static void PlayNoteAsync(double hz, int durationMs)
        {
            // Uses the same volume mapping as PlayNote with a fixed base of 0.2. Because the piano
            // player replaces its current output, the next note played cuts this one off.
            string noteName = PianoSamplePlayer.FrequencyToNoteName(hz);
            float adjustedVol = Math.Max(0f, Math.Min(1f, 0.2f * MasterVolume / 0.25f));
            PianoSamplePlayer.PlaySampleWithVolume(noteName, durationMs, adjustedVol);
        }

        /// <summary>
        /// The phrase is the previous note for 500 ms, a 150 ms gap, the target for 700 ms, another
        /// 150 ms gap, then the target again for 800 ms, about 2.3 s when uninterrupted.
        /// </summary>
        public static void PlayMusicalPhrase(double prevHz, double targetHz,
                                             int prevString, int prevFret, string prevNote,
                                             int targetString, int targetFret, string targetNote,
                                             Func<bool> keepGoing = null)
        {
            PlayNote(prevHz, 500, 0.2f, prevString, prevFret, prevNote, keepGoing);
            // keepGoing is checked again after the note so a stop requested during it does not
            // lead into the gap and the next note; without keepGoing the gap is a fixed sleep.
            if (keepGoing != null) { if (!keepGoing()) return; InterruptibleWait(150, keepGoing); } else InterruptibleWait(150);
            PlayNote(targetHz, 700, 0.2f, targetString, targetFret, targetNote, keepGoing);
            if (keepGoing != null) { if (!keepGoing()) return; InterruptibleWait(150, keepGoing); } else InterruptibleWait(150);
            PlayNote(targetHz, 800, 0.2f, targetString, targetFret, targetNote, keepGoing);
        }

        // ====================================================================
        // Zone complete: play compact 8-note bubbly fanfare
        // ====================================================================
        public static void PlayZoneFanfare(List<string> scale, bool ascending, int sampleRate = 48000, Func<bool> keepGoing = null)
        {
            // Build note names: each scale note in octave 3, then scale root in octave 4
            var notes = new List<double>();
            // Each scale note is placed in octave 3 and the scale's first note is repeated in
            // octave 4, so a seven-note scale yields the eight notes of the fanfare.
            int baseOctave = 3;

            foreach (var noteName in scale)
            {
                double hz = ScaleBrain.NoteToFrequency(noteName, baseOctave);
                notes.Add(hz);
            }

            // Add root note in octave 4 as the final note
            double rootHz = ScaleBrain.NoteToFrequency(scale[0], baseOctave + 1);
            // The repeated root is read as scale[0], so an empty scale throws here.
            notes.Add(rootHz);

            // Reversing the whole list makes a descending run start on the upper root and end on
            // the first scale note in octave 3.
            if (!ascending)
                notes.Reverse();

            foreach (var hz in notes)
            {
                if (keepGoing != null && !keepGoing()) return;
                // Each note lasts 109 ms at volume 0.12; with keepGoing the interruptible wait
                // rounds this to 120 ms per note.
                PlayNote(hz, 109, 0.12f, 0, 0, "", keepGoing);
            }

            // A final 200 ms pause lets the last note ring before the method returns.
            if (keepGoing != null) InterruptibleWait(200, keepGoing); else InterruptibleWait(200);
        }

        // ====================================================================
        // Scale chord: 3-note ascending arpeggio at the note's octave register
        // ====================================================================
        public static void PlayScaleChord(string note, List<string> scale, double targetHz,
                                          Func<bool> keepGoing = null)
        {
            // Extract octave from Hz
            int midi = (int)Math.Round(12 * Math.Log(targetHz / 440.0, 2.0) + 69);
            // The octave comes from the target frequency's nearest MIDI number: 440 Hz is MIDI 69,
            // 69 / 12 = 5, minus 1 gives octave 4. All three triad notes are played with this same
            // octave number.
            int octave = (midi / 12) - 1;

            var (root, third, fifth) = ScaleBrain.GetTriadRootPosition(note, scale);

            // The arpeggio is root 250 ms, 100 ms gap, third 250 ms, 100 ms gap, fifth 400 ms.
            // Each gap is skipped with an immediate return once keepGoing reports false.
            PlayNote(ScaleBrain.NoteToFrequency(root, octave), 250, 0.18f, 0, 0, "", keepGoing);
            if (keepGoing != null) { if (!keepGoing()) return; InterruptibleWait(100, keepGoing); } else InterruptibleWait(100);
            PlayNote(ScaleBrain.NoteToFrequency(third, octave), 250, 0.18f, 0, 0, "", keepGoing);
            if (keepGoing != null) { if (!keepGoing()) return; InterruptibleWait(100, keepGoing); } else InterruptibleWait(100);
            PlayNote(ScaleBrain.NoteToFrequency(fifth, octave), 400, 0.2f, 0, 0, "", keepGoing);
        }

        // Plays the triad root/third/fifth, firing an event BEFORE each note starts.
        // Carries the note name and its index so the UI can highlight the exact
        // arpeggio note in sync with the audio. NoteIndex 0/1/2, DurationMs = the
        // note's playback time.
        public static void PlayScaleChordWithEvents(string note, List<string> scale, double targetHz,
            EventHandler<TriadNotePlayedEventArgs> triadNotePlayed, Func<bool> keepGoing = null)
        {
            // The octave is derived the same way as in PlayScaleChord, so both methods voice a
            // triad identically.
            int midi = (int)Math.Round(12 * Math.Log(targetHz / 440.0, 2.0) + 69);
            int octave = (midi / 12) - 1;

            var (root, third, fifth) = ScaleBrain.GetTriadRootPosition(note, scale);

            // Note 1: Root
            triadNotePlayed?.Invoke(null, new TriadNotePlayedEventArgs { NoteName = root, NoteIndex = 0, TotalNotes = 3, DurationMs = 250 });
            // The event above is raised synchronously with a null sender on this thread, so the
            // note starts only after every handler has returned.
            PlayNote(ScaleBrain.NoteToFrequency(root, octave), 250, 0.18f, 0, 0, "", keepGoing);
            // Returning here after a stop means the later events are never raised, so a listener
            // gets no index for the notes that were skipped.
            if (keepGoing != null) { if (!keepGoing()) return; InterruptibleWait(100, keepGoing); } else InterruptibleWait(100);

            // Note 2: Third
            triadNotePlayed?.Invoke(null, new TriadNotePlayedEventArgs { NoteName = third, NoteIndex = 1, TotalNotes = 3, DurationMs = 250 });
            PlayNote(ScaleBrain.NoteToFrequency(third, octave), 250, 0.18f, 0, 0, "", keepGoing);
            if (keepGoing != null) { if (!keepGoing()) return; InterruptibleWait(100, keepGoing); } else InterruptibleWait(100);

            // Note 3: Fifth
            triadNotePlayed?.Invoke(null, new TriadNotePlayedEventArgs { NoteName = fifth, NoteIndex = 2, TotalNotes = 3, DurationMs = 400 });
            PlayNote(ScaleBrain.NoteToFrequency(fifth, octave), 400, 0.2f, 0, 0, "", keepGoing);
        }

        // ============================================================
        // TRIAD PREBUILT — mixes the 3 piano WAVs into one buffer
        // for gap-free playback, and provides events for UI highlighting.
        //
        // PreloadTriad() reads the 3 WAVs and overlays their samples into
        // a single float[] buffer, each note starting 75 ms after the
        // previous one, with a decaying envelope over the whole buffer.
        //
        // PlayPrebuiltTriad() plays the buffer through one stream, fires
        // the root event before playback and a -1 signal afterwards to
        // clear the GUI.
        // ============================================================
        public class PrebuiltTriad
        {
            /// <summary>
            /// Mixed mono buffer whose note offsets were computed from the sampleRate given to
            /// PreloadTriad; PlayPrebuiltTriad needs the same rate for its timing to match.
            /// </summary>
            public float[] AudioBuffer { get; set; }
            public string RootName { get; set; }
            public string ThirdName { get; set; }
            public string FifthName { get; set; }
            public string ChordLabel { get; set; }
            /// <summary>
            /// Start offsets in samples within AudioBuffer; with 48 kHz they are 0, 3600 and 7200.
            /// </summary>
            public int RootStartSample { get; set; }
            public int ThirdStartSample { get; set; }
            public int FifthStartSample { get; set; }
            /// <summary>
            /// Equals AudioBuffer.Length as built and is the value PlayPrebuiltTriad turns into
            /// playback milliseconds.
            /// </summary>
            public int TotalSamples { get; set; }
            public int ThirdDurationMs { get; set; } = 250;
            public int GapMs { get; set; } = 100;
            public int FifthDurationMs { get; set; } = 250;
            public int RootDurationMs { get; set; } = 400;
        }

        /// <summary>
        /// Holds the reason for the last PreloadTriad failure and is reset to empty on success, so
        /// it is only meaningful right after a null return. Being static, it is shared by every
        /// caller.
        /// </summary>
        public static string PreloadTriadLastError { get; set; } = "";

        // Single, persistent WaveOut for triad playback, lock-protected and
        // replaced on each play — same pattern as PianoSamplePlayer.PlaySample.
        private static WaveOutEvent triadWaveOut = null;
        /// <summary>
        /// Guards triadWaveOut only; piano samples use pianoLock, so a triad and a piano sample can
        /// sound at the same time.
        /// </summary>
        private static readonly object triadLock = new object();

        /// <summary>
        /// Stops and disposes the current triad output if there is one and clears the field;
        /// exceptions from Stop or Dispose are swallowed.
        /// </summary>
        public static void ReleaseTriadWaveOut()
        {
            lock (triadLock)
            {
                try
                {
                    if (triadWaveOut != null)
                    {
                        triadWaveOut.Stop();
                        triadWaveOut.Dispose();
                        triadWaveOut = null;
                    }
                }
                catch { }
            }
        }

        public static PrebuiltTriad PreloadTriad(string note, List<string> scale, double targetHz,
                                                  int sampleRate = 48000)
        {
            // MIDI of the target frequency; it gives the root octave and is also the floor the
            // third and fifth are raised above.
            int midi = (int)Math.Round(12 * Math.Log(targetHz / 440.0, 2.0) + 69);
            int targetOctave = (midi / 12) - 1;
            var (root, third, fifth) = ScaleBrain.GetTriadRootPosition(note, scale);

            string sampleDir = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "piano_samples_48k");
            string lastError = "";

            string[] chromaticNames = { "C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B" };

            // Puts the note's pitch class in the target octave and raises it by octaves until it
            // is at or above aboveMidi. Example: target A3 (MIDI 57) with third C gives (3+1)*12+0
            // = 48, below 57, so it becomes 60 and octave 4 is returned, placing C4 above A3.
            int NoteOctaveAbove(string noteName, int aboveMidi)
            {
                string sn = ScaleBrain.ToSharp(noteName);
                int pc = Array.IndexOf(chromaticNames, sn);
                int midi = (targetOctave + 1) * 12 + pc;
                while (midi < aboveMidi) midi += 12;
                return (midi / 12) - 1;
            }

            // Tries the requested octave, then up to two octaves higher, returning the first file
            // that reads. The file name is rebuilt through FrequencyToNoteName, so it always uses
            // the sharp spelling. Only the last non-empty read error is kept.
            float[] LoadSamples(string noteName, int octave)
            {
                for (int o = octave; o <= octave + 2; o++)
                {
                    string canonical = PianoSamplePlayer.FrequencyToNoteName(
                        ScaleBrain.NoteToFrequency(noteName, o));
                    string path = System.IO.Path.Combine(sampleDir, canonical + ".wav");
                    float[] samples = ReadWavSamples(path, sampleRate, out string err);
                    if (samples != null) return samples;
                    if (!string.IsNullOrEmpty(err)) lastError = err;
                }
                return null;
            }

            // The root uses the target's own octave without raising, while the third and fifth are
            // lifted to sit at or above the target's MIDI note.
            int rootOct = targetOctave;
            int thirdOct = NoteOctaveAbove(third, midi);
            int fifthOct = NoteOctaveAbove(fifth, midi);

            lastError = "";

            float[] rawRoot = LoadSamples(root, rootOct);
            float[] rawThird = LoadSamples(third, thirdOct);
            float[] rawFifth = LoadSamples(fifth, fifthOct);

            // A missing or unreadable file for any of the three notes aborts the whole triad; the
            // message prefers the last read error over the generic one.
            if (rawRoot == null || rawThird == null || rawFifth == null)
            {
                PreloadTriadLastError = !string.IsNullOrEmpty(lastError)
                    ? lastError
                    : $"Sample missing for {note} triad (root={root}, third={third}, fifth={fifth}) at octave {targetOctave}";
                return null;
            }

            PreloadTriadLastError = "";

            // Concatenate the 3 notes into one continuous buffer.
            // One stream, one read loop, no per-call timing gaps.
            int gapMs = 1200;

            // thirdSampLen is the 75 ms stagger between note entries and fifthSampLen is a 1200 ms
            // tail after the fifth enters. At 48000 Hz: 3600 and 57600 samples, starts at 0, 3600
            // and 7200, and 64800 samples in total (1350 ms).
            int thirdSampLen = sampleRate * 75 / 1000;
            int fifthSampLen = sampleRate * gapMs / 1000;

            int rootStart = 0;
            int thirdStart = thirdSampLen;
            int fifthStart = thirdSampLen * 2;
            int totalSamples = fifthStart + fifthSampLen;

            float[] buffer = new float[totalSamples];
            // Each output sample sums the sources whose index falls inside them, weighted 0.45 for
            // the root and 0.35 each for the third and fifth, times one decay curve that falls
            // from 1 at the start to e^-3 (about 0.05) at the end. Sources shorter than their slot
            // leave silence, longer ones are cut off at totalSamples, and the sum is hard-clipped
            // to ±0.95.
            for (int i = 0; i < totalSamples; i++)
            {
                float val = 0f;
                double decay = Math.Exp(-3.0 * i / totalSamples);

                int rootIdx = i - rootStart;
                if (rootIdx >= 0 && rootIdx < rawRoot.Length)
                    val += rawRoot[rootIdx] * 0.45f * (float)decay;

                int thirdIdx = i - thirdStart;
                if (thirdIdx >= 0 && thirdIdx < rawThird.Length)
                    val += rawThird[thirdIdx] * 0.35f * (float)decay;

                int fifthIdx = i - fifthStart;
                if (fifthIdx >= 0 && fifthIdx < rawFifth.Length)
                    val += rawFifth[fifthIdx] * 0.35f * (float)decay;

                if (val > 0.95f) val = 0.95f;
                if (val < -0.95f) val = -0.95f;
                buffer[i] = val;
            }

            return new PrebuiltTriad
            {
                AudioBuffer = buffer,
                RootName = root,
                ThirdName = third,
                FifthName = fifth,
                ChordLabel = ScaleBrain.GetChordLabel(note, scale),
                RootStartSample = rootStart,
                ThirdStartSample = thirdStart,
                FifthStartSample = fifthStart,
                TotalSamples = totalSamples
            };
        }

        // Plays the prebuilt triad buffer. The root event fires before the audio
        // starts; a -1 event clears the UI highlight afterwards.
        public static void PlayPrebuiltTriad(PrebuiltTriad triad, int sampleRate,
            EventHandler<TriadNotePlayedEventArgs> triadNotePlayed,
            Func<bool> keepGoing = null)
        {
            if (triad == null || triad.AudioBuffer == null) return;

            // With 64800 samples at 48000 Hz, totalMs is 1350 and thirdDurMs is min(600, 675) =
            // 600, which is how long the root highlight is shown.
            int totalMs = triad.TotalSamples * 1000 / sampleRate;
            int thirdDurMs = Math.Min(600, totalMs / 2);

            // UI event BEFORE audio — Root is highlighted at T=0.
            triadNotePlayed?.Invoke(null, new TriadNotePlayedEventArgs
            {
                NoteName = triad.RootName, NoteIndex = 0, TotalNotes = 3,
                DurationMs = thirdDurMs, ChordLabel = triad.ChordLabel
            });

            lock (triadLock)
            {
                try
                {
                    // Any earlier triad still playing is stopped and disposed before the new
                    // stream starts.
                    if (triadWaveOut != null) { try { triadWaveOut.Stop(); triadWaveOut.Dispose(); } catch { } triadWaveOut = null; }
                    var provider = new RawTriadSampleProvider(triad.AudioBuffer, sampleRate);
                    // The volume is MasterVolume / 0.25, clamped to 1, so the default gives 1.0
                    // and higher master settings cannot raise the triad above the mix levels
                    // already built into the buffer.
                    var vol = new VolumeSampleProvider(provider)
                    {
                        Volume = Math.Max(0f, Math.Min(1f, MasterVolume / 0.25f))
                    };
                    // If opening or starting the device throws, the exception is swallowed and the
                    // events and waits below still run with no sound.
                    triadWaveOut = new WaveOutEvent();
                    triadWaveOut.DeviceNumber = OutputDeviceNumber;
                    triadWaveOut.Init(vol);
                    triadWaveOut.Play();
                }
                catch { }
            }

            // Holds the root highlight, 600 ms in the example above, before the clearing event is
            // sent.
            if (keepGoing != null) InterruptibleWait(thirdDurMs, keepGoing);
            else InterruptibleWait(thirdDurMs);

            // Signal the UI to clear the highlight and close the popup
            triadNotePlayed?.Invoke(null, new TriadNotePlayedEventArgs
            {
                NoteName = "", NoteIndex = -1, TotalNotes = 3, DurationMs = 0
            });

            // Waits out the rest of the buffer plus 50 ms (1350 - 600 + 50 = 800 ms). When
            // keepGoing turns false both waits end early, so the stop below cuts the audio short.
            if (keepGoing != null) InterruptibleWait(totalMs - thirdDurMs + 50, keepGoing);
            else InterruptibleWait(totalMs - thirdDurMs + 50);

            lock (triadLock)
            {
                try {
                    // Frees the output device once the buffer has played out or playback was
                    // stopped early.
                    if (triadWaveOut != null) { triadWaveOut.Stop(); triadWaveOut.Dispose(); triadWaveOut = null; }
                } catch { }
            }
        }

        /// <summary>
        /// Frame count is bytes divided by bytes per frame; 16-bit stereo is 2 * 2 = 4 bytes per
        /// frame. After ToMono each frame becomes one float, so reading frameCount values drains
        /// the file, and a short read trims the array. A missing file or any exception returns null
        /// with the reason in error.
        /// </summary>
        private static float[] ReadWavSamples(string path, int expectedSampleRate, out string error)
        {
            error = "";
            if (!System.IO.File.Exists(path))
            {
                error = $"File not found: {path}";
                return null;
            }
            try
            {
                using var reader = new WaveFileReader(path);
                var sp = reader.ToSampleProvider().ToMono(); // stereo samples: one value per frame
                int frameCount = (int)(reader.Length / (reader.WaveFormat.BitsPerSample / 8 * reader.WaveFormat.Channels));
                float[] samples = new float[frameCount];
                int read = sp.Read(samples, 0, frameCount);
                if (read < frameCount) Array.Resize(ref samples, read);
                return samples;
            }
            catch (Exception ex)
            {
                error = $"{ex.GetType().Name}: {ex.Message} [{path}]";
                return null;
            }
        }

        

        // ====================================================================
        // PIANO SAMPLE PLAYER (per-note piano sample playback)
        // ====================================================================
        public static class PianoSamplePlayer
        {
            /// <summary>
            /// Resolved against the application base directory; each note is expected as a file
            /// named like "A2.wav".
            /// </summary>
            static readonly string sampleDirectory = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "piano_samples_48k");
            /// <summary>
            /// The reader and output are kept so the next play can stop and dispose them; both are
            /// replaced only while pianoLock is held.
            /// </summary>
            static WaveFileReader? currentReader = null;
            static WaveOutEvent? pianoWaveOut = null;
            static readonly object pianoLock = new object();

            /// <summary>
            /// Rounds to the nearest semitone: 261.63 Hz is MIDI 60 and gives "C4", and 82.41 Hz is
            /// MIDI 40 and gives "E2".
            /// </summary>
            public static string FrequencyToNoteName(double hz)
            {
                int midi = (int)Math.Round(12 * Math.Log(hz / 440.0, 2.0) + 69);
                int chromatic = midi % 12;
                int octave = (midi / 12) - 1;
                string[] names = { "C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B" };
                return $"{names[chromatic]}{octave}";
            }


            /// <summary>
            /// A missing file returns before the lock, so whatever sample is already sounding keeps
            /// playing. Otherwise the previous output and reader are disposed and the file plays at
            /// its own level.
            /// </summary>
            public static void PlaySample(string noteName, int durationMs)
            {
                string filePath = System.IO.Path.Combine(sampleDirectory, $"{noteName}.wav");
                if (!System.IO.File.Exists(filePath)) return;
                lock (pianoLock)
                {
                    try
                    {
                        if (pianoWaveOut != null) { pianoWaveOut.Stop(); pianoWaveOut.Dispose(); pianoWaveOut = null; }
                        if (currentReader != null) { currentReader.Dispose(); currentReader = null; }
                        currentReader = new WaveFileReader(filePath);
                        var sp = currentReader.ToSampleProvider();
                        pianoWaveOut = new WaveOutEvent();
                        pianoWaveOut.DeviceNumber = OutputDeviceNumber;
                        pianoWaveOut.Init(sp);
                        pianoWaveOut.Play();
                    }
                    catch { }
                }
            }

            /// <summary>
            /// Same replacement sequence as PlaySample, with the sample passed through a volume
            /// stage clamped to 0..1. A swallowed exception leaves silence, because the previous
            /// output has already been disposed by then.
            /// </summary>
            public static void PlaySampleWithVolume(string noteName, int durationMs, float volume)
            {
                string filePath = System.IO.Path.Combine(sampleDirectory, $"{noteName}.wav");
                if (!System.IO.File.Exists(filePath)) return;
                lock (pianoLock)
                {
                    try
                    {
                        if (pianoWaveOut != null) { pianoWaveOut.Stop(); pianoWaveOut.Dispose(); pianoWaveOut = null; }
                        if (currentReader != null) { currentReader.Dispose(); currentReader = null; }
                        currentReader = new WaveFileReader(filePath);
                        var vol = new VolumeSampleProvider(currentReader.ToSampleProvider())
                        {
                            Volume = Math.Max(0f, Math.Min(1f, volume))
                        };
                        pianoWaveOut = new WaveOutEvent();
                        pianoWaveOut.DeviceNumber = OutputDeviceNumber;
                        pianoWaveOut.Init(vol);
                        pianoWaveOut.Play();
                    }
                    catch { }
                }
            }
        }
    }
}
