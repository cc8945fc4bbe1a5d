/*
 * Drives PCUtil against registry keys that each test seeds itself, then checks the return codes
 * and report text it produces. xunit builds a new instance for every test, so the constructor
 * clears the Uninstall and Addins trees before each one. checkPIA clears the Global key itself.
 * AddAddin writes the three linked keys a registered addin needs: its Addins entry, the
 * ProgID-to-CLSID link, and the CLSID's InprocServer32 path.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace pculib
{
    // The README's test command gives the test host a registry of its own in a scratch folder.
    // The tests share it, so they stay in this one class, which xunit does not run in parallel.
    public class PCUtilTests
    {
        private const string Uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
        private const string Addins = @"Software\Microsoft\Office\MS Project\Addins";
        private const string Global = @"Installer\Assemblies\Global";
        /// <summary>
        /// These report lines end in CRLF, and the assertions join them to the lines around them,
        /// so the exact line endings matter.
        /// </summary>
        private const string MissingLine = "The Addin is not properly registered because it is missing the CommandLineSafe entry!\r\n";
        private const string NotOnDiskLine = "The Addin was not found on the disk and should be uninstalled!\r\n";

        private PCUtil util = new PCUtil();

        public PCUtilTests()
        {
            Registry.LocalMachine.DeleteSubKeyTree(Uninstall, false);
            Registry.CurrentUser.DeleteSubKeyTree(Addins, false);
        }

        private static void AddAddin(string progId, string dll)
        {
            Registry.CurrentUser.CreateSubKey(Addins + @"\" + progId).SetValue("FriendlyName", progId);
            string clsid = Guid.NewGuid().ToString("B");
            Registry.ClassesRoot.CreateSubKey(progId + @"\CLSID").SetValue("", clsid);
            Registry.ClassesRoot.CreateSubKey(@"CLSID\" + clsid + @"\InprocServer32").SetValue("", dll);
        }

        private int checkPIA(string valuename)
        {
            // Clearing first leaves one value under Global, so each call sees only the assembly
            // name it was given.
            Registry.ClassesRoot.DeleteSubKeyTree(Global, false);
            Registry.ClassesRoot.CreateSubKey(Global).SetValue(valuename, "");
            return util.checkForPIAinGAC();
        }

        [Fact]
        public void EditionsCountOnlyExactDisplayNames()
        {
            // With no Uninstall entries, the single-edition check returns RET_ERROR, but the
            // at-least check returns RET_MISMATCH.
            Assert.Equal(PCUtil.RET_ERROR, util.checkForProj2003());
            Assert.Equal(PCUtil.RET_MISMATCH, util.checkForAtLeastProj2003());

            // A DisplayName with text after the year does not count as Project 2007.
            Registry.LocalMachine.CreateSubKey(Uninstall + @"\A").SetValue("DisplayName", "Microsoft Office Project Professional 2007 SP1");
            Assert.Equal(PCUtil.RET_MISMATCH, util.checkForProj2007());

            Registry.LocalMachine.CreateSubKey(Uninstall + @"\B").SetValue("DisplayName", "Microsoft Office Project Professional 2007");
            Assert.Equal(PCUtil.RET_MATCH, util.checkForProj2007());
            Assert.Equal(PCUtil.RET_MISMATCH, util.checkForProj2003());
            // One exact 2007 name is enough for the at-least-2003 check to match, even though the
            // 2003 check does not.
            Assert.Equal(PCUtil.RET_MATCH, util.checkForAtLeastProj2003());
        }

        [Fact]
        public void PIAVersionIsReadFromTheVersionPart()
        {
            Assert.Equal(PCUtil.PIA_PROJECT_NOT_FOUND, checkPIA("Microsoft.Office.Interop.Excel,Version=\"12.0.0.0\""));
            Assert.Equal(PCUtil.PIA_PROJECT_VERSION_12, checkPIA("Microsoft.Office.Interop.MSProject,Culture=\"neutral\",PublicKeyToken=\"71e9bce111e9429c\",Version=\"12.0.0.0\",ProcessorArchitecture=\"msil\""));
            Assert.Equal(PCUtil.PIA_PROJECT_VERSION_11, checkPIA("Microsoft.Office.Interop.MSProject,Culture=\"neutral\",PublicKeyToken=\"71e9bce111e9429c\",Version=\"11.0.0.0\",ProcessorArchitecture=\"msil\""));
            // A lower-case version key still counts, and the text between its quotes ends up in
            // Project_other_version.
            Assert.Equal(PCUtil.PIA_PROJECT_OTHER_VERSION, checkPIA("Microsoft.Office.Interop.MSProject,Culture=\"neutral\",version=\"14.0.0.0\""));
            Assert.Equal("14.0.0.0", util.Project_other_version);
        }

        [Fact]
        public void CheckAddinsReportsWhatIsWrongWithEachAddin()
        {
            // Both a missing Addins key and an empty one give an empty report.
            Assert.Equal("", util.checkAddins());
            Registry.CurrentUser.CreateSubKey(Addins);
            Assert.Equal("", util.checkAddins());

            string gone = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".dll");
            string present = Path.GetTempFileName();
            AddAddin("Gone.Connect", gone);
            AddAddin("Present.Connect", present);
            // This key has no FriendlyName, so the report shows an empty name after "Found
            // Addin:".
            Registry.CurrentUser.CreateSubKey(Addins + @"\Nameless.Connect");
            string report = util.checkAddins();

            Assert.Contains("Found Addin: Gone.Connect\r\n" + MissingLine + "Location: " + gone + "\r\n" + NotOnDiskLine, report);
            Assert.Contains("Found Addin: Present.Connect\r\n" + MissingLine + "Location: " + present + "\r\n", report);
            // GetTempFileName creates the file, so present exists on disk and its location must
            // not be followed by the not-on-disk line.
            Assert.DoesNotContain(present + "\r\n" + NotOnDiskLine, report);
            Assert.Contains("Found Addin: \r\n" + MissingLine, report);
            File.Delete(present);
        }

        [Fact]
        public void PatchGivesTheAddinItsCommandLineSafeEntry()
        {
            Registry.CurrentUser.CreateSubKey(Addins + @"\SPALoader.Connect").SetValue("FriendlyName", "SPA");

            util.applySPACommandLineSafePatch();

            RegistryKey key = Registry.CurrentUser.OpenSubKey(Addins + @"\SPALoader.Connect");
            // The patch must write CommandLineSafe as a DWORD of 0. After that, the report no
            // longer carries the missing-entry line.
            Assert.Equal(RegistryValueKind.DWord, key.GetValueKind("CommandLineSafe"));
            Assert.Equal(0, key.GetValue("CommandLineSafe"));
            Assert.DoesNotContain(MissingLine, util.checkAddins());
        }

        [Fact]
        public void LaunchProjectReturnsTheApplicationAlreadyHeld()
        {
            Microsoft.Office.Interop.MSProject.Application app = util.launchProjectViaNew();

            Assert.NotNull(app);
            // LaunchProject returns the object that launchProjectViaNew already created rather
            // than a new one.
            Assert.Same(app, util.LaunchProject());
        }
    }
}
