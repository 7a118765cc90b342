/*
 * Drives the DeepNest bridge end to end against a temporary documents folder. The first test
 * writes a solver-clean SVG and a job manifest, runs the latest job, then parses the result SVG to
 * check that every piece lies inside the 100 mm strip and that no two bounding boxes overlap. The
 * second test checks that without a manifest nothing is attempted or installed.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using PriveVia.Services;

namespace PriveVia.Tests;

public class DeepNestTests
{
    [Fact]
    public void TryRunLatestJob_RunsTheCoreOnTheManifestJobAndReadsTheResultBack()
    {
        using var files = new TestFiles();
        // A documents folder whose path needs JSON escaping, as Windows paths do.
        string docs = Directory.CreateDirectory(Path.Combine(files.Folder, "Documenti \"q\" \\ x")).FullName;
        using var documents = new DocumentsIn(docs);
        // The bridge looks for DeepNest_LAST_JOB.json in this folder under the documents folder.
        string bench = Directory.CreateDirectory(Path.Combine(docs, "PriveVia", "NestingBenchmarks")).FullName;
        string svg = files.Write("job_solver_clean.svg", SolverCleanSvg(("N1", 60, 80), ("N2", 50, 40), ("N3", 30, 50)));
        string output = Path.Combine(bench, "ExternalResults", "deepnest_result_job.svg");
        // The manifest gives the strip height and the buffer, and points to the input SVG and to
        // where the result is to be written.
        File.WriteAllText(Path.Combine(bench, "DeepNest_LAST_JOB.json"), JsonSerializer.Serialize(new
        {
            strip = new { heightMm = 100, bufferMm = 2 },
            paths = new { solverCleanSvg = svg, suggestedResultSvg = output }
        }));

        string summary = RunLatestJob(30);

        Assert.Contains("result-ready=si", summary);
        // ToDictionary throws on a repeated data-piece-id, so each piece must be placed exactly
        // once.
        var placed = XDocument.Load(output).Descendants().Where(e => e.Name.LocalName == "path")
            .ToDictionary(p => (string)p.Attribute("data-piece-id")!, PlacedBounds);
        Assert.Equal(new[] { "N1", "N2", "N3" }, placed.Keys.Order());
        // Only the strip height is checked, because the manifest gives no strip length.
        Assert.All(placed.Values, b => Assert.True(b.Top >= 0 && b.Bottom <= 100, $"{b} outside the strip"));
        foreach (var a in placed)
            foreach (var b in placed.Where(b => string.CompareOrdinal(a.Key, b.Key) < 0))
                Assert.False(a.Value.Left < b.Value.Right && b.Value.Left < a.Value.Right &&
                             a.Value.Top < b.Value.Bottom && b.Value.Top < a.Value.Bottom, $"{a.Key} overlaps {b.Key}");
    }

    [Fact]
    public void TryRunLatestJob_WithoutAJobManifest_StartsNothing()
    {
        using var files = new TestFiles();
        using var documents = new DocumentsIn(files.Folder);

        string summary = RunLatestJob(30);

        Assert.Contains("attempted=no", summary);
        Assert.Contains("reason=manifest-non-esiste", summary);
        Assert.False(File.Exists(Path.Combine(files.Folder, "PriveVia", "DeepNestCore", "deepnest-core-runner.js")));
    }

    private static string RunLatestJob(double budgetSeconds) => DeepNestCoreRunnerBridge696.TryRunLatestJob696(budgetSeconds, null);

    // The engine's solver-clean export: local contours, each in its own cell.
    private static string SolverCleanSvg(params (string Id, double W, double H)[] parts) =>
        "<svg xmlns=\"http://www.w3.org/2000/svg\" data-strip-height-mm=\"100\" data-buffer-mm=\"2\">\n" +
        string.Concat(parts.Select((p, i) => FormattableString.Invariant(
            $"<g data-role=\"piece\" data-piece-id=\"{p.Id}\" transform=\"translate({10 + 100 * i} 10)\"><path id=\"{p.Id}\" data-role=\"piece-contour\" data-piece-id=\"{p.Id}\" d=\"M0 0 L{p.W} 0 L{p.W} {p.H} L0 {p.H} Z\"/></g>\n"))) +
        "</svg>\n";

    private static (double Left, double Top, double Right, double Bottom) PlacedBounds(XElement path)
    {
        // Assumes the parent transform is a bare translate and that d holds only absolute M, L and
        // Z coordinates, alternating x and y. For example, translate(10 10) with M0 0 L60 0 L60 80
        // L0 80 Z gives (10, 10, 70, 90).
        var move = Regex.Matches((string?)path.Parent!.Attribute("transform") ?? "", @"-?\d+(\.\d+)?").Select(m => double.Parse(m.Value, CultureInfo.InvariantCulture)).ToList();
        var d = Regex.Matches((string)path.Attribute("d")!, @"-?\d+(\.\d+)?").Select(m => double.Parse(m.Value, CultureInfo.InvariantCulture)).ToList();
        var xs = d.Where((_, i) => i % 2 == 0).Select(x => x + move[0]).ToList();
        var ys = d.Where((_, i) => i % 2 == 1).Select(y => y + move[1]).ToList();
        return (xs.Min(), ys.Min(), xs.Max(), ys.Max());
    }

    /// <summary>Points the documents folder (where the DeepNest files go) at a test folder, on Linux.</summary>
    private sealed class DocumentsIn : IDisposable
    {
        /// <summary>
        /// The field initializer captures the value before the constructor changes the variable, so
        /// Dispose can put back the earlier value, or remove the variable when there was none.
        /// </summary>
        private readonly string? _previous = Environment.GetEnvironmentVariable("XDG_DOCUMENTS_DIR");

        public DocumentsIn(string folder) => Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", folder);

        public void Dispose() => Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", _previous);
    }
}
