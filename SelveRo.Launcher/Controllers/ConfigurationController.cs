/*
 * Wraps four user settings as properties whose setters write the value and save the settings file
 * at once. Each choice thus survives a restart without a separate save step, and Clear restores
 * every setting's default.
 */
using SelveRo.Launcher.Model;
using SelveRo.Launcher.Properties;

namespace SelveRo.Launcher.Controllers
{
    /// <summary>
    /// The user's choices, kept in the user-scope settings and saved on every change.
    /// </summary>
    class ConfigurationController
    {
        /// <summary>
        /// Single shared instance with no state of its own; every value lives in Settings.Default.
        /// </summary>
        static readonly ConfigurationController _instance = new ConfigurationController();

        public static ConfigurationController Instance { get { return _instance; } }

        public string TerminalFilePath
        {
            get { return Settings.Default.TerminalFilePath; }
            set { Settings.Default.TerminalFilePath = value; Settings.Default.Save(); }
        }

        /// <summary>
        /// Assigning a new array saves it. Changing an element of the returned array in place
        /// changes the in-memory value but does not save it.
        /// </summary>
        public string[] TerminalsFound
        {
            get { return Settings.Default.TerminalsFound; }
            set { Settings.Default.TerminalsFound = value; Settings.Default.Save(); }
        }

        public bool ShowChooseTerminalWindow
        {
            get { return Settings.Default.ShowChooseTerminalWindow; }
            set { Settings.Default.ShowChooseTerminalWindow = value; Settings.Default.Save(); }
        }

        public HistoryPeriod HistoryPeriod
        {
            get { return Settings.Default.HistoryPeriod; }
            set { Settings.Default.HistoryPeriod = value; Settings.Default.Save(); }
        }

        /// <summary>
        /// Puts every user setting back to its default.
        /// </summary>
        public void Clear()
        {
            Settings.Default.Reset();
        }
    }
}
