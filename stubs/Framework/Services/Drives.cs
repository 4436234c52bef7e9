// Stands in for the hardware-info service's drive lookup: the machine's real mounts, each with a
// volume serial computed from its mount point and file system.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Google.Hpe.HardwareInfo
{
    public interface IDriveInfoModule
    {
        /// <summary>The mounted volume with this serial (or, on Linux, this mount point), or null.</summary>
        DriveInfo? GetVolumeForSerial(string serial);
    }

    public sealed class DriveInfoModule : IDriveInfoModule
    {
        public DriveInfo? GetVolumeForSerial(string serial) =>
            DriveInfo.GetDrives().FirstOrDefault(d => string.Equals(SerialOf(d), serial, StringComparison.OrdinalIgnoreCase) || d.Name == serial);

        /// <summary>The serial of the volume that holds <paramref name="path"/> (the longest mount point above it).</summary>
        public string GetSerialForPath(string path)
        {
            string full = Path.GetFullPath(path);
            DriveInfo drive = DriveInfo.GetDrives()
                                       .Where(d => full.StartsWith(d.Name, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
                                       .MaxBy(d => d.Name.Length)
                                       ?? throw new IOException($"no volume holds {full}");
            return SerialOf(drive);
        }

        /// <summary>"XXXX-XXXX": the first four bytes of SHA-256 over the mount point and file system type.</summary>
        public static string SerialOf(DriveInfo drive)
        {
            string hex = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{drive.Name}|{FormatOf(drive)}")), 0, 4);
            return $"{hex[..4]}-{hex[4..]}";
        }

        private static string FormatOf(DriveInfo drive)
        {
            try
            {
                return drive.DriveFormat;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                return "";
            }
        }
    }
}
