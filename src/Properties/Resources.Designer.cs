namespace MimeTor.Properties {

    /// <summary>
    /// Strongly typed access to Resources.resx: the tray icons and the logo.
    /// </summary>
    internal class Resources {

        private static global::System.Resources.ResourceManager resourceMan;

        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (resourceMan == null) {
                    resourceMan = new global::System.Resources.ResourceManager("MimeTor.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        /// <summary>
        /// Tray icon while the service reports itself connected.
        /// </summary>
        internal static global::System.Drawing.Icon _mimetor_canadian {
            get {
                return ((global::System.Drawing.Icon)(ResourceManager.GetObject("_mimetor_canadian")));
            }
        }

        /// <summary>
        /// Outline tray icon while the service is not connected.
        /// </summary>
        internal static global::System.Drawing.Icon _mimetor_canadian_outline {
            get {
                return ((global::System.Drawing.Icon)(ResourceManager.GetObject("_mimetor_canadian_outline")));
            }
        }

        /// <summary>
        /// Logo shown in the About box and the activation window.
        /// </summary>
        internal static global::System.Drawing.Bitmap mimetor_canadian {
            get {
                return ((global::System.Drawing.Bitmap)(ResourceManager.GetObject("mimetor_canadian")));
            }
        }
    }
}
