/*
 * Holds the trainer settings, copies them into the SessionEngine at Start, and turns engine events
 * into the display strings the window binds to. When a session completes, it stores that session's
 * data, builds a profile from its log and clears IsRunning. A drill reruns the engine over the
 * last session's fret range and key, limited to the profile's weak notes. Derived properties such
 * as IsCustom, IsIdle and CanDrill are announced from the setters they depend on.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace GuitarTrainerGUI.ViewModels
{
    // Settings and session display for MainWindow. The engine raises its events on the
    // session thread; plain property changes are marshalled by the WPF bindings.
    public class MainViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// MainWindow also feeds microphone audio into this single engine instance.
        /// </summary>
        public SessionEngine Engine { get; } = new SessionEngine();

        public string[] Keys { get; } = { "C", "G", "D", "A", "E", "B", "F#", "Db", "Ab", "Eb", "Bb", "F" };
        public DifficultyLevel[] Difficulties { get; } = Enum.GetValues<DifficultyLevel>();
        /// <summary>
        /// Fret choices from 0 through 24.
        /// </summary>
        public int[] Frets { get; } = Enumerable.Range(0, 25).ToArray();

        private string key = "C";
        private DifficultyLevel difficulty = DifficultyLevel.Beginner;
        private int semitoneRange = 7;
        private int startFret;
        private int maxFret = 5;
        private int windowSize = 3;
        private int trialsPerZone;
        private double volume = 0.25;
        /// <summary>
        /// -1 matches the "Default" entry's Tag in MainWindow's device list.
        /// </summary>
        private int outputDeviceNumber = -1;
        private string status = "";
        private string prompt = "";
        private string hint = "";
        private string detected = "";
        private string chord = "";
        private string matched = "";
        private bool isRunning;
        private ProfileResult profile;
        private SessionCompletedEventArgs lastSession;

        public MainViewModel()
        {
            Engine.StatusChanged += (s, text) => Status = text;
            Engine.IntroNotePlayed += (s, e) =>
                Prompt = $"First note: {e.DisplayNoteName}{e.Target.Register} ({e.ScaleDegreeLabel})";
            Engine.TrialStarted += (s, e) =>
            {
                Prompt = $"Trial {e.TrialNumber} of {e.TotalTrials}";
                // The chained assignment clears all three texts at the start of each trial.
                Hint = Detected = Matched = "";
            };
            Engine.HintFired += (s, e) => Hint = e.HintText;
            Engine.PitchDetected += (s, e) =>
                Detected = $"{e.NoteName}{e.Register} ({e.Frequency:F1} Hz){(e.IsMatch ? " ✓" : "")}";
            Engine.TriadNotePlayed += (s, e) =>
                Chord = e.NoteIndex < 0 ? "" : $"{e.ChordLabel} {e.NoteName}".Trim();
            Engine.NoteMatched += (s, e) =>
                Matched = string.IsNullOrEmpty(e.IntervalLabel) ? e.DisplayNoteName : $"{e.DisplayNoteName}: {e.IntervalLabel}";
            // Logging runs inside the event handler, so every completed trial writes its CSV row
            // and WAV before the handler returns.
            Engine.TrialCompleted += (s, e) => QaLogger.LogTrial(e.Attempt, e.TrialAudio);
            Engine.SessionCompleted += (s, e) =>
            {
                // StartDrill reuses the stored fret range, key and scale.
                lastSession = e;
                Profile = ProfileBuilder.Build(e.SessionLog);
                Status = "Session complete";
                Prompt = "";
                IsRunning = false;
            };
        }

        // ── Settings, passed on at Start ──

        public string Key { get => key; set => Set(ref key, value); }
        public DifficultyLevel Difficulty
        {
            get => difficulty;
            // IsCustom depends on Difficulty, so its change is raised here as well.
            set { Set(ref difficulty, value); OnPropertyChanged(nameof(IsCustom)); }
        }
        public bool IsCustom => Difficulty == DifficultyLevel.Custom;
        public int SemitoneRange { get => semitoneRange; set => Set(ref semitoneRange, value); }
        public int StartFret { get => startFret; set => Set(ref startFret, value); }
        public int MaxFret { get => maxFret; set => Set(ref maxFret, value); }
        public int WindowSize { get => windowSize; set => Set(ref windowSize, value); }
        public int TrialsPerZone { get => trialsPerZone; set => Set(ref trialsPerZone, value); }
        public double Volume { get => volume; set => Set(ref volume, value); }
        public int OutputDeviceNumber { get => outputDeviceNumber; set => Set(ref outputDeviceNumber, value); }

        // ── What the session shows ──

        public string Status { get => status; private set => Set(ref status, value); }
        public string Prompt { get => prompt; private set => Set(ref prompt, value); }
        public string Hint { get => hint; private set => Set(ref hint, value); }
        public string Detected { get => detected; private set => Set(ref detected, value); }
        public string Chord { get => chord; private set => Set(ref chord, value); }
        public string Matched { get => matched; private set => Set(ref matched, value); }

        public bool IsRunning
        {
            get => isRunning;
            private set
            {
                // isRunning feeds IsIdle and CanDrill, so both are raised along with it.
                Set(ref isRunning, value);
                OnPropertyChanged(nameof(IsIdle));
                OnPropertyChanged(nameof(CanDrill));
            }
        }
        public bool IsIdle => !IsRunning;

        public ProfileResult Profile
        {
            get => profile;
            private set { Set(ref profile, value); OnPropertyChanged(nameof(CanDrill)); }
        }
        /// <summary>
        /// While Profile is null, the lifted comparison null &gt; 0 is false, so no drill is
        /// possible before the first completed session.
        /// </summary>
        public bool CanDrill => !IsRunning && Profile?.WeakNotes.Count > 0;

        // ── Start / Stop ──

        public void Start()
        {
            // GuitarSynth's volume and output device are static settings, so they are set before
            // the engine starts.
            GuitarSynth.MasterVolume = (float)Volume;
            GuitarSynth.OutputDeviceNumber = OutputDeviceNumber;
            Engine.Key = Key;
            Engine.Difficulty = Difficulty;
            Engine.SemitoneRange = SemitoneRange;
            Engine.StartFret = StartFret;
            Engine.MaxFret = MaxFret;
            Engine.WindowSize = WindowSize;
            Engine.TrialsPerZone = TrialsPerZone;
            // Clears any note list left by an earlier StartDrill.
            Engine.DrillNotes = null;
            IsRunning = true;
            Engine.Start();
        }

        /// <summary>
        /// In the shown code, IsRunning is cleared only by the SessionCompleted handler, not here.
        /// </summary>
        public void Stop() => Engine.Stop();

        // Zone test mode over the last session's range: every position of its weak notes
        public void StartDrill()
        {
            if (!CanDrill) return;
            var weakNotes = Profile.WeakNotes;
            // Min and Max accept a reversed range; for example, StartFret 7 with MaxFret 3 drills
            // frets 3 to 7.
            int low = Math.Min(lastSession.StartFret, lastSession.MaxFret);
            int high = Math.Max(lastSession.StartFret, lastSession.MaxFret);
            // Every fretboard position up to the high fret is filtered to the range. Each note is
            // then compared by its spelling in the last session's scale, so it matches how
            // WeakNotes are spelled.
            Engine.DrillNotes = FretboardNavigator.GenerateFretboard(high)
                .Where(n => n.FretNumber >= low)
                .Where(n => weakNotes.Contains(ScaleBrain.GetDisplayName(n.Name, lastSession.Scale)))
                .ToList();
            Engine.DrillDescription = "weak notes " + string.Join(", ", weakNotes);
            // Only the key is reset here; the other engine settings keep the values from the last
            // Start.
            Engine.Key = lastSession.Key;
            IsRunning = true;
            Engine.Start();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>
        /// CallerMemberName supplies the calling property's name, so each setter raises its own
        /// change notice.
        /// </summary>
        private void Set<T>(ref T field, T value, [CallerMemberName] string name = "")
        {
            // An equal value returns early, so no change notice is raised.
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            OnPropertyChanged(name);
        }
    }
}
