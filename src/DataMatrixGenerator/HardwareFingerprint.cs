/*
 * Immutable holder for four hardware identifiers. LicenseClientSession sends them in license_check
 * and license_request messages and returns the whole object to callers through
 * LicenseVerificationResult.
 */
using System;

namespace DataMatrixGenerator
{
    internal sealed class HardwareFingerprint
    {
        public HardwareFingerprint(
            string motherboardSerial,
            string cpuId,
            string systemDiskSerial,
            string gdid)
        {
            MotherboardSerial = motherboardSerial;
            CpuId = cpuId;
            SystemDiskSerial = systemDiskSerial;
            Gdid = gdid;
        }

        public string MotherboardSerial { get; }
        public string CpuId { get; }
        public string SystemDiskSerial { get; }
        public string Gdid { get; }

        /// <summary>
        /// Returns four label-aligned lines joined by Environment.NewLine with no trailing break,
        /// in the same layout as ClientEnvironmentInfo.ToDisplayString.
        /// </summary>
        public string ToDisplayString()
        {
            string[] lines =
            {
                "  MotherboardSerial: " + MotherboardSerial,
                "  CpuId:             " + CpuId,
                "  SystemDiskSerial:  " + SystemDiskSerial,
                "  GDID:              " + Gdid
            };

            return string.Join(Environment.NewLine, lines);
        }
    }
}
