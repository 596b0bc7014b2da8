/*
 * Moves the Release value of an AutoCAD Map 3D 2009 product key from the SP1 version string to the
 * SP2 one, but only when the installed AcMapFeatureEntity.arx already reports the SP2 product
 * version. It then copies that change into the uninstall entry's DisplayVersion. Main finds the
 * product subkey under the R17.2 key and passes it to ChangeReleasekey, which records progress in
 * the shared OperationResults flags. Main then reads those flags to choose one message box. Each
 * write sets one flag before it and one after it, so a failed write can be told apart from a write
 * that was never needed.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;
using Microsoft.Win32;

namespace AcMapSP2RegistryFix
{
    class Program
    {
        static private String RaptorPath = "SOFTWARE\\Autodesk\\AutoCAD\\R17.2";
        static private String InstallPath = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\AutoCAD Map 3D 2009";

        static private String RaptorMapProductCode = "ACAD-7002";

        static private String SP1Version = "12.0.061.0";
        static private String SP2Version = "12.0.076.0";

        static private String ReleaseValueName = "Release";
        static private String LocationValueName = "Location";
        static private String DisplayVersionValueName = "DisplayVersion";

        static private String BrandingDLL = "AcMapFeatureEntity.arx";

        static private String MessageBoxCaption = "AutoCAD Map 3D 2009 Update 2 Live Update Hotfix";

        /// <summary>
        /// Bits are OR-ed together; a "changerequired" bit without its "changed" partner means the
        /// SetValue between them threw.
        /// </summary>
        [Flags]
        private enum Results
        {
            no_op_state = 0,
            first_key_found = 1,
            first_key_changerequired = 2,
            first_key_changed = 4,
            second_key_found = 8,
            second_key_changerequired = 0x10,
            second_key_changed = 0x20,
        }
    
        /// <summary>
        /// Shared by Main and ChangeReleasekey and never cleared. ChangeReleasekey must run before
        /// the uninstall step, because that step requires first_key_changed.
        /// </summary>
        static private Program.Results OperationResults = Program.Results.no_op_state;

        /// <summary>
        /// Opening keys with writable set to true needs administrative rights; without them a
        /// SecurityException is raised and handled below.
        /// </summary>
        static void Main(string[] args)
        {
            try
            {
                // Check the AutoCAD key path (SP change rquired)
                RegistryKey RaptorKey = Registry.LocalMachine.OpenSubKey(Program.RaptorPath, true);

                // If the AutoCAD key does not exist then there is no point in running the hotfix so display a message and closer the window.
                if (RaptorKey == null)
                {
                    MessageBox.Show("The following registry key was not found:\nHKLM\\" + Program.RaptorPath, Program.MessageBoxCaption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // Get all of the subkeys in the AutoCAD key.
                foreach (string subKeyName in RaptorKey.GetSubKeyNames())
                {
                    // If we find the key with the correct product code at the start of the name then use this as the
                    // root for all subsequent operations.
                    if (String.Compare(subKeyName, 0, Program.RaptorMapProductCode, 0, Program.RaptorMapProductCode.Length) == 0)
                    {
                        // Only the first nine characters (the product code's length) are compared,
                        // so a name such as "ACAD-7002:409" matches; the first match in
                        // enumeration order wins.
                        OperationResults = Program.OperationResults | Program.Results.first_key_found;
                        // Reassigns RaptorKey; if the subkey is gone by now it becomes null, which
                        // is why the condition below checks for null.
                        RaptorKey = RaptorKey.OpenSubKey(subKeyName, true);
                        break;
                    }
                }

                // If the AutoCAD key was found and SP actually needs fixing then change it.
                if ((Program.Results.first_key_found & Program.OperationResults) == Program.Results.first_key_found && RaptorKey != null)
                {
                    ChangeReleasekey(RaptorKey);
                }
            }
            catch (System.Security.SecurityException)
            {
                // The hotfix stops here, so the uninstall entry is not touched.
                MessageBox.Show("Unable to access registry.\n\nPlease make sure you run the hotfix with sufficient administrative rights.", Program.MessageBoxCaption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            catch (System.Exception)
            {
            }

            // Read the UNintall registry key
            try
            {
                // Other errors from the first step, such as a missing Release value making
                // ToString throw, were swallowed above, and the run continues with whatever flags
                // were set.
                RegistryKey InstallKey = Registry.LocalMachine.OpenSubKey(Program.InstallPath, true);
            
                if (InstallKey != null)
                {
                    OperationResults = Program.OperationResults | Program.Results.second_key_found;
                }

                // Update the AcMapInstall key
                if ((Program.Results.second_key_found & Program.OperationResults) == Program.Results.second_key_found &&
                    (Program.Results.first_key_changed & Program.OperationResults) == Program.Results.first_key_changed &&
                    Program.SP1Version == InstallKey.GetValue(Program.DisplayVersionValueName).ToString())
                {
                    // The && chain short-circuits, so a null InstallKey never reaches GetValue. A
                    // missing DisplayVersion value makes ToString throw, which the catch below
                    // swallows.
                    OperationResults = Program.OperationResults | Program.Results.second_key_changerequired;
                    InstallKey.SetValue(Program.DisplayVersionValueName, Program.SP2Version);
                    OperationResults = Program.OperationResults | Program.Results.second_key_changed;
                }
            }
            catch (System.Exception)
            {
            }

            // Display the appropriate diagnostic message.

            if ((Program.Results.first_key_changed & Program.OperationResults) == Program.Results.first_key_changed)
            {
                // The message depends only on the first-key flags; the uninstall-entry flags do
                // not affect which box is shown.
                MessageBox.Show("Hotfix successfully applied.", Program.MessageBoxCaption, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            else if ((Program.Results.first_key_changerequired & Program.OperationResults) == Program.Results.first_key_changerequired &&
                ((Program.Results.first_key_changed & Program.OperationResults) != Program.Results.first_key_changed))
            {
                // The checks passed but SetValue on Release failed, and the exception was
                // swallowed in Main.
                MessageBox.Show("Hotfix could not be applied.", Program.MessageBoxCaption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            else if ((Program.Results.first_key_found & Program.OperationResults) == Program.Results.first_key_found)
            {
                // The product key exists but no change was made: Release is not SP1, the Location
                // directory is missing, the DLL is absent or not at SP2, or an exception occurred
                // before the write.
                MessageBox.Show("Hotfix not required.", Program.MessageBoxCaption, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Reached when no subkey starting with the product code was found.
            MessageBox.Show("AutoCAD Map 3D 2009 does not appear to be properly installed.", Program.MessageBoxCaption, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Writes the SP2 version into Release only after the value reads SP1 and the branding DLL
        /// under Location reports SP2. Failures before the write return quietly or throw to Main's
        /// catch.
        /// </summary>
        private static void ChangeReleasekey(RegistryKey RaptorMapKey)
        {
            if (RaptorMapKey == null)
            {
                return;
            }
            
            // Check the Release regsity key
            if (Program.SP1Version != RaptorMapKey.GetValue(Program.ReleaseValueName).ToString())
            {
                // Compared as exact strings; a missing Release value makes ToString throw, and the
                // exception reaches Main.
                return;
            }

            // Get the install location of ACAD Map, so we can thensearch for the ArxBranding dll.
            string strLocation = RaptorMapKey.GetValue(Program.LocationValueName).ToString();

            if (Directory.Exists(strLocation) == false)
            {
                return;
            }
            DirectoryInfo directory = new DirectoryInfo(strLocation);

            // Searches only the top level of the Location directory, not its subfolders.
            FileInfo[] ArxBranding = directory.GetFiles(Program.BrandingDLL);

            foreach (FileInfo BrandingDLLFile in ArxBranding)
            {
                // The Windows search pattern is case-insensitive, while != is an ordinal
                // comparison, so only a name with the exact case is accepted.
                if (BrandingDLLFile == null || BrandingDLLFile.Exists == false || Program.BrandingDLL != BrandingDLLFile.Name)
                {
                    // Every path through the loop ends in break, so only the first returned file
                    // is examined.
                    break;
                }
                FileVersionInfo BrandingDLLFileInfo = FileVersionInfo.GetVersionInfo(BrandingDLLFile.FullName);
                if (Program.SP2Version != BrandingDLLFileInfo.ProductVersion)
                {
                    break;
                }
                OperationResults = Program.OperationResults | Program.Results.first_key_changerequired;
                // If this throws, first_key_changerequired stays set without first_key_changed,
                // which leads Main to report failure.
                RaptorMapKey.SetValue(Program.ReleaseValueName, Program.SP2Version);
                OperationResults = Program.OperationResults | Program.Results.first_key_changed;
                break;
            }
        }
    }
}
