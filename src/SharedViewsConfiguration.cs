/*
 * Reads optional settings from a SharedViews.config file in the user's roaming application-data
 * folder, under a folder named after the host's major version. Two configuration sections are
 * defined: publish-dialog hide options defaulting to true, and a mock server's host, scheme and
 * port. Each static getter maps and opens the file again on every call, returning the section or
 * null. The publish getter supplies a default section when the file lacks one; the mock getter
 * returns null instead.
 */
using SharedViews.Diagnostic;
using System;
using System.Configuration;

namespace SharedViews
{
    public class PublishDialogConfiguration : ConfigurationSection
    {
        /// <summary>
        /// Section name looked up in the config file.
        /// </summary>
        public static readonly string Name = "PublishDialogConfiguration";
        public PublishDialogConfiguration() : base()
        {
        }

        /// <summary>
        /// Defaults to true, so component names are hidden when the file omits the attribute.
        /// </summary>
        [ConfigurationProperty("IsHideComponentNames", DefaultValue = true, IsRequired = false, IsKey = true)]
        public bool IsHideComponentNames
        {
            get { return (bool)this["IsHideComponentNames"]; }
            set { this["IsHideComponentNames"] = value; }
        }

        /// <summary>
        /// Also defaults to true when the attribute is absent.
        /// </summary>
        [ConfigurationProperty("IsHidePartProperties", DefaultValue = true, IsRequired = false, IsKey = true)]
        public bool IsHidePartProperties
        {
            get { return (bool)this["IsHidePartProperties"]; }
            set { this["IsHidePartProperties"] = value; }
        }
    }

    /// <summary>
    /// Only for internal testing or development usage.
    /// </summary>
    public class MockServerConfiguration : ConfigurationSection
    {
        public static readonly string Name = "MockServerConfiguration";
        public MockServerConfiguration() : base()
        {
        }

        /// <summary>
        /// Host and Scheme default to empty strings, and Port to null, when not configured.
        /// </summary>
        [ConfigurationProperty("Host", DefaultValue = "", IsRequired = false, IsKey = true)]
        public string Host
        {
            get { return this["Host"].ToString(); }
            set { this["Host"] = value; }
        }

        [ConfigurationProperty("Scheme", DefaultValue = "", IsRequired = false, IsKey = true)]
        public string Scheme
        {
            get { return this["Scheme"].ToString(); }
            set { this["Scheme"] = value; }
        }

        [ConfigurationProperty("Port", DefaultValue = null, IsRequired = false, IsKey = true)]
        public int? Port
        {
            get { return (int?)this["Port"]; }
            set { this["Port"] = value; }
        }
    }

    class SharedViewsConfiguration
    {
        SharedViewsConfiguration instance;

        private SharedViewsConfiguration GetInstance()
        {
            if (instance == null)
            {
                instance = new SharedViewsConfiguration();
            }

            return instance;
        }

        private SharedViewsConfiguration()
        {
        }

        /// <summary>
        /// Same truncation as GetInventorVersion: the text before the first dot, or the whole
        /// string when there is none.
        /// </summary>
        private static string getInventorYear()
        {
            var version = SharedViewsAddInServer.Instance.InventorApplication.SoftwareVersion.DisplayVersion;
            if (-1 == version.IndexOf('.'))
            {
                return version;  // unexpected
            }
            else
            {
                return version.Substring(0, version.IndexOf('.'));
            }
        }

        private static string getSharedViewsConfigurationFilePath()
        {
            // Example: with a version of "25.1", the path ends in "Inventor 25\SharedViews.config"
            // under the roaming application-data folder.
            return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + $"\\Autodesk\\Inventor {getInventorYear()}\\SharedViews.config";
        }

        /// <summary>
        /// Only for internal testing or development usage.
        /// </summary>
        public static MockServerConfiguration GetMockServerConfiguration()
        {
            try
            {
                var configFiles = new ExeConfigurationFileMap { ExeConfigFilename = getSharedViewsConfigurationFilePath() };
                var appConfig = ConfigurationManager.OpenMappedExeConfiguration(configFiles, ConfigurationUserLevel.None);
                if (appConfig != null)
                {
                    try
                    {
                        // Errors reading this section are caught here and return null without a
                        // message; errors opening the file are shown by the outer catch.
                        var mockServerConfiguration = appConfig.GetSection(MockServerConfiguration.Name) as MockServerConfiguration;
                        if (mockServerConfiguration != null)
                        {
                            return mockServerConfiguration;
                        }
                    }
                    catch (Exception)
                    {
                        return null;
                    }
                }
            }
            catch (Exception ex)
            {
                SharedViewsAddInServer.Instance.ShowErrorMessage(ex);
            }

            return null;
        }

        public static PublishDialogConfiguration GetPublishDialogConfiguration()
        {
            try
            {
                var configFiles = new ExeConfigurationFileMap { ExeConfigFilename = getSharedViewsConfigurationFilePath() };
                var appConfig = ConfigurationManager.OpenMappedExeConfiguration(configFiles, ConfigurationUserLevel.None);
                if (appConfig != null)
                {
                    // A missing section or one of another type gives null here, which triggers the
                    // default below.
                    var customizedDialogConfiguration = appConfig.GetSection(PublishDialogConfiguration.Name) as PublishDialogConfiguration;
                    if (customizedDialogConfiguration == null)
                    {
                        customizedDialogConfiguration = new PublishDialogConfiguration();
                        // The default section is added only to the in-memory configuration;
                        // nothing here saves it back to the file.
                        appConfig.Sections.Add(PublishDialogConfiguration.Name, customizedDialogConfiguration);
                    }

                    return customizedDialogConfiguration;
                }
            }
            catch (Exception ex)
            {
                // After the message is shown, the method falls through and returns null.
                SharedViewsAddInServer.Instance.ShowErrorMessage(ex);
            }

            return null;
        }
    }
}
