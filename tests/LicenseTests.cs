using System;
using System.IO;
using DataMatrixGenerator;
using Xunit;

namespace DatamarkGenerator.Tests
{
    /// <summary>
    /// The license status and the purchase request as the windows ask for them, against the
    /// stand-in license server in stubs/LicenseServer.
    /// </summary>
    public sealed class LicenseTests : IDisposable
    {
        public void Dispose()
        {
            Environment.SetEnvironmentVariable(TestSupport.LicenseServerVariable, null);
        }

        [Fact]
        public void StatusFromTheServerIsNotLicensed()
        {
            using (new LicenseServerProcess())
            {
                LicenseStatusSnapshot status = GeneratorService.GetLicenseStatus();

                Assert.False(status.IsLicensed);
                Assert.False(status.ServerError);
                Assert.Equal("Лицензия для этого компьютера не найдена.", status.Message);
                Assert.False(status.UpdateAvailable);
            }
        }

        [Fact]
        public void ServerWithANewerVersionAnnouncesTheUpdate()
        {
            using (new LicenseServerProcess("99.1.0", "http://127.0.0.1:1/QR_Generator_Setup.exe"))
            {
                LicenseStatusSnapshot status = GeneratorService.GetLicenseStatus();

                Assert.True(status.UpdateAvailable);
                Assert.Equal("99.1.0", status.LatestVersion);
                Assert.Equal("http://127.0.0.1:1/QR_Generator_Setup.exe", status.UpdateUrl);
            }
        }

        [Fact]
        public void UnreachableServerGivesServerError()
        {
            TestSupport.UseUnreachableLicenseServer();

            LicenseStatusSnapshot status = GeneratorService.GetLicenseStatus();

            Assert.False(status.IsLicensed);
            Assert.True(status.ServerError);
            Assert.StartsWith("Сервер лицензирования недоступен", status.Message);
        }

        [Fact]
        public void PurchaseRequestIsSentAndAnswered()
        {
            using (new LicenseServerProcess())
            {
                LicenseRequestResult result = GeneratorService.SendLicenseRequest(new LicensePurchaseRequest
                {
                    Organization = "ООО \"Ромашка\" \\ «Север»",
                    TaxNumber = "190000000",
                    ContactPerson = "Иванов И. И.",
                    Email = "buyer@example.com"
                });

                Assert.True(result.IsSent);
                Assert.Contains("ООО \"Ромашка\" \\ «Север»", result.Message);
            }
        }

        [Fact]
        public void PurchaseRequestWithoutServerIsNotSent()
        {
            TestSupport.UseUnreachableLicenseServer();

            LicenseRequestResult result = GeneratorService.SendLicenseRequest(new LicensePurchaseRequest { Organization = "ООО" });

            Assert.False(result.IsSent);
            Assert.StartsWith("Не удалось отправить заявку", result.Message);
        }

        [Fact]
        public void ClientUidStaysTheSameFromOneCheckToTheNext()
        {
            using (new LicenseServerProcess())
            {
                GeneratorService.GetLicenseStatus();
                string first = File.ReadAllText(AppPaths.LicenseFilePath);
                GeneratorService.GetLicenseStatus();

                Assert.Equal(44, first.Length);
                Assert.Equal(first, File.ReadAllText(AppPaths.LicenseFilePath));
            }
        }
    }
}
