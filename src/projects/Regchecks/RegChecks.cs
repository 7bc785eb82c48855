/* Regchecks - This console application checks the registries for things relating to Alvavik. */

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using System.Text;

namespace RegChecks
{
    internal static class RegChecks
    {
        static void Main(string[] args)
        {
            // check the user.  If user fails, just exit immediately since there's no point in doing the rest of the checks.
            bool isValidUser = IsUserValid();
            Console.WriteLine("Alvavik allowed : " + isValidUser);
            // Exit code 0 means every check passed; 1 means at least one failed.
            Environment.ExitCode = isValidUser ? 0 : 1;
        }

        /// <summary>
        /// do the user checks
        /// </summary>
        /// <returns>true if user passes all checks</returns>
        internal static bool IsUserValid()
        {
            const bool isUserValid = true;
            const bool isUserPayingOrOnTrial = true;
            try
            {
                // The && chain short-circuits, so later registry and file checks run only while
                // earlier ones pass.
                return isUserValid && isUserPayingOrOnTrial != false &&
                       IsAlvavikNotInstalled() &&
                       IsSupportedOutlookInstalled() &&
                       IsOutlookDefaultMailClient() &&
                       DoesOutlookDataFileExist();
            }
            catch
            {
                // Any exception thrown by a check counts as failing the user.
                return false;
            }
        }

        /// <summary>
        /// check for Alvavik not already being installed
        /// </summary>
        /// <returns>true if no Alvavik subkeys are found in the "uninstall" registry section</returns>
        static bool IsAlvavikNotInstalled()
        {
            // Check for 32-bit Alvavik installations on 32-bit or 64-bit operating systems.
            // HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\[AlvavikHexBigNum]
            // Check for 32-bit Alvavik installations on 64-bit operating systems via Outlook 64-bit.
            // HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\[AlvavikHexBigNum]

            using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall"))
            {
                // The prefix test is case-insensitive.
                if (Array.Exists(rk.GetSubKeyNames(), x => x.ToLowerInvariant().StartsWith("alvavik")))
                {
                    return false;
                }
            }

            using (RegistryKey wow6432Key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall"))
            {
                // This key is absent on 32-bit Windows, so null means nothing is installed there.
                if (wow6432Key != null && Array.Exists(wow6432Key.GetSubKeyNames(), x => x.ToLowerInvariant().StartsWith("alvavik")))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns true if a supported Outlook is installed; false otherwise.
        /// </summary>
        static bool IsSupportedOutlookInstalled()
        {
            string version = GetOutlookVersion() ?? string.Empty;
            // Only versions "11" and "12" pass. Null becomes empty, so a missing Outlook fails.
            return version == "11" || version == "12";
        }

        /// <summary>
        /// Return an Outlook.Application version number, or null if no Outlook installed
        /// </summary>
        static string GetOutlookVersion()
        {
            // http://msdn.microsoft.com/en-us/library/ee441228.aspx#detectingmessagingapi_registry
            // http://msdn.microsoft.com/en-us/library/ee441228.aspx#detectingotherversionofindividualapplications_registry

            // AFAIK, Outlook 2000 does not follow these rules but it doesn't matter because we don't support it

            string version = GetRegistryDefaultValue(Registry.ClassesRoot, "Outlook.Application") as string;
            // Descending order matters because the test is a substring match: "14.0" also contains
            // "4.0", so checking 14 first keeps version 14 from being reported as 4.
            for (int v = 14; v > 0; --v) // https://technet.microsoft.com/en-us/library/office-version-numbers-and-other-technical-details(v=office.16)
            {
                if (version != null && version.Contains(string.Format("{0}.0", v)))
                {
                    return v.ToString();
                }
            }

            // These are version-specific ProgIDs, tried newest first, from 14 down to 8.
            for (int i = 14; i >= 8; --i) // https://technet.microsoft.com/en-us/library/office-version-numbers-and-other-technical-details(v=office.16)
            {
                version = GetRegistryDefaultValue(Registry.ClassesRoot, "Outlook.Application." + i) as string;
                if (version != null)
                {
                    return i.ToString();
                }
            }

            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Office", writable: false))
            {
                if (key != null)
                {
                    // Subkey names are joined with no separator and searched by substring. The
                    // descending loop below returns the highest version whose Outlook InstallRoot
                    // has a Path value.
                    string allKeys = string.Join(string.Empty, key.GetSubKeyNames());
                    for (int v = 14; v > 0; --v) // https://technet.microsoft.com/en-us/library/office-version-numbers-and-other-technical-details(v=office.16)
                    {
                        if (allKeys.Contains(string.Format("{0}.0", v)))
                        {
                            object value = GetRegistryValue(Registry.LocalMachine, string.Format(@"SOFTWARE\Microsoft\Office\{0}.0\Outlook\InstallRoot", v), "Path");
                            if (value != null)
                            {
                                return v.ToString();
                            }
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// return true if Outlook is the default mailto: application
        /// </summary>
        static bool IsOutlookDefaultMailClient()
        {
            string applicationProgID = GetRegistryValue(Registry.CurrentUser, @"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\mailto\UserChoice", "Progid") as string;
            if (string.IsNullOrEmpty(applicationProgID))
            {
                applicationProgID = "mailto";
            }
            string mailClient = GetRegistryDefaultValue(Registry.ClassesRoot, applicationProgID + "\\shell\\open\\command") as string;
                
            // If the user's chosen ProgID has no open command, fall back to the generic mailto
            // handler.
            if (string.IsNullOrEmpty(mailClient) && applicationProgID != "mailto")
            {
                mailClient = GetRegistryDefaultValue(Registry.ClassesRoot, @"mailto\shell\open\command") as string;
            }  

            mailClient = mailClient ?? string.Empty;
            // This is a case-insensitive substring test, so a quoted path with arguments still
            // matches.
            return mailClient.ToLowerInvariant().Contains(@"outlook.exe");
        }

        /// <summary>
        /// return true if an Outlook PST or OST file exists
        /// </summary>
        static bool DoesOutlookDataFileExist()
        {
            // http://msdn.microsoft.com/en-us/library/ee441228.aspx
            int numberOfOutlookDataFiles = 0;
            foreach (string pstOrOstDirectory in FindAllPstAndOstDirectories())
            {
                numberOfOutlookDataFiles += Directory.GetFiles(pstOrOstDirectory, "*.pst", SearchOption.TopDirectoryOnly).Length;
                numberOfOutlookDataFiles += Directory.GetFiles(pstOrOstDirectory, "*.ost", SearchOption.TopDirectoryOnly).Length;
            }

            return numberOfOutlookDataFiles > 0;
        }

        static string[] FindAllPstAndOstDirectories()
        {
            // walk the HKCU registry tree response to find the OST path.
            // code from http://msdn.microsoft.com/en-us/library/ee441228.aspx
            // add some code to make sure we only return unique paths.
            var foundValues = new List<string>();
            const string key = @"Software\Microsoft\Windows NT\CurrentVersion\Windows Messaging Subsystem\Profiles";
            // Both value names feed one list, so a path found under either appears only once.
            WalkRegistryToFindPaths(key, "001f6700", foundValues);
            WalkRegistryToFindPaths(key, "001f6610", foundValues);

            var returnValues = new List<string>();
            foreach (var foundValue in foundValues)
            {
                // Several data files in one folder collapse to a single directory entry.
                string directoryName = Path.GetDirectoryName(foundValue);
                if (!returnValues.Contains(directoryName))
                {
                    // Only existing directories are kept, so that Directory.GetFiles is never
                    // called on a missing folder.
                    if (Directory.Exists(directoryName))
                    {
                        returnValues.Add(directoryName);
                    }
                }
            }
            return returnValues.ToArray();
        }

        static void WalkRegistryToFindPaths(string registryKey, string targetValueName, List<string> foundValues)
        {
            string[] subKeys;
            using (RegistryKey root = Registry.CurrentUser.OpenSubKey(registryKey))
            {
                string[] valueNames = root.GetValueNames();
                // This is a substring match over all value names, so a longer name containing the
                // target also passes. In that case GetValue may return null, which the check below
                // handles.
                if (String.Join(" ", valueNames).Contains(targetValueName))
                {
                    byte[] foundData = root.GetValue(targetValueName) as byte[];
                    if (foundData != null && foundData.Length > 2)
                    {
                        // The binary value holds a UTF-16 string ending in a two-byte terminator,
                        // which is dropped. For example, "C:\a" is 10 bytes, and the first 8
                        // decode to 4 characters. The Length > 2 test skips values with no text
                        // before the terminator.
                        string foundValue = Encoding.Unicode.GetString(foundData, 0, foundData.Length - 2);
                        if (!foundValues.Contains(foundValue))
                        {
                            foundValues.Add(foundValue);
                        }
                    }
                }
                // Subkey names are read before the key is disposed, and recursion happens after it
                // closes. This way each level holds no open handle while it descends.
                subKeys = root.GetSubKeyNames();
            }

            foreach (string subKeyName in subKeys)
            {
                WalkRegistryToFindPaths(registryKey + "\\" + subKeyName, targetValueName, foundValues);
            }
        }

        /// <summary>
        /// Get the default value for a specified registry value
        /// </summary>
        static object GetRegistryDefaultValue(RegistryKey hive, string subkey)
        {
            return GetRegistryValue(hive, subkey, null);
        }

        /// <summary>
        /// Read a value from the registry
        /// </summary>
        static object GetRegistryValue(RegistryKey hive, string subkey, string name)
        {
            using (RegistryKey key = hive.OpenSubKey(subkey, writable: false))
            {
                // A null name reads the key's default value. A missing key yields null rather than
                // throwing.
                return key == null ? null : key.GetValue(name);
            }
        }

    }
}
