/*
 * Tests run the program end to end through Program.Main and also drive modules directly. Each test
 * instance gets its own temporary directory, created in the constructor and deleted with its
 * contents in Dispose. WriteFile and WriteDem create inputs there, and Vertices reads the vertex
 * lines that follow a PLY header. Direct tests link a module's in-port to a hand-made out-port
 * holding an MveString path, the same wiring Main does for a file argument.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Jaldefen.Mve;
using Jaldefen.Mve.Core;
using Jaldefen.Mve.Strings;
using Jaldefen.Mve.Visualization;
using Xunit;

namespace Jaldefen.Mve.Tests
{
    public class JobTests : IDisposable
    {
        /// <summary>
        /// A random name keeps tests that run in parallel from sharing files.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public JobTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        private string WriteFile(string name, string text)
        {
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Writes a USGS DEM in 1024-character records: profile i starts at x 500060 + 30 i, y 4100010,
        /// rows 30 apart, with the elevations that elevation(i, j) gives in steps of 0.5.
        /// </summary>
        private string WriteDem(int cols, int rows, Func<int, int, int> elevation)
        {
            // The header record holds fixed-width fields at fixed offsets: two six-wide values at
            // column 528, then more from column 816.
            StringBuilder text = new StringBuilder(new string(' ', 528) + "     2     2");
            // The three 12-character values are 30, 30 and 0.5, followed by the six-wide 1 and
            // cols; the column count therefore sits at offset 858.
            text.Append(' ', 816 - text.Length).AppendFormat("0.300000E+020.300000E+020.500000E+00{0,6}{1,6}", 1, cols);
            text.Append(' ', 1024 - text.Length);
            for (int i = 0; i < cols; i++)
            {
                // Each profile header has four six-wide integers, then x and y as a mantissa with
                // a D+06 or D+07 exponent, so 500060 prints as 0.500060000000000D+06;
                // InvariantCulture keeps the '.' separator.
                text.AppendFormat(CultureInfo.InvariantCulture, "{0,6}{1,6}{2,6}{3,6}{4,20:0.000000000000000}D+06{5,20:0.000000000000000}D+07",
                    1, i + 1, rows, 1, (500060 + 30 * i) / 1e6, 4100010 / 1e7);
                // The profile header is 72 characters, padded to 144 within its record, where the
                // elevations start.
                text.Append(' ', 144 - text.Length % 1024);
                for (int j = 0; j < rows; j++)
                {
                    text.AppendFormat("{0,6}", elevation(i, j));
                    // The first record takes 146 values after the header (144 + 146 × 6 = 1020),
                    // and each later record takes 170. A record that reaches 1020 characters gets
                    // 4 spaces to fill 1024.
                    if (text.Length % 1024 == 1020)
                    {
                        text.Append(' ', 4);
                    }
                }
                // Pads to the next record boundary; the outer % 1024 adds nothing when the profile
                // already ended on one.
                text.Append(' ', (1024 - text.Length % 1024) % 1024);
            }
            return WriteFile("in.dem", text.ToString());
        }

        private string[] Vertices(string ply)
        {
            // Returns the lines after end_header; a file without that line gives an empty array.
            return File.ReadAllLines(ply).SkipWhile(line => line != "end_header").Skip(1).ToArray();
        }

        [Fact]
        public void DemToPly()
        {
            string ply = Path.Combine(dir, "out.ply");

            // 316 rows fill a profile's two records exactly
            Assert.Equal(0, Program.Main(new[] { "DEMLoader", WriteDem(2, 316, (i, j) => 100 * i + j), "PLYSaver", ply }));

            string[] vertices = Vertices(ply);
            Assert.Contains("element vertex 632", File.ReadAllLines(ply));
            // Vertex k is profile k / 316, row k % 316. Index 149 gives y 4100010 + 30 × 149 =
            // 4104480 and height 149 × 0.5 = 74.5. Index 317 is profile 1, row 1: x 500090, y
            // 4100040, height 101 × 0.5 = 50.5.
            Assert.Equal("500060 4100010 0", vertices[0]);
            Assert.Equal("500060 4104480 74.5", vertices[149]);
            Assert.Equal("500090 4100040 50.5", vertices[317]);
        }

        [Fact]
        public void DemToJpg()
        {
            string jpg = Path.Combine(dir, "out.jpg");
            // Columns 0 to 15 lie at 0 and columns 16 to 31 at 5000, so pixels 12 and 28 fall on
            // opposite halves; 146 rows fill each profile's first record exactly.
            string dem = WriteDem(32, 146, (i, j) => i < 16 ? 0 : 5000);

            Assert.Equal(0, Program.Main(new[] { "DEM2JPG", dem, jpg }));

            using (Bitmap image = new Bitmap(jpg))
            {
                Assert.Equal(32, image.Width);
                Assert.Equal(146, image.Height);
                Color low = image.GetPixel(12, 8);
                Color high = image.GetPixel(28, 8);
                // The two colors must differ by more than 200 in summed channel distance.
                Assert.True(Math.Abs(low.R - high.R) + Math.Abs(low.G - high.G) + Math.Abs(low.B - high.B) > 200);
            }

            // the start wants both file names; the module waits for both, whichever port is linked first
            File.Delete(jpg);
            // Only one file is given, so a file port stays unfilled and Main returns 1.
            Assert.Equal(1, Program.Main(new[] { "DEM2JPG", dem }));
            DEM2JPG waiting = new DEM2JPG();
            Link(waiting, jpg, "JPG filename");
            // Executing with only the JPG port linked must not throw.
            waiting.Execute();
            DEM2JPG module = new DEM2JPG();
            Link(module, dem, "DEM filename");
            module.Execute();
            Link(module, jpg, "JPG filename");
            module.Execute();
            Assert.True(File.Exists(jpg));
        }

        [Fact]
        public void PlyToPly()
        {
            // The second vertex has only two values with extra spaces around them, and the header
            // declares no z; the expected "4 5 0" shows that a missing z becomes 0.
            string input = WriteFile("in.ply", "ply\nformat ascii 1.0\nelement vertex 2\nproperty float x\nproperty float y\nend_header\n1.5 2 -3.25\n 4  5 \n");
            string ply = Path.Combine(dir, "out.ply");
            CultureInfo culture = CultureInfo.CurrentCulture;
            // cs-CZ uses a comma as its decimal separator, so the test passes only if reading and
            // writing 1.5 and -3.25 ignore the current culture.
            CultureInfo.CurrentCulture = new CultureInfo("cs-CZ");
            try
            {
                Assert.Equal(0, Program.Main(new[] { "PLYLoader", input, "PLYSaver", ply }));
            }
            finally
            {
                // Restores the culture even when Main throws, so later tests are not affected.
                CultureInfo.CurrentCulture = culture;
            }

            Assert.Equal(new[] { "1.5 2 -3.25", "4 5 0" }, Vertices(ply));
        }

        [Fact]
        public void PtsToPly()
        {
            string ply = Path.Combine(dir, "out.ply");

            // The count line is 2, and the second point has only x and y, so its z is expected to
            // come out as 0.
            Assert.Equal(0, Program.Main(new[] { "PTSLoader", WriteFile("in.pts", "2\n7.5 8 9\n10 11\n"), "PLYSaver", ply }));

            Assert.Equal(new[] { "7.5 8 9", "10 11 0" }, Vertices(ply));
        }

        /// <summary>
        /// Returns the out-port so a test can later put a new object in its Data.
        /// </summary>
        private static OutPort Link(Module module, string path, string port = "filename")
        {
            OutPort file = new OutPort(port, typeof(MveString));
            file.Data = new MveString(path);
            module.GetInPort(port).Link = file;
            return file;
        }

        [Fact]
        public void LoadersRejectImpossibleSizes()
        {
            string path = WriteDem(1, 2, (i, j) => 0);
            // Overwrites the six-character column count at offset 858 with 999999.
            File.WriteAllText(path, File.ReadAllText(path).Remove(858, 6).Insert(858, "999999"));
            DEMLoader dem = new DEMLoader();
            Link(dem, path);
            Assert.Throws<InvalidDataException>(() => dem.Execute());

            PLYLoader ply = new PLYLoader();
            // The header claims a million vertices, but the file holds one line.
            Link(ply, WriteFile("in.ply", "ply\nelement vertex 1000000\nend_header\n1 2 3\n"));
            Assert.Throws<InvalidDataException>(() => ply.Execute());
        }

        [Fact]
        public void LoaderReadsAgainOnlyForNewInput()
        {
            string path = WriteFile("in.pts", "1\n1 2 3\n");
            PTSLoader loader = new PTSLoader();
            OutPort file = Link(loader, path);
            OutPort output = loader.GetOutPort("Point3D array");

            loader.Execute();
            object first = output.Data;
            File.WriteAllText(path, "1\n4 5 6\n");
            loader.Execute();
            // Rewriting the file while the port keeps the same MveString object must leave the
            // output as the same object.
            Assert.Same(first, output.Data);

            // A new MveString object holding the same path must make the loader read the file
            // again.
            file.Data = new MveString(path);
            loader.Execute();
            Assert.Equal(4, ((Point3D)((UniformDataArray)output.Data)[0]).X);
        }

        [Theory]
        [InlineData(0, 255, 0, 0)]
        [InlineData(85, 0, 255, 0)]
        [InlineData(170, 0, 0, 255)]
        [InlineData(234, 255, 0, 126)]
        [InlineData(255, 255, 0, 0)]
        public void HsbColorToRgb(int hue, int red, int green, int blue)
        {
            // Assigning an HSBColor to a Color relies on an implicit conversion; hues run 0 to
            // 255, with 85 giving green and 170 blue.
            Color color = new HSBColor(hue, 255, 255);

            Assert.Equal(Color.FromArgb(red, green, blue).ToArgb(), color.ToArgb());
            // Hue 255 gives the same red as hue 0 and converts back to 0, so the round trip is
            // compared modulo 255.
            Assert.Equal(hue % 255, HSBColor.FromRGB(color).H);
        }
    }
}
