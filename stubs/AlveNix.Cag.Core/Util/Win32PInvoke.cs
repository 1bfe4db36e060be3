// Stand-in for the core's Win32 helpers that the add-in calls.
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace AlveNix.Cag.Core.Util
{
    public static class Win32PInvoke
    {
        /// <summary>
        /// Whether Windows is a server edition: ProductOptions' ProductType is "ServerNT" or "LanmanNT" (domain
        /// controller), not "WinNT" (workstation). False off Windows.
        /// </summary>
        public static bool IsServerOS
        {
            get
            {
                if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                    return false;
                using (var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\ProductOptions"))
                {
                    var productType = key == null ? null : key.GetValue("ProductType") as string;
                    return productType != null && !productType.Equals("WinNT", StringComparison.OrdinalIgnoreCase);
                }
            }
        }

        /// <summary>Whether the file is in one of the folders on PATH.</summary>
        public static bool FindOnPath(string fileName)
        {
            return (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
                .Split(new[] { Path.PathSeparator }, StringSplitOptions.RemoveEmptyEntries)
                .Any(folder => File.Exists(Path.Combine(folder.Trim('"'), fileName)));
        }
    }
}
