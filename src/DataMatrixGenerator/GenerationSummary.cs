/*
 * Holds the counts and flags of one generation run; GeneratorService.Generate fills it, and the
 * main window reads it to report the outcome.
 */
using System.Collections.Generic;

namespace DataMatrixGenerator
{
    internal sealed class GenerationSummary
    {
        public GenerationSummary(int totalLines)
        {
            TotalLines = totalLines;
            Errors = new List<string>();
        }

        public int TotalLines { get; }
        public int GeneratedCount { get; set; }
        /// <summary>
        /// Blank lines and lines that failed both count here.
        /// </summary>
        public int SkippedCount { get; set; }
        public List<string> Errors { get; }
        public bool WasCancelled { get; set; }
        public bool GenerationLimitReached { get; set; }
        public bool ServerError { get; set; }
    }
}
