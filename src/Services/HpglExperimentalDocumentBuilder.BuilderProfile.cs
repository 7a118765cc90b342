/*
 * Writes a timestamped profiling log for the document builder. BeginBuilderProfile1018A chooses a
 * per-source text file, restarts a shared static stopwatch and overwrites the file with a BEGIN
 * line. BuilderProfile1018A then appends lines with elapsed milliseconds and GC memory. The path
 * and stopwatch are static, so each Begin call redirects later lines from every builder instance.
 * Failures are swallowed, so logging cannot abort a build.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace PriveVia.Services
{
    public sealed partial class HpglExperimentalDocumentBuilder
    {
        /// <summary>
        /// Null until the first Begin call; until then, log lines report totalMs=-1.
        /// </summary>
        private static Stopwatch BuilderProfileWatch1018A;

        private static void BeginBuilderProfile1018A(HpglExperimentalParseResult parse)
        {
            try
            {
                // Keeps only the file name without extension and replaces invalid file-name
                // characters, e.g. "piece?1.plt" becomes "piece_1".
                string source = System.IO.Path.GetFileNameWithoutExtension(parse?.SourceName ?? "HPGL");
                foreach (char c in System.IO.Path.GetInvalidFileNameChars()) source = source.Replace(c, '_');
                if (string.IsNullOrWhiteSpace(source)) source = "HPGL";
                string dir = @"C:\hpgl";
                // If the fixed directory cannot be created, the log goes to the user's temp folder
                // instead.
                try { System.IO.Directory.CreateDirectory(dir); }
                catch { dir = System.IO.Path.GetTempPath(); }
                BuilderProfilePath1018A = System.IO.Path.Combine(dir, "HPGL_BUILDER_PROFILE_PATCH1018A_" + source + ".txt");
                BuilderProfileWatch1018A = Stopwatch.StartNew();
                int rawPaths = parse?.Paths?.Count ?? 0;
                // WriteAllText overwrites, so each build of the same source starts a fresh log.
                System.IO.File.WriteAllText(BuilderProfilePath1018A, "[" + System.DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) + "] BEGIN, source=" + (parse?.SourceName ?? string.Empty) + ", rawPaths=" + rawPaths.ToString(CultureInfo.InvariantCulture) + ", memory=" + GC.GetTotalMemory(false).ToString(CultureInfo.InvariantCulture) + Environment.NewLine);
            }
            catch
            {
                // An empty path turns later appends into no-ops. The stopwatch still restarts so
                // that totals stay meaningful.
                BuilderProfilePath1018A = string.Empty;
                BuilderProfileWatch1018A = Stopwatch.StartNew();
            }
        }

        private static void BuilderProfile1018A(string message)
        {
            try
            {
                long total = BuilderProfileWatch1018A == null ? -1 : BuilderProfileWatch1018A.ElapsedMilliseconds;
                var line = "[" + System.DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) + "] " + message + ", totalMs=" + total.ToString(CultureInfo.InvariantCulture) + ", memory=" + GC.GetTotalMemory(false).ToString(CultureInfo.InvariantCulture) + Environment.NewLine;
                // Serializes appends from concurrent callers to the one shared file.
                lock (BuilderProfileLock1018A)
                {
                    if (!string.IsNullOrWhiteSpace(BuilderProfilePath1018A))
                        System.IO.File.AppendAllText(BuilderProfilePath1018A, line);
                }
            }
            catch { }
        }

    }
}
