/*
 * Carries one run's input path, output folder, format flags and multi-page choice, all set once in
 * the constructor and then read by GeneratorService.Generate.
 */
namespace DataMatrixGenerator
{
    internal sealed class GenerationRequest
    {
        public GenerationRequest(string inputFile, string outputDirectory, OutputFormat outputFormat, bool multiPagePdf)
        {
            InputFile = inputFile;
            OutputDirectory = outputDirectory;
            OutputFormat = outputFormat;
            MultiPagePdf = multiPagePdf;
        }

        public string InputFile { get; }
        public string OutputDirectory { get; }
        public OutputFormat OutputFormat { get; }
        /// <summary>
        /// Generate uses this only when the Pdf flag is also set.
        /// </summary>
        public bool MultiPagePdf { get; }
    }
}
