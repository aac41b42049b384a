namespace DataMatrixGenerator.Gui
{
    /// <summary>
    /// The window settings that AppJson saves. The strings are never null, and the theme is "Light"
    /// until it is set.
    /// </summary>
    internal sealed class GuiState
    {
        private string _inputFile = string.Empty;
        private string _outputDirectory = string.Empty;
        private string _themeMode = "Light";

        public string InputFile
        {
            get { return _inputFile; }
            set { _inputFile = value ?? string.Empty; }
        }

        public string OutputDirectory
        {
            get { return _outputDirectory; }
            set { _outputDirectory = value ?? string.Empty; }
        }

        public bool SavePng { get; set; }
        public bool SavePdf { get; set; }
        public bool MultiPagePdf { get; set; }

        public string ThemeMode
        {
            get { return _themeMode; }
            set { _themeMode = value ?? string.Empty; }
        }
    }
}
