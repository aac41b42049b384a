/*
 * Turns each line of the input file into one GS1 DataMatrix code and saves it as PNG, as PDF, or
 * as a page of one multi-page PDF. The data is encoded here in ASCII mode, FNC1 first and a GS kept
 * as it is; ZXing gives the symbol size, the error correction and the module placement. Every run
 * goes through the license session: without a license at most FreeModeCodeLimit codes are made
 * from one file. The license status and the purchase request for the windows pass through here too.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using DataMatrixGenerator.Pdf;
using ZXing.Datamatrix.Encoder;

namespace DataMatrixGenerator
{
    /// <summary>
    /// Has no state besides constants, so each call to Generate opens its own license session and
    /// shares nothing with other calls.
    /// </summary>
    internal static class GeneratorService
    {
        /// <summary>
        /// Applies to each call to Generate, so to each input file: once this many codes exist, the
        /// next non-blank line ends the run. Failed lines do not count toward it.
        /// </summary>
        private const int FreeModeCodeLimit = 10;
        /// <summary>
        /// Side of one module in pixels; with the two-module quiet zone on each side, a 10×10
        /// symbol becomes a 140×140 pixel image.
        /// </summary>
        private const int ModulePixels = 10;
        private const int QuietZoneModules = 2;
        /// <summary>
        /// Codeword values from DataMatrix ASCII encodation: 232 is FNC1, which marks the data as
        /// GS1, 235 is upper shift and 129 is the first pad.
        /// </summary>
        private const char Fnc1Codeword = (char)232;
        private const char UpperShiftCodeword = (char)235;
        private const char PadCodeword = (char)129;

        public static GenerationSummary Generate(
            GenerationRequest request,
            Action<string> log,
            CancellationToken cancellationToken,
            Action<int, int> progress)
        {
            // TotalLines counts every line read here, blank ones included.
            string[] lines = File.ReadAllLines(request.InputFile, Encoding.UTF8);
            GenerationSummary summary = new GenerationSummary(lines.Length);
            // Both flags can be set at once, which gives a PNG and a PDF for the same code.
            bool savePng = (request.OutputFormat & OutputFormat.Png) != 0;
            bool savePdf = (request.OutputFormat & OutputFormat.Pdf) != 0;
            string baseName = Path.Combine(request.OutputDirectory, Path.GetFileNameWithoutExtension(request.InputFile));
            Directory.CreateDirectory(request.OutputDirectory);

            // The session stays open for the whole run so the start and result messages both go
            // through it; it is disposed after the result is sent.
            using (LicenseClientSession session = LicenseClientSession.Open())
            {
                LicenseVerificationResult license = session.VerificationResult;
                // Copied so the window can show its server notice after the run.
                summary.ServerError = license.ServerError;
                if (!license.IsLicensed)
                {
                    log(license.Message);
                    log("Бесплатный режим: из файла будет создано не более " + FreeModeCodeLimit + " кодов.");
                }

                // Every non-blank line is sent, including lines beyond the free-mode limit that
                // will not be generated.
                session.SendGenerationStart(lines.Where(line => !string.IsNullOrWhiteSpace(line)).ToList());

                // Created on the first rendered code, so a run in which no code succeeds writes no
                // multi-page PDF.
                PdfDocumentWriter multiPageWriter = null;
                try
                {
                    for (int i = 0; i < lines.Length; i++)
                    {
                        // Checked only between lines, so a code already being drawn or saved
                        // finishes before the stop takes effect.
                        if (cancellationToken.IsCancellationRequested)
                        {
                            summary.WasCancelled = true;
                            log("Генерация остановлена пользователем.");
                            break;
                        }

                        // The 1-based number keeps file names aligned with the input, so skipped
                        // lines leave gaps such as _1, _2, _4.
                        int lineNumber = i + 1;
                        // Blank lines count as skipped without a log entry, but they still report
                        // progress.
                        if (string.IsNullOrWhiteSpace(lines[i]))
                        {
                            summary.SkippedCount++;
                        }
                        else if (!license.IsLicensed && summary.GeneratedCount >= FreeModeCodeLimit)
                        {
                            summary.GenerationLimitReached = true;
                            log("Достигнут предел бесплатного режима: " + FreeModeCodeLimit + " кодов из одного файла.");
                            break;
                        }
                        else
                        {
                            // Any exception from encoding, rendering or saving affects only this
                            // line: it is recorded and counted as skipped, and the loop moves on.
                            try
                            {
                                using (Bitmap bitmap = RenderCode(lines[i]))
                                {
                                    // This path has no extension and is shared by the line's PNG
                                    // and its single-page PDF.
                                    string filePath = baseName + "_" + lineNumber;
                                    if (savePng)
                                    {
                                        bitmap.Save(filePath + ".png", ImageFormat.Png);
                                    }

                                    // Multi-page mode puts every code into one document named
                                    // after the input file instead of one PDF per line.
                                    if (savePdf && request.MultiPagePdf)
                                    {
                                        if (multiPageWriter == null)
                                        {
                                            multiPageWriter = new PdfDocumentWriter(baseName + ".pdf");
                                        }

                                        multiPageWriter.AddPage(bitmap);
                                    }
                                    else if (savePdf)
                                    {
                                        // Single-page mode writes and closes one PDF for each code
                                        // right away.
                                        using (PdfDocumentWriter writer = new PdfDocumentWriter(filePath + ".pdf"))
                                        {
                                            writer.AddPage(bitmap);
                                        }
                                    }
                                }

                                // Counted only after every requested save succeeded, so the
                                // free-mode limit counts produced codes, not attempts.
                                summary.GeneratedCount++;
                                log("Строка " + lineNumber + ": код создан.");
                            }
                            catch (Exception ex)
                            {
                                string error = "Строка " + lineNumber + ": " + ex.Message;
                                summary.Errors.Add(error);
                                summary.SkippedCount++;
                                log("Ошибка. " + error);
                            }
                        }

                        // Reported for every line reached, blank and failed ones included, such as
                        // (3, 8) after the third of eight lines.
                        progress(lineNumber, lines.Length);
                    }
                }
                finally
                {
                    // Runs after completion, a break or an exception, so the shared PDF is
                    // disposed once its last page has been added.
                    if (multiPageWriter != null)
                    {
                        multiPageWriter.Dispose();
                    }
                }

                // A run stopped by the free-mode limit reports "completed", and the errors are
                // joined into one string. An exception that escapes the loop skips this call.
                session.SendGenerationResult(
                    summary.WasCancelled ? "cancelled" : "completed",
                    string.Join("; ", summary.Errors),
                    summary.TotalLines,
                    summary.GeneratedCount,
                    summary.SkippedCount);
            }

            return summary;
        }

        /// <summary>
        /// Opens a short session only to read the verification result, and copies its fields into a
        /// snapshot that the window keeps after the session is disposed.
        /// </summary>
        public static LicenseStatusSnapshot GetLicenseStatus()
        {
            using (LicenseClientSession session = LicenseClientSession.Open(false))
            {
                LicenseVerificationResult result = session.VerificationResult;
                return new LicenseStatusSnapshot
                {
                    IsLicensed = result.IsLicensed,
                    Message = result.Message,
                    LicenseName = result.LicenseName,
                    ServerError = result.ServerError,
                    UpdateAvailable = result.UpdateAvailable,
                    LatestVersion = result.LatestVersion,
                    UpdateUrl = result.UpdateUrl
                };
            }
        }

        /// <summary>
        /// Passes straight to the session class's static request method; no session is opened here.
        /// </summary>
        public static LicenseRequestResult SendLicenseRequest(LicensePurchaseRequest purchase)
        {
            return LicenseClientSession.SendLicenseRequest(purchase);
        }

        /// <summary>
        /// Draws the code black on white, with a quiet zone around it.
        /// </summary>
        private static Bitmap RenderCode(string data)
        {
            // Each char of the result is one codeword value, so the string's length is the data
            // codeword count.
            string dataCodewords = EncodeGs1Ascii(data);
            // Picks a square symbol whose data capacity holds that count; the shape hint excludes
            // rectangular sizes.
            SymbolInfo symbol = SymbolInfo.lookup(dataCodewords.Length, SymbolShapeHint.FORCE_SQUARE);
            // The data is padded to full capacity before the ECC200 error correction codewords are
            // computed and appended. The placement grid covers only the data regions, without
            // finder and clock lines.
            DefaultPlacement placement = new DefaultPlacement(
                ErrorCorrection.encodeECC200(Pad(dataCodewords, symbol), symbol),
                symbol.getSymbolDataWidth(),
                symbol.getSymbolDataHeight());
            // Fills the placement bits that IsDarkModule reads through getBit.
            placement.place();

            int width = symbol.getSymbolWidth();
            int height = symbol.getSymbolHeight();
            // Each side is (modules + 4) × 10 pixels, so a 10-module side gives 14 modules and 140
            // pixels.
            Bitmap bitmap = new Bitmap((width + 2 * QuietZoneModules) * ModulePixels, (height + 2 * QuietZoneModules) * ModulePixels);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                // Only dark modules are drawn, so the quiet zone and the light modules stay white.
                graphics.Clear(Color.White);
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        if (IsDarkModule(placement, symbol, x, y))
                        {
                            graphics.FillRectangle(
                                Brushes.Black,
                                (x + QuietZoneModules) * ModulePixels,
                                (y + QuietZoneModules) * ModulePixels,
                                ModulePixels,
                                ModulePixels);
                        }
                    }
                }
            }

            return bitmap;
        }

        /// <summary>
        /// Each data region has a solid finder line on its left and bottom edges and a clock track,
        /// dark on every other module, on its top and right edges.
        /// </summary>
        private static bool IsDarkModule(DefaultPlacement placement, SymbolInfo symbol, int x, int y)
        {
            // Position inside a region, counting its two border modules. For a 32×32 symbol with
            // 14×14 regions, x = 17 gives 17 % 16 = 1, the first data column of the second region.
            int regionX = x % (symbol.matrixWidth + 2);
            int regionY = y % (symbol.matrixHeight + 2);
            // The left and bottom finder lines are always dark, and the corners they share with
            // the clock tracks are taken here first.
            if (regionX == 0 || regionY == symbol.matrixHeight + 1)
            {
                return true;
            }

            // The top clock track is dark on even columns.
            if (regionY == 0)
            {
                return regionX % 2 == 0;
            }

            // The right clock track is dark on odd rows.
            if (regionX == symbol.matrixWidth + 1)
            {
                return regionY % 2 == 1;
            }

            // Maps the module into the placement grid by dropping two border modules per region,
            // region index × matrixWidth + regionX − 1; in the example above, x = 17 becomes data
            // column 1 × 14 + 1 − 1 = 14.
            return placement.getBit(
                x / (symbol.matrixWidth + 2) * symbol.matrixWidth + regionX - 1,
                y / (symbol.matrixHeight + 2) * symbol.matrixHeight + regionY - 1);
        }

        /// <summary>
        /// ASCII encodation: FNC1 first, then two digits per codeword where they pair up, any other
        /// character up to 127 (a GS included) as itself plus one, and 128 to 255 after an upper
        /// shift.
        /// </summary>
        private static string EncodeGs1Ascii(string data)
        {
            StringBuilder codewords = new StringBuilder();
            codewords.Append(Fnc1Codeword);
            for (int i = 0; i < data.Length; i++)
            {
                char c = data[i];
                // A digit pair becomes one codeword, 130 plus its value, so "0104" encodes as 232,
                // 131, 134. A lone digit followed by a non-digit falls to the next branch as its
                // character code plus one.
                if (c >= '0' && c <= '9' && i + 1 < data.Length && data[i + 1] >= '0' && data[i + 1] <= '9')
                {
                    codewords.Append((char)(130 + (c - '0') * 10 + (data[i + 1] - '0')));
                    i++;
                }
                else if (c <= 127)
                {
                    // A GS (29) becomes 30, so it stays in the data as a field separator.
                    codewords.Append((char)(c + 1));
                }
                else if (c <= 255)
                {
                    // An extended character takes two codewords: 'é' (233) becomes 235, then 106.
                    codewords.Append(UpperShiftCodeword).Append((char)(c - 127));
                }
                else
                {
                    // Generate's catch puts this message into the line's error entry.
                    throw new InvalidOperationException("символ '" + c + "' нельзя закодировать в DataMatrix.");
                }
            }

            // Blank lines never reach here, so the result always holds FNC1 plus at least one data
            // codeword.
            return codewords.ToString();
        }

        /// <summary>
        /// Fills the symbol's data capacity: the first pad is 129, later ones are scrambled by the
        /// 253-state algorithm from their 1-based position.
        /// </summary>
        private static string Pad(string dataCodewords, SymbolInfo symbol)
        {
            // The capacity is the sum of data codewords over all interleaved blocks.
            int capacity = 0;
            for (int block = 1; block <= symbol.getInterleavedBlockCount(); block++)
            {
                capacity += symbol.getDataLengthForInterleavedBlock(block);
            }

            StringBuilder codewords = new StringBuilder(dataCodewords);
            // No padding is added when the data fills the symbol exactly.
            if (codewords.Length < capacity)
            {
                codewords.Append(PadCodeword);
            }

            while (codewords.Length < capacity)
            {
                // The position is 1-based over the whole stream: with four codewords present, the
                // next pad is at position 5, 149 × 5 % 253 = 239, and 129 + 239 + 1 = 369 wraps to
                // 369 − 254 = 115.
                int position = codewords.Length + 1;
                int value = PadCodeword + (149 * position % 253) + 1;
                codewords.Append((char)(value <= 254 ? value : value - 254));
            }

            return codewords.ToString();
        }
    }
}
