/*
 * Loads the user's saved settings from a JSON file under the roaming application-data folder,
 * fills the game list from a scan that also takes the user's manually added games, and preselects
 * the game launched last. Launching the selected game stores its name and rewrites the whole
 * settings file, so the next window opening selects it again.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using WelroTor.Core;

namespace WelroTor
{
    public partial class MainWindow : Window
    {
        // Kalıcı config: %AppData%\WelroTor\config.json
        private static readonly string ConfigPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WelroTor", "config.json");

        private readonly UserConfig _config;

        public MainWindow()
        {
            InitializeComponent();

            try
            {
                // A missing file and a file holding the JSON literal null both fall back to
                // defaults. Only JsonException is caught, so read errors such as denied access
                // still leave the constructor.
                _config = File.Exists(ConfigPath)
                    ? JsonSerializer.Deserialize<UserConfig>(File.ReadAllText(ConfigPath)) ?? new UserConfig()
                    : new UserConfig();
            }
            catch (JsonException)
            {
                // Bozuk config (yarım kalmış yazım, geçersiz JSON): varsayılanlarla aç
                _config = new UserConfig();
            }

            var games = GameScanner.ScanAll(_config.ManualGames);
            LstGames.ItemsSource = games;
            // When LastGame matches no name, or is unset, FirstOrDefault yields null and nothing
            // is selected; with duplicate names the first one wins.
            LstGames.SelectedItem = games.FirstOrDefault(g => g.Name == _config.LastGame);
        }

        private void BtnLaunch_Click(object sender, RoutedEventArgs e)
        {
            // With nothing selected there is no launch and no save.
            if (LstGames.SelectedItem is not GameItem game) return;

            GameScanner.Launch(game);
            _config.LastGame = game.Name;
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
            // Saving runs only after Launch returns, so a throwing launch leaves LastGame
            // unrecorded on disk.
            File.WriteAllText(ConfigPath, JsonSerializer.Serialize(_config));
        }
    }
}
