namespace Elnerex.Wildcat.RestClient.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "16.7.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.SpecialSettingAttribute(global::System.Configuration.SpecialSetting.WebServiceUrl)]
        [global::System.Configuration.DefaultSettingValueAttribute("https://sharepoint.example/_vti_bin/UserGroup.asmx")]
        public string Elnerex_Wildcat_RestClient_SharePointUserGroup_UserGroup {
            get {
                return ((string)(this["Elnerex_Wildcat_RestClient_SharePointUserGroup_UserGroup"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.SpecialSettingAttribute(global::System.Configuration.SpecialSetting.WebServiceUrl)]
        [global::System.Configuration.DefaultSettingValueAttribute("https://sharepoint.example/_vti_bin/Lists.asmx")]
        public string Elnerex_Wildcat_RestClient_SharePointLists_Lists {
            get {
                return ((string)(this["Elnerex_Wildcat_RestClient_SharePointLists_Lists"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.SpecialSettingAttribute(global::System.Configuration.SpecialSetting.WebServiceUrl)]
        [global::System.Configuration.DefaultSettingValueAttribute("https://sharepoint.example/_vti_bin/SiteData.asmx")]
        public string Elnerex_Wildcat_RestClient_SharePointSiteData_SiteData {
            get {
                return ((string)(this["Elnerex_Wildcat_RestClient_SharePointSiteData_SiteData"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.SpecialSettingAttribute(global::System.Configuration.SpecialSetting.WebServiceUrl)]
        [global::System.Configuration.DefaultSettingValueAttribute("https://sharepoint.example/_vti_bin/Copy.asmx")]
        public string Elnerex_Wildcat_RestClient_SharePointCopy_Copy {
            get {
                return ((string)(this["Elnerex_Wildcat_RestClient_SharePointCopy_Copy"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("https://auth.atlassian.com/oauth/")]
        public string JiraCloudOAuthBaseUri {
            get {
                return ((string)(this["JiraCloudOAuthBaseUri"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("https://api.atlassian.com/ex/jira/")]
        public string JiraCloudApiBaseUri {
            get {
                return ((string)(this["JiraCloudApiBaseUri"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("https://www.googleapis.com/drive/v3/")]
        public string GoogleDriveApiBase {
            get {
                return ((string)(this["GoogleDriveApiBase"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("https://accounts.google.com/o/oauth2/v2/auth")]
        public string GoogleOAuthAuthorizationUrl {
            get {
                return ((string)(this["GoogleOAuthAuthorizationUrl"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("https://oauth2.googleapis.com/token")]
        public string GoogleOAuthTokenUrl {
            get {
                return ((string)(this["GoogleOAuthTokenUrl"]));
            }
        }
    }
}
