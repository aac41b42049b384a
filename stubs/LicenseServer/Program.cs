/*
 * Stand-in for the vendor's license server, written from LicenseClientSession's side of the talk.
 * It listens on 127.0.0.1 at the given port. For each connection it reads the client's UID line and
 * answers with the client's address as it sees it; both sides then key AES with LicenseCrypto, and
 * every later line is one encrypted JSON object. It never grants a license: a license_check is
 * always answered unlicensed, and announces an update when the server was started with a version
 * newer than the client's and an installer URL. A license_request is printed and acknowledged;
 * other messages are printed.
 *
 * Usage: LicenseServer.exe PORT [LATEST_VERSION INSTALLER_URL]
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using DataMatrixGenerator;
using Utf8Json;

namespace LicenseServer
{
    internal static class Program
    {
        private static string _latestVersion = string.Empty;
        private static string _installerUrl = string.Empty;

        private static int Main(string[] args)
        {
            int port;
            if (args.Length < 1 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("Usage: LicenseServer.exe PORT [LATEST_VERSION INSTALLER_URL]");
                return 2;
            }

            if (args.Length >= 3)
            {
                _latestVersion = args[1];
                _installerUrl = args[2];
            }

            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("Listening on 127.0.0.1:" + port);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private static void Serve(TcpClient client)
        {
            try
            {
                using (client)
                using (NetworkStream stream = client.GetStream())
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" })
                {
                    string uid = reader.ReadLine();
                    string clientAddress = ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString();
                    writer.WriteLine(clientAddress);
                    byte[] key = LicenseCrypto.DeriveKey(uid, clientAddress);

                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        string reply = Answer(LicenseCrypto.DecryptFromBase64(line, key));
                        if (reply != null)
                        {
                            writer.WriteLine(LicenseCrypto.EncryptToBase64(reply, key));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Connection error: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the JSON answer to one client message, or null for a message that gets none.
        /// </summary>
        private static string Answer(string json)
        {
            JsonReader reader = new JsonReader(Encoding.UTF8.GetBytes(json));
            string messageType = null, appVersion = null, organization = null, taxNumber = null, contactPerson = null, email = null;
            int count = 0;
            while (reader.ReadIsInObject(ref count))
            {
                switch (reader.ReadPropertyName())
                {
                    case "MessageType": messageType = reader.ReadString(); break;
                    case "AppVersion": appVersion = reader.ReadString(); break;
                    case "Organization": organization = reader.ReadString(); break;
                    case "TaxNumber": taxNumber = reader.ReadString(); break;
                    case "ContactPerson": contactPerson = reader.ReadString(); break;
                    case "Email": email = reader.ReadString(); break;
                    default: reader.ReadNextBlock(); break;
                }
            }

            if (messageType == "license_check")
            {
                Version latest, current;
                bool updateAvailable = Version.TryParse(_latestVersion, out latest)
                    && Version.TryParse(appVersion, out current)
                    && latest > current;
                Console.WriteLine("license_check from version " + appVersion + ": not licensed");
                return Reply(messageType, "Лицензия для этого компьютера не найдена.", updateAvailable);
            }

            if (messageType == "license_request")
            {
                Console.WriteLine("license_request: organization=" + organization + ", tax number=" + taxNumber +
                    ", contact=" + contactPerson + ", email=" + email);
                return Reply(messageType, "Заявка организации «" + organization + "» получена.", false);
            }

            Console.WriteLine(messageType + ": " + json);
            return null;
        }

        private static string Reply(string messageType, string message, bool updateAvailable)
        {
            JsonWriter writer = new JsonWriter();
            writer.WriteBeginObject();
            writer.WritePropertyName("MessageType");
            writer.WriteString(messageType);
            writer.WriteValueSeparator();
            writer.WritePropertyName("IsLicensed");
            writer.WriteBoolean(false);
            writer.WriteValueSeparator();
            writer.WritePropertyName("Message");
            writer.WriteString(message);
            writer.WriteValueSeparator();
            writer.WritePropertyName("ServerTimeUtc");
            writer.WriteString(DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
            if (updateAvailable)
            {
                writer.WriteValueSeparator();
                writer.WritePropertyName("UpdateAvailable");
                writer.WriteBoolean(true);
                writer.WriteValueSeparator();
                writer.WritePropertyName("LatestVersion");
                writer.WriteString(_latestVersion);
                writer.WriteValueSeparator();
                writer.WritePropertyName("UpdateUrl");
                writer.WriteString(_installerUrl);
            }

            writer.WriteEndObject();
            return writer.ToString();
        }
    }
}
