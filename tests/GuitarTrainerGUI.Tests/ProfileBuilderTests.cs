/*
 * Tests how ProfileBuilder.Build sorts a NoteAttempt log into fluent, intervallic and developing
 * trials. It checks the counts and percentages, the assessment level and how ties break, the
 * per-dimension timing tables with their strongest and weakest entries, the observations, the list
 * of weak notes, and the empty-log case. The Attempt helper fills default fields, so each test
 * sets only the ones it varies.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace GuitarTrainerGUI.Tests
{
    public class ProfileBuilderTests
    {
        /// <summary>
        /// The defaults are no hint, no reference, interval upM2 and string 3; ScaleDegreeLabel is
        /// built from the note name.
        /// </summary>
        private static NoteAttempt Attempt(string note, double seconds, int hintLevel = 0, bool reference = false,
                                           string interval = "upM2", int stringNumber = 3)
            => new NoteAttempt
            {
                TargetNote = note, TotalTimeToMatch = seconds, HintLevel = hintLevel, IntervalicReference = reference,
                IntervalFromPrevious = interval, ScaleDegreeLabel = note + " degree", StringNumber = stringNumber
            };

        [Fact]
        public void AHintMakesATrialDevelopingBeforeAReference()
        {
            // C has both a hint and a reference but counts as developing, while D and E count as
            // intervallic and F as fluent: 1, 2 and 1 of 4 trials, or 25%, 50% and 25%.
            var profile = ProfileBuilder.Build(new List<NoteAttempt>
            {
                Attempt("C", 1, hintLevel: 2, reference: true),
                Attempt("D", 1, reference: true),
                Attempt("E", 1, reference: true),
                Attempt("F", 1),
            });

            Assert.Equal((1, 2, 1), (profile.FluentCount, profile.IntervallicCount, profile.DevelopingCount));
            Assert.Equal((25.0, 50.0, 25.0), (profile.FluentPercent, profile.IntervallicPercent, profile.DevelopingPercent));
            Assert.Equal("Intervallic", profile.AssessmentLevel);
            Assert.Contains("50%", profile.OverallAssessment);
        }

        [Fact]
        public void TiesGoToFluentThenIntervallic()
        {
            // There is one fluent and one developing trial; the tie must resolve to Fluent.
            Assert.Equal("Fluent", ProfileBuilder.Build(new List<NoteAttempt>
                { Attempt("C", 1), Attempt("D", 1, hintLevel: 1) }).AssessmentLevel);
            // There is one intervallic and one developing trial; the tie must resolve to
            // Intervallic.
            Assert.Equal("Intervallic", ProfileBuilder.Build(new List<NoteAttempt>
                { Attempt("C", 1, reference: true), Attempt("D", 1, hintLevel: 1) }).AssessmentLevel);
        }

        [Fact]
        public void DimensionsMarkFastestAndSlowestAndWeakNotesAreTheSlowOnes()
        {
            // The Start interval of the first attempt does not appear among the Interval entries.
            // upM2 averages (1+2)/2 = 1.5 s over 2 trials, dnM3 is 3 s and upP5 is 7 s.
            var profile = ProfileBuilder.Build(new List<NoteAttempt>
            {
                Attempt("C", 9, interval: "Start", stringNumber: 5),
                Attempt("D", 1, interval: "upM2"),
                Attempt("E", 2, interval: "upM2"),
                Attempt("C", 3, interval: "dnM3"),
                Attempt("G", 7, interval: "upP5"),
            });

            var interval = profile.Dimensions.Single(d => d.Title == "Interval");
            Assert.Equal(new[] { "upM2", "dnM3", "upP5" }, interval.Entries.Select(e => e.Label));
            Assert.Equal((2, 1.5), (interval.Entries[0].Count, interval.Entries[0].Avg));
            Assert.True(interval.IsRelevant);
            Assert.True(interval.Entries[0].IsStrongest);
            Assert.True(interval.Entries[2].IsWeakest);
            // Three observations are expected from this log, the first of them naming the interval
            // extremes.
            Assert.Equal(3, profile.Observations.Count);
            Assert.Contains("fastest upM2 (1.5 s), slowest upP5 (7.0 s)", profile.Observations[0]);

            // Mean 4.4 s: G (7 s) and C (6 s) above it, slowest first
            Assert.Equal(new[] { "G", "C" }, profile.WeakNotes);

            // Both attempts use the default string 3, so the String dimension has a single entry.
            // It is then marked not relevant, and nothing is flagged strongest or weakest.
            var single = ProfileBuilder.Build(new List<NoteAttempt> { Attempt("C", 1), Attempt("D", 2) })
                .Dimensions.Single(d => d.Title == "String");
            Assert.False(single.IsRelevant);
            Assert.DoesNotContain(single.Entries, e => e.IsStrongest || e.IsWeakest);
        }

        [Fact]
        public void AnEmptyLogGivesZerosAndSaysSo()
        {
            // An empty log must give 0 for the percentages, not the result of dividing by a zero
            // count.
            var profile = ProfileBuilder.Build(new List<NoteAttempt>());
            Assert.Equal((0, 0, 0), (profile.FluentCount, profile.IntervallicCount, profile.DevelopingCount));
            Assert.Equal(0, profile.FluentPercent);
            Assert.Contains("No trial", profile.OverallAssessment);
            Assert.Empty(profile.WeakNotes);
        }
    }
}
