// STAND-IN: not part of the library. MATLAB, its installer and torneTec's installer are the host
// that this machine lacks. This program lays out, in a given folder and in the Mono registry store
// that MONO_REGISTRY_PATH names, what they leave on a Windows machine: MATLAB folders, their
// Uninstall keys and COM registration, torneTec installation sets and their ProgramData folders.
using System;
using System.IO;
using System.Xml.Linq;
using Microsoft.Win32;

namespace torneTec.Common.Matlab.Stubs
{
    /// <summary>
    /// Lays out MATLAB installations and torneTec installation sets as their installers leave them.
    /// </summary>
    public static class MatlabHostStandIn
    {
        /// <summary>
        /// The key under which MATLAB's installer registers its uninstaller.
        /// </summary>
        public const string UninstallPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";

        /// <summary>
        /// Where torneTec's 32 bit installer leaves its keys: under Wow6432Node on a 64 bit
        /// operating system.
        /// </summary>
        public static readonly string TorneTecSoftwarePath =
            Environment.Is64BitOperatingSystem ? @"SOFTWARE\Wow6432Node\torneTec\" : @"SOFTWARE\torneTec\";

        /// <summary>
        /// The torneTec folder under ProgramData.
        /// </summary>
        public static readonly string TorneTecProgramData =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "torneTec");

        /// <summary>
        /// Lays out a stand-in MATLAB host in the folder given as the only argument.
        /// </summary>
        public static void Main(string[] args)
        {
            string folder = Path.GetFullPath(args[0]);
            string matlab64 = LayOutMatlab(Path.Combine(folder, "MATLAB", "R2017b"), "9.3.0.713579", "R2017b", true);
            string matlab32 = LayOutMatlab(Path.Combine(folder, "MATLAB", "R2015b"), "8.6.0.267246", "R2015b", false);
            RegisterUninstallKey("MATLAB R2017b", "InstallLocation", matlab64);
            RegisterUninstallKey("MATLAB R2015b", "InstallLocation", matlab32);
            RegisterActiveMatlab(matlab64);

            string installationSet = LayOutInstallationSet(Path.Combine(folder, "torneTec", "RLS2024-A"), "TargetLink");
            RegisterInstallationSet("1", installationSet);
            string classicRoot = Directory.CreateDirectory(Path.Combine(folder, "torneTec", "Classic")).FullName;
            RegisterClassicSetup(TorneTecSoftwarePath, "RLS2013-B", "Set1", classicRoot, matlab32);
            LayOutProgramData();
            Console.WriteLine("Stand-in MATLAB host laid out in " + folder);
        }

        /// <summary>
        /// Lays out a MATLAB installation and returns its root.
        /// </summary>
        public static string LayOutMatlab(string root, string version, string release, bool is64Bit)
        {
            Directory.CreateDirectory(Path.Combine(root, "bin", is64Bit ? "win64" : "win32"));
            Directory.CreateDirectory(Path.Combine(root, "toolbox", "local"));
            File.WriteAllText(Path.Combine(root, "bin", "matlab.exe"), "MATLAB launcher stand-in");
            File.WriteAllText(Path.Combine(root, "toolbox", "local", "matlabrc.m"), "% MATLABRC Master startup M-file.\n");
            new XElement("MathWorks_version_info", new XElement("version", version), new XElement("release", release))
                .Save(Path.Combine(root, "VersionInfo.xml"));
            return root;
        }

        /// <summary>
        /// Writes a value of an uninstaller key, as MATLAB's installer does.
        /// </summary>
        public static void RegisterUninstallKey(string keyName, string valueName, string value)
        {
            SetValue(Registry.LocalMachine, UninstallPath + keyName, valueName, value);
        }

        /// <summary>
        /// Registers the MATLAB installation as the COM server Matlab.Application.
        /// </summary>
        public static void RegisterActiveMatlab(string matlabRoot)
        {
            const string progId = "Matlab.Application.Single";
            const string clsid = "{6F2A8E3C-0D47-4B5E-9C1A-2B7D4E8F1A30}";
            SetValue(Registry.ClassesRoot, @"Matlab.Application\CurVer", string.Empty, progId);
            SetValue(Registry.ClassesRoot, progId + @"\CLSID", string.Empty, clsid);
            SetValue(Registry.ClassesRoot, @"CLSID\" + clsid + @"\LocalServer32", string.Empty,
                Path.Combine(matlabRoot, "bin", "win64", "MATLAB.exe") + " /MLAutomation");
        }

        /// <summary>
        /// Lays out a torneTec installation set of the given kind and returns its root.
        /// </summary>
        public static string LayOutInstallationSet(string root, string uniqueName)
        {
            string info = Directory.CreateDirectory(Path.Combine(root, "InstallationSet", "Info")).FullName;
            new XElement("InstallationSetInstance", new XAttribute("UniqueName", uniqueName))
                .Save(Path.Combine(info, "InstallationSetInstance.xml"));
            return root;
        }

        /// <summary>
        /// Registers an installation set as installation instance number <paramref name="number"/>.
        /// </summary>
        public static void RegisterInstallationSet(string number, string root)
        {
            SetValue(Registry.LocalMachine, TorneTecSoftwarePath + @"InstallationInformation\InstallationInstances\" + number,
                "InstallationRoot", root);
        }

        /// <summary>
        /// Registers a classic torneTec installation, integrated with a MATLAB installation, as
        /// the active set of the active version of the torneTec master setup.
        /// </summary>
        public static void RegisterClassicSetup(string softwarePath, string version, string set, string tornetecPath, string matlabDir)
        {
            string masterSetup = softwarePath + "torneTec Master Setup";
            SetValue(Registry.LocalMachine, masterSetup, "ActiveVersion", version);
            SetValue(Registry.LocalMachine, masterSetup + @"\" + version, "ActiveSet", set);
            string setKey = masterSetup + @"\" + version + @"\" + set;
            SetValue(Registry.LocalMachine, setKey, "torneTecPath", tornetecPath);
            SetValue(Registry.LocalMachine, setKey, "MatlabDir", matlabDir);
        }

        /// <summary>
        /// Creates the torneTec folders under ProgramData and the file of custom installation sets.
        /// </summary>
        public static void LayOutProgramData(params string[] customInstallationSetRoots)
        {
            Directory.CreateDirectory(Path.Combine(TorneTecProgramData, "MatlabIntegration"));
            string custom = Directory.CreateDirectory(Path.Combine(TorneTecProgramData, "CustomInstallationSets")).FullName;
            XElement sets = new XElement("CustomInstallationSets");
            foreach (string root in customInstallationSetRoots)
            {
                sets.Add(new XElement("CustomInstallationSet", new XAttribute("InstallationRoot", root)));
            }
            sets.Save(Path.Combine(custom, "CustomInstallationSets.xml"));
        }

        private static void SetValue(RegistryKey hive, string path, string name, string value)
        {
            using (RegistryKey key = hive.CreateSubKey(path))
            {
                key.SetValue(name, value);
            }
        }
    }
}
