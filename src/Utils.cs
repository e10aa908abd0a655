using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Deployment.Compression.Cab;

namespace Norrevik
{
    public class Utils
    {
        /// <summary>
        /// Uses Microsoft.Deployment.Compression API to unpack a CAB file to a temporary folder for modification.
        /// </summary>
        /// <param name="sFileName">The target CAB file full path value (*.xsn).</param>
        /// <returns>The folder name of the extracted CAB file (full path).</returns>
        public static String ExtractXSNToFolder( string sFileName )
        {
            string sDirName = null;

            try {
                // Setup the cabinet and destination for the extraction.
                sDirName = Path.GetTempPath() + @"TEMP_" + DateTime.Now.Ticks + Path.DirectorySeparatorChar;
                Directory.CreateDirectory( sDirName );
                string sXsn = Path.ChangeExtension( sDirName + Path.GetFileName( sFileName ), "cab" );

                // The source file is copied to a .cab inside the new folder, so the original .xsn
                // and any file beside it stay, and removing the folder removes the copy.
                File.Copy( sFileName, sXsn );

                ExpandCabFile( sXsn, sDirName );
            } catch( Exception ex ) {
                MessageBox.Show( "An error occurred extracting the template. " + 
                                 "Error message: " + ex.Message );
                if( Directory.Exists( sDirName ) ) {
                    RemoveDirectory( sDirName, true );
                }
                // Callers detect failure by an empty string; the user has already been shown the
                // message.
                return string.Empty;
            }

            // Return the folder name (full path).
            return sDirName;
        }

        /// <summary>
        /// Uses Microsoft.Deployment.Compression API to expand a CAB file into a destination folder.
        /// </summary>
        /// <param name="cabFile">The CAB file (full path - *.cab) to be expanded.</param>
        /// <param name="destDir">The destination folder to hold extracted CAB content (full path).</param>
        /// <returns>True - success; False - failure</returns>
        private static bool ExpandCabFile( string cabFile, string destDir )
        {
            // Create the target directory.
            DirectoryInfo di = Directory.CreateDirectory( destDir );
 
            // Confirm the existence of the destination directory.
            if( !Directory.Exists( destDir ) ) {
                // Returning false here is not checked by the caller, so extraction would continue
                // to report success with the folder path.
                return false;
            }
 
            // Open and extract the cabinet contents to the dest folder.
            CabInfo cabinetFileInfo = new CabInfo( cabFile );

            cabinetFileInfo.Unpack( destDir );

            return true;
        }       

        /// <summary>
        /// Removes directories.
        /// </summary>
        /// <param name="sDirectoryPath">A string representing the directory path.</param>
        /// <param name="bRecursive">Sets whether or not to recursively delete sub directories.</param>
        public static bool RemoveDirectory( string sDirectoryPath, bool bRecursive )
        {
            try {
                // This fails if the folder is not empty and bRecursive is false. The failure is
                // shown to the user and returned as false instead of being thrown.
                Directory.Delete( sDirectoryPath, bRecursive );
                return true;
            } catch( Exception e ) {
                MessageBox.Show( "An error occurred removing the temporary directory. " + 
                                 "Error message: " + e.Message );
                return false;
            }
        }

        /// <summary>
        /// Deletes one file and reports any failure to the user rather than throwing. Returns true
        /// on success and false otherwise.
        /// </summary>
        public static bool RemoveFile( string sFilePath )
        {
            try {
                File.Delete( sFilePath );
                return true;
            } catch( Exception e ) {
                MessageBox.Show( "An error occurred removing a temporary file. " + 
                                 "Error message: " + e.Message );
                return false;
            }
        }
    }
}
