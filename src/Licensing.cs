/*
 * Decides whether the solution counts as activated by reading a license file from the working
 * directory, decoding it from Base64 to UTF-8 XML and comparing the root element's text to a fixed
 * phrase. The first read of IsActivated caches the result, and any exception shows a message box
 * and caches false.
 */
using Microsoft.Office.InfoPath;
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Xml;

namespace Norrevik
{    
    /// <summary>
    /// Provides methods to check if the InfoPath solution is activated.
    /// </summary>
    internal class Licensing
    {
        /// <summary>
        /// Backing field for IsActivated.
        /// </summary>
        private static bool? _isActivated;
        
        /// <summary>
        /// Gets whether the solution is activated or not.
        /// </summary>
        internal static bool IsActivated
        {
            get
            {
                // Null means not yet checked; once set, the value is not recomputed, so a license
                // file added later goes unseen until restart.
                if (!_isActivated.HasValue)
                {
                    try
                    {
                        _isActivated = CheckLicense();
                    }
                    catch (Exception)
                    {
                        MessageBox.Show("An error occurred trying to check the license.");
                        _isActivated = false;
                    }
                }
                return _isActivated.Value;
            }
        }

        /// <summary>
        /// Peforms the actual check license work.
        /// </summary>
        private static bool CheckLicense()
        {
            // A missing file counts as not activated and shows no error message.
            if (!File.Exists(@"ipsp.lic"))
            {
                return false;
            }
            using (StreamReader sr = new StreamReader(@"ipsp.lic"))
            {
                string license = sr.ReadToEnd();
                // Bad Base64 or XML quietly returns false here, so only failures outside this
                // block, such as reading the file, reach the message box.
                try
                {
                    byte[] data = Convert.FromBase64String(license);
                    string s = Encoding.UTF8.GetString(data);
                      
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(s);
                    // The root element's InnerText joins all its descendant text, so nested
                    // elements whose text together matches the phrase also pass.
                    XmlNode node = doc.SelectSingleNode("/*");
                    return node != null && node.InnerText == @"Let's go forms!";
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }
    }
}
