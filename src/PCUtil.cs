/*
 * Finds Microsoft Project installs and its interop assembly through the Windows registry, starts
 * Project and attaches to it over COM, and reports on the current user's Project add-ins. The
 * install checks return the int codes declared below instead of throwing. The launch methods share
 * the app field, and each launch overwrites it. checkForPIAinGAC fills the field read through
 * Project_other_version, so that property is only meaningful after that call has returned
 * PIA_PROJECT_OTHER_VERSION.
 */
using System;
using System.Diagnostics;
using System.Threading;

using System.Runtime.InteropServices;
using Microsoft.Office.Interop.MSProject;
using Microsoft.Win32;
using System.IO;

namespace pculib
{
    public class PCUtil
    {
        /// <summary>
        /// Codes returned by the install checks. RET_ERROR means the registry scan threw, RET_MATCH
        /// means a matching product was found, and RET_MISMATCH means none was found.
        /// </summary>
        public const int RET_ERROR = -1;
        public const int RET_MATCH = 0;
        public const int RET_MISMATCH = 1;

        /// <summary>
        /// Codes returned by checkForPIAinGAC. PIA_PROJECT_NOT_FOUND has the same value, -1, as
        /// RET_ERROR, which that method can also return, so a caller cannot tell the two apart by
        /// value.
        /// </summary>
        public const int PIA_PROJECT_NOT_FOUND = -1;
        public const int PIA_PROJECT_VERSION_11 = 11;
        public const int PIA_PROJECT_VERSION_12 = 12;
        public const int PIA_PROJECT_OTHER_VERSION = 1;

        /// <summary>
        /// Holds the instance from the most recent launch. A failed attach in
        /// launchProjectViaProcess leaves the earlier value in place.
        /// </summary>
        private Microsoft.Office.Interop.MSProject.Application app;
        private string version = "1.0";
        /// <summary>
        /// Callers can read and set these, but no code in this class ever writes them.
        /// </summary>
        public String LatestExceptionType { 
            get { return latestExceptionType; } 
            set { latestExceptionType = value; } 
        }
        public String LatestException {
            get { return latestException; }
            set { latestException = value; }
        }
        public String Version {
            get { return version; }
        }
        private string latestExceptionType = "";
        private string latestException = "";

        /// <summary>
        /// Set only when the interop version is neither 11 nor 12. Otherwise it keeps its earlier
        /// value, which starts as an empty string.
        /// </summary>
        private string project_other_version = "";
        public string Project_other_version {
            get { return project_other_version; }
        }

        public Microsoft.Office.Interop.MSProject.Application launchProjectViaNew()
        {

            // Creates a new Project instance through COM.
            app = new Microsoft.Office.Interop.MSProject.ApplicationClass();
            return app;
        }


        public Microsoft.Office.Interop.MSProject.Application launchProjectViaProcess()
        {

            // Waits up to 10000 ms for the new process to become idle before trying to attach to
            // the running Project object.
            Process p = System.Diagnostics.Process.Start("winproj.exe");
            p.WaitForInputIdle(10000);

            // Makes up to five attempts with a 2000 ms sleep after each failure, so it gives up
            // after about 10 seconds. If every attempt fails, it returns whatever app already
            // held, which is null if nothing was launched before.
            for (int i = 0; i < 5; i++) {

                try
                {
                    app = (Microsoft.Office.Interop.MSProject.Application)Marshal.GetActiveObject("MSProject.Application");
                }
                catch (System.Exception e)
                {
                     // if the line above fails, don't give up, just sleep some and try again
                    Thread.Sleep(2000);
                    continue;
                }
                // Reached only when the cast succeeded, which ends the retries.
                break;
            }
            return app;
        }

        public Microsoft.Office.Interop.MSProject.Application LaunchProject() {


            // Both public launch paths go through the process-based attach.
            return launchProjectViaProcess();
        }

        public void applySPACommandLineSafePatch()
        {
            string subKeyName = @"Software\Microsoft\Office\MS Project\Addins\SPALoader.Connect";

            RegistryKey newSubKey;

            // CreateSubKey opens the key under the current user, or creates it if it does not
            // exist.
            newSubKey = Registry.CurrentUser.CreateSubKey(subKeyName);
            if (newSubKey != null)
            {
                // An int argument is stored as a DWORD, so the add-in ends up registered with
                // CommandLineSafe set to 0.
                newSubKey.SetValue("CommandLineSafe", 0);
                newSubKey.Close();
            }
        }


        /// <summary>
        /// An RET_ERROR from either check counts as not found, so this returns only RET_MATCH or
        /// RET_MISMATCH.
        /// </summary>
        public int checkForAtLeastProj2003()
        {
            if (checkForProj2003() == RET_MATCH)
            {
                return RET_MATCH;
            }
            
            if (checkForProj2007() == RET_MATCH)
            {
                return RET_MATCH;
            }

            return RET_MISMATCH;
        }

        /// <summary>
        /// Compares each uninstall entry's DisplayName exactly and case-sensitively with the two
        /// 2003 edition names. An exception anywhere in the scan returns RET_ERROR, even if a later
        /// entry would have matched.
        /// </summary>
        public int checkForProj2003() {
            
            try
            {
                RegistryKey key = Registry.LocalMachine.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall");
                string[] subkeynames = key.GetSubKeyNames();
                // The subkey names are already copied into the array, so the key can be closed
                // before the loop.
                key.Close();

                foreach (string subkeyname in subkeynames)
                {
                    RegistryKey subkey = Registry.LocalMachine.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + subkeyname);
                    object displyname = subkey.GetValue("DisplayName");
                    subkey.Close();
                    if (displyname != null)
                    {
                        string name = displyname.ToString();
                        if (name == "Microsoft Office Project Standard 2003" || name == "Microsoft Office Project Professional 2003")
                        {
                            return RET_MATCH;
                        }
                    }
                }
            }
            catch (System.Exception exc)
            {
                return RET_ERROR;
            }
            return RET_MISMATCH;
        }

        /// <summary>
        /// Uses the same scan as checkForProj2003, but matches the two 2007 edition names.
        /// </summary>
        public int checkForProj2007()
        {
            
            try
            {
                RegistryKey key = Registry.LocalMachine.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall");
                string[] subkeynames = key.GetSubKeyNames();
                key.Close();

                foreach (string subkeyname in subkeynames)
                {
                    RegistryKey subkey = Registry.LocalMachine.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + subkeyname);
                    object displyname = subkey.GetValue("DisplayName");
                    subkey.Close();
                    if (displyname != null)
                    {
                        string name = displyname.ToString();
                        if (name == "Microsoft Office Project Standard 2007" || name == "Microsoft Office Project Professional 2007")
                        {
                            return RET_MATCH;
                        }
                    }
                }
            }
            catch (System.Exception exc)
            {
                return RET_ERROR;
            }
            return RET_MISMATCH;
        }

        /// <summary>
        /// Uses the first value name that starts with the interop assembly name, in the order the
        /// registry lists them, and ignores any later versions.
        /// </summary>
        public int checkForPIAinGAC()
        {
            string valuename = "";
            RegistryKey key = Registry.ClassesRoot.OpenSubKey(@"Installer\Assemblies\Global");
            string[] valuenames = key.GetValueNames();
            foreach (string subvaluename in valuenames)
            {
                if (subvaluename.StartsWith("Microsoft.Office.Interop.MSProject"))
                {
                    valuename = subvaluename;
                    break;
                }
            }

            if (valuename == "") 
            {
                return PIA_PROJECT_NOT_FOUND;
            }

            // Microsoft.Office.Interop.MSProject,Culture="neutral",PublicKeyToken="71e9bce111e9429c",Version="12.0.0.0",ProcessorArchitecture="msil"
            // Microsoft.Office.Interop.MSProject,Culture="neutral",PublicKeyToken="71e9bce111e9429c",Version="11.0.0.0",ProcessorArchitecture="msil"
            // Microsoft.Office.Interop.MSProject,Culture="neutral",PublicKeyToken="71e9bce111e9429c",Version="11.0.0.0",ProcessorArchitecture="msil"

            string assemblyname, versionpart;
            string [] keynameparts;
            char [] splitchar = {','};
            char [] splitchars = {'\"'};
            string [] finalstring;

            // The first comma-separated part is the assembly name; the version is read from the
            // part that starts with Version=, wherever it stands. A name without one leaves
            // versionpart null, so its Split throws, and nothing here catches it.
            keynameparts = valuename.Split(splitchar);
            // For a value name like those shown above, part 0 is the bare assembly name. A name
            // that only starts with the prefix, such as a longer assembly name, gives RET_ERROR.
            assemblyname = keynameparts[0];
            versionpart = Array.Find(keynameparts, part => part.StartsWith("Version=", StringComparison.OrdinalIgnoreCase));
            if (assemblyname != "Microsoft.Office.Interop.MSProject")
            {
                return RET_ERROR;
            }
            finalstring = versionpart.Split(splitchars);
            if (finalstring[1].StartsWith("11."))
            {
                return PIA_PROJECT_VERSION_11;
            }
            else if (finalstring[1].StartsWith("12.")) 
            {
                return PIA_PROJECT_VERSION_12;
            }

            project_other_version = finalstring[1];
            return PIA_PROJECT_OTHER_VERSION;
            
        }

        // This function must be not be called before we know we have the PIA!
        public String checkAddins()
        {
            // Each add-in adds a blank line and then its own report lines, so the text starts with
            // a line break whenever any add-in exists.
            string addinInformation = "";

            RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office\MS Project\Addins");
            // A user without the Addins key has no add-ins, so the result is an empty string.
            string [] subkeynames = key == null ? new string[0] : key.GetSubKeyNames();

            foreach (string subkeyname in subkeynames)
            {
                addinInformation += "\r\n";

                String addinKeyname = @"Software\Microsoft\Office\MS Project\Addins\" + subkeyname;
                RegistryKey addinkey = Registry.CurrentUser.OpenSubKey(addinKeyname);
                // A missing FriendlyName is shown as an empty name.
                string friendlyname = addinkey.GetValue("FriendlyName", "").ToString();
                addinInformation += "Found Addin: " + friendlyname + "\r\n";

                object cmdLineSafe = addinkey.GetValue("CommandLineSafe");
                // Only checks that the value exists: a CommandLineSafe of 0 still counts as
                // registered.
                if (cmdLineSafe == null)
                {
                    addinInformation += "The Addin is not properly registered because it is missing the CommandLineSafe entry!\r\n";
                }

                // Treats the add-in key name as a ProgID whose CLSID subkey names the COM class.
                // If that subkey is missing, no location is reported.
                RegistryKey objectkey = Registry.ClassesRoot.OpenSubKey(subkeyname + "\\CLSID");

                if (objectkey != null)
                {
                    string objectCLSID = objectkey.GetValue("").ToString();
                    // The InprocServer32 default value is the path to the add-in's DLL, which
                    // File.Exists then checks; without that subkey the location is empty and the
                    // add-in is reported as not found.
                    RegistryKey classkey = Registry.ClassesRoot.OpenSubKey(@"CLSID\" + objectCLSID + "\\InprocServer32");
                    string classLocation = classkey == null ? "" : classkey.GetValue("").ToString();
                    addinInformation += "Location: " + classLocation + "\r\n";
                    // File.Exists returns false for an empty path, so an add-in without
                    // InprocServer32 is also reported as missing from the disk.
                    if (!File.Exists(classLocation)) {
                        addinInformation += "The Addin was not found on the disk and should be uninstalled!\r\n";
                    }
                }

            }
            return addinInformation;
        }

    }
}
