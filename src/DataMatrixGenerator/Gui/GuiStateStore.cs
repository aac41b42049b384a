/*
 * Keeps the window settings in gui-state.json in the data folder. A missing or unreadable file
 * gives fresh settings, and a failed write is ignored, because the window saves on every edit.
 */
using System;
using System.IO;
using System.Text;
using DataMatrixGenerator.Json;

namespace DataMatrixGenerator.Gui
{
    internal static class GuiStateStore
    {
        private const string GuiStateFileName = "gui-state.json";

        public static GuiState Load()
        {
            AppPaths.MigrateLegacyDataFile(GuiStateFileName);
            try
            {
                if (File.Exists(AppPaths.GuiStateFilePath))
                {
                    return AppJson.DeserializeGuiState(File.ReadAllText(AppPaths.GuiStateFilePath, Encoding.UTF8));
                }
            }
            catch (Exception)
            {
                // повреждённый файл настроек — начинаем с настроек по умолчанию
            }

            return new GuiState();
        }

        public static void Save(GuiState state)
        {
            try
            {
                AppPaths.EnsureDataDirectory();
                File.WriteAllText(AppPaths.GuiStateFilePath, AppJson.SerializeGuiState(state), Encoding.UTF8);
            }
            catch (Exception)
            {
                // настройки не сохранились — окно продолжает работу
            }
        }
    }
}
