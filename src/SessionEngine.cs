/*
 * Runs a guitar ear-training session on a background thread. It picks fretboard notes from the
 * major scale of Key, plays each one as a prompt through GuitarSynth, and then checks the
 * microphone audio passed to FeedAudio with YIN pitch detection until the player sounds the
 * target. Start resets the state and launches RunSession, which either drills DrillNotes or sweeps
 * overlapping fret zones; each zone gets a note path from SelectNotesWithRegisterConstraint and is
 * played by RunNoteSequence. The audio thread and the session thread share ringBuffer and
 * trialAudioBuffer under ringLock, plus the volatile isListening flag. Stop only clears flags, and
 * every loop and wait polls isRunning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace GuitarTrainerGUI
{
    /// <summary>
    /// Start maps each level to SemitoneRange: Beginner 5, Intermediate 9, Advanced 0 (no register
    /// limit). Custom keeps whatever SemitoneRange already holds.
    /// </summary>
    public enum DifficultyLevel { Beginner, Intermediate, Advanced, Custom }

    public class SessionEngine
    {
        /// <summary>
        /// Root of the major scale that Start builds with ScaleBrain.GetMajorScale. It also appears
        /// in the scale-degree hint text "… of {Key} Major".
        /// </summary>
        public string Key { get; set; } = "C";
        public DifficultyLevel Difficulty { get; set; } = DifficultyLevel.Beginner;
        /// <summary>
        /// When StartFret is greater than MaxFret the session runs descending. The zones are still
        /// computed from the lower to the higher fret and are then reversed.
        /// </summary>
        public int StartFret { get; set; }
        public int MaxFret { get; set; } = 5;
        /// <summary>
        /// Each zone spans WindowSize+1 frets inclusive, from min to min+WindowSize, and the next
        /// zone starts WindowSize - WindowSize/3 frets higher. It also sets the default trial count
        /// per zone.
        /// </summary>
        public int WindowSize { get; set; } = 3;
        /// <summary>
        /// Largest MIDI distance, in semitones, between a picked note and the one picked before it.
        /// 0 turns the limit off. Start overwrites it unless Difficulty is Custom.
        /// </summary>
        public int SemitoneRange { get; set; } = 7;
        /// <summary>When non-empty, the session drills only these specific notes (zone test mode).</summary>
        public List<GuitarNote>? DrillNotes { get; set; }
        public string DrillDescription { get; set; } = "";
        /// <summary>How many trials per zone/window. 0 = legacy default (WindowSize*2).</summary>
        public int TrialsPerZone { get; set; } = 0;
        /// <summary>
        /// Note names of the session's major scale, filled once in Start. Used to filter the pools,
        /// to build display names and degrees, and to build the chords.
        /// </summary>
        private List<string> currentScale = new List<string>();
        private GuitarNote? currentTarget;
        /// <summary>
        /// Last matched note, null at session start. It drives interval labels, the confirmation
        /// chord, the register anchor for the next zone and the bleed suppression in
        /// DetectAndMatch.
        /// </summary>
        private GuitarNote? previousTarget;
        private bool isRunning;
        /// <summary>
        /// Volatile because FeedAudio reads it on the audio thread. It is kept false while the
        /// engine plays sound, so its own output is neither recorded nor matched.
        /// </summary>
        private volatile bool isListening;
        /// <summary>
        /// Set by DetectAndMatch on a match; ends the polling loops in RunNoteSequence and
        /// RunIntroTrial.
        /// </summary>
        private bool isMatched;
        private bool descending = false;
        /// <summary>
        /// Kept so Start can Join a stopped session thread before launching a new one.
        /// </summary>
        private Thread? sessionThread;
        /// <summary>
        /// Rolling window of the latest microphone samples, trimmed in FeedAudio. DetectAndMatch
        /// and the intro silence check read it, and it is cleared around every playback so that
        /// stale or self-played audio is dropped.
        /// </summary>
        private readonly List<float> ringBuffer = new();
        /// <summary>
        /// Guards both ringBuffer and trialAudioBuffer, which the audio thread and the session
        /// thread touch concurrently.
        /// </summary>
        private readonly object ringLock = new();
        private List<NoteAttempt> sessionLog = new();
        /// <summary>
        /// Chord for the current target, built ahead of time by GuitarSynth.PreloadTriad. It is
        /// played at the start of the next trial as confirmation of the previous note. When it is
        /// null, PlayScaleChordWithEvents builds the chord on the spot.
        /// </summary>
        private GuitarSynth.PrebuiltTriad? preloadedTriad;
        /// <summary>
        /// Unison counter and allowance. Both are reset for each zone, and
        /// SelectNotesWithRegisterConstraint lets a pick repeat its anchor only while count &lt;
        /// allowed.
        /// </summary>
        private int sessionUnisonCount;
        private int sessionUnisonAllowed;
        /// <summary>
        /// Every sample received while listening during one trial. It is cleared when a trial
        /// starts and copied into NoteAttempt.RecordedAudio when the trial ends.
        /// </summary>
        private List<float> trialAudioBuffer = new();
        /// <summary>
        /// Set by RunIntroTrial, which already played its own chord. The next trial then skips the
        /// previous-target chord once and clears the flag.
        /// </summary>
        private bool introJustCompleted;
        /// <summary>
        /// Last note name heard by DetectAndMatch. It lets a single A# frame be dropped while a
        /// repeated one gets through.
        /// </summary>
        private string lastDetectedNoteName = "";
        /// <summary>
        /// Timing points for MsToFirstDetection and MsToMatch. hasFirstDetection is reset each time
        /// listening starts.
        /// </summary>
        private DateTime listeningStartTime;
        private DateTime firstDetectionTime;
        private bool hasFirstDetection;

        // ── Events ──

        public event EventHandler<TrialStartedEventArgs>? TrialStarted;
        /// <summary>
        /// All events are raised on the session thread, not the caller's thread, so handlers that
        /// touch UI must marshal themselves.
        /// </summary>
        public event EventHandler<PitchDetectedEventArgs>? PitchDetected;
        public event EventHandler<HintEventArgs>? HintFired;
        public event EventHandler<TrialCompletedEventArgs>? TrialCompleted;
        public event EventHandler<SessionCompletedEventArgs>? SessionCompleted;
        /// <summary>
        /// Carries human-readable progress text: drill description, zone range or intro prompt.
        /// </summary>
        public event EventHandler<string>? StatusChanged;
        public event EventHandler<TriadNotePlayedEventArgs>? TriadNotePlayed;
        public event EventHandler<IntroNoteEventArgs>? IntroNotePlayed;
        public event EventHandler<NoteMatchedEventArgs>? NoteMatched;

        /// <summary>
        /// Returns a new list, so callers cannot change the log; the NoteAttempt objects inside are
        /// the same instances.
        /// </summary>
        public List<NoteAttempt> GetSessionLog() => new(sessionLog);

        // ── Audio input from MainWindow ──

        public void FeedAudio(float[] samples)
        {
            // Called from the audio capture thread. The lock keeps appends, trims and reads by the
            // session thread from overlapping.
            lock (ringLock)
            {
                ringBuffer.AddRange(samples);
                int maxSamples = 9600; // 200ms at 48kHz
                // Trims only once the buffer passes 19200 samples, then keeps the newest 9600. For
                // example, 20000 samples drop the oldest 10400. Between trims this always leaves
                // more than the 7200 samples DetectAndMatch needs.
                if (ringBuffer.Count > maxSamples * 2)
                    ringBuffer.RemoveRange(0, ringBuffer.Count - maxSamples);

                // Accumulate raw audio for the current trial (WAV export)
                if (isListening)
                    trialAudioBuffer.AddRange(samples);
            }
        }

        // ── Start / Stop ──

        public void Start()
        {
            // A second Start while a session runs does nothing.
            if (isRunning) return;
            sessionThread?.Join(); // a stopped session still in a wait must end before the next one
            currentScale = ScaleBrain.GetMajorScale(Key);
            // The log, previous target and unison counters are reset so nothing carries over from
            // the last session.
            sessionLog.Clear();
            previousTarget = null;
            sessionUnisonCount = 0;
            sessionUnisonAllowed = 0;
            // Set before the thread starts, so RunSession's first isRunning checks see true.
            isRunning = true;
            switch (Difficulty)
            {
                case DifficultyLevel.Beginner: SemitoneRange = 5; break;
                case DifficultyLevel.Intermediate: SemitoneRange = 9; break;
                case DifficultyLevel.Advanced: SemitoneRange = 0; break;
                // Custom: use the value the user set in the spinner — don't override it
            }
            // A background thread does not keep the process alive if the window closes
            // mid-session.
            sessionThread = new Thread(RunSession) { IsBackground = true };
            sessionThread.Start();
        }

        /// <summary>
        /// Only clears flags. The session thread notices at its next check, because every
        /// GuitarSynth wait is given () =&gt; isRunning. RunSession then skips the final chord but
        /// still raises SessionCompleted.
        /// </summary>
        public void Stop()
        {
            isRunning = false;
            isListening = false;
        }

        // ── Main Session Loop ──

        private void RunSession()
        {
            // Zone test mode: drill exactly these notes, then stop
            if (DrillNotes != null && DrillNotes.Count > 0)
            {
                // Drill mode plays DrillNotes in their given order, with no intro trial, zones or
                // fanfare.
                StatusChanged?.Invoke(this, $"Drill: {DrillDescription}");
                // totalStartTrialNum 0 and no totalNotes, so the trial counter runs
                // 1..DrillNotes.Count.
                RunNoteSequence(DrillNotes, startTrialNum: 0);
                // fall through to SessionCompleted below
            }
            else
            {
                // The flag only flips zone order, fanfare direction and the status arrow. Each
                // zone's pool is still built from its min and max frets.
                descending = StartFret > MaxFret;
                // Always iterate low→high internally; descending flag controls display/hints only
                int scanMin = Math.Min(StartFret, MaxFret);
                int scanMax = Math.Max(StartFret, MaxFret);
                // Integer division, so WindowSize 3 gives overlap 1 (step 2), and WindowSize 2
                // gives overlap 0 (no shared fret).
                int overlap = WindowSize / 3;
                int notesPerZone = TrialsPerZone > 0 ? TrialsPerZone : Math.Min(10, WindowSize * 2);

                // Calculate total trial count for UI
                int totalExpected = 0;

                // Pre-compute zone list
                var zones = new List<(int min, int max)>();
                // Example with scanMin 0, scanMax 12, WindowSize 3: zones (0,3), (2,5), (4,7),
                // (6,9), (8,11); then zMin 10 fails 13 <= 12.
                int zMin = scanMin;
                while (zMin + WindowSize <= scanMax)
                {
                    zones.Add((zMin, zMin + WindowSize));
                    zMin += WindowSize - overlap;
                }
                // Covers the top frets the loop missed. In the example above, 11 < 12 adds (9,12).
                // A range narrower than the window, such as 0..2, yields the single zone (0,2).
                if (zones.Count == 0 || zones.Last().max < scanMax)
                    zones.Add((Math.Max(scanMin, scanMax - WindowSize), scanMax));
                if (descending) zones.Reverse();  // high→low when descending

                // ── Intro trial: single random note, no interval label ──
                int currentTrialNum = 0;
                // The intro note is drawn from the first zone in play order, which is the highest
                // zone when descending.
                if (zones.Count > 0 && isRunning)
                {
                    var firstZone = zones[0];
                    // GenerateFretboard takes the zone's top fret; the Where clauses then keep
                    // frets inside the zone whose names belong to the scale.
                    var introPool = FretboardNavigator.GenerateFretboard(firstZone.max)
                        .Where(n => n.FretNumber >= firstZone.min && n.FretNumber <= firstZone.max)
                        .Where(n => ScaleBrain.ScaleContains(currentScale, n.Name))
                        .ToList();
                    if (introPool.Count > 0)
                    {
                        var rng = new Random();
                        var introNote = introPool[rng.Next(introPool.Count)];
                        StatusChanged?.Invoke(this, "First note — Put your finger on it :-)");
                        // A pause before the intro prompt that ends early if Stop is called.
                        GuitarSynth.InterruptibleWait(600, () => isRunning);
                        RunIntroTrial(introNote);
                    }
                }

                // TrialStarted shows this total. Each zone counts as the smaller of notesPerZone
                // and its pool size, and the intro trial is not included.
                totalExpected = zones.Sum(z =>
                {
                    var pool = FretboardNavigator.GenerateFretboard(z.max)
                        .Where(n => n.FretNumber >= z.min && n.FretNumber <= z.max)
                        .Where(n => ScaleBrain.ScaleContains(currentScale, n.Name))
                        .ToList();
                    return Math.Min(notesPerZone, pool.Count);
                });

                foreach (var (zoneMin, zoneMax) in zones)
                {
                    // Stopping mid-session skips the remaining zones but still reaches
                    // SessionCompleted.
                    if (!isRunning) break;

                    var pool = FretboardNavigator.GenerateFretboard(zoneMax)
                        .Where(n => n.FretNumber >= zoneMin && n.FretNumber <= zoneMax)
                        .Where(n => ScaleBrain.ScaleContains(currentScale, n.Name))
                        .ToList();

                    // 5% of notesPerZone, truncated: 10 trials give 0 allowed unisons, 20 give 1.
                    sessionUnisonAllowed = (int)(notesPerZone * 0.05);
                    sessionUnisonCount = 0;
                    // previousTarget is the anchor, so the first pick of each zone stays within
                    // SemitoneRange of the last matched note.
                    var pathNotes = SelectNotesWithRegisterConstraint(pool, notesPerZone, previousTarget);
                    if (pathNotes.Count == 0) continue;

                    string dir = descending ? "↓" : "↑";
                    StatusChanged?.Invoke(this, $"Zone {dir}: Frets {zoneMin} to {zoneMax}");
                    // currentTrialNum is still 0 after the intro, so the first zone plays no
                    // fanfare and every later zone does.
                    bool playFanfare = currentTrialNum > 0 && isRunning;
                    RunNoteSequence(pathNotes, currentTrialNum, totalNotes: totalExpected, playFanfare: playFanfare);
                    currentTrialNum += pathNotes.Count;
                }
            }

            // Play the final target chord so the user hears where to start next time
            if (previousTarget != null && isRunning)
            {
                // Listening stops and the buffer is cleared so the chord's own sound is not fed to
                // detection.
                isListening = false;
                ClearRingBuffer();
                // preloadedTriad holds the chord for the last played target. It is null if only
                // the intro ran, because RunIntroTrial clears it.
                if (preloadedTriad != null)
                {
                    GuitarSynth.PlayPrebuiltTriad(preloadedTriad, 48000, TriadNotePlayed, () => isRunning);
                }
                else
                {
                    GuitarSynth.PlayScaleChordWithEvents(previousTarget.SimpleName, currentScale, previousTarget.TargetHz, TriadNotePlayed, () => isRunning);
                }
                GuitarSynth.InterruptibleWait(200, () => isRunning);
            }

            // Both flags are cleared before the event so a later Start is not blocked by the
            // isRunning check.
            isRunning = false;
            isListening = false;
            // Lists are copied so handlers get a snapshot independent of later sessions.
            SessionCompleted?.Invoke(this, new SessionCompletedEventArgs
            {
                SessionLog = new List<NoteAttempt>(sessionLog),
                Key = Key,
                Difficulty = Difficulty.ToString(),
                StartFret = StartFret,
                MaxFret = MaxFret,
                SemitoneRange = SemitoneRange,
                Scale = new List<string>(currentScale)
            });
        }

        // ── Sequential note-list runner (used for both scale mode and zone test) ──

        private void RunNoteSequence(List<GuitarNote> notes, int startTrialNum, int totalNotes = 0, bool playFanfare = false)
        {
            // 0 means the list length, as in drill mode.
            if (totalNotes == 0) totalNotes = notes.Count;
            int trialCounter = startTrialNum;
            bool firstNoteOfZone = true;
            // Duplicate handling only applies in drill mode, where the given list may repeat
            // names. Zone paths already avoid repeats in selection.
            bool hasDuplicates = DrillNotes != null && DrillNotes.Count > 0;
            int consecutiveDupeCount = 0;

            // Copied because the swap below reorders the list.
            var sequence = new List<GuitarNote>(notes);

            GuitarSynth.InterruptibleWait(200, () => isRunning);

            for (int noteIdx = 0; noteIdx < sequence.Count; noteIdx++)
            {
                if (!isRunning) break;
                var note = sequence[noteIdx];

                // Prevent consecutive duplicates by swapping with a different note
                if (hasDuplicates && previousTarget != null && note.Name == previousTarget.Name)
                {
                    consecutiveDupeCount++;
                    // A swap only happens on the third note in a row that matches the previous
                    // target's name. Example: drill list A,A,A,A,B plays A,A,A and then swaps B
                    // into the fourth slot. If no later note differs, the repeat is played as is.
                    if (consecutiveDupeCount > 2)
                    {
                        int swapIdx = -1;
                        for (int s = noteIdx + 1; s < sequence.Count; s++)
                        {
                            if (sequence[s].Name != previousTarget.Name) { swapIdx = s; break; }
                        }
                        if (swapIdx >= 0)
                        {
                            var tmp = sequence[noteIdx]; sequence[noteIdx] = sequence[swapIdx]; sequence[swapIdx] = tmp;
                            note = sequence[noteIdx];
                            consecutiveDupeCount = 0;
                        }
                    }
                }
                else
                {
                    consecutiveDupeCount = 0;
                }

                // Trial numbers are 1-based and continue across zones through startTrialNum.
                trialCounter++;
                currentTarget = note;
                isMatched = false;
                lastDetectedNoteName = "";

                // Under the lock, because FeedAudio may be appending at this moment.
                lock (ringLock) trialAudioBuffer.Clear();

                string displayNoteName = ScaleBrain.GetDisplayName(note.Name, currentScale);
                string scaleDegreeLabel = GetScaleDegreeLabel(note.Name);
                // Empty for the first trial of a session without an intro; hint 2 then falls back
                // to generic text.
                string intervalLabel = previousTarget != null ? GetDirectionalIntervalLabel(previousTarget, note) : "";

                var attempt = new NoteAttempt
                {
                    TargetNote = displayNoteName,
                    StringNumber = note.StringNumber,
                    FretNumber = note.FretNumber,
                    ScaleDegree = GetScaleDegree(note.Name),
                    Register = note.Register,
                    TrialNumber = trialCounter,
                    IntervalFromPrevious = previousTarget != null
                        ? CalculateInterval(previousTarget, note) : "Start",
                    ScaleDegreeLabel = scaleDegreeLabel,
                    IntervalLabel = intervalLabel,
                };

                // Play previous target chord — but NOT immediately after the intro,
                // which already ended with its own confirmation chord.
                if (previousTarget != null && !introJustCompleted)
                {
                    // The chord confirms the note just matched. Listening is off and the buffer
                    // cleared so the chord is not heard as the player's answer.
                    isListening = false;
                    ClearRingBuffer();
                    if (preloadedTriad != null)
                    {
                        GuitarSynth.PlayPrebuiltTriad(preloadedTriad, 48000, TriadNotePlayed, () => isRunning);
                    }
                    else
                    {
                        // When the preload failed, the attempt records why and the chord is built
                        // on demand instead.
                        attempt.ChordFallbackUsed = true;
                        attempt.ChordFallbackReason =
                            $"PreloadTriad returned null for {previousTarget.SimpleName} " +
                            $"(S{previousTarget.StringNumber} F{previousTarget.FretNumber}, {previousTarget.TargetHz:F1}Hz)"
                            + (string.IsNullOrEmpty(GuitarSynth.PreloadTriadLastError)
                                ? ""
                                : " — " + GuitarSynth.PreloadTriadLastError);
                        GuitarSynth.PlayScaleChordWithEvents(previousTarget.SimpleName, currentScale, previousTarget.TargetHz, TriadNotePlayed, () => isRunning);
                    }
                    GuitarSynth.InterruptibleWait(200, () => isRunning);
                }
                // Cleared after the first trial that follows the intro, so later trials play the
                // chord again.
                introJustCompleted = false;

                // Zone fanfare: note-by-note run up/down the current scale
                if (playFanfare && firstNoteOfZone && isRunning)
                {
                    GuitarSynth.ReleaseTriadWaveOut();
                    // Runs up or down the scale to match the sweep direction; the buffer is
                    // cleared afterwards to drop its tail.
                    GuitarSynth.PlayZoneFanfare(currentScale, ascending: !descending, 48000, () => isRunning);
                    ClearRingBuffer();
                    GuitarSynth.InterruptibleWait(100, () => isRunning);
                }
                // Cleared after the first note whether or not the fanfare played, so only one
                // fanfare per RunNoteSequence call.
                firstNoteOfZone = false;

                // Preload the target triad for the next chord
                preloadedTriad = GuitarSynth.PreloadTriad(note.SimpleName, currentScale, note.TargetHz, 48000);

                // Announce the trial
                TrialStarted?.Invoke(this, new TrialStartedEventArgs
                {
                    TrialNumber = trialCounter,
                    TotalTrials = totalNotes,
                    Target = note,
                    ScaleDegreeLabel = scaleDegreeLabel,
                    IntervalLabel = intervalLabel,
                    DisplayNoteName = displayNoteName
                });

                // Listening is off during the prompt so the engine's own note is not recorded or
                // matched.
                isListening = false;
                ClearRingBuffer();

                GuitarSynth.PlayNote(note.TargetHz, 600, 0.2f, note.StringNumber, note.FretNumber, note.Name, () => isRunning);
                // A short pause, then a second clear, drops the prompt's decay picked up by the
                // microphone.
                GuitarSynth.InterruptibleWait(125, () => isRunning);
                ClearRingBuffer();

                listeningStartTime = DateTime.Now;
                hasFirstDetection = false;
                // From here FeedAudio records into trialAudioBuffer and DetectAndMatch starts
                // analysing.
                isListening = true;
                var trialStart = DateTime.Now;
                DateTime lastIncorrectTime = trialStart;
                int hintLevel = 0;

                // Polls about every 20 ms. The loop has no timeout: it ends only on a match or on
                // Stop.
                while (!isMatched && isRunning)
                {
                    Thread.Sleep(20);
                    var elapsed = DateTime.Now - trialStart;

                    DetectAndMatch(note, attempt, ref lastIncorrectTime);

                    if (!isMatched)
                    {
                        // hintLevel gates each level so they fire once and in order: replay after
                        // 5 s, interval phrase after 10 s, scale degree after 15 s, string and
                        // fret after 20 s.
                        if (elapsed.TotalSeconds > 5 && hintLevel == 0)
                        {
                            hintLevel = 1;
                            // Each hint pauses listening and clears the buffer around its playback
                            // so the hint sound cannot count as the answer.
                            isListening = false; ClearRingBuffer();
                            GuitarSynth.PlayNote(note.TargetHz, 800, 0.2f, note.StringNumber, note.FretNumber, note.Name, () => isRunning);
                            GuitarSynth.InterruptibleWait(200, () => isRunning);
                            isListening = true; ClearRingBuffer();
                            HintFired?.Invoke(this, new HintEventArgs { HintLevel = 1, HintText = "Replay" });
                        }
                        else if (elapsed.TotalSeconds > 10 && hintLevel == 1)
                        {
                            hintLevel = 2;
                            // Falls back to generic text when there is no previous note to name an
                            // interval from.
                            string interval = !string.IsNullOrEmpty(intervalLabel) ? intervalLabel : "Listen to the Note";
                            HintFired?.Invoke(this, new HintEventArgs { HintLevel = 2, HintText = interval });
                            isListening = false; ClearRingBuffer();
                            // Plays the previous note and then the target, so the player hears the
                            // interval. Without a previous note, only the target plays.
                            if (previousTarget != null)
                                GuitarSynth.PlayMusicalPhrase(previousTarget.TargetHz, note.TargetHz,
                                    previousTarget.StringNumber, previousTarget.FretNumber, previousTarget.Name,
                                    note.StringNumber, note.FretNumber, note.Name, () => isRunning);
                            else
                                GuitarSynth.PlayNote(note.TargetHz, 800, 0.2f, note.StringNumber, note.FretNumber, note.Name, () => isRunning);
                            GuitarSynth.InterruptibleWait(200, () => isRunning);
                            isListening = true; ClearRingBuffer();
                        }
                        else if (elapsed.TotalSeconds > 15 && hintLevel == 2)
                        {
                            hintLevel = 3;
                            HintFired?.Invoke(this, new HintEventArgs { HintLevel = 3, HintText = scaleDegreeLabel });
                            isListening = false; ClearRingBuffer();
                            GuitarSynth.PlayNote(note.TargetHz, 800, 0.2f, note.StringNumber, note.FretNumber, note.Name, () => isRunning);
                            GuitarSynth.InterruptibleWait(200, () => isRunning);
                            isListening = true; ClearRingBuffer();
                        }
                        else if (elapsed.TotalSeconds > 20 && hintLevel == 3)
                        {
                            hintLevel = 4;
                            HintFired?.Invoke(this, new HintEventArgs
                            {
                                HintLevel = 4,
                                HintText = $"String {note.StringNumber}, Fret {note.FretNumber}"
                            });
                            isListening = false; ClearRingBuffer();
                            GuitarSynth.PlayNote(note.TargetHz, 800, 0.2f, note.StringNumber, note.FretNumber, note.Name, () => isRunning);
                            GuitarSynth.InterruptibleWait(200, () => isRunning);
                            isListening = true; ClearRingBuffer();
                            // After hint 4 the timer restarts but hintLevel stays 4, so no further
                            // hints fire and the loop keeps waiting.
                            trialStart = DateTime.Now; // reset auto-skip timer after hint 4
                        }
                    }
                }

                // A stopped trial is neither logged nor reported.
                if (!isRunning) break;

                // Compute direction label and interval name for the Matched display
                string intDir = "";
                // Direction comes from the rounded semitone difference between the two target
                // frequencies.
                if (previousTarget != null)
                {
                    int semitones = SignedSemitones(previousTarget, note);
                    intDir = semitones == 0 ? "Unison" : (semitones > 0 ? "Ascending" : "Descending");
                }
                string intName = intDir == "Unison" ? "Unison" : "";
                string fromNoteName = previousTarget != null
                    ? ScaleBrain.GetDisplayName(previousTarget.Name, currentScale) : "";
                // Compute named interval (major/minor, up/down) for display
                if (!string.IsNullOrEmpty(intDir) && intDir != "Unison" && previousTarget != null)
                {
                    string[] intNames = { "Unison","Minor 2nd","Major 2nd","Minor 3rd","Major 3rd",
                                          "Perfect 4th","Tritone","Perfect 5th","Minor 6th","Major 6th","Minor 7th","Major 7th" };
                    int semitones = SignedSemitones(previousTarget, note);
                    // Modulo 12 folds compound intervals: 14 semitones gives "Major 2nd", and 12
                    // or 24 give "Octave".
                    int absS = Math.Abs(semitones) % 12;
                    intName = absS == 0 ? "Octave" : intNames[absS];
                }

                NoteMatched?.Invoke(this, new NoteMatchedEventArgs
                {
                    DisplayNoteName = ScaleBrain.GetDisplayName(note.Name, currentScale),
                    IntervalLabel   = intervalLabel,
                    IntervalDirection = intDir,
                    IntervalName    = intName,
                    FromNoteName    = fromNoteName
                });

                // Record match stats
                attempt.TotalTimeToMatch = (DateTime.Now - trialStart).TotalSeconds + (hintLevel >= 4 ? 20 : 0);
                // Adds 20 s when hint 4 fired, because trialStart was reset then. A match 3 s
                // after hint 4 is stored as 23 s.
                attempt.HintLevel = hintLevel;
                if (hasFirstDetection)
                {
                    // First detection is timed from when listening began; MsToMatch is the time
                    // from that first confident frame to the match.
                    attempt.MsToFirstDetection = Math.Round((firstDetectionTime - listeningStartTime).TotalMilliseconds, 1);
                    attempt.MsToMatch = Math.Round((DateTime.Now - firstDetectionTime).TotalMilliseconds, 1);
                }

                // Listening stays on for 150 ms so the recording includes a little audio after the
                // match.
                GuitarSynth.InterruptibleWait(150, () => isRunning);
                isListening = false;

                // Capture the full trial audio for WAV export
                float[] exportAudio;
                // Copied under the lock because the audio thread could still be appending.
                lock (ringLock) exportAudio = trialAudioBuffer.ToArray();
                if (exportAudio.Length > 0)
                {
                    float peak = 0f;
                    // Peak absolute sample of the whole trial recording, rounded to 4 decimals.
                    foreach (float s in exportAudio) { float abs = Math.Abs(s); if (abs > peak) peak = abs; }
                    attempt.PeakSignalLevel = Math.Round(peak, 4);
                }
                attempt.RecordedAudio = exportAudio;

                // Add to session log
                sessionLog.Add(attempt);
                // previousTarget advances only after a match, and it becomes the anchor and
                // interval reference for the next trial.
                previousTarget = note;

                TrialCompleted?.Invoke(this, new TrialCompletedEventArgs
                {
                    Attempt = attempt,
                    TrialAudio = exportAudio,
                });
            }
        }

        // ── One-shot intro trial: no interval label, completion triad on match ──

        private void RunIntroTrial(GuitarNote note)
        {
            // Raises IntroNotePlayed instead of TrialStarted and carries no trial number or
            // interval.
            if (!isRunning) return;

            currentTarget = note;
            isMatched = false;
            lastDetectedNoteName = "";
            lock (ringLock) trialAudioBuffer.Clear();

            string displayNoteName = ScaleBrain.GetDisplayName(note.Name, currentScale);
            string scaleDegreeLabel = GetScaleDegreeLabel(note.Name);

            IntroNotePlayed?.Invoke(this, new IntroNoteEventArgs
            {
                Target = note,
                DisplayNoteName = displayNoteName,
                ScaleDegreeLabel = scaleDegreeLabel,
            });

            // Start generating the completion triad now, before the prompt note
            preloadedTriad = GuitarSynth.PreloadTriad(note.SimpleName, currentScale, note.TargetHz, 48000);

            // Play prompt note
            isListening = false;
            // Same prompt sequence as a normal trial: listening off, prompt, pause, clear.
            ClearRingBuffer();
            GuitarSynth.PlayNote(note.TargetHz, 800, 0.2f, note.StringNumber, note.FretNumber, note.Name, () => isRunning);
            GuitarSynth.InterruptibleWait(300, () => isRunning);
            ClearRingBuffer();

            // Adaptive pre-listen silence: wait until the note's ring buffer amplitude drops
            // below a threshold (max 3s). Eliminates false detections from resonance tails.
            var silenceStart = DateTime.Now;
            // Checks the last 50 ms every 50 ms until the peak falls below 0.02 or 3 s pass,
            // whichever comes first.
            while (isRunning && (DateTime.Now - silenceStart).TotalSeconds < 3.0)
            {
                Thread.Sleep(50);
                float peak = 0f;
                lock (ringLock)
                {
                    if (ringBuffer.Count > 0)
                    {
                        // 2400 samples is 50 ms at 48 kHz; fewer are checked if the buffer holds
                        // less.
                        int window = Math.Min(2400, ringBuffer.Count); // last 50ms
                        for (int k = ringBuffer.Count - window; k < ringBuffer.Count; k++)
                            if (Math.Abs(ringBuffer[k]) > peak) peak = Math.Abs(ringBuffer[k]);
                    }
                }
                if (peak < 0.02f) break; // amplitude decayed — safe to listen
            }
            // Clears whatever the silence check looked at, so detection starts on fresh audio.
            ClearRingBuffer();

            listeningStartTime = DateTime.Now;
            hasFirstDetection = false;
            isListening = true;

            // This attempt only collects DetectAndMatch's counters. It is never added to
            // sessionLog, so the intro appears in no statistics.
            var attempt = new NoteAttempt();
            var lastIncorrectTime = DateTime.Now;

            // Polls every 50 ms with no hints and no timeout; only a match or Stop ends it.
            while (!isMatched && isRunning)
            {
                Thread.Sleep(50);
                DetectAndMatch(note, attempt, ref lastIncorrectTime);
            }

            if (!isRunning) return;

            // Completion: play the chord
            isListening = false;
            ClearRingBuffer();
            GuitarSynth.InterruptibleWait(400, () => isRunning);

            // Unlike a normal trial there is no on-demand fallback: when the preload returned
            // null, no chord plays.
            if (preloadedTriad != null)
            {
                GuitarSynth.PlayPrebuiltTriad(preloadedTriad, 48000, TriadNotePlayed, () => isRunning);
            }

            GuitarSynth.InterruptibleWait(200, () => isRunning);

            // The intro note becomes the anchor and interval reference for the first zone.
            previousTarget = note;
            // Cleared so the next trial does not reuse the intro chord.
            preloadedTriad = null;
            introJustCompleted = true;
        }

        // ── Pitch detection and matching ──

        private void DetectAndMatch(GuitarNote target, NoteAttempt attempt, ref DateTime lastIncorrectTime)
        {
            // Does nothing during engine playback or after the current target has matched.
            if (!isListening || isMatched) return;

            // 7200 samples is 150 ms at 48 kHz.
            const int windowSize = 7200;

            float[]? data = null;
            lock (ringLock)
            {
                // Right after a ClearRingBuffer no analysis runs until 150 ms of fresh audio has
                // arrived.
                if (ringBuffer.Count >= windowSize)
                    data = ringBuffer.Skip(ringBuffer.Count - windowSize).ToArray();
            }
            if (data == null) return;

            float peakAmp = 0f;
            for (int i = 0; i < data.Length; i++)
            {
                float absVal = Math.Abs(data[i]);
                if (absVal > peakAmp) peakAmp = absVal;
            }
            // Frames that produce no confident pitch are split by this peak test into silent and
            // noisy counts below.
            bool hasSignal = peakAmp > 0.01f;

            Native.DetectPitchYIN(data, data.Length, 48000, out double detectedFreq, out double confidence);

            // Accepts a frame only above 0.85 confidence and within 80–1400 Hz.
            if (confidence > 0.85 && detectedFreq >= 80 && detectedFreq <= 1400)
            {
                attempt.DetectionCount++;
                attempt.ConfidenceSum += confidence;
                if (confidence < attempt.MinConfidence) attempt.MinConfidence = confidence;
                if (confidence > attempt.MaxConfidence) attempt.MaxConfidence = confidence;
                if (!hasFirstDetection) { hasFirstDetection = true; firstDetectionTime = DateTime.Now; }

                // Standard MIDI mapping: 440 Hz gives 69, 220 Hz gives 57.
                double detectedMidi = 12.0 * Math.Log(detectedFreq / 440.0, 2) + 69;
                double targetMidi = 12.0 * Math.Log(target.TargetHz / 440.0, 2) + 69;

                string[] names = { "C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B" };
                int rawSemitone = (int)Math.Round(detectedMidi);
                string detName = names[rawSemitone % 12];
                // Example: 110 Hz gives MIDI 45, name index 45 % 12 = 9 ("A") and register 45/12 -
                // 1 = 2.
                int register = (rawSemitone / 12) - 1;

                // Suppress a single stray A# detection when A# is not the target.
                if (detName == "A#" && target.Name != "A#" && lastDetectedNoteName != "A#")
                {
                    lastDetectedNoteName = detName; // update so next call can be identified
                    return; // one-frame delay, then assume it's real if it persists
                }

                lastDetectedNoteName = detName;

                // IsMatch uses a 0.65-semitone tolerance for display, wider than the 0.5 that ends
                // the trial, so the display can show a match before the trial completes.
                PitchDetected?.Invoke(this, new PitchDetectedEventArgs
                {
                    NoteName = detName,
                    Frequency = detectedFreq,
                    Confidence = confidence,
                    Register = register,
                    IsMatch = Math.Abs(detectedMidi - targetMidi) < 0.65
                });

                // Within half a semitone. Example: target 440 Hz (69) and detected 452 Hz give a
                // gap of about 0.47, which is a match.
                if (Math.Abs(detectedMidi - targetMidi) < 0.5)
                {
                    isMatched = true;
                    return;
                }

                double gap = (DateTime.Now - lastIncorrectTime).TotalSeconds;
                // Wrong notes are processed at most once per 0.3 s; lastIncorrectTime starts at
                // the trial start.
                if (gap > 0.3)
                {
                    // Suppress previousTarget bleed (sustain tail from prior chord)
                    if ((DateTime.Now - listeningStartTime).TotalMilliseconds < 100 &&
                        previousTarget != null && detName == previousTarget.SimpleName)
                    {
                        // In the first 100 ms the previous note is ignored at any amplitude and,
                        // unlike the branch below, does not set IntervalicReference.
                        lastIncorrectTime = DateTime.Now;
                        return;
                    }

                    // Opening-note suppression: if previousTarget's note name is detected
                    // while the current note is still ringing, it's sympathetic resonance
                    // from the note we just played — not an intentional guess.
                    // Omitted when amplitude is too low to be intentional sounding or humming.
                    if (previousTarget != null && detName == previousTarget.SimpleName && peakAmp >= 0.02f)
                    {
                        // Records that the player sounded the previous note, and does not count it
                        // as a wrong guess.
                        attempt.IntervalicReference = true;
                        lastIncorrectTime = DateTime.Now;
                        return;
                    }

                    // On an empty list LastOrDefault gives a default tuple whose nameHeard is
                    // null, so the first wrong note is always added. After that, a name and
                    // register equal to the last entry are not repeated.
                    var lastEntry = attempt.IncorrectAttempts.LastOrDefault();
                    if (lastEntry.nameHeard == null || lastEntry.nameHeard != detName || lastEntry.register != register)
                    {
                        // gap is the time in seconds since the previous wrong note or the start of
                        // listening.
                        attempt.IncorrectAttempts.Add((detName, register, gap));
                    }
                    lastIncorrectTime = DateTime.Now;
                }
            }
            else
            {
                // Below-threshold counts pitched frames that had some confidence; otherwise a
                // frame with a peak above 0.01 counts as signal without pitch.
                if (confidence > 0.3 && detectedFreq >= 80 && detectedFreq <= 1400)
                    attempt.BelowThresholdCount++;
                else if (hasSignal)
                    attempt.SilentCallbackCount++;
            }
        }

        private void ClearRingBuffer()
        {
            // Takes ringLock because FeedAudio may be writing at the same time.
            lock (ringLock) ringBuffer.Clear();
        }

        // ── Helpers ──

        private int CountTotalNotes(int notesPerZone, int overlap)
        {
            // Walks from StartFret up to MaxFret in steps of WindowSize - overlap, summing the
            // smaller of notesPerZone and each pool size. It adds no trailing partial zone and
            // returns 0 when StartFret > MaxFret.
            int total = 0;
            int currentMinFret = StartFret;
            while (currentMinFret + WindowSize <= MaxFret)
            {
                var pool = FretboardNavigator.GenerateFretboard(currentMinFret + WindowSize)
                    .Where(n => n.FretNumber >= currentMinFret && n.FretNumber <= currentMinFret + WindowSize)
                    .Where(n => ScaleBrain.ScaleContains(currentScale, n.Name))
                    .ToList();
                total += Math.Min(notesPerZone, pool.Count);
                currentMinFret += WindowSize - overlap;
            }
            return total;
        }

        /// <summary>
        /// Picks count notes from candidates with repetition allowed. Each pick must lie within
        /// SemitoneRange of the one before it (the first uses previous or a random candidate), and
        /// the filters drop names that would repeat too often.
        /// </summary>
        private List<GuitarNote> SelectNotesWithRegisterConstraint(
            List<GuitarNote> candidates, int count, GuitarNote? previous)
        {
            var result = new List<GuitarNote>();
            var rng = new Random();

            // An empty pool gives an empty path; RunSession then skips the zone.
            if (candidates.Count == 0) return result;

            // With no previous note the anchor is a random candidate; that candidate is not itself
            // added to the result.
            GuitarNote anchor = previous
                ?? candidates[rng.Next(candidates.Count)];

            for (int i = 0; i < count; i++)
            {
                // Last 2 sequence positions (previous result + any picked within this zone)
                var recentNames = new HashSet<string>();
                var tail = new List<string>();
                if (previous != null) tail.Add(previous.Name);
                tail.AddRange(result.Select(n => n.Name));
                // Looks at the last two names of previous plus picks so far, and bans a name only
                // when both are the same. [E, E] bans E; [E, G] bans nothing.
                foreach (var kv in tail.Skip(Math.Max(0, tail.Count - 2)).GroupBy(n => n).ToDictionary(g => g.Key, g => g.Count()))
                    if (kv.Value >= 2) recentNames.Add(kv.Key);

                // Also ban immediate repeat of the anchor — regardless of min fret constraint
                string? anchorName = anchor?.Name;
                // The anchor's name is banned unless unused unisons remain. With an allowance of
                // 0, a note never directly repeats its predecessor's name when another choice
                // exists.
                if (sessionUnisonAllowed == 0 || !(sessionUnisonCount < sessionUnisonAllowed))
                    if (anchorName != null) recentNames.Add(anchorName);

                // Register constraint: SemitoneRange=0 means no constraint (advanced mode uses the full fretboard)
                List<GuitarNote> inRegister;
                if (SemitoneRange == 0)
                {
                    inRegister = candidates.ToList();
                }
                else
                {
                    int anchorMidi = GetMidiNoteNumber(anchor);
                    // Example: anchor MIDI 52 with SemitoneRange 5 keeps candidates from MIDI 47
                    // to 57. When none fit, the whole pool is used.
                    inRegister = candidates
                        .Where(n => Math.Abs(GetMidiNoteNumber(n) - anchorMidi) <= SemitoneRange)
                        .ToList();
                    if (inRegister.Count == 0)
                        inRegister = candidates.ToList();
                }

                var allowed = inRegister.Where(n => !recentNames.Contains(n.Name)).ToList();
                // When the bans exclude every note in range, the bans are dropped rather than
                // returning nothing.
                if (allowed.Count == 0) allowed = inRegister;

                var selected = allowed[rng.Next(allowed.Count)];
                if (anchorName != null && selected.Name == anchorName)
                    sessionUnisonCount++;
                result.Add(selected);
                // The anchor moves to each pick, so the range limits each step, not the spread
                // from the first note.
                anchor = selected;
            }

            return result;
        }

        private int GetScaleDegree(string noteName)
        {
            // Names are converted to sharps before lookup. The result is 1-based, with 0 for a
            // name outside the scale.
            int idx = ScaleBrain.ScaleIndexOf(currentScale, ScaleBrain.ToSharp(noteName));
            return idx < 0 ? 0 : idx + 1;
        }

        private string GetScaleDegreeLabel(string noteName)
        {
            int degree = GetScaleDegree(noteName);
            string[] ordinals = { "", "1st", "2nd", "3rd", "4th", "5th", "6th", "7th" };
            // Example: degree 5 with Key "C" gives "5th of C Major"; a note outside the scale
            // gives an empty label.
            if (degree <= 0 || degree >= ordinals.Length) return "";
            return $"{ordinals[degree]} of {Key} Major";
        }

        // Returns semitones from `from` to `to`: positive = ascending, negative = descending, 0 = unison
        private static int SignedSemitones(GuitarNote from, GuitarNote to)
        {
            // Rounds the difference of fractional MIDI values, so slightly detuned target
            // frequencies still give whole semitones.
            double fromMidi = 12.0 * Math.Log(from.TargetHz / 440.0, 2) + 69;
            double toMidi   = 12.0 * Math.Log(to.TargetHz   / 440.0, 2) + 69;
            return (int)Math.Round(toMidi - fromMidi);
        }

        /// <summary>
        /// Builds the hint text for an interval, e.g. 7 semitones up from C gives "Perfect 5th
        /// above C".
        /// </summary>
        private string GetDirectionalIntervalLabel(GuitarNote from, GuitarNote to)
        {
            string fromNote = ScaleBrain.GetDisplayName(from.Name, currentScale);
            int semitones = SignedSemitones(from, to);
            string[] intervalNames = { "Unison","Minor 2nd","Major 2nd","Minor 3rd","Major 3rd","Perfect 4th","Tritone","Perfect 5th","Minor 6th","Major 6th","Minor 7th","Major 7th" };

            if (semitones == 0) return $"Same note as {fromNote}";
            string dir = semitones > 0 ? "above" : "below";
            // Modulo 12 folds compound intervals: 19 semitones gives "Perfect 5th", and 24 gives
            // "Octave".
            int absSemi = Math.Abs(semitones) % 12;
            if (absSemi == 0) return $"Octave {dir} {fromNote}";
            return $"{intervalNames[absSemi]} {dir} {fromNote}";
        }

        /// <summary>
        /// Short log form of the interval with an "up" or "dn" prefix. Examples: -3 gives "dnm3",
        /// 14 gives "upM9", 24 gives "up2 Octaves", and 28 gives "upM3+2Oct".
        /// </summary>
        private string CalculateInterval(GuitarNote from, GuitarNote to)
        {
            double fromMidi = 12.0 * Math.Log(from.TargetHz / 440.0, 2) + 69;
            double toMidi = 12.0 * Math.Log(to.TargetHz / 440.0, 2) + 69;
            int semitones = (int)Math.Round(toMidi - fromMidi);
            if (semitones == 0) return "Unison";
            string direction = semitones > 0 ? "up" : "dn";
            int absSemi = Math.Abs(semitones);
            string[] simpleIntervals = { "Unison","m2","M2","m3","M3","P4","TT","P5","m6","M6","m7","M7" };
            string[] compoundIntervals = { "Octave","m9","M9","m10","M10","P11","TT+Oct","P12","m13","M13","m14","M14" };
            if (absSemi <= 11) return direction + simpleIntervals[absSemi];
            if (absSemi == 12) return direction + "Octave";
            if (absSemi <= 23) return direction + compoundIntervals[absSemi - 12];
            if (absSemi % 12 == 0) return $"{direction}{absSemi / 12} Octaves";
            int octaves = absSemi / 12;
            int remainder = absSemi % 12;
            return $"{direction}{simpleIntervals[remainder]}+{octaves}Oct";
        }

        /// <summary>
        /// Nearest MIDI number for a note's target frequency; 82.41 Hz gives 40.
        /// </summary>
        internal static int GetMidiNoteNumber(GuitarNote n)
            => (int)Math.Round(12.0 * Math.Log(n.TargetHz / 440.0, 2) + 69);
    }
}
