namespace WinRepairSuite.Utils
{
    using System;
    using System.IO;

    public static class LicenseRepository
    {
        private static readonly string _path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "WinRepairSuite", "license.jwt");

        public static void SaveToken(string jwt)
        {
            var dir = Path.GetDirectoryName(_path)!;
            // WriteAllText throws when the folder is missing, so it is created first on a fresh
            // profile.
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            // Overwrites any token saved earlier.
            File.WriteAllText(_path, jwt);
        }

        public static string? LoadToken()
            => File.Exists(_path) ? File.ReadAllText(_path) : null;

        public static void DeleteToken()
        {
            if (File.Exists(_path)) File.Delete(_path);
        }
    }
}
