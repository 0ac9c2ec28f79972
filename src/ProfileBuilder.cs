using System.Collections.Generic;

namespace GuitarTrainerGUI
{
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
        public List<string> WeakNotes    { get; set; } = new List<string>();
    }

    /// <summary>
    /// Abbildung einer atomaren Leistungsmessung.
    /// </summary>
    public class ProfileEntry
    {
        public string Label        { get; set; }
        public double Avg          { get; set; }
        public int    Count        { get; set; }
        public bool   IsStrongest  { get; set; }
        public bool   IsWeakest    { get; set; }
    }
}
