/*
 * Turns raw INI strings from the base loader's getKeyValue into typed launcher settings: General
 * flags, plus UI colors and window sizes. A flag is true only when its value is exactly "1". A
 * missing key reads as an empty string, so its flag is false. Numeric settings are parsed with
 * Convert, and any failure is logged and replaced by a default from Constants. The parameterless
 * constructor loads nothing, so every getter then returns false or its default.
 */
using System.Windows.Media;

namespace Launcher.Configuration {
    public class ConfigurationLoader : INIConfigurationLoader {

        public ConfigurationLoader() : base() {
        }

        public ConfigurationLoader(string pFileName) : base(pFileName) {
        }

        /// <summary>
        /// The comparison is exact, and the base parser keeps everything after '=' including
        /// spaces, so a line "autoUpdate = 1" yields " 1" and reads as false.
        /// </summary>
        protected static readonly string C_CONFIG_TRUE = "1";
        protected static readonly string C_GENERAL_CONFIG_SECTION = "General";
        protected static readonly string C_UI_CONFIG_SECTION = "UI";

        //
        // General functions
        //

        public bool isHMacSupportEnabled() {

            return getKeyValue(C_GENERAL_CONFIG_SECTION, "hmacSupport") == C_CONFIG_TRUE;
        }

        public string getServerAddress() {
	        
            return getKeyValue(C_GENERAL_CONFIG_SECTION, "serverAddress");
        }

        public bool getAutoUpdate() {

            return getKeyValue(C_GENERAL_CONFIG_SECTION, "autoUpdate") == C_CONFIG_TRUE;
        }

        public bool getNoPopUp() {

            return getKeyValue(C_GENERAL_CONFIG_SECTION, "noPopup") == C_CONFIG_TRUE;
        }

        public bool getDemoModeButton() {

            return getKeyValue(C_GENERAL_CONFIG_SECTION, "demoModeButton") == C_CONFIG_TRUE;
        }

        public Color getProgressBarColor() {

            Color vColor;

            try {
                // Alpha is fixed at 255 and each channel must parse to 0–255. "300" overflows and
                // an empty value fails to parse, and one bad channel sends all three to the
                // default color.
                vColor = Color.FromArgb(255,
                    System.Convert.ToByte(getKeyValue(C_UI_CONFIG_SECTION, "progressBarR")),
                    System.Convert.ToByte(getKeyValue(C_UI_CONFIG_SECTION, "progressBarG")),
                    System.Convert.ToByte(getKeyValue(C_UI_CONFIG_SECTION, "progressBarB")));
            }
            catch {
                Utils.LogError("Can't get progress bar color");
                vColor = Constants.C_DEF_PROGRESS_BAR_COLOR;
            }

            return vColor;
        }

        public Color getProgressTextColor() {

            Color vColor;

            try {
                vColor = Color.FromArgb(255,
                    System.Convert.ToByte(getKeyValue(C_UI_CONFIG_SECTION, "progressTextR")),
                    System.Convert.ToByte(getKeyValue(C_UI_CONFIG_SECTION, "progressTextG")),
                    System.Convert.ToByte(getKeyValue(C_UI_CONFIG_SECTION, "progressTextB")));
            }
            catch {
                Utils.LogError("Can't get progress text color");
                vColor = Constants.C_DEF_PROGRESS_TEXT_COLOR;
            }

            return vColor;
        }

        public int getWindowWidth() {

            int vWidth;

            try {
                // Only text Convert cannot parse, such as the empty value from a missing key,
                // falls back. Any parsed integer, zero or negative included, is returned as is.
                vWidth = System.Convert.ToInt32(getKeyValue(C_UI_CONFIG_SECTION, "windowWidth"));
            }
            catch {
                Utils.LogError("Can't get window width");
                vWidth = Constants.C_DEF_WINDOW_WIDTH;
            }

            return vWidth;
        }

        public int getWindowHeight() {

            int vHeight;

            try {
                vHeight = System.Convert.ToInt32(getKeyValue(C_UI_CONFIG_SECTION, "windowHeight"));
            }
            catch {
                Utils.LogError("Can't get window height");
                vHeight = Constants.C_DEF_WINDOW_HEIGHT;
            }

            return vHeight;
        }
    }
}
