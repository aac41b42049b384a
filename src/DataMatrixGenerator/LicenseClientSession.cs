/*
 * Talks to the license server over one line-based TCP connection. Connect sends the client UID,
 * reads back the client's external IP as the server sees it, and derives the AES session key from
 * both; after that every message is one Base64 line of encrypted JSON. Open sends a license_check
 * and, when licensed, keeps the connection as a session that later sends client_info,
 * generation_start and generation_result messages without waiting for replies. SendLicenseRequest
 * is a one-shot exchange that submits purchase details and always closes its connection. Failures
 * on either path become an unlicensed demo session or a false LicenseRequestResult rather than an
 * exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using DataMatrixGenerator.Json;

namespace DataMatrixGenerator
{
    /// <summary>
    /// An instance either holds an open connection and session key (licensed) or has all of them
    /// null (unlicensed or demo). The send methods and Dispose check for the null state, so callers
    /// can treat both kinds alike.
    /// </summary>
    internal sealed class LicenseClientSession : IDisposable
    {
        private const string LicenseServerHost = "license-server.example";
        private const int LicenseServerPort = 9298;
        /// <summary>
        /// Timeouts in milliseconds: connect bounds the TCP connect wait, read and write are the
        /// socket defaults, handshake bounds the wait for the external IP line, and payload bounds
        /// the wait for each reply to a request.
        /// </summary>
        private const int ConnectTimeoutMs = 3000;
        private const int ReadTimeoutMs = 3000;
        private const int WriteTimeoutMs = 3000;
        private const int HandshakeTimeoutMs = 5000;
        private const int PayloadTimeoutMs = 10000;

        private readonly TcpClient _client;
        private readonly NetworkStream _stream;
        private readonly StreamReader _reader;
        private readonly StreamWriter _writer;
        /// <summary>
        /// 32-byte AES key from LicenseCrypto.DeriveKey; it is null together with the stream fields
        /// when the session holds no connection.
        /// </summary>
        private readonly byte[] _sessionKey;

        private LicenseClientSession(
            LicenseVerificationResult verificationResult,
            TcpClient client,
            NetworkStream stream,
            StreamReader reader,
            StreamWriter writer,
            byte[] sessionKey)
        {
            VerificationResult = verificationResult;
            _client = client;
            _stream = stream;
            _reader = reader;
            _writer = writer;
            _sessionKey = sessionKey;
        }

        public LicenseVerificationResult VerificationResult { get; }

        /// <summary>
        /// Same as Open(true), so the client_info message is sent right after a successful license
        /// check.
        /// </summary>
        public static LicenseClientSession Open()
        {
            return Open(true);
        }

        public static LicenseClientSession Open(bool sendClientEnvironmentInfo)
        {
            // UID, fingerprint and environment are gathered before connecting, so a demo session
            // built on failure still carries the UID and fingerprint.
            string uid = LicenseUidStore.GetOrCreateUid();
            HardwareFingerprint fingerprint = HardwareFingerprintProvider.Collect();
            ClientEnvironmentInfo environmentInfo = ClientEnvironmentInfoProvider.Collect();

            ServerConnection connection = null;
            try
            {
                // Connect performs the UID/IP handshake. The reader, writer and key below belong
                // to this connection until it is disposed or handed over to a session.
                connection = Connect(uid);
                TcpClient client = connection.Client;
                NetworkStream stream = connection.Stream;
                StreamReader reader = connection.Reader;
                StreamWriter writer = connection.Writer;
                byte[] key = connection.SessionKey;

                // The license check carries only the UID and fingerprint. Environment fields stay
                // empty here and are sent in the separate client_info message once the license is
                // confirmed.
                SecureClientMessage licenseCheck = new SecureClientMessage(
                    "license_check",
                    uid,
                    fingerprint.MotherboardSerial,
                    fingerprint.CpuId,
                    fingerprint.SystemDiskSerial,
                    fingerprint.Gdid,
                    string.Empty,
                    string.Empty,
                    0,
                    new string[0],
                    new string[0],
                    string.Empty,
                    string.Empty,
                    0,
                    0,
                    0,
                    DateTime.UtcNow);

                string encryptedRequest = LicenseCrypto.EncryptToBase64(AppJson.SerializeClientMessage(licenseCheck), key);
                WriteLine(writer, encryptedRequest);

                // A timed-out, failed or closed read comes back from ReadLineWithTimeout as null,
                // so it lands here as a missing reply rather than a TimeoutException.
                string encryptedResponse = ReadLineWithTimeout(reader, stream, PayloadTimeoutMs);
                if (string.IsNullOrWhiteSpace(encryptedResponse))
                {
                    throw new InvalidOperationException("Сервер лицензирования не вернул ответ.");
                }

                string responseJson = LicenseCrypto.DecryptFromBase64(encryptedResponse, key);
                SecureServerMessage serverMessage = AppJson.DeserializeServerMessage(responseJson);

                if (serverMessage == null)
                {
                    throw new InvalidOperationException("Получен некорректный ответ от сервера лицензирования.");
                }

                // Null update fields from the server become empty strings, matching the defaults
                // set by the LicenseVerificationResult constructor.
                LicenseVerificationResult verificationResult = new LicenseVerificationResult(
                    serverMessage.IsLicensed,
                    serverMessage.Message,
                    fingerprint,
                    serverMessage.LicenseName,
                    uid)
                {
                    UpdateAvailable = serverMessage.UpdateAvailable,
                    LatestVersion = serverMessage.LatestVersion ?? string.Empty,
                    UpdateUrl = serverMessage.UpdateUrl ?? string.Empty
                };

                // An unlicensed reply ends the connection at once. The returned session has no
                // stream or key, so its send methods do nothing and Dispose has nothing to close.
                if (!serverMessage.IsLicensed)
                {
                    connection.Dispose();
                    return new LicenseClientSession(verificationResult, null, null, null, null, null);
                }

                // Ownership of the connection's objects passes to the session here; from now on
                // session.Dispose must release them.
                LicenseClientSession session = new LicenseClientSession(verificationResult, client, stream, reader, writer, key);
                if (sendClientEnvironmentInfo)
                {
                    session.SendClientEnvironmentInfo(environmentInfo);
                }
                return session;
            }
            catch (TimeoutException ex)
            {
                // Connect throws TimeoutException when the TCP connect wait runs out. That message
                // is used unchanged, while other failures below get a prefix, and both paths yield
                // an unlicensed session with ServerError set.
                if (connection != null)
                {
                    connection.Dispose();
                }

                return CreateDemoSession(fingerprint, uid, ex.Message, true);
            }
            catch (Exception ex)
            {
                // Covers handshake, crypto, JSON and I/O failures, including an exception from the
                // client_info send after the session was built. Disposing the connection then also
                // releases that session's objects, since both share the same instances.
                if (connection != null)
                {
                    connection.Dispose();
                }

                return CreateDemoSession(
                    fingerprint,
                    uid,
                    "Сервер лицензирования недоступен: " + ex.Message,
                    true);
            }
        }

        /// <summary>
        /// Opens its own connection instead of using a session and sends one license_request with
        /// the purchase details. It reports success once any decryptable reply arrives and passes
        /// the reply's Message on as the result text.
        /// </summary>
        public static LicenseRequestResult SendLicenseRequest(LicensePurchaseRequest purchase)
        {
            string uid = LicenseUidStore.GetOrCreateUid();
            HardwareFingerprint fingerprint = HardwareFingerprintProvider.Collect();
            ClientEnvironmentInfo environmentInfo = ClientEnvironmentInfoProvider.Collect();

            ServerConnection connection = null;

            try
            {
                connection = Connect(uid);

                // Status new, the environment fields and the hardware fingerprint go together in
                // this message; null purchase fields are sent as empty strings.
                SecureClientMessage requestMessage = new SecureClientMessage(
                    "license_request",
                    uid,
                    fingerprint.MotherboardSerial,
                    fingerprint.CpuId,
                    fingerprint.SystemDiskSerial,
                    fingerprint.Gdid,
                    environmentInfo.ComputerName,
                    environmentInfo.WindowsVersion,
                    environmentInfo.LocalDisksCount,
                    environmentInfo.LocalDiskItems,
                    new string[0],
                    "new",
                    string.Empty,
                    0,
                    0,
                    0,
                    DateTime.UtcNow)
                {
                    Organization = purchase.Organization ?? string.Empty,
                    TaxNumber = purchase.TaxNumber ?? string.Empty,
                    LegalAddress = purchase.LegalAddress ?? string.Empty,
                    BankAccount = purchase.BankAccount ?? string.Empty,
                    BankName = purchase.BankName ?? string.Empty,
                    BankCode = purchase.BankCode ?? string.Empty,
                    ContactPerson = purchase.ContactPerson ?? string.Empty,
                    Email = purchase.Email ?? string.Empty,
                    Phone = purchase.Phone ?? string.Empty,
                    RequestComment = purchase.Comment ?? string.Empty
                };

                string plainJson = AppJson.SerializeClientMessage(requestMessage);
                string encryptedRequest = LicenseCrypto.EncryptToBase64(plainJson, connection.SessionKey);
                WriteLine(connection.Writer, encryptedRequest);

                string encryptedResponse = ReadLineWithTimeout(connection.Reader, connection.Stream, PayloadTimeoutMs);
                if (string.IsNullOrWhiteSpace(encryptedResponse))
                {
                    throw new InvalidOperationException("Сервер не подтвердил получение заявки.");
                }

                string responseJson = LicenseCrypto.DecryptFromBase64(encryptedResponse, connection.SessionKey);
                SecureServerMessage response = AppJson.DeserializeServerMessage(responseJson);
                if (response == null)
                {
                    throw new InvalidOperationException("Получен некорректный ответ от сервера лицензирования.");
                }

                return new LicenseRequestResult(true, response.Message);
            }
            catch (Exception ex)
            {
                // Any failure, including a missing or undecryptable reply, becomes a false result
                // with the exception message appended; the finally block still closes the
                // connection.
                return new LicenseRequestResult(false, "Не удалось отправить заявку: " + ex.Message);
            }
            finally
            {
                if (connection != null)
                {
                    connection.Dispose();
                }
            }
        }

        /// <summary>
        /// Returns a connected connection with a finished handshake, or throws. If the handshake
        /// fails, it closes what it opened before throwing.
        /// </summary>
        private static ServerConnection Connect(string clientUid)
        {
            TcpClient client = new TcpClient();
            client.ReceiveTimeout = ReadTimeoutMs;
            client.SendTimeout = WriteTimeoutMs;
            client.NoDelay = true;

            // DATAMARK_LICENSE_SERVER, as host:port, points the client at another server.
            string host = LicenseServerHost;
            int port = LicenseServerPort;
            string serverSetting = Environment.GetEnvironmentVariable("DATAMARK_LICENSE_SERVER");
            if (!string.IsNullOrEmpty(serverSetting))
            {
                // The port is taken after the last colon, so myhost:9000 gives host myhost and
                // port 9000. A value without a colon or with a non-numeric port throws here, and
                // the exception reaches the callers' catch blocks.
                int separator = serverSetting.LastIndexOf(':');
                host = serverSetting.Substring(0, separator);
                port = int.Parse(serverSetting.Substring(separator + 1));
            }

            // BeginConnect with WaitOne bounds the connect to ConnectTimeoutMs, which TcpClient's
            // receive and send timeouts do not cover. EndConnect rethrows any connect error, such
            // as a refused connection.
            IAsyncResult connectResult = client.BeginConnect(host, port, null, null);
            using (connectResult.AsyncWaitHandle)
            {
                if (!connectResult.AsyncWaitHandle.WaitOne(ConnectTimeoutMs))
                {
                    client.Close();
                    throw new TimeoutException("Таймаут подключения к серверу лицензирования.");
                }

                client.EndConnect(connectResult);
            }

            NetworkStream stream = client.GetStream();
            // Both wrappers leave the stream open, so the stream and client are disposed
            // separately. The writer uses UTF-8 without a byte order mark, so the first line the
            // server reads is the bare UID.
            StreamReader reader = new StreamReader(stream, Encoding.UTF8, false, 1024, true);
            StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false), 1024, true)
            {
                AutoFlush = true
            };

            // Handshake order: the UID line goes first, and the server answers with the client's
            // external IP, which both sides combine into the session key.
            WriteLine(writer, clientUid);
            string serverExternalIp = ReadLineWithTimeout(reader, stream, HandshakeTimeoutMs);
            if (string.IsNullOrWhiteSpace(serverExternalIp))
            {
                reader.Dispose();
                writer.Dispose();
                stream.Dispose();
                client.Close();
                throw new InvalidOperationException("Сервер не вернул внешний IP клиента.");
            }

            // The server must derive the same key from the same UID and IP string, so both strings
            // are used exactly as sent and received.
            byte[] key = LicenseCrypto.DeriveKey(clientUid, serverExternalIp);
            return new ServerConnection(client, stream, reader, writer, key);
        }

        /// <summary>
        /// Fire-and-forget: sends the source data items and their count with status started and
        /// reads no reply. Does nothing for a session without a license or connection.
        /// </summary>
        public void SendGenerationStart(IReadOnlyList<string> sourceDataItems)
        {
            if (!VerificationResult.IsLicensed || _writer == null || _sessionKey == null)
            {
                return;
            }

            SecureClientMessage message = new SecureClientMessage(
                "generation_start",
                VerificationResult.ClientUid,
                string.Empty,
                string.Empty,
                string.Empty,
                string.Empty,
                string.Empty,
                string.Empty,
                0,
                new string[0],
                sourceDataItems.ToArray(),
                "started",
                string.Empty,
                sourceDataItems.Count,
                0,
                0,
                DateTime.UtcNow);

            SendMessage(message);
        }

        /// <summary>
        /// Sends the final status, error text and the requested, generated and skipped counts. Like
        /// SendGenerationStart, it reads no reply and is skipped when the session is unlicensed.
        /// </summary>
        public void SendGenerationResult(string status, string errorMessage, int totalRequested, int totalGenerated, int totalSkipped)
        {
            if (!VerificationResult.IsLicensed || _writer == null || _sessionKey == null)
            {
                return;
            }

            SecureClientMessage message = new SecureClientMessage(
                "generation_result",
                VerificationResult.ClientUid,
                string.Empty,
                string.Empty,
                string.Empty,
                string.Empty,
                string.Empty,
                string.Empty,
                0,
                new string[0],
                new string[0],
                status,
                errorMessage,
                totalRequested,
                totalGenerated,
                totalSkipped,
                DateTime.UtcNow);

            SendMessage(message);
        }

        /// <summary>
        /// The null checks cover sessions built without a connection. The reader and writer are
        /// disposed before the stream they wrap, and the socket is closed last.
        /// </summary>
        public void Dispose()
        {
            if (_reader != null)
            {
                _reader.Dispose();
            }

            if (_writer != null)
            {
                _writer.Dispose();
            }

            if (_stream != null)
            {
                _stream.Dispose();
            }

            if (_client != null)
            {
                _client.Close();
            }
        }

        /// <summary>
        /// Sends the machine name, Windows version and disk list once, right after a successful
        /// license check when Open is called with true.
        /// </summary>
        private void SendClientEnvironmentInfo(ClientEnvironmentInfo environmentInfo)
        {
            if (!VerificationResult.IsLicensed || _writer == null || _sessionKey == null)
            {
                return;
            }

            SecureClientMessage message = new SecureClientMessage(
                "client_info",
                VerificationResult.ClientUid,
                string.Empty,
                string.Empty,
                string.Empty,
                string.Empty,
                environmentInfo.ComputerName,
                environmentInfo.WindowsVersion,
                environmentInfo.LocalDisksCount,
                environmentInfo.LocalDiskItems,
                new string[0],
                "ok",
                string.Empty,
                0,
                0,
                0,
                DateTime.UtcNow);

            SendMessage(message);
        }

        /// <summary>
        /// Shared send path for an open session: serialize, encrypt with a fresh random IV for each
        /// message, and write it as one line.
        /// </summary>
        private void SendMessage(SecureClientMessage message)
        {
            string plainJson = AppJson.SerializeClientMessage(message);
            string encryptedMessage = LicenseCrypto.EncryptToBase64(plainJson, _sessionKey);
            WriteLine(_writer, encryptedMessage);
        }

        private static LicenseClientSession CreateDemoSession(HardwareFingerprint fingerprint, string clientUid, string message)
        {
            return CreateDemoSession(fingerprint, clientUid, message, false);
        }

        /// <summary>
        /// Demo sessions carry the fingerprint and UID for display but no connection, so every send
        /// method returns at once.
        /// </summary>
        private static LicenseClientSession CreateDemoSession(
            HardwareFingerprint fingerprint,
            string clientUid,
            string message,
            bool serverError)
        {
            return new LicenseClientSession(
                new LicenseVerificationResult(false, message, fingerprint, null, clientUid)
                {
                    ServerError = serverError
                },
                null,
                null,
                null,
                null,
                null);
        }

        /// <summary>
        /// Writes a single LF instead of calling WriteLine, whose line ending on Windows is CR LF,
        /// so every protocol line ends the same way.
        /// </summary>
        private static void WriteLine(StreamWriter writer, string value)
        {
            writer.Write(value);
            writer.Write("\n");
            writer.Flush();
        }

        /// <summary>
        /// Sets the stream's read timeout only for this read and restores it afterwards, so the
        /// handshake and payload waits do not change the 3000 ms default for later reads. A read
        /// that times out or fails raises IOException and is returned as null, the same as end of
        /// stream.
        /// </summary>
        private static string ReadLineWithTimeout(StreamReader reader, NetworkStream stream, int timeoutMs)
        {
            int previousTimeout = stream.ReadTimeout;
            stream.ReadTimeout = timeoutMs;
            try
            {
                return reader.ReadLine();
            }
            catch (IOException)
            {
                return null;
            }
            finally
            {
                stream.ReadTimeout = previousTimeout;
            }
        }

        /// <summary>
        /// Bundles the objects of one connection with a finished handshake so they can be handed to
        /// a session or released together. Unlike the session's Dispose, it assumes every member is
        /// non-null, which Connect ensures.
        /// </summary>
        private sealed class ServerConnection : IDisposable
        {
            public ServerConnection(TcpClient client, NetworkStream stream, StreamReader reader, StreamWriter writer, byte[] sessionKey)
            {
                Client = client;
                Stream = stream;
                Reader = reader;
                Writer = writer;
                SessionKey = sessionKey;
            }

            public TcpClient Client { get; }
            public NetworkStream Stream { get; }
            public StreamReader Reader { get; }
            public StreamWriter Writer { get; }
            public byte[] SessionKey { get; }

            public void Dispose()
            {
                Reader.Dispose();
                Writer.Dispose();
                Stream.Dispose();
                Client.Close();
            }
        }
    }
}
