/*
 * Lets the player choose display mode, resolution and interface language, previewing the window's
 * own texts in the chosen language and writing the choices only on Save. The constructor reads the
 * saved values under the main window's Root, then ApplyTexts fills every caption and the mode
 * list. Both selection handlers re-run the enabling or text logic as choices change. Game display
 * settings are read and written only when a game config exists, while the language is always
 * saved.
 */
using System.Linq;
using System.Windows;
using System.Windows.Input;
using BrataRen.Settings;
using BrataRen.Ui;
using BrataRen.Update;

namespace BrataRen
{
    public partial class Config : Window
    {
        private readonly MainWindow _main;
        private readonly bool _gameInstalled;
        private readonly bool _fullscreenSaved;

        private static readonly LanguageOption[] Languages =
        {
            new LanguageOption { Value = UiLanguage.Pt, Name = "Português" },
            new LanguageOption { Value = UiLanguage.En, Name = "English" },
            new LanguageOption { Value = UiLanguage.Es, Name = "Español" },
        };

        public Config(MainWindow main)
        {
            InitializeComponent();
            Owner = main;
            _main = main;
            // Fixed for the window's lifetime; every later enable and save decision checks this
            // flag.
            _gameInstalled = GameSettings.GameConfigExists(main.Root);

            var resolutions = GameSettings.AvailableResolutions();
            ResolutionBox.ItemsSource = resolutions;
            var saved = GameSettings.LoadResolutionId(main.Root);
            // When no resolution matches the saved id, the last entry of the list is preselected.
            ResolutionBox.SelectedItem = resolutions.FirstOrDefault(r => r.Id == saved)
                                         ?? resolutions[resolutions.Count - 1];

            // Read only at startup; ApplyTexts uses it only while ModeBox has no selection yet.
            _fullscreenSaved = _gameInstalled && GameSettings.LoadFullscreen(main.Root);
            ModeBox.IsEnabled = _gameInstalled;

            LanguageBox.ItemsSource = Languages;
            LanguageBox.SelectedItem = Languages.First(l => l.Value == Strings.Language);

            ApplyTexts();
        }

        private UiLanguage SelectedLanguage => ((LanguageOption)LanguageBox.SelectedItem).Value;

        /// <summary>
        /// Index 1 is the fullscreen entry of the two-item list built in ApplyTexts.
        /// </summary>
        private bool SelectedFullscreen => ModeBox.SelectedIndex == 1;

        private void UpdateResolutionEnabled()
        {
            ResolutionBox.IsEnabled = _gameInstalled && !SelectedFullscreen;
        }

        private void ModeBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // SelectionChanged can fire during InitializeComponent, before ResolutionBox is
            // assigned, and again when ApplyTexts replaces the mode list.
            if (IsInitialized && ResolutionBox != null)
            {
                UpdateResolutionEnabled();
            }
        }

        private void ApplyTexts()
        {
            var previous = Strings.Language;
            // Strings is switched to the selected language only for the rest of this method, so
            // the window previews its texts and the previous language comes back at the end.
            Strings.Language = SelectedLanguage;

            TitleText.Text = Strings.SettingsTitle;
            Title = Strings.SettingsTitle;

            // Replacing ItemsSource drops the current selection, so the index is captured first.
            // On the first call the index is -1, so the saved fullscreen flag picks 1 or 0.
            var modeIndex = ModeBox.SelectedIndex >= 0 ? ModeBox.SelectedIndex : _fullscreenSaved ? 1 : 0;
            ModeCaption.Text = Strings.DisplayModeLabel;
            ModeBox.ItemsSource = new[] { Strings.DisplayModeWindow, Strings.DisplayModeFullscreen };
            ModeBox.SelectedIndex = modeIndex;
            UpdateResolutionEnabled();
            ResolutionCaption.Text = Strings.ResolutionLabel;
            LanguageCaption.Text = Strings.LanguageLabel;
            SaveButton.Content = Strings.Save;
            CancelButton.Content = Strings.Cancel;
            VersionText.Text = Strings.Versions(_main.LauncherVersion, _main.ClientVersion);

            // The not-installed note takes priority over the Spanish note, and with neither note
            // the block is collapsed.
            var note = !_gameInstalled ? Strings.GameNotInstalledNote
                       : SelectedLanguage == UiLanguage.Es ? Strings.SpanishGameNote : null;
            NoteText.Text = note ?? "";
            NoteText.Visibility = note != null ? Visibility.Visible : Visibility.Collapsed;

            Strings.Language = previous;
        }

        private void LanguageBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (IsInitialized && TitleText != null) ApplyTexts();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // A running game blocks the whole save, language included.
            if (_gameInstalled && GameUpdater.IsGameRunning(_main.Root))
            {
                MessageDialog.Show(this, Strings.CloseGameToSave, Strings.Ok);
                return;
            }

            if (_gameInstalled)
            {
                GameSettings.SaveFullscreen(_main.Root, SelectedFullscreen);
                // In fullscreen mode the resolution is left as stored.
                if (!SelectedFullscreen && ResolutionBox.SelectedItem is GameResolution resolution)
                {
                    GameSettings.SaveResolutionId(_main.Root, resolution.Id);
                }
            }

            var newLanguage = SelectedLanguage;
            GameSettings.SaveLanguage(_main.Root, newLanguage);
            // Strings still holds the old language here, because ApplyTexts always restores it.
            if (newLanguage != Strings.Language)
            {
                Strings.Language = newLanguage;
                _main.ApplyLanguage();
            }

            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The window has no system title bar, so dragging the border moves it.
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }

        private sealed class LanguageOption
        {
            public UiLanguage Value;
            public string Name;
            /// <summary>
            /// The ComboBox displays items through ToString.
            /// </summary>
            public override string ToString() => Name;
        }
    }
}
