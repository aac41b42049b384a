/*
 * These tests check that GuiStateStore saves and loads GuiState through the file at
 * AppPaths.GuiStateFilePath, and that AppJson parses server messages. Each settings test
 * overwrites that one shared file before it loads, so the tests cannot run side by side. Loading
 * accepts keys in any letter case and skips unknown keys. Absent or null settings come back as
 * defaults, and a file that cannot be parsed gives a fresh GuiState.
 */
using System.IO;
using System.Text;
using DataMatrixGenerator;
using DataMatrixGenerator.Gui;
using DataMatrixGenerator.Json;
using Xunit;

namespace DatamarkGenerator.Tests
{
    public sealed class SettingsAndJsonTests
    {
        [Fact]
        public void SavedSettingsLoadBackFieldForField()
        {
            // The path holds Cyrillic text, embedded quotes and backslashes, and the directory
            // holds a tab, so the round trip also tests escaping on save and unescaping on load.
            GuiState saved = new GuiState
            {
                InputFile = @"C:\Данные\коды ""марка"".txt",
                OutputDirectory = "/tmp/out\tdir",
                SavePng = true,
                SavePdf = false,
                MultiPagePdf = true,
                ThemeMode = "Dark"
            };

            GuiStateStore.Save(saved);
            GuiState loaded = GuiStateStore.Load();

            Assert.Equal(saved.InputFile, loaded.InputFile);
            Assert.Equal(saved.OutputDirectory, loaded.OutputDirectory);
            Assert.True(loaded.SavePng);
            Assert.False(loaded.SavePdf);
            Assert.True(loaded.MultiPagePdf);
            Assert.Equal("Dark", loaded.ThemeMode);
        }

        [Fact]
        public void SettingsWithMissingAndUnknownKeysStillLoad()
        {
            AppPaths.EnsureDataDirectory();
            // Lowercase and uppercase keys must still match their properties. The unknown nested
            // value, whose string contains a brace, must be skipped whole, and the null
            // OutputDirectory must come back as an empty string.
            File.WriteAllText(
                AppPaths.GuiStateFilePath,
                "{ \"inputfile\": \"a.txt\", \"Extra\": {\"n\": [1, -2.5e3, true, null, {\"x\": \"}\"}]}, \"SAVEPDF\": true, \"OutputDirectory\": null }",
                Encoding.UTF8);

            GuiState loaded = GuiStateStore.Load();

            Assert.Equal("a.txt", loaded.InputFile);
            Assert.True(loaded.SavePdf);
            Assert.False(loaded.SavePng);
            Assert.Equal(string.Empty, loaded.OutputDirectory);
            // ThemeMode is missing from the file, so "Light" is the default.
            Assert.Equal("Light", loaded.ThemeMode);
        }

        [Fact]
        public void UnreadableSettingsGiveFreshSettings()
        {
            AppPaths.EnsureDataDirectory();
            // The JSON stops after a key, so even the InputFile that could be read is dropped.
            File.WriteAllText(AppPaths.GuiStateFilePath, "{\"InputFile\": \"a.txt\", \"SavePng\": ", Encoding.UTF8);

            GuiState loaded = GuiStateStore.Load();

            Assert.Equal(string.Empty, loaded.InputFile);
            Assert.False(loaded.SavePng);
            Assert.Equal("Light", loaded.ThemeMode);
        }

        [Fact]
        public void ServerMessageWithMixedCaseKeysAndNestedUnknownValueParses()
        {
            SecureServerMessage message = AppJson.DeserializeServerMessage(
                "{\"messagetype\":\"license_check\",\"Extra\":{\"a\":[1,{\"b\":\"c\\\"]\"}],\"d\":false}," +
                "\"ISLICENSED\":true,\"Message\":\"Привет \\u0041\\n\",\"ServerTimeUtc\":\"2026-12-18T10:00:00.0000000Z\"," +
                "\"updateAvailable\":true,\"LatestVersion\":null}");

            Assert.Equal("license_check", message.MessageType);
            Assert.True(message.IsLicensed);
            Assert.Equal("Привет A\n", message.Message);
            Assert.Equal(System.DateTimeKind.Utc, message.ServerTimeUtc.Kind);
            Assert.Equal(10, message.ServerTimeUtc.Hour);
            Assert.True(message.UpdateAvailable);
            // A null LatestVersion and an absent UpdateUrl both become empty strings, but an
            // absent LicenseName stays null.
            Assert.Equal(string.Empty, message.LatestVersion);
            Assert.Equal(string.Empty, message.UpdateUrl);
            Assert.Null(message.LicenseName);
        }
    }
}
