/*
 * Appends each trial to qa_log.csv in a qa_logs folder beside the executable, and writes the
 * header only when that file does not exist yet. When audio is supplied, it also saves the trial's
 * audio as a 48 kHz mono float WAV and records that file's name in the row's last column.
 * MainViewModel calls it once for each completed trial. Fields are formatted with the invariant
 * culture and quoted when needed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using NAudio.Wave;

namespace GuitarTrainerGUI
{
    // Per-trial QA log: one CSV row a trial, and the trial's recorded audio as WAV beside it
    public static class QaLogger
    {
        private static readonly string logDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "qa_logs");

        private const string Header =
            "Time,TrialNumber,TargetNote,StringNumber,FretNumber,ScaleDegree,Register,IntervalFromPrevious," +
            "TotalTimeToMatch,HintLevel,DetectionCount,BelowThresholdCount,AvgConfidence,MinConfidence,MaxConfidence," +
            "MsToFirstDetection,MsToMatch,SilentCallbackCount,PeakSignalLevel,IntervalicReference,IncorrectAttempts," +
            "ChordFallbackUsed,ChordFallbackReason,WavFile";

        public static void LogTrial(NoteAttempt attempt, float[] trialAudio)
        {
            // CreateDirectory does nothing if the folder already exists, so calling it on every
            // trial is harmless.
            Directory.CreateDirectory(logDirectory);
            DateTime now = DateTime.Now;

            // The time in the name keeps later sessions from overwriting earlier recordings
            string wavFile = "";
            // With null or empty audio, no file is written and the WavFile column stays empty.
            if (trialAudio != null && trialAudio.Length > 0)
            {
                wavFile = $"{now:yyyyMMdd_HHmmss_fff}_trial{attempt.TrialNumber}_{attempt.TargetNote}.wav";
                using var writer = new WaveFileWriter(Path.Combine(logDirectory, wavFile),
                                                      WaveFormat.CreateIeeeFloatWaveFormat(48000, 1));
                writer.WriteSamples(trialAudio, 0, trialAudio.Length);
            }

            // The order of these values must match Header column for column, because the row is
            // joined by position.
            var fields = new List<object>
            {
                now.ToString("yyyy-MM-dd HH:mm:ss.fff"), attempt.TrialNumber, attempt.TargetNote,
                attempt.StringNumber, attempt.FretNumber, attempt.ScaleDegree, attempt.Register,
                attempt.IntervalFromPrevious, attempt.TotalTimeToMatch, attempt.HintLevel, attempt.DetectionCount,
                attempt.BelowThresholdCount, attempt.AvgConfidence, attempt.MinConfidence, attempt.MaxConfidence,
                attempt.MsToFirstDetection, attempt.MsToMatch, attempt.SilentCallbackCount, attempt.PeakSignalLevel,
                attempt.IntervalicReference,
                string.Join("; ", attempt.IncorrectAttempts.Select(i =>
                    $"{i.nameHeard}{i.register} @ {i.timeMs.ToString("0.###", CultureInfo.InvariantCulture)}")),
                attempt.ChordFallbackUsed, attempt.ChordFallbackReason, wavFile
            };

            string logPath = Path.Combine(logDirectory, "qa_log.csv");
            // The check runs before StreamWriter creates the file, so the header is written
            // exactly once, into a new log.
            bool isNew = !File.Exists(logPath);
            using var log = new StreamWriter(logPath, append: true);
            if (isNew) log.WriteLine(Header);
            log.WriteLine(string.Join(",", fields.Select(CsvField)));
        }

        // Quotes a field that holds a comma or a quote
        private static string CsvField(object value)
        {
            string text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
            // Embedded quotes are doubled inside the surrounding quotes; for example, a"b becomes
            // "a""b".
            return text.Contains(',') || text.Contains('"') ? $"\"{text.Replace("\"", "\"\"")}\"" : text;
        }
    }
}
