/*
 * Checks, each on its own, the rules the jobs depend on: SemVer ordering, LogTail's handover of
 * lines, how a Job maps step and measured progress onto the bar, and how Scene lays out a long
 * body. Progress is read through a small Job subclass that exposes the protected step calls, and
 * layout is checked by painting into a bitmap and reading its pixels.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using SolvaRo.Setup.Ui;
using Xunit;

namespace SolvaRo.Setup.Tests
{
    /// <summary>The rules the jobs rest on: version order, the log tail, the bar's mapping, the page's body.</summary>
    public class RuleTests
    {
        /// <summary>
        /// Numeric parts compare as numbers, a prerelease sorts below its release, a shorter
        /// prerelease list sorts first, and build metadata after + is ignored.
        /// </summary>
        [Theory]
        [InlineData("1.10.0", "1.9.0", 1)]
        [InlineData("1.0.0-beta.2", "1.0.0", -1)]
        [InlineData("1.0.0-beta.10", "1.0.0-beta.9", 1)]
        [InlineData("1.0.0-beta", "1.0.0-beta.1", -1)]
        [InlineData("1.0.0+build.7", "1.0.0", 0)]
        public void SemVerOrders(string a, string b, int sign) => Assert.Equal(sign, System.Math.Sign(SemVer.Compare(a, b)));

        [Fact]
        public void LogTailHandsOnWholeLinesOnlyAndStartsOverOnAShorterFile()
        {
            using (var box = new Sandbox())
            {
                var log = Path.Combine(box.Dir, "setup.log");
                var tail = new LogTail(log);
                // The file doesn't exist yet, so the first read returns nothing.
                Assert.Empty(tail.ReadNew());
                File.WriteAllText(log, "one\r\ntw");
                // The unterminated "tw" is held back, and the CR of the CRLF is dropped.
                Assert.Equal(new[] { "one" }, tail.ReadNew());
                File.AppendAllText(log, "o\nthree");
                Assert.Equal(new[] { "two" }, tail.ReadNew());
                // The new file is shorter than what was already read, so reading starts again from
                // its beginning.
                File.WriteAllText(log, "x\n");
                Assert.Equal(new[] { "x" }, tail.ReadNew());
            }
        }

        /// <summary>
        /// Exposes Job's protected Squeeze, Step and Measure so that a test can set up one step and
        /// read the resulting Progress; Run is never called.
        /// </summary>
        private sealed class Steps : Job
        {
            public override JobResult Run() => null;
            public Progress At(double floor, double ceiling, double measured, bool squeezed)
            {
                if (squeezed) Squeeze(0.25, 0.4, 1);
                Step(floor, ceiling, "step", 100);
                Measure(measured);
                return Progress;
            }
        }

        [Fact]
        public void ProgressMapsSqueezedStepsAndNeverShowsLessThanMeasured()
        {
            var p = new Steps().At(0.30, 1, 0.5, true);
            // When squeezed, a step floor of 0.30 shows as 0.44 and a measured 0.5 as 0.6, and at
            // Since the target is the measured 0.6, above the floor.
            Assert.Equal(0.44, p.Floor, 6);
            Assert.Equal(0.6, p.Measured, 6);
            Assert.Equal(0.6, p.Target(p.Since), 6);
            // Stopwatch.Frequency ticks make one second past the first Since, and with 0.9
            // measured the unsqueezed target still stays at the step's 0.4 ceiling.
            Assert.Equal(0.4, new Steps().At(0.25, 0.4, 0.9, false).Target(p.Since + Stopwatch.Frequency), 6);
        }

        [Fact]
        public void BodyStopsAtThreeLinesWithinTheColumn()
        {
            Theme.Load();
            using (var bmp = new Bitmap(Scene.Width, Scene.Height))
            using (var g = Graphics.FromImage(bmp))
            using (var font = Theme.Body(14))
            {
                // A body whose third line is full, so its ellipsis has to drop a word to fit.
                var body = Enumerable.Range(1, 40).Select(n => new string('m', n) + string.Concat(Enumerable.Repeat(" blocked the files again", 12)))
                    .First(b => Theme.MeasureText(g, Theme.Wrap(g, b, font, 428, 0)[2] + "…", font, 0) > 428);
                g.Clear(Color.Black);
                Scene.Paint(g, 1, new View { Heading = "Heading", Body = body, Closable = false }, new Scene.State());
                // Three body lines have their baselines at 149, 170.5 and 192; a fourth would be at 213.5.
                Assert.Contains(Enumerable.Range(180, 15), y => Enumerable.Range(36, 400).Any(x => bmp.GetPixel(x, y).ToArgb() != Color.Black.ToArgb()));
                // Rows 198 to 229, where a fourth line would sit, must have no ink at all.
                for (var y = 198; y < 230; y++)
                    for (var x = 0; x < Scene.Width; x++) Assert.Equal(Color.Black.ToArgb(), bmp.GetPixel(x, y).ToArgb());
                // Nothing may be drawn right of x 466 across the body's rows, so no line runs past
                // the column.
                for (var y = 135; y < 198; y++)
                    for (var x = 466; x < Scene.Width; x++) Assert.Equal(Color.Black.ToArgb(), bmp.GetPixel(x, y).ToArgb());
            }
        }
    }
}
