using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using DataMatrixGenerator;
using Xunit;
using ZXing;

namespace DatamarkGenerator.Tests
{
    /// <summary>
    /// Runs GeneratorService.Generate as the main window does, with the license server
    /// unreachable, so every run is in free mode.
    /// </summary>
    public sealed class GeneratorServiceTests : IDisposable
    {
        private const string GroupSeparator = "\u001D";

        private readonly string _directory = TestSupport.NewTempDirectory();
        private readonly List<string> _log = new List<string>();

        public GeneratorServiceTests()
        {
            TestSupport.UseUnreachableLicenseServer();
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable(TestSupport.LicenseServerVariable, null);
            Directory.Delete(_directory, true);
        }

        [Fact]
        public void ThreeCodesAndABlankLineGiveReadablePngsAndPdfs()
        {
            string[] codes =
            {
                "0104650117240408215Qbag!" + GroupSeparator + "93Zjqw",
                "0104607043530105215abcdef" + GroupSeparator + "93ABCD",
                "010460704353010521ABCDEFG" + GroupSeparator + "91EE06" + GroupSeparator + "92xyz/+%"
            };
            string input = WriteInput("codes.txt", codes[0], codes[1], "", codes[2]);
            string output = Path.Combine(_directory, "out");
            var progress = new List<int>();

            GenerationSummary summary = Generate(input, output, OutputFormat.Png | OutputFormat.Pdf, false, CancellationToken.None, progress);

            Assert.Equal(4, summary.TotalLines);
            Assert.Equal(3, summary.GeneratedCount);
            Assert.Equal(1, summary.SkippedCount);
            Assert.Empty(summary.Errors);
            Assert.False(summary.GenerationLimitReached);
            Assert.True(summary.ServerError);
            Assert.Equal(new[] { 1, 2, 3, 4 }, progress);
            int[] lineNumbers = { 1, 2, 4 };
            for (int i = 0; i < codes.Length; i++)
            {
                Result result = Decode(Path.Combine(output, "codes_" + lineNumbers[i] + ".png"));
                // ZXing reports the leading FNC1 as a GS, then the line exactly.
                Assert.Equal(GroupSeparator + codes[i], result.Text);
                Assert.Equal("]d2", result.ResultMetadata[ResultMetadataType.SYMBOLOGY_IDENTIFIER]);
                Assert.Equal(1, PdfPageCount(Path.Combine(output, "codes_" + lineNumbers[i] + ".pdf")));
            }

            Assert.Equal(6, Directory.GetFiles(output).Length);
        }

        [Fact]
        public void MultiPagePdfHasAPagePerCode()
        {
            string input = WriteInput("batch.txt", "0104650117240408215AAA", "0104650117240408215BBB", "0104650117240408215CCC");

            GenerationSummary summary = Generate(input, _directory, OutputFormat.Pdf, true, CancellationToken.None);

            Assert.Equal(3, summary.GeneratedCount);
            Assert.Equal(3, PdfPageCount(Path.Combine(_directory, "batch.pdf")));
            Assert.Single(Directory.GetFiles(_directory, "*.pdf"));
        }

        [Fact]
        public void MultiPagePdfStoppedMidwayKeepsItsPages()
        {
            string input = WriteInput("stopped.txt", "0104650117240408215AAA", "0104650117240408215BBB", "0104650117240408215CCC");
            using (CancellationTokenSource stop = new CancellationTokenSource())
            {
                GenerationSummary summary = GeneratorService.Generate(
                    new GenerationRequest(input, _directory, OutputFormat.Pdf, true),
                    _log.Add,
                    stop.Token,
                    (processed, total) => { if (processed == 2) stop.Cancel(); });

                Assert.True(summary.WasCancelled);
                Assert.Equal(2, summary.GeneratedCount);
                Assert.Equal(2, PdfPageCount(Path.Combine(_directory, "stopped.pdf")));
            }
        }

        [Fact]
        public void FreeModeStopsAfterTenCodes()
        {
            string[] codes = Enumerable.Range(1, 12).Select(i => "01046501172404082150" + i.ToString("D2")).ToArray();
            string input = WriteInput("many.txt", codes);

            GenerationSummary summary = Generate(input, _directory, OutputFormat.Png, false, CancellationToken.None);

            Assert.Equal(10, summary.GeneratedCount);
            Assert.True(summary.GenerationLimitReached);
            Assert.True(summary.ServerError);
            Assert.Equal(10, Directory.GetFiles(_directory, "*.png").Length);
            Assert.False(File.Exists(Path.Combine(_directory, "many_11.png")));
        }

        [Fact]
        public void TenCodesAndBlankLinesDoNotReachTheLimit()
        {
            string[] codes = Enumerable.Range(1, 10).Select(i => "0104650117240408215X" + i).Concat(new[] { "", " " }).ToArray();

            GenerationSummary summary = Generate(WriteInput("ten.txt", codes), _directory, OutputFormat.Png, false, CancellationToken.None);

            Assert.Equal(10, summary.GeneratedCount);
            Assert.Equal(2, summary.SkippedCount);
            Assert.False(summary.GenerationLimitReached);
        }

        [Fact]
        public void CancelledRunMakesNoFiles()
        {
            string input = WriteInput("cancel.txt", "0104650117240408215AAA", "0104650117240408215BBB");
            string output = Path.Combine(_directory, "out");

            GenerationSummary summary = Generate(input, output, OutputFormat.Png | OutputFormat.Pdf, false, new CancellationToken(true));

            Assert.True(summary.WasCancelled);
            Assert.Equal(0, summary.GeneratedCount);
            Assert.Empty(Directory.GetFiles(output));
        }

        [Fact]
        public void LineTooLongOrNotEncodableIsAnErrorAndTheRunGoesOn()
        {
            string input = WriteInput("errors.txt", "0104650117240408215AAA", new string('x', 4000), "Код", "0104650117240408215BBB");

            GenerationSummary summary = Generate(input, _directory, OutputFormat.Png, false, CancellationToken.None);

            Assert.Equal(2, summary.GeneratedCount);
            Assert.Equal(2, summary.SkippedCount);
            Assert.Equal(2, summary.Errors.Count);
            Assert.StartsWith("Строка 2:", summary.Errors[0]);
            Assert.True(File.Exists(Path.Combine(_directory, "errors_4.png")));
        }

        [Fact]
        public void MissingInputFileThrows()
        {
            Assert.Throws<FileNotFoundException>(() =>
                Generate(Path.Combine(_directory, "missing.txt"), _directory, OutputFormat.Png, false, CancellationToken.None));
        }

        private GenerationSummary Generate(string input, string output, OutputFormat format, bool multiPage, CancellationToken token, List<int> progress = null)
        {
            return GeneratorService.Generate(
                new GenerationRequest(input, output, format, multiPage),
                _log.Add,
                token,
                (processed, total) => progress?.Add(processed));
        }

        private string WriteInput(string name, params string[] lines)
        {
            string path = Path.Combine(_directory, name);
            File.WriteAllLines(path, lines, new UTF8Encoding(false));
            return path;
        }

        private static Result Decode(string pngPath)
        {
            using (Bitmap bitmap = new Bitmap(pngPath))
            {
                BarcodeReader reader = new BarcodeReader();
                reader.Options.PossibleFormats = new[] { BarcodeFormat.DATA_MATRIX };
                Result result = reader.Decode(bitmap);
                Assert.NotNull(result);
                return result;
            }
        }

        private static int PdfPageCount(string path)
        {
            string text = Encoding.ASCII.GetString(File.ReadAllBytes(path));
            Assert.StartsWith("%PDF-", text);
            Assert.EndsWith("%%EOF", text);
            return int.Parse(Regex.Match(text, @"/Type /Pages /Count (\d+)").Groups[1].Value);
        }
    }
}
