/*
 * Code-behind for the plugin's WPF settings panel. The public constructor sets the plugin's config
 * object as the DataContext, so the bound controls edit that config in place. The Save button then
 * persists it and hands the same object back to the plugin.
 */
using System.Diagnostics;
using System.Timers;
using Dynamic_Economy.Config;
using Sandbox.Definitions;
using Torch;
using VRage.Game;
using VRage.Game.ModAPI;
using NLog;
using System.Windows;            // For RoutedEventArgs
using System.Windows.Controls;   // For UserControl, Button, TextBox
using VRageMath;

namespace Dynamic_Economy.GUI
{
    /// <summary>
    /// Interaction logic for Dynamic_EconomyControl.xaml
    /// </summary>
    public partial class Dynamic_EconomyControl : UserControl
    {
        private Dynamic_EconomyMain Plugin { get; }
        
        private Dynamic_EconomyControl()
        {
            InitializeComponent();
        }
        public Dynamic_EconomyControl(Dynamic_EconomyMain plugin) : this()
        {
            this.Plugin = plugin;
            // Binding to the live config object rather than a copy means edits take effect on it
            // before Save is pressed.
            this.DataContext = plugin.Config;
        }

        private double CalculateCommission(double amount)
        {
            return amount;
        }
        /// <summary>
        /// Saves first, then passes the bound config to UpdateConfig with true; the type check
        /// skips the update if DataContext holds anything other than the config.
        /// </summary>
        private void SaveButton_OnClick(object sender, RoutedEventArgs e)
        {
            Plugin.Save();
            if (DataContext is Dynamic_EconomyConfig config)
            {
                Plugin.UpdateConfig(config, true);

            }
        }
        
        private void SupportButton_OnClick(object sender, RoutedEventArgs e)
        {
            string url = "https://community.example/support";
            // UseShellExecute passes the address to the shell's default handler instead of trying
            // to start it as a program.
            ProcessStartInfo psi = new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            };
            Process.Start(psi);
        }


        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            
        }
    }
}
