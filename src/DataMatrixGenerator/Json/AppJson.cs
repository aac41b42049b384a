/*
 * Builds and parses the JSON exchanged with the license server and the saved window settings,
 * using Utf8Json's low-level JsonReader and JsonWriter rather than mapping types automatically.
 * Outgoing objects go through the private ObjectWriter, which opens the object when constructed,
 * puts commas between properties, and must be closed with Complete before its text is taken.
 * Incoming objects are read one property at a time. Names are matched without regard to case,
 * unknown properties are skipped, and any property that is absent keeps its default. Dates travel
 * as round-trip "O" strings in both directions, so ParseDateTime restores what WriteDateTime
 * produced.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using DataMatrixGenerator.Gui;
using Utf8Json;

namespace DataMatrixGenerator.Json
{
    internal static class AppJson
    {
        /// <summary>
        /// Writes every message field as one flat JSON object in a fixed order. The two list fields
        /// become string arrays, so they must not be null, because WriteStringArray reads their
        /// Count. GeneratedAtUtc is written as an ISO 8601 round-trip string.
        /// </summary>
        public static string SerializeClientMessage(SecureClientMessage message)
        {
            var writer = new ObjectWriter();
            writer.WriteString("MessageType", message.MessageType);
            writer.WriteString("Uid", message.Uid);
            writer.WriteString("MotherboardSerial", message.MotherboardSerial);
            writer.WriteString("CpuId", message.CpuId);
            writer.WriteString("SystemDiskSerial", message.SystemDiskSerial);
            writer.WriteString("Gdid", message.Gdid);
            writer.WriteString("ComputerName", message.ComputerName);
            writer.WriteString("WindowsVersion", message.WindowsVersion);
            writer.WriteInt("LocalDisksCount", message.LocalDisksCount);
            writer.WriteStringArray("LocalDiskItems", message.LocalDiskItems);
            writer.WriteStringArray("SourceDataItems", message.SourceDataItems);
            writer.WriteString("Status", message.Status);
            writer.WriteString("ErrorMessage", message.ErrorMessage);
            writer.WriteInt("TotalRequested", message.TotalRequested);
            writer.WriteInt("TotalGenerated", message.TotalGenerated);
            writer.WriteInt("TotalSkipped", message.TotalSkipped);
            writer.WriteDateTime("GeneratedAtUtc", message.GeneratedAtUtc);
            writer.WriteString("ProductCode", message.ProductCode);
            writer.WriteString("AppVersion", message.AppVersion);
            writer.WriteString("Organization", message.Organization);
            writer.WriteString("TaxNumber", message.TaxNumber);
            writer.WriteString("LegalAddress", message.LegalAddress);
            writer.WriteString("BankAccount", message.BankAccount);
            writer.WriteString("BankName", message.BankName);
            writer.WriteString("BankCode", message.BankCode);
            writer.WriteString("ContactPerson", message.ContactPerson);
            writer.WriteString("Email", message.Email);
            writer.WriteString("Phone", message.Phone);
            writer.WriteString("RequestComment", message.RequestComment);
            return writer.Complete();
        }

        /// <summary>
        /// Reads one JSON object into locals and then builds the message. Any property missing from
        /// the JSON keeps the default set here: false for the flags, default(DateTime) for the
        /// time, and null for the strings. For example, {"isLicensed":true,"extra":[1,2]} yields
        /// isLicensed true, with the "extra" array skipped and every other field at its default.
        /// </summary>
        public static SecureServerMessage DeserializeServerMessage(string json)
        {
            var reader = new JsonReader(Encoding.UTF8.GetBytes(json));
            string messageType = null;
            bool isLicensed = false;
            string message = null;
            string licenseName = null;
            DateTime serverTimeUtc = default(DateTime);
            bool updateAvailable = false;
            string latestVersion = null;
            string updateUrl = null;
            int count = 0;
            // On the first call ReadIsInObject consumes the opening brace. On later calls it
            // consumes the comma before the next property. It returns false once the closing brace
            // is reached.
            while (reader.ReadIsInObject(ref count))
            {
                var property = reader.ReadPropertyName();
                // Upper-casing with the invariant culture lets "isLicensed", "IsLicensed" and
                // "ISLICENSED" all reach the same case.
                switch (property.ToUpperInvariant())
                {
                    case "MESSAGETYPE":
                        messageType = reader.ReadString();
                        break;
                    case "ISLICENSED":
                        isLicensed = reader.ReadBoolean();
                        break;
                    case "MESSAGE":
                        message = reader.ReadString();
                        break;
                    case "LICENSENAME":
                        licenseName = reader.ReadString();
                        break;
                    case "SERVERTIMEUTC":
                        // An empty or null value gives default(DateTime). Text that is not a valid
                        // date makes DateTime.Parse throw, which ends the whole deserialization.
                        serverTimeUtc = ParseDateTime(reader.ReadString());
                        break;
                    case "UPDATEAVAILABLE":
                        updateAvailable = reader.ReadBoolean();
                        break;
                    case "LATESTVERSION":
                        latestVersion = reader.ReadString();
                        break;
                    case "UPDATEURL":
                        updateUrl = reader.ReadString();
                        break;
                    default:
                        // ReadNextBlock skips the entire value, including nested objects or
                        // arrays. This keeps the reader positioned at the next property name.
                        reader.ReadNextBlock();
                        break;
                }
            }

            // Only latestVersion and updateUrl are turned into empty strings. messageType, message
            // and licenseName can still reach the constructor as null.
            return new SecureServerMessage(
                messageType,
                isLicensed,
                message,
                licenseName,
                serverTimeUtc,
                updateAvailable,
                latestVersion ?? string.Empty,
                updateUrl ?? string.Empty);
        }

        /// <summary>
        /// Uses the same six property names that DeserializeGuiState matches, so a saved file loads
        /// back field for field.
        /// </summary>
        public static string SerializeGuiState(GuiState state)
        {
            var writer = new ObjectWriter();
            writer.WriteString("InputFile", state.InputFile);
            writer.WriteString("OutputDirectory", state.OutputDirectory);
            writer.WriteBool("SavePng", state.SavePng);
            writer.WriteBool("SavePdf", state.SavePdf);
            writer.WriteBool("MultiPagePdf", state.MultiPagePdf);
            writer.WriteString("ThemeMode", state.ThemeMode);
            return writer.Complete();
        }

        /// <summary>
        /// Starts from a fresh GuiState, so keys missing from the file leave whatever GuiState
        /// itself initializes. Unknown keys are skipped, which means a partial or older settings
        /// file still loads.
        /// </summary>
        public static GuiState DeserializeGuiState(string json)
        {
            var reader = new JsonReader(Encoding.UTF8.GetBytes(json));
            var state = new GuiState();
            int count = 0;
            while (reader.ReadIsInObject(ref count))
            {
                var property = reader.ReadPropertyName();
                switch (property.ToUpperInvariant())
                {
                    case "INPUTFILE":
                        state.InputFile = reader.ReadString();
                        break;
                    case "OUTPUTDIRECTORY":
                        state.OutputDirectory = reader.ReadString();
                        break;
                    case "SAVEPNG":
                        state.SavePng = reader.ReadBoolean();
                        break;
                    case "SAVEPDF":
                        state.SavePdf = reader.ReadBoolean();
                        break;
                    case "MULTIPAGEPDF":
                        state.MultiPagePdf = reader.ReadBoolean();
                        break;
                    case "THEMEMODE":
                        state.ThemeMode = reader.ReadString();
                        break;
                    default:
                        reader.ReadNextBlock();
                        break;
                }
            }

            return state;
        }

        /// <summary>
        /// With RoundtripKind, a trailing "Z" yields a value of Kind Utc, and text with no zone
        /// marker yields Kind Unspecified.
        /// </summary>
        private static DateTime ParseDateTime(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return default(DateTime);
            }

            return DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        }

        /// <summary>
        /// Wraps a JsonWriter for building a single flat object. The constructor writes the opening
        /// brace, each Write method adds a comma before every property after the first, and
        /// Complete writes the closing brace. An instance serves one object only.
        /// </summary>
        private sealed class ObjectWriter
        {
            private JsonWriter _writer;
            private bool _hasProperty;

            public ObjectWriter()
            {
                _writer = new JsonWriter();
                _writer.WriteBeginObject();
            }

            public void WriteString(string name, string value)
            {
                BeforeProperty();
                _writer.WritePropertyName(name);
                _writer.WriteString(value);
            }

            public void WriteInt(string name, int value)
            {
                BeforeProperty();
                _writer.WritePropertyName(name);
                _writer.WriteInt32(value);
            }

            public void WriteBool(string name, bool value)
            {
                BeforeProperty();
                _writer.WritePropertyName(name);
                _writer.WriteBoolean(value);
            }

            /// <summary>
            /// The "O" format keeps fractional seconds and the Kind marker, which lets
            /// ParseDateTime rebuild the same value and Kind.
            /// </summary>
            public void WriteDateTime(string name, DateTime value)
            {
                WriteString(name, value.ToString("O", CultureInfo.InvariantCulture));
            }

            /// <summary>
            /// Commas inside the array are handled here, separately from _hasProperty. For
            /// ["a","b"], a separator is written only before index 1. An empty list writes [].
            /// </summary>
            public void WriteStringArray(string name, IReadOnlyList<string> values)
            {
                BeforeProperty();
                _writer.WritePropertyName(name);
                _writer.WriteBeginArray();
                for (int i = 0; i < values.Count; i++)
                {
                    if (i > 0)
                    {
                        _writer.WriteValueSeparator();
                    }

                    _writer.WriteString(values[i]);
                }

                _writer.WriteEndArray();
            }

            /// <summary>
            /// Must run before every property name. The first call writes no comma and sets the
            /// flag. With three properties, commas end up before the second and third.
            /// </summary>
            private void BeforeProperty()
            {
                if (_hasProperty)
                {
                    _writer.WriteValueSeparator();
                }

                _hasProperty = true;
            }

            /// <summary>
            /// Closes the object. The returned text is only complete after this call.
            /// </summary>
            public string Complete()
            {
                _writer.WriteEndObject();
                return _writer.ToString();
            }
        }
    }
}
