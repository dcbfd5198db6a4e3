namespace ElraLor.LiveSync.Revit.Properties {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "18.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("ElraLor.LiveSync.Revit.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        public static System.Drawing.Bitmap AboutAxogram {
            get {
                object obj = ResourceManager.GetObject("AboutAxogram", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        public static System.Drawing.Bitmap AboutAxogram_Small {
            get {
                object obj = ResourceManager.GetObject("AboutAxogram_Small", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        public static System.Drawing.Bitmap AboutLiveSync {
            get {
                object obj = ResourceManager.GetObject("AboutLiveSync", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        public static System.Drawing.Bitmap AboutLiveSync_Small {
            get {
                object obj = ResourceManager.GetObject("AboutLiveSync_Small", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        public static System.Drawing.Bitmap AboutLorderoView {
            get {
                object obj = ResourceManager.GetObject("AboutLorderoView", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        public static System.Drawing.Bitmap AboutLorderoView_Small {
            get {
                object obj = ResourceManager.GetObject("AboutLorderoView_Small", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        public static System.Drawing.Bitmap CameraIdle {
            get {
                object obj = ResourceManager.GetObject("CameraIdle", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        public static System.Drawing.Bitmap CameraIdle_DarkMode {
            get {
                object obj = ResourceManager.GetObject("CameraIdle_DarkMode", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        public static System.Drawing.Bitmap CameraStop {
            get {
                object obj = ResourceManager.GetObject("CameraStop", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        public static System.Drawing.Bitmap CameraStop_DarkMode {
            get {
                object obj = ResourceManager.GetObject("CameraStop_DarkMode", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        public static System.Drawing.Bitmap CameraSync {
            get {
                object obj = ResourceManager.GetObject("CameraSync", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        public static System.Drawing.Bitmap CameraSync_DarkMode {
            get {
                object obj = ResourceManager.GetObject("CameraSync_DarkMode", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        public static System.Drawing.Bitmap Export {
            get {
                object obj = ResourceManager.GetObject("Export", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        public static System.Drawing.Bitmap Export_DarkMode {
            get {
                object obj = ResourceManager.GetObject("Export_DarkMode", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        public static System.Drawing.Bitmap Lights_DarkMode {
            get {
                object obj = ResourceManager.GetObject("Lights_DarkMode", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        public static System.Drawing.Bitmap Logo {
            get {
                object obj = ResourceManager.GetObject("Logo", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        public static System.Drawing.Bitmap LogoAxogram {
            get {
                object obj = ResourceManager.GetObject("LogoAxogram", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        public static System.Drawing.Bitmap LogoLorderoView {
            get {
                object obj = ResourceManager.GetObject("LogoLorderoView", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        public static System.Drawing.Bitmap Pause {
            get {
                object obj = ResourceManager.GetObject("Pause", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        public static System.Drawing.Bitmap Pause_DarkMode {
            get {
                object obj = ResourceManager.GetObject("Pause_DarkMode", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        public static System.Drawing.Bitmap PlayAxogram {
            get {
                object obj = ResourceManager.GetObject("PlayAxogram", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        public static System.Drawing.Bitmap PlayAxogram_DarkMode {
            get {
                object obj = ResourceManager.GetObject("PlayAxogram_DarkMode", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        public static System.Drawing.Bitmap PlayLiveSync {
            get {
                object obj = ResourceManager.GetObject("PlayLiveSync", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        public static System.Drawing.Bitmap PlayLiveSync_DarkMode {
            get {
                object obj = ResourceManager.GetObject("PlayLiveSync_DarkMode", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        public static System.Drawing.Bitmap PlayLorderoView {
            get {
                object obj = ResourceManager.GetObject("PlayLorderoView", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        public static System.Drawing.Bitmap PlayLorderoView_DarkMode {
            get {
                object obj = ResourceManager.GetObject("PlayLorderoView_DarkMode", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        public static System.Drawing.Bitmap Settings {
            get {
                object obj = ResourceManager.GetObject("Settings", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        public static System.Drawing.Bitmap Settings_DarkMode {
            get {
                object obj = ResourceManager.GetObject("Settings_DarkMode", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        public static System.Drawing.Bitmap StatusActive {
            get {
                object obj = ResourceManager.GetObject("StatusActive", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        public static System.Drawing.Bitmap StatusInactive {
            get {
                object obj = ResourceManager.GetObject("StatusInactive", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        public static System.Drawing.Bitmap StatusPaused {
            get {
                object obj = ResourceManager.GetObject("StatusPaused", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        public static System.Drawing.Bitmap StopAxogram {
            get {
                object obj = ResourceManager.GetObject("StopAxogram", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        public static System.Drawing.Bitmap StopAxogram_DarkMode {
            get {
                object obj = ResourceManager.GetObject("StopAxogram_DarkMode", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        public static System.Drawing.Bitmap StopLiveSync {
            get {
                object obj = ResourceManager.GetObject("StopLiveSync", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        public static System.Drawing.Bitmap StopLiveSync_DarkMode {
            get {
                object obj = ResourceManager.GetObject("StopLiveSync_DarkMode", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        public static string TTContentAbout {
            get {
                return ResourceManager.GetString("TTContentAbout", resourceCulture);
            }
        }
        
        public static string TTContentAboutAxogram {
            get {
                return ResourceManager.GetString("TTContentAboutAxogram", resourceCulture);
            }
        }
        
        public static string TTContentAboutAxogramEx {
            get {
                return ResourceManager.GetString("TTContentAboutAxogramEx", resourceCulture);
            }
        }
        
        public static string TTContentAboutEx {
            get {
                return ResourceManager.GetString("TTContentAboutEx", resourceCulture);
            }
        }
        
        public static string TTContentAboutLorderoView {
            get {
                return ResourceManager.GetString("TTContentAboutLorderoView", resourceCulture);
            }
        }
        
        public static string TTContentAboutLorderoViewEx {
            get {
                return ResourceManager.GetString("TTContentAboutLorderoViewEx", resourceCulture);
            }
        }
        
        public static string TTContentCameraIddle {
            get {
                return ResourceManager.GetString("TTContentCameraIddle", resourceCulture);
            }
        }
        
        public static string TTContentCameraIddleEx {
            get {
                return ResourceManager.GetString("TTContentCameraIddleEx", resourceCulture);
            }
        }
        
        public static string TTContentCameraStart {
            get {
                return ResourceManager.GetString("TTContentCameraStart", resourceCulture);
            }
        }
        
        public static string TTContentCameraStartAxogram {
            get {
                return ResourceManager.GetString("TTContentCameraStartAxogram", resourceCulture);
            }
        }
        
        public static string TTContentCameraStartEx {
            get {
                return ResourceManager.GetString("TTContentCameraStartEx", resourceCulture);
            }
        }
        
        public static string TTContentCameraStop {
            get {
                return ResourceManager.GetString("TTContentCameraStop", resourceCulture);
            }
        }
        
        public static string TTContentCameraStopAxogram {
            get {
                return ResourceManager.GetString("TTContentCameraStopAxogram", resourceCulture);
            }
        }
        
        public static string TTContentCameraStopEx {
            get {
                return ResourceManager.GetString("TTContentCameraStopEx", resourceCulture);
            }
        }
        
        public static string TTContentExport {
            get {
                return ResourceManager.GetString("TTContentExport", resourceCulture);
            }
        }
        
        public static string TTContentExportEx {
            get {
                return ResourceManager.GetString("TTContentExportEx", resourceCulture);
            }
        }
        
        public static string TTContentPause {
            get {
                return ResourceManager.GetString("TTContentPause", resourceCulture);
            }
        }
        
        public static string TTContentPauseAxogram {
            get {
                return ResourceManager.GetString("TTContentPauseAxogram", resourceCulture);
            }
        }
        
        public static string TTContentPauseEx {
            get {
                return ResourceManager.GetString("TTContentPauseEx", resourceCulture);
            }
        }
        
        public static string TTContentResume {
            get {
                return ResourceManager.GetString("TTContentResume", resourceCulture);
            }
        }
        
        public static string TTContentResumeAxogram {
            get {
                return ResourceManager.GetString("TTContentResumeAxogram", resourceCulture);
            }
        }
        
        public static string TTContentResumeEx {
            get {
                return ResourceManager.GetString("TTContentResumeEx", resourceCulture);
            }
        }
        
        public static string TTContentSettings {
            get {
                return ResourceManager.GetString("TTContentSettings", resourceCulture);
            }
        }
        
        public static string TTContentSettingsEx {
            get {
                return ResourceManager.GetString("TTContentSettingsEx", resourceCulture);
            }
        }
        
        public static string TTContentStart {
            get {
                return ResourceManager.GetString("TTContentStart", resourceCulture);
            }
        }
        
        public static string TTContentStartAxogram {
            get {
                return ResourceManager.GetString("TTContentStartAxogram", resourceCulture);
            }
        }
        
        public static string TTContentStartEx {
            get {
                return ResourceManager.GetString("TTContentStartEx", resourceCulture);
            }
        }

        public static string TTContentStartLorderoView {
            get {
                return ResourceManager.GetString("TTContentStartLorderoView", resourceCulture);
            }
        }

        public static string TTContentStatus {
            get {
                return ResourceManager.GetString("TTContentStatus", resourceCulture);
            }
        }
        
        public static string TTContentStatusEx {
            get {
                return ResourceManager.GetString("TTContentStatusEx", resourceCulture);
            }
        }
        
        public static string TTContentStop {
            get {
                return ResourceManager.GetString("TTContentStop", resourceCulture);
            }
        }
        
        public static string TTContentStopAxogram {
            get {
                return ResourceManager.GetString("TTContentStopAxogram", resourceCulture);
            }
        }
        
        public static string TTContentStopEx {
            get {
                return ResourceManager.GetString("TTContentStopEx", resourceCulture);
            }
        }
    }
}
