/*
 * Rewrites one named setting in a settings config file in place: it loads the file, finds the
 * setting element by its name attribute, replaces its first child's text and saves to the same
 * path.
 */
using System.Xml;

namespace InstallerUI {
    internal static class AppConfigUpdater {
        public static void UpdateUserSettingValue(string filename, string keyName, string keyValue) {
            XmlDocument doc = new XmlDocument();
                doc.Load(filename);

                // For keyName "Theme" the query ends in setting[@name='Theme']; if nothing
                // matches, node is null and the next line throws.
                XmlNode node = doc.SelectSingleNode("configuration/userSettings/SetupTool.Properties.Settings/setting[@name='" + keyName + "']");
                node.ChildNodes[0].InnerText = keyValue;
                doc.Save(filename);
        }

        public static void UpdateApplicationSettingValue(string filename, string keyName, string keyValue) {
            XmlDocument doc = new XmlDocument();
                doc.Load(filename);

                XmlNode node = doc.SelectSingleNode("configuration/applicationSettings/SetupTool.Properties.Settings/setting[@name='" + keyName + "']");
                node.ChildNodes[0].InnerText = keyValue;
                doc.Save(filename);
        }
    }
}
