/*
 * FedSession is an xUnit class fixture, built once and shared by the tests that declare it. It
 * runs a real session through MainViewModel and records the trial events and the final display
 * state. Play blocks while it synthesizes audio, so the constructor returns only after the session
 * completes. The drill test calls Play again, which resets Completed and Trials, so the first
 * run's results are copied into Session, SessionTrials and Shown. StopEndsARunningSession uses its
 * own view model and feeds no audio.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using GuitarTrainerGUI.ViewModels;
using NAudio.Wave;
using Xunit;

namespace GuitarTrainerGUI.Tests
{
    // One session in C over frets 0 to 3, two trials, the second slow and first answered wrongly.
    // It plays the guitar for the engine: a sine at the announced target, fed through FeedAudio
    // in 20 ms chunks at the pace of the clock, as the window feeds the microphone.
    public class FedSession
    {
        /// <summary>
        /// This folder sits under the test output directory and is deleted before the session, so
        /// the CSV starts with this run's rows.
        /// </summary>
        public static readonly string QaDirectory = Path.Combine(AppContext.BaseDirectory, "qa_logs");
        /// <summary>
        /// This is the trial number that gets two seconds of a wrong note before the target.
        /// </summary>
        private const int SlowTrial = 2;

        public MainViewModel ViewModel { get; } = new MainViewModel();
        public SessionCompletedEventArgs Completed { get; private set; }
        public List<TrialStartedEventArgs> Trials { get; } = new();
        /// <summary>
        /// The QA-log test reads this frequency to find the wrong note's name in the CSV and its
        /// pitch in the WAV.
        /// </summary>
        public double WrongHz { get; private set; }

        // The first session's results, kept apart from the drill, which plays on the same view model
        public SessionCompletedEventArgs Session { get; }
        public List<TrialStartedEventArgs> SessionTrials { get; }
        public (bool isRunning, string status, string detected, string matched, ProfileResult profile) Shown { get; }

        /// <summary>
        /// The field is volatile so the feeding loop in Play sees each new target that the event
        /// handlers set.
        /// </summary>
        private volatile float targetHz;
        /// <summary>
        /// The wrong note is fed while DateTime.Now is still before this time.
        /// </summary>
        private DateTime wrongUntil;
        /// <summary>
        /// This holds the simple name of the last announced note, which the wrong note must not
        /// share.
        /// </summary>
        private string previousName = "";

        public FedSession()
        {
            var engine = ViewModel.Engine;
            // Aiming at the intro note as well means the fed sine follows every note the engine
            // announces, not only trial targets.
            engine.IntroNotePlayed += (s, e) => Aim(e.Target);
            engine.TrialStarted += (s, e) =>
            {
                Trials.Add(e);
                // Session is still null only during the constructor's Play, so the drill gets no
                // wrong note.
                if (e.TrialNumber == SlowTrial && Session == null) // not in the drill
                {
                    // A wrong note for two seconds first; not the previous note, which counts as a reference
                    WrongHz = Enumerable.Range(1, 2).Select(k => e.Target.TargetHz * Math.Pow(2, k / 12.0))
                        .First(hz => NameOf(hz) != previousName);
                    wrongUntil = DateTime.Now.AddSeconds(2);
                }
                Aim(e.Target);
            };
            engine.SessionCompleted += (s, e) => Completed = e;

            if (Directory.Exists(QaDirectory)) Directory.Delete(QaDirectory, true);
            ViewModel.Key = "C";
            ViewModel.StartFret = 0;
            ViewModel.MaxFret = 3;
            ViewModel.TrialsPerZone = 2;
            // Play returns only once SessionCompleted has fired, or fails after 90 s.
            Play(ViewModel.Start);

            // These are snapshotted now because the drill's Play reuses Completed and Trials.
            Session = Completed;
            SessionTrials = Trials.ToList();
            var vm = ViewModel;
            // The display state is captured before later Play calls on the same view model can
            // change it.
            Shown = (vm.IsRunning, vm.Status, vm.Detected, vm.Matched, vm.Profile);
        }

        /// <summary>
        /// The last character of the note name is dropped, so the result compares with SimpleName,
        /// which has no octave.
        /// </summary>
        private static string NameOf(double hz) => GuitarSynth.PianoSamplePlayer.FrequencyToNoteName(hz)[..^1];

        private void Aim(GuitarNote target)
        {
            targetHz = (float)target.TargetHz;
            previousName = target.SimpleName;
        }

        /// <summary>
        /// Play resets the per-run results, starts the session, then feeds audio at real-time pace
        /// until completion or a 90 s limit.
        /// </summary>
        public void Play(Action start)
        {
            Completed = null;
            Trials.Clear();
            start();
            var clock = Stopwatch.StartNew();
            long fed = 0;
            // The phase is carried across chunks and frequency changes so the sine stays
            // continuous at chunk boundaries.
            double phase = 0;
            while (Completed == null && clock.Elapsed < TimeSpan.FromSeconds(90))
            {
                // At 48 samples per millisecond (48 kHz), this feeds chunks until the samples fed
                // catch up with the elapsed time.
                while (fed < clock.ElapsedMilliseconds * 48)
                {
                    double hz = DateTime.Now < wrongUntil ? WrongHz : targetHz;
                    // 960 samples is 20 ms at 48 kHz.
                    var chunk = new float[960];
                    for (int i = 0; i < chunk.Length; i++)
                    {
                        phase += 2 * Math.PI * hz / 48000;
                        chunk[i] = (float)(0.5 * Math.Sin(phase));
                    }
                    ViewModel.Engine.FeedAudio(chunk);
                    fed += chunk.Length;
                }
                // A short sleep keeps the loop near real time; any lag is caught up on the next
                // pass.
                Thread.Sleep(5);
            }
            Assert.True(Completed != null, "the session did not complete");
        }
    }

    public class SessionTests : IClassFixture<FedSession>
    {
        private readonly FedSession session;

        /// <summary>
        /// xUnit injects the shared fixture, so every test sees the same completed session.
        /// </summary>
        public SessionTests(FedSession session) => this.session = session;

        [Fact]
        public void SessionRunsFromStartToCompletionOnFedAudio()
        {
            var log = session.Session.SessionLog;
            Assert.Equal(new[] { 1, 2 }, log.Select(a => a.TrialNumber));
            // Both trials must finish without hints, even the slow one with the wrong note.
            Assert.All(log, a => Assert.Equal(0, a.HintLevel));

            var shown = session.Shown;
            Assert.False(shown.isRunning);
            Assert.Equal("Session complete", shown.status);
            Assert.EndsWith("✓", shown.detected);
            // The matched text must begin with the last trial's target note.
            Assert.StartsWith(log[1].TargetNote, shown.matched);
            Assert.Equal(2, shown.profile.FluentCount + shown.profile.IntervallicCount + shown.profile.DevelopingCount);
        }

        [Fact]
        public void QaLogHasARowForEachTrialAndTheWrongNoteAndTheTrialAudio()
        {
            var rows = File.ReadAllLines(Path.Combine(FedSession.QaDirectory, "qa_log.csv"));
            Assert.StartsWith("Time,TrialNumber,TargetNote", rows[0]);
            // Row 0 is the header, and rows 1 and 2 belong to the first session; any drill rows
            // come after them.
            var sessionRows = rows.Skip(1).Take(2).Select(r => r.Split(',')).ToList();
            Assert.Equal(new[] { "1", "2" }, sessionRows.Select(r => r[1]));

            var slow = sessionRows[1];
            string wrongNote = GuitarSynth.PianoSamplePlayer.FrequencyToNoteName(session.WrongHz);
            // The slow trial's row must mention the wrong note's full name followed by " @ ".
            Assert.Contains(wrongNote + " @ ", string.Join(",", slow));

            // The WAV holds what was fed while listening: the wrong note first, the target last
            using var wav = new WaveFileReader(Path.Combine(FedSession.QaDirectory, slow[^1]));
            Assert.Equal(48000, wav.WaveFormat.SampleRate);
            Assert.Equal(1, wav.WaveFormat.Channels);
            var attempt = session.Session.SessionLog[1];
            // The buffer is one sample longer than expected, so a read of exactly
            // RecordedAudio.Length shows the file holds no extra samples.
            var audio = new float[attempt.RecordedAudio.Length + 1];
            int length = wav.ToSampleProvider().Read(audio, 0, audio.Length);
            Assert.Equal(attempt.RecordedAudio.Length, length);
            // The recording must run between 0.05 s and 0.5 s longer than the time to match.
            Assert.InRange(length / 48000.0, attempt.TotalTimeToMatch + 0.05, attempt.TotalTimeToMatch + 0.5);

            // The first 7200 samples (150 ms) fall well inside the two seconds of wrong note.
            Native.DetectPitchYIN(audio, 7200, 48000, out double first, out _);
            Native.DetectPitchYIN(audio[(length - 7200)..length], 7200, 48000, out double last, out _);
            // A 1% tolerance is about 17 cents.
            Assert.Equal(session.WrongHz, first, session.WrongHz * 0.01);
            Assert.Equal(session.SessionTrials[1].Target.TargetHz, last, last * 0.01);
        }

        [Fact]
        public void DrillPlaysEveryPositionOfTheSlowNoteAndNothingElse()
        {
            var vm = session.ViewModel;
            string slowNote = session.Session.SessionLog[1].TargetNote;
            // With only two trials, the slow one is the only note above the mean time, so it is
            // the only weak note.
            Assert.Equal(new[] { slowNote }, vm.Profile.WeakNotes);
            Assert.True(vm.CanDrill);

            // These are all positions up to fret 3 whose displayed name in the session's scale is
            // the slow note. They are kept in GenerateFretboard order, which the drill's trial
            // order must match.
            var positions = FretboardNavigator.GenerateFretboard(3)
                .Where(n => ScaleBrain.GetDisplayName(n.Name, session.Session.Scale) == slowNote)
                .Select(n => (n.StringNumber, n.FretNumber));
            // By now wrongUntil has passed and Session is set, so the drill is fed only target
            // pitches.
            session.Play(vm.StartDrill);

            Assert.Equal(positions, session.Trials.Select(t => (t.Target.StringNumber, t.Target.FretNumber)));
            Assert.Contains(slowNote, vm.Engine.DrillDescription);
        }

        [Fact]
        public void StopEndsARunningSession()
        {
            // This is a fresh view model rather than the fixture's, with its default settings and
            // no audio fed.
            var vm = new MainViewModel();
            var started = new ManualResetEventSlim();
            var completed = new ManualResetEventSlim();
            vm.Engine.IntroNotePlayed += (s, e) => started.Set();
            vm.Engine.SessionCompleted += (s, e) => completed.Set();

            vm.Start();
            Assert.True(vm.IsRunning);
            // The test waits for the intro note so that Stop hits a session that is actually
            // running.
            Assert.True(started.Wait(TimeSpan.FromSeconds(10)));
            vm.Stop();

            Assert.True(completed.Wait(TimeSpan.FromSeconds(5)));
            Assert.False(vm.IsRunning);
            // The session stopped before any trial, so no weak notes are reported.
            Assert.Empty(vm.Profile.WeakNotes);

            // A Start straight after a Stop runs one session, not the stopped one beside it
            int intros = 0;
            // This handler counts only intro notes played after this point.
            vm.Engine.IntroNotePlayed += (s, e) => Interlocked.Increment(ref intros);
            vm.Start();
            vm.Stop();
            vm.Start();
            // Two seconds gives the surviving session time to play its intro; exactly one intro
            // must be counted.
            Thread.Sleep(2000);
            vm.Stop();
            Assert.Equal(1, intros);
        }
    }
}
