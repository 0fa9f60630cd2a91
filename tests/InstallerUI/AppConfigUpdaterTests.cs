/*
 * Writes SetupTool's configuration text to a temporary .exe.config file and calls
 * AppConfigUpdater.UpdateApplicationSettingValue on it. The test then reads the XML back to check
 * that the application-scoped UpdateServerUrl took the new value and that the user-scoped
 * UpdatesCheckInterval was left unchanged.
 */
using System.IO;
using System.Xml;
using InstallerUI;
using Xunit;

namespace Tests.InstallerUI
{
    public class AppConfigUpdaterTests
    {
        // The settings part of the config SetupTool ships: UpdateServerUrl is application-scoped.
        private const string SetupToolConfig = @"<?xml version=""1.0"" encoding=""utf-8""?>
<configuration>
  <configSections>
    <sectionGroup name=""userSettings"" type=""System.Configuration.UserSettingsGroup, System"">
      <section name=""SetupTool.Properties.Settings"" type=""System.Configuration.ClientSettingsSection, System"" allowExeDefinition=""MachineToLocalUser"" requirePermission=""false"" />
    </sectionGroup>
    <sectionGroup name=""applicationSettings"" type=""System.Configuration.ApplicationSettingsGroup, System"">
      <section name=""SetupTool.Properties.Settings"" type=""System.Configuration.ClientSettingsSection, System"" requirePermission=""false"" />
    </sectionGroup>
  </configSections>
  <userSettings>
    <SetupTool.Properties.Settings>
      <setting name=""UpdatesCheckInterval"" serializeAs=""String"">
        <value>Hour_6</value>
      </setting>
    </SetupTool.Properties.Settings>
  </userSettings>
  <applicationSettings>
    <SetupTool.Properties.Settings>
      <setting name=""UpdateServerUrl"" serializeAs=""String"">
        <value>https://release.updates.example/headset/api/sites/YOUR_SITE_ID</value>
      </setting>
    </SetupTool.Properties.Settings>
  </applicationSettings>
</configuration>";

        [Fact]
        public void InstallWritesTheUpdateServerUrlIntoSetupToolsConfig()
        {
            // A random name under the temp folder keeps runs from clashing. The .exe.config ending
            // matches how the config file of an executable is named.
            string file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".exe.config");
            File.WriteAllText(file, SetupToolConfig);
            try
            {
                // As the view model does after a successful install (tenant= argument or bundle variable).
                AppConfigUpdater.UpdateApplicationSettingValue(file, "UpdateServerUrl", "http://127.0.0.1:8080/sites/42");

                var doc = new XmlDocument();
                doc.Load(file);
                // The XPath goes through applicationSettings, so the value must have been written
                // in that section.
                Assert.Equal("http://127.0.0.1:8080/sites/42", doc.SelectSingleNode("configuration/applicationSettings/SetupTool.Properties.Settings/setting[@name='UpdateServerUrl']/value").InnerText);
                // The user-scoped setting keeps its value, which shows the update touched only the
                // named setting.
                Assert.Equal("Hour_6", doc.SelectSingleNode("configuration/userSettings/SetupTool.Properties.Settings/setting[@name='UpdatesCheckInterval']/value").InnerText);
            }
            finally
            {
                // Deleting the file in finally removes it even when an assert fails.
                File.Delete(file);
            }
        }
    }
}
