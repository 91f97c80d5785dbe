using System;
using System.Text;

namespace RalviNor.Core.License;

/// <summary>
/// Stabilní hash zařízení pro licenční payload.
/// </summary>
public static class LicenseDevice
{
    /// <summary>
    /// Hash zařízení nesený v licenčním payloadu: hex SHA256 řetězce
    /// <c>ralvinor-device-v1:&lt;machine id&gt;</c>.
    /// </summary>
    public static string Hash(string machineId) =>
        Convert.ToHexStringLower(
            System.Security.Cryptography.SHA256.HashData(
                Encoding.UTF8.GetBytes("ralvinor-device-v1:" + machineId)));
}
