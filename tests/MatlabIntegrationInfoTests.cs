/*
 * Exercises the integration info object that Provider creates: its initialization states, its
 * lists of installation sets and MATLAB roots, saving and reloading integrations, preferred MATLAB
 * choices, and clearing with a backup. Each test lays out MATLAB folders and installation sets on
 * disk and in the registry through MatlabHostStandIn. It then reads them back through a freshly
 * initialized object, so saved state is checked by building a new instance rather than by reusing
 * the one that wrote it. The constructor provides one 64 bit and one 32 bit MATLAB root that the
 * tests share.
 */
using System.IO;
using torneTec.Common.Matlab.Stubs;
using Xunit;

namespace torneTec.Common.Matlab.Tests
{
    /// <summary>
    /// Jobs 7 to 12: the integration info, as torneTec products start it. Under Mono a file written
    /// anew gets no access rules, so the first Initialize reports NoAccessRights.
    /// </summary>
    public class MatlabIntegrationInfoTests : MachineStateTest
    {
        /// <summary>
        /// Laid out with the true flag, this root is the one the tests expect under the MatlabX64
        /// filter, while matlab32 is expected under MatlabX86.
        /// </summary>
        private readonly string matlab64;
        private readonly string matlab32;

        /// <summary>
        /// xUnit builds a new instance for each fact, so both MATLAB roots are laid out again
        /// before every test through InstallMatlab from MachineStateTest.
        /// </summary>
        public MatlabIntegrationInfoTests()
        {
            matlab64 = InstallMatlab("R2017b", true);
            matlab32 = InstallMatlab("R2010a", false);
        }

        [Fact]
        public void ReportsItsState()
        {
            IMatlabIntegrationInfo info = Provider.CreateMatlabIntegrationInfo();
            MatlabIntegrationErrorCode errorCode;
            string errorMessage;
            // Before any Initialize call, reading InstallationSets throws rather than returning an
            // empty list.
            Assert.Throws<InstallServiceException>(() => info.InstallationSets);
            Assert.False(info.IsProperlyInitialized(out errorCode, out errorMessage));
            Assert.Equal(MatlabIntegrationErrorCode.NotInitialized, errorCode);

            // The second Initialize is expected to succeed where the first one failed, so the
            // state that fixes the access rules is left on disk by the first call.
            info.Initialize();
            Assert.False(info.IsProperlyInitialized(out errorCode, out errorMessage));
            Assert.Equal(MatlabIntegrationErrorCode.NoAccessRights, errorCode);
            info.Initialize();
            Assert.True(info.IsProperlyInitialized(out errorCode, out errorMessage));

            // Removing the custom installation sets file must not break a later Initialize, which
            // is still expected to succeed.
            File.Delete(Path.Combine(MatlabHostStandIn.TorneTecProgramData, "CustomInstallationSets", "CustomInstallationSets.xml"));
            info.Initialize();
            Assert.True(info.IsProperlyInitialized(out errorCode, out errorMessage));

            // The root element is never closed, so the integration file can no longer be parsed.
            File.WriteAllText(IntegrationFile, "<MatlabIntegrationInfo>");
            IMatlabIntegrationInfo corrupted = Provider.CreateMatlabIntegrationInfo();
            // TryInitialize records FileCorrupted without throwing, while Initialize on the same
            // object throws.
            corrupted.TryInitialize();
            Assert.False(corrupted.IsProperlyInitialized(out errorCode, out errorMessage));
            Assert.Equal(MatlabIntegrationErrorCode.FileCorrupted, errorCode);
            Assert.Throws<InstallServiceException>(() => corrupted.Initialize());
        }

        [Fact]
        public void ListsTheRegisteredAndTheCustomInstallationSets()
        {
            string registered = InstallSet("1", "RLS2024-A", "TargetLink");
            string custom = MatlabHostStandIn.LayOutInstallationSet(Path.Combine(Folder, "Custom"), "TargetLink");
            MatlabHostStandIn.LayOutProgramData(custom, Path.Combine(Folder, "NoSet"));

            // The set under Custom is listed although it was never registered, and it comes after
            // the registered set; the NoSet folder given to LayOutProgramData is not expected in
            // the list.
            Assert.Equal(new[] { registered, custom }, Initialized().InstallationSets);
        }

        [Fact]
        public void ListsAndEditsTheMatlabInstallations()
        {
            IMatlabIntegrationInfo info = Initialized();
            // Only the 64 bit root passes MatlabX64, and the obsolete MatlabInstallations property
            // is expected to give just the 32 bit root.
            Assert.Equal(new[] { matlab64 }, info.GetMatlabInstallations(MatlabPlatformFilter.MatlabX64));
#pragma warning disable 618
            Assert.Equal(new[] { matlab32 }, info.MatlabInstallations);
#pragma warning restore 618

            string custom = MatlabHostStandIn.LayOutMatlab(Path.Combine(Folder, "Custom"), "9.3.0.713579", "R2017b", true);
            info.AddMatlabInstallation(custom);
            // The trailing slash must not create a duplicate: after reloading, matlab64 appears
            // once, after the custom root.
            info.AddMatlabInstallation(matlab64 + "/");
            info.SaveChanges();
            // A new instance reads back only what SaveChanges wrote.
            info = Initialized();
            Assert.Equal(new[] { custom, matlab64 }, info.GetMatlabInstallations(MatlabPlatformFilter.MatlabX64));

            string set = InstallSet("1", "RLS2024-A", "TargetLink");
            info.SetIntegrated(set, custom);
            // Removing a MATLAB root also drops its integration with the set, as the next assert
            // checks.
            info.RemoveMatlabInstallation(custom);
            Assert.False(info.IsIntegrated(set, custom));
            Assert.Equal(new[] { matlab64 }, info.GetMatlabInstallations(MatlabPlatformFilter.MatlabX64));
#pragma warning disable 618
            info.RemoveLocalMatlabInstallation(matlab32);
#pragma warning restore 618
            // After the obsolete removal of the 32 bit root, the MatlabX86 filter finds nothing.
            Assert.Empty(info.GetMatlabInstallations(MatlabPlatformFilter.MatlabX86));
        }

        [Fact]
        public void SavesIntegrationsAndDropsOtherSetsOfAnExclusiveKind()
        {
            // Two sets share the kind Exclusive; once both are integrated with one MATLAB and
            // saved, only the one integrated later stays, while sets of other kinds are kept.
            string older = InstallSet("1", "RLS2023-B", "Exclusive");
            string targetLink = InstallSet("2", "TL2023-B", "TargetLinkBS");
            string otherTargetLink = InstallSet("3", "TL2024-A", "TargetLink");
            string newer = InstallSet("4", "RLS2024-A", "Exclusive");

            IMatlabIntegrationInfo info = Initialized();
            info.SetIntegrated(older, matlab64);
            info.SetIntegrated(targetLink, matlab64);
            info.SetIntegrated(otherTargetLink, matlab64);
            info.SetIntegrated(newer, matlab64);
            info.SaveChanges();

            IMatlabIntegrationInfo saved = Initialized();
            Assert.False(saved.IsIntegrated(older, matlab64));
            Assert.True(saved.IsIntegrated(newer, matlab64));
            // The sets were both registered and integrated in this order, and the expected list
            // follows it.
            Assert.Equal(new[] { targetLink, otherTargetLink, newer }, saved.GetAssociatedInstallationsSets(matlab64));
            Assert.Equal(new[] { matlab64 }, saved.GetAssociatedMatlabInstallations(newer));
            // After the save matlab64 can no longer take the hook, while matlab32, which has no
            // integration, still can.
            Assert.False(Provider.CreateInstallService(matlab64).CanAddDsMatlabHook);
            Assert.True(Provider.CreateInstallService(matlab32).CanAddDsMatlabHook);

            // ClearIntegrated takes effect in memory without a save.
            saved.ClearIntegrated(targetLink, matlab64);
            Assert.False(saved.IsIntegrated(targetLink, matlab64));

            // A hook that cannot be added fails the save and leaves the saved integrations.
            using (File.Open(Path.Combine(matlab32, "toolbox", "local", "matlabrc.m"), FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // While matlabrc.m is held open for reading with FileShare.Read only, the hook
                // cannot be written into matlab32.
                saved.SetIntegrated(otherTargetLink, matlab32);
                Assert.Throws<InstallServiceException>(() => saved.SaveChanges());
            }
            // A new instance still sees the earlier integration, so the failed save left the saved
            // file as it was.
            Assert.True(Initialized().IsIntegrated(newer, matlab64));
        }

        [Fact]
        public void IncludesClassicIntegrations()
        {
            // The classic folder stays empty; only the registry entries link it with matlab32.
            string classic = Directory.CreateDirectory(Path.Combine(Folder, "Classic")).FullName;
            // Mono has a single registry view: the master setup is written where a 32 bit and a
            // 64 bit process read it.
            MatlabHostStandIn.RegisterClassicSetup(@"SOFTWARE\torneTec\", "RLS2010-A", "Set1", classic, matlab32);
            MatlabHostStandIn.RegisterClassicSetup(MatlabHostStandIn.TorneTecSoftwarePath, "RLS2010-A", "Set1", classic, matlab32);

            IMatlabIntegrationInfo info = Initialized();
            // The classic set counts as integrated without any SetIntegrated call.
            Assert.True(info.IsIntegrated(classic, matlab32));
            Assert.Equal(new[] { classic }, info.GetAssociatedInstallationsSets(matlab32));
            Assert.Equal(new[] { matlab32 }, info.GetAssociatedMatlabInstallations(classic));
        }

        [Fact]
        public void KeepsThePreferredMatlabOfASet()
        {
            string set = InstallSet("1", "RLS2024-A", "Exclusive");
            IMatlabIntegrationInfo info = Initialized();
            info.SetIntegrated(set, matlab64);
            // Making matlab32 preferred makes matlab64 no longer preferred, so a set has one
            // preferred MATLAB at a time.
            info.SetPreferredMatlabInstallation(set, matlab32);
            Assert.True(info.IsPreferredMatlabInstallation(set, matlab32));
            Assert.False(info.IsPreferredMatlabInstallation(set, matlab64));
            info.SetPreferredMatlabInstallation(set, matlab64);
            info.SaveChanges();

            IMatlabIntegrationInfo saved = Initialized();
            Assert.Equal(matlab64, saved.GetPreferredMatlabInstallation(set));
            Assert.False(saved.IsPreferredMatlabInstallation(set, matlab32));
            // Only matlab64 was passed to SetIntegrated, yet after reloading, matlab32 is expected
            // to be integrated as well, after it was once made preferred.
            Assert.True(saved.IsIntegrated(set, matlab32));
        }

        [Fact]
        public void ClearKeepsTheOldFileAsBackup()
        {
            string set = InstallSet("1", "RLS2024-A", "Exclusive");
            IMatlabIntegrationInfo info = Initialized();
            info.SetIntegrated(set, matlab64);
            info.SaveChanges();

            // Clear leaves the previous file beside the integration file with the bak extension
            // and empties both this object and what a new instance loads.
            info.Clear();
            Assert.True(File.Exists(Path.ChangeExtension(IntegrationFile, "bak")));
            Assert.Empty(info.GetAssociatedMatlabInstallations(set));
            Assert.Empty(Initialized().GetAssociatedInstallationsSets(matlab64));
        }

        /// <summary>
        /// Gives a new info object that has already been initialized; if Initialize throws, the
        /// calling test fails with that exception.
        /// </summary>
        private IMatlabIntegrationInfo Initialized()
        {
            IMatlabIntegrationInfo info = Provider.CreateMatlabIntegrationInfo();
            info.Initialize();
            return info;
        }

        /// <summary>
        /// Lays out the set in a folder under Folder named by name, registers it under number, and
        /// returns the root that the tests compare with the lists; two calls with the same name
        /// would share one folder.
        /// </summary>
        private string InstallSet(string number, string name, string kind)
        {
            string root = MatlabHostStandIn.LayOutInstallationSet(Path.Combine(Folder, name), kind);
            MatlabHostStandIn.RegisterInstallationSet(number, root);
            return root;
        }
    }
}
