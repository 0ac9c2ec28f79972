/*
 * Turns a log of note attempts into a profile for display. Build sorts each attempt into one of
 * three classes by hint use and interval reference, then derives counts, percentages and a
 * dominant level. It groups attempts by interval, scale degree and string through BuildDimension,
 * which flags each dimension's fastest and slowest group. Observations read those flags, so the
 * dimensions must be built first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GuitarTrainerGUI
{
    /// <summary>
    /// Builds the player's profile from a session log.
    /// </summary>
    public static class ProfileBuilder
    {
        public static ProfileResult Build(List<NoteAttempt> sessionLog)
        {
            var result = new ProfileResult();
            if (sessionLog.Count == 0)
            {
                result.OverallAssessment = "No trial was completed.";
                return result;
            }

            // A hint makes a trial Developing; else reaching it from the previous note, Intervallic
            result.DevelopingCount = sessionLog.Count(a => a.HintLevel > 0);
            result.IntervallicCount = sessionLog.Count(a => a.HintLevel == 0 && a.IntervalicReference);
            // Fluent is the remainder, so the three counts always add up to the log size.
            result.FluentCount = sessionLog.Count - result.DevelopingCount - result.IntervallicCount;
            // Each share is rounded to one decimal, so the three may not sum to exactly 100, e.g.
            // 1, 1 and 1 of 3 give 33.3 each.
            result.FluentPercent = Percent(result.FluentCount, sessionLog.Count);
            result.IntervallicPercent = Percent(result.IntervallicCount, sessionLog.Count);
            result.DevelopingPercent = Percent(result.DevelopingCount, sessionLog.Count);

            // Ties go to Fluent, then Intervallic
            if (result.FluentCount >= result.IntervallicCount && result.FluentCount >= result.DevelopingCount)
                result.AssessmentLevel = "Fluent";
            else if (result.IntervallicCount >= result.DevelopingCount)
                result.AssessmentLevel = "Intervallic";
            else
                result.AssessmentLevel = "Developing";
            result.OverallAssessment = $"{result.FluentPercent}% found at once, {result.IntervallicPercent}% " +
                                       $"reached from the previous note, {result.DevelopingPercent}% needed a hint.";

            // Attempts labelled "Start" have no previous note and are left out, so this dimension
            // can end up with no entries.
            result.Dimensions.Add(BuildDimension("Interval",
                sessionLog.Where(a => a.IntervalFromPrevious != "Start"), a => a.IntervalFromPrevious));
            result.Dimensions.Add(BuildDimension("Scale degree", sessionLog, a => a.ScaleDegreeLabel));
            result.Dimensions.Add(BuildDimension("String", sessionLog, a => a.StringNumber.ToString()));

            foreach (var dimension in result.Dimensions.Where(d => d.IsRelevant))
            {
                // First cannot fail here, because BuildDimension sets both flags whenever
                // IsRelevant is true.
                var strongest = dimension.Entries.First(e => e.IsStrongest);
                var weakest = dimension.Entries.First(e => e.IsWeakest);
                result.Observations.Add($"{dimension.Title}: fastest {strongest.Label} ({strongest.Avg:F1} s), " +
                                        $"slowest {weakest.Label} ({weakest.Avg:F1} s)");
            }

            double sessionMean = sessionLog.Average(a => a.TotalTimeToMatch);
            // Lists target notes whose own mean time is above the session mean, slowest first;
            // e.g. A at 2 s and 4 s and B at 1 s give a mean of 2.33 s, so only A (3 s) is listed.
            result.WeakNotes = sessionLog.GroupBy(a => a.TargetNote)
                .Select(g => (note: g.Key, avg: g.Average(a => a.TotalTimeToMatch)))
                .Where(n => n.avg > sessionMean)
                .OrderByDescending(n => n.avg)
                .Select(n => n.note)
                .ToList();
            return result;
        }

        private static double Percent(int count, int total) => Math.Round(100.0 * count / total, 1);

        private static ProfileDimension BuildDimension(string title, IEnumerable<NoteAttempt> attempts,
                                                       Func<NoteAttempt, string> label)
        {
            var entries = attempts.GroupBy(label)
                .Select(g => new ProfileEntry { Label = g.Key, Count = g.Count(), Avg = g.Average(a => a.TotalTimeToMatch) })
                .ToList();
            // A dimension needs at least two distinct labels to compare, so a single group is
            // marked not relevant and gets no flags.
            var dimension = new ProfileDimension { Title = title, IsRelevant = entries.Count >= 2, Entries = entries };
            if (dimension.IsRelevant)
            {
                // MinBy and MaxBy take the first entry on ties, so if every average is equal the
                // same entry is both strongest and weakest.
                entries.MinBy(e => e.Avg).IsStrongest = true;
                entries.MaxBy(e => e.Avg).IsWeakest = true;
            }
            return dimension;
        }
    }

    /// <summary>
    /// Vertikale Dimension: Bündelt alle ProfileEntries einer strukturellen Achse
    /// (Intervallklassen, Akkordsymbol, Akkordstruktur, Voicing).
    /// </summary>
    public class ProfileDimension
    {
        public string Title { get; set; }
        /// <summary>Signalisiert, ob für diesen Spieler eine relevante Datenbasis vorliegt.</summary>
        public bool IsRelevant { get; set; }
        public List<ProfileEntry> Entries { get; set; } = new List<ProfileEntry>();
    }

    /// <summary>
    /// Das gelieferte Paket für den UI-Renderer.
    /// </summary>
    public class ProfileResult
    {
        public string OverallAssessment  { get; set; }
        /// <summary>
        /// Holds "Fluent", "Intervallic" or "Developing", or null when the log is empty.
        /// </summary>
        public string AssessmentLevel    { get; set; }

        public int    FluentCount        { get; set; }
        public int    IntervallicCount   { get; set; }
        public int    DevelopingCount    { get; set; }

        public double FluentPercent      { get; set; }
        public double IntervallicPercent { get; set; }
        public double DevelopingPercent  { get; set; }

        /// <summary>
        /// ImmediatePercent = FluentPercent.
        /// </summary>
        public double ImmediatePercent => FluentPercent;

        public List<ProfileDimension> Dimensions { get; set; } = new List<ProfileDimension>();
        public List<string> Observations { get; set; } = new List<string>();
        /// <summary>
        /// Note names from TargetNote, ordered from slowest to fastest average.
        /// </summary>
        public List<string> WeakNotes    { get; set; } = new List<string>();
    }

    /// <summary>
    /// Abbildung einer atomaren Leistungsmessung.
    /// </summary>
    public class ProfileEntry
    {
        public string Label        { get; set; }
        /// <summary>
        /// Mean TotalTimeToMatch of the group, shown in seconds with one decimal in the
        /// observations.
        /// </summary>
        public double Avg          { get; set; }
        public int    Count        { get; set; }
        /// <summary>
        /// Set only by BuildDimension and only in relevant dimensions.
        /// </summary>
        public bool   IsStrongest  { get; set; }
        public bool   IsWeakest    { get; set; }
    }
}
