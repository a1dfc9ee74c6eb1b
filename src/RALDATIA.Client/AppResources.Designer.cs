namespace RALDATIA.Client {
    using System;
    
    
    /// <summary>
    ///   Een sterk getypt resourceklasse, dat wordt gebruikt voor het opzoeken van gelokaliseerde tekenreeksen.
    /// </summary>
    // Deze klasse is automatisch gegenereerd door de klasse StronglyTypedResourceBuilder
    // door het gereedschap ResGen of Visual Studio te gebruiken.
    // Als u een lid wilt toevoegen of verwijderen, bewerkt u het .ResX-bestand en voert u het gereedschap ResGen opnieuw uit
    // met de opdrachtregelschakeloptie /str, of u kunt het VS-project opnieuw bouwen.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class AppResources {
        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal AppResources() {
        }
        
        /// <summary>
        ///   Retourneert de in de cache opgeslagen ResourceManager-instantie die wordt gebruikt door deze klasse.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("RALDATIA.Client.AppResources", typeof(AppResources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Overschrijft de CurrentUICulture-eigenschap van de huidige thread voor alle
        ///   resourcebewerkingen die gebruikmaken van deze sterk getypte resourceklasse.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static string About {
            get {
                return ResourceManager.GetString("About", resourceCulture);
            }
        }
        
        internal static string ApplicationSettingsNotFound {
            get {
                return ResourceManager.GetString("ApplicationSettingsNotFound", resourceCulture);
            }
        }
        
        internal static string ConfigurationHasInvalidFormat {
            get {
                return ResourceManager.GetString("ConfigurationHasInvalidFormat", resourceCulture);
            }
        }
        
        internal static string ConfigurationNotFound {
            get {
                return ResourceManager.GetString("ConfigurationNotFound", resourceCulture);
            }
        }
        
        internal static string ConfigurationParsingFailed {
            get {
                return ResourceManager.GetString("ConfigurationParsingFailed", resourceCulture);
            }
        }
        
        internal static string ConfigurationURLHasInvalidFormat {
            get {
                return ResourceManager.GetString("ConfigurationURLHasInvalidFormat", resourceCulture);
            }
        }
        
        internal static string ConfigurationURLNotFound {
            get {
                return ResourceManager.GetString("ConfigurationURLNotFound", resourceCulture);
            }
        }
        
        internal static string Device {
            get {
                return ResourceManager.GetString("Device", resourceCulture);
            }
        }
        
        internal static string Error {
            get {
                return ResourceManager.GetString("Error", resourceCulture);
            }
        }
        
        internal static string EventSettingsNotFound {
            get {
                return ResourceManager.GetString("EventSettingsNotFound", resourceCulture);
            }
        }
        
        internal static string Exit {
            get {
                return ResourceManager.GetString("Exit", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Zoekt een gelokaliseerde resource van het type System.Drawing.Icon.
        /// </summary>
        internal static System.Drawing.Icon garlevik {
            get {
                object obj = ResourceManager.GetObject("garlevik", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        /// <summary>
        ///   Zoekt een gelokaliseerde resource van het type System.Drawing.Icon.
        /// </summary>
        internal static System.Drawing.Icon garlevik_small_green {
            get {
                object obj = ResourceManager.GetObject("garlevik_small_green", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        /// <summary>
        ///   Zoekt een gelokaliseerde resource van het type System.Drawing.Icon.
        /// </summary>
        internal static System.Drawing.Icon garlevik_small_red {
            get {
                object obj = ResourceManager.GetObject("garlevik_small_red", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        /// <summary>
        ///   Zoekt een gelokaliseerde resource van het type System.Drawing.Icon.
        /// </summary>
        internal static System.Drawing.Icon garlevik_small_yellow {
            get {
                object obj = ResourceManager.GetObject("garlevik_small_yellow", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        internal static string GarleVikIsAlreadyRunning {
            get {
                return ResourceManager.GetString("GarleVikIsAlreadyRunning", resourceCulture);
            }
        }
        
        internal static string HideMe {
            get {
                return ResourceManager.GetString("HideMe", resourceCulture);
            }
        }
        
        internal static string Initializing {
            get {
                return ResourceManager.GetString("Initializing", resourceCulture);
            }
        }
        
        internal static string InstallUpdate {
            get {
                return ResourceManager.GetString("InstallUpdate", resourceCulture);
            }
        }
        
        internal static string NotAuthorized {
            get {
                return ResourceManager.GetString("NotAuthorized", resourceCulture);
            }
        }
        
        internal static string Ok {
            get {
                return ResourceManager.GetString("Ok", resourceCulture);
            }
        }
        
        internal static string OpenGarleVik {
            get {
                return ResourceManager.GetString("OpenGarleVik", resourceCulture);
            }
        }
        
        internal static string ProvideValidConfigurationURL {
            get {
                return ResourceManager.GetString("ProvideValidConfigurationURL", resourceCulture);
            }
        }
        
        internal static string ShowCode {
            get {
                return ResourceManager.GetString("ShowCode", resourceCulture);
            }
        }
        
        internal static string ShowMe {
            get {
                return ResourceManager.GetString("ShowMe", resourceCulture);
            }
        }
        
        internal static string StartingApplication {
            get {
                return ResourceManager.GetString("StartingApplication", resourceCulture);
            }
        }
        
        internal static string TraySettingsNotFound {
            get {
                return ResourceManager.GetString("TraySettingsNotFound", resourceCulture);
            }
        }
        
        internal static string UnknownError {
            get {
                return ResourceManager.GetString("UnknownError", resourceCulture);
            }
        }
        
        internal static string UpdateRequired {
            get {
                return ResourceManager.GetString("UpdateRequired", resourceCulture);
            }
        }
        
        internal static string Username {
            get {
                return ResourceManager.GetString("Username", resourceCulture);
            }
        }
        
        internal static string Version {
            get {
                return ResourceManager.GetString("Version", resourceCulture);
            }
        }
        
        internal static string WindowSettingsNotFound {
            get {
                return ResourceManager.GetString("WindowSettingsNotFound", resourceCulture);
            }
        }
        
        internal static string YouAreLoggedOn {
            get {
                return ResourceManager.GetString("YouAreLoggedOn", resourceCulture);
            }
        }
        
        internal static string YouAreNotConnected {
            get {
                return ResourceManager.GetString("YouAreNotConnected", resourceCulture);
            }
        }
        
        internal static string YouAreRemote {
            get {
                return ResourceManager.GetString("YouAreRemote", resourceCulture);
            }
        }
    }
}
