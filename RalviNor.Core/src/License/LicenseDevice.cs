using System;
using System.Text;

namespace RalviNor.Core.License;

/// <summary>
/// A stable device hash for the licence payload.
/// </summary>
public static class LicenseDevice
{
    /// <summary>
    /// The device hash carried in the licence payload: the hex SHA-256 of the string
    /// <c>ralvinor-device-v1:&lt;machine id&gt;</c>.
    /// </summary>
    public static string Hash(string machineId) =>
        Convert.ToHexStringLower(
            System.Security.Cryptography.SHA256.HashData(
                Encoding.UTF8.GetBytes("ralvinor-device-v1:" + machineId)));
}
