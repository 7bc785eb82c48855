/* Tests of RegChecks on Mono's registry, whose stores the csproj's UseOwnRegistry target puts under the test output folder. */

using System;
using System.IO;
using System.Text;
using Microsoft.Win32;
using Xunit;

namespace RegChecks.Tests
{
    /// <summary>
    /// Each test starts from a supported machine (no Alvavik, Outlook 12, Outlook handles mailto:,
    /// a profile naming a .pst in a folder that exists) and changes one thing.
    /// </summary>
    public class RegChecksTests
    {
        const string Uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
        const string Wow6432Uninstall = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
        const string UserChoice = @"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\mailto\UserChoice";
        const string Profiles = @"Software\Microsoft\Windows NT\CurrentVersion\Windows Messaging Subsystem\Profiles";
        const string Profile = Profiles + @"\Outlook\9375CFF0413111d3B88A00104B2A6676";
        /// <summary>
        /// Every test's data files live under this folder, which the constructor deletes, so a file
        /// made by one theory case cannot satisfy a later case.
        /// </summary>
        static readonly string DataFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");

        public RegChecksTests()
        {
            // Clear no registry but the test output's own (UseOwnRegistry in the csproj points Mono at it).
            Assert.Equal(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "registry"), Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH"));
            Assert.Equal(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "home"), Environment.GetEnvironmentVariable("HOME"));
            // xUnit builds a new instance for each test, so this wipe runs before every test and
            // each one sees only the keys written below.
            foreach (RegistryKey hive in new[] { Registry.LocalMachine, Registry.ClassesRoot, Registry.CurrentUser })
            {
                foreach (string name in hive.GetSubKeyNames())
                {
                    hive.DeleteSubKeyTree(name);
                }
            }
            // Deleting recursively also removes files such as empty/Outlook.txt left by an earlier
            // DataFile case.
            if (Directory.Exists(DataFolder))
            {
                Directory.Delete(DataFolder, true);
            }

            // The baseline supported machine: an Office product entry, the version 12 Outlook
            // automation key, a mailto command that runs OUTLOOK.EXE, and a profile value holding
            // a path to an existing .pst file.
            Set(Registry.LocalMachine, Uninstall + @"\{90120000-0011-0000-0000-0000000FF1CE}", "DisplayName", "Microsoft Office Professional Plus 2007");
            Set(Registry.ClassesRoot, "Outlook.Application.12", "", "Microsoft Outlook");
            Set(Registry.ClassesRoot, @"mailto\shell\open\command", "", @"""C:\Office12\OUTLOOK.EXE"" -c IPM.Note /m ""%1""");
            // The value is stored as bytes, not as a string, and the file it names is created
            // first so that it exists.
            Set(Registry.CurrentUser, Profile, "001f6700", StoredPath(CreateFile("pst/Outlook.pst")));
        }

        [Fact]
        public void Main_AllowsSupportedMachine()
        {
            var output = new StringWriter();
            TextWriter console = Console.Out;
            int exitCode;
            Console.SetOut(output);
            // ExitCode starts at 1, so the expected 0 can only come from the entry point setting
            // it.
            Environment.ExitCode = 1;
            try
            {
                // Main takes a single string[] parameter, so the invoke argument list is one empty
                // array.
                typeof(RegChecks).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] });
                exitCode = Environment.ExitCode;
            }
            finally
            {
                Console.SetOut(console);
                // Resetting ExitCode keeps this test's value from becoming the exit code of the
                // test run's process.
                Environment.ExitCode = 0;
            }

            // The whole console output must be this one line.
            Assert.Equal("Alvavik allowed : True" + Environment.NewLine, output.ToString());
            Assert.Equal(0, exitCode);
        }

        [Theory]
        [InlineData(Uninstall, "Alvavik")]
        [InlineData(Wow6432Uninstall, "ALVAVIK{6F3C2D1A-0B5E-4A7D-9C8B-1E2F3A4B5C6D}")]
        public void AlvavikInstalled_Refused(string uninstallKey, string name)
        {
            // An empty subkey is enough: only its name is present. The second case expects refusal
            // for a name in upper case with a braced suffix under the Wow6432Node key.
            Registry.LocalMachine.CreateSubKey(uninstallKey + @"\" + name).Close();
            Assert.False(RegChecks.IsUserValid());
        }

        [Theory]
        [InlineData(RegistryHive.ClassesRoot, "Outlook.Application", "", "Microsoft Outlook 12.0", true)]
        [InlineData(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Office\11.0\Outlook\InstallRoot", "Path", @"C:\Office11\", true)]
        [InlineData(RegistryHive.ClassesRoot, "Outlook.Application.14", "", "Microsoft Outlook", false)]
        public void OutlookVersion_OnlyElevenOrTwelve(RegistryHive hive, string key, string name, string value, bool expected)
        {
            // Without the baseline version key, only the key added by the case can show the
            // version: a 12.0 description and an 11.0 InstallRoot path pass, and version 14 fails.
            Registry.ClassesRoot.DeleteSubKeyTree("Outlook.Application.12");
            Set(RegistryKey.OpenBaseKey(hive, RegistryView.Default), key, name, value);
            Assert.Equal(expected, RegChecks.IsUserValid());
        }

        [Theory]
        [InlineData("Thunderbird.Url.Mailto", @"""C:\Thunderbird\thunderbird.exe"" -compose ""%1""", false)]
        [InlineData("", null, true)]
        [InlineData("Thunderbird.Url.Mailto", null, true)]
        public void MailClient_MustBeOutlook(string progid, string command, bool expected)
        {
            // The cases are a non-Outlook progid with its own command (refused), an empty progid
            // (accepted), and a progid with no command key (accepted).
            Set(Registry.CurrentUser, UserChoice, "Progid", progid);
            if (command != null)
            {
                Set(Registry.ClassesRoot, progid + @"\shell\open\command", "", command);
            }
            Assert.Equal(expected, RegChecks.IsUserValid());
        }

        [Theory]
        [InlineData("001f6610", "ost/Outlook.ost", "ost/Outlook.ost", true)]
        [InlineData("001f6700", "gone/Outlook.pst", null, false)]
        [InlineData("001f6700", "empty/Outlook.pst", "empty/Outlook.txt", false)]
        public void DataFile_MustExistBesideItsProfilePath(string valueName, string named, string created, bool expected)
        {
            // The named and created paths can differ. In the third case the .pst's folder exists
            // but only a .txt file sits in it, and the check is still refused.
            if (created != null)
            {
                CreateFile(created);
            }
            using (RegistryKey profile = Registry.CurrentUser.OpenSubKey(Profile, true))
            {
                // Removing the baseline value means only the value the case writes can point to a
                // data file.
                profile.DeleteValue("001f6700");
                profile.SetValue(valueName, StoredPath(Path.Combine(DataFolder, named)));
            }
            Assert.Equal(expected, RegChecks.IsUserValid());
        }

        [Fact]
        public void MissingProfilesKey_RefusedWithoutException()
        {
            // Removing the whole Profiles tree leaves no profile to read; the check must return
            // false rather than throw.
            Registry.CurrentUser.DeleteSubKeyTree(Profiles);
            Assert.False(RegChecks.IsUserValid());
        }

        static void Set(RegistryKey hive, string key, string name, object value)
        {
            // CreateSubKey also creates any missing intermediate keys and opens the key if it
            // already exists. A string value is stored as REG_SZ and a byte[] as REG_BINARY.
            using (RegistryKey created = hive.CreateSubKey(key))
            {
                created.SetValue(name, value);
            }
        }

        /// <summary>
        /// Creates an empty file under the data folder and returns its full path.
        /// </summary>
        static string CreateFile(string name)
        {
            string path = Path.Combine(DataFolder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // An empty file is enough, since only its existence matters.
            File.WriteAllBytes(path, new byte[0]);
            return path;
        }

        /// <summary>
        /// A path as an Outlook profile stores it: UTF-16LE with a 2-byte terminator.
        /// </summary>
        static byte[] StoredPath(string path)
        {
            // Encoding.Unicode is UTF-16LE. For example, C:\a is 4 characters plus NUL, giving 5 ×
            // 2 = 10 bytes.
            return Encoding.Unicode.GetBytes(path + "\0");
        }
    }
}
