/*
 * Edits or opens the copied installer in the work folder, so each method assumes CopyFiles has
 * already filled it. Each XML edit loads a config file with no resolver, finds a node by XPath,
 * and changes it. If the node is missing, the edit shows a message and returns without saving.
 * UnattendedInstall and CleanInstall add a property element each time they run, so calling either
 * twice adds a second copy.
 */
using System;
using System.Diagnostics;
using System.Xml;
using System.Windows.Forms;


namespace NVCleanstall
{
    ///<summary>
    ///Driver Repackaging Methods are all here.
    ///</summary>
    public partial class Driver : IDisposable
    {
        /// <summary>
        /// Opens the work folder through the shell.
        /// </summary>
        public void ShowInFolder()
        {
            Process.Start(new ProcessStartInfo {
                FileName = GetWorkDir(),
                UseShellExecute = true,
                Verb = "open",
            });
        }

        public void HideAds()
        {
            // Modify presentations.cfg to remove ads
            string xmlPath = GetWorkDir() + "\\NVI2\\presentations.cfg";
            XmlDocument xml = new XmlDocument();
            xml.XmlResolver = null;
            xml.Load(xmlPath);
            // Both URL attributes are blanked in memory. If the second node is missing, the method
            // returns before Save, so the first change is not written either.
            XmlElement node = (XmlElement)xml.SelectSingleNode("//string[@name='ProgressPresentationUrl']");
            if (node == null) {
                MessageBox.Show("ProgressPresentationUrl not found in XML");
                return;
            }
            node.SetAttribute("value", "");
            node = (XmlElement)xml.SelectSingleNode("//string[@name='ProgressPresentationSelectedPackageUrl']");
            if (node == null) {
                MessageBox.Show("ProgressPresentationSelectedPackageUrl not found in XML");
                return;
            }
            node.SetAttribute("value", "");
            xml.Save(xmlPath);
        }

        public void UnattendedInstall()
        {
            // Modify setup.cfg to automatically progress setup without any user interaction
            string xmlPath = GetWorkDir() + "\\setup.cfg";
            XmlDocument xml = new XmlDocument();
            xml.XmlResolver = null;
            xml.Load(xmlPath);
            // The new flag is appended as a child of setup/properties. Existing children are left
            // as they are.
            XmlElement node = (XmlElement)xml.SelectSingleNode("//setup/properties");
            if (node == null) {
                MessageBox.Show("Properties not found in XML");
                return;
            }
            XmlDocumentFragment nodeFrag = xml.CreateDocumentFragment();
            nodeFrag.InnerXml = "<bool name=\"ProgressOnly\" value=\"true\"/>";
            node.AppendChild(nodeFrag);
            xml.Save(xmlPath);
        }

        public void CleanInstall()
        {
            // Modify setup.cfg to automatically clean install
            string xmlPath = GetWorkDir() + "\\setup.cfg";
            XmlDocument xml = new XmlDocument();
            xml.XmlResolver = null;
            xml.Load(xmlPath);
            XmlElement node = (XmlElement)xml.SelectSingleNode("//setup/properties");
            if (node == null) {
                MessageBox.Show("Properties not found in XML");
                return;
            }
            // Works the same way as UnattendedInstall, except that it appends the CleanInstall
            // flag.
            XmlDocumentFragment nodeFrag = xml.CreateDocumentFragment();
            nodeFrag.InnerXml = "<bool name=\"CleanInstall\" value=\"true\"/>";
            node.AppendChild(nodeFrag);
            xml.Save(xmlPath);
        }
    }
}
