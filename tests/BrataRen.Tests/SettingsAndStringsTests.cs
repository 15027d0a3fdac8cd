/*
 * Checks that what the settings dialog saves is what the loads read back, in the game config and
 * in launcher.ini, and that the launcher's sentences place their values in each language.
 */
using System;
using System.IO;
using BrataRen.Settings;
using BrataRen.Ui;
using BrataRen.Update;
using Xunit;

namespace BrataRen.Tests
{
    public sealed class GameSettingsTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own empty folder.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "brataren-" + Guid.NewGuid().ToString("N"));
        private string GameConfig => Path.Combine(_root, "Config", "config.ini");

        public GameSettingsTests() => Directory.CreateDirectory(_root);

        /// <summary>
        /// Recursive, so Config and anything the saves created go too.
        /// </summary>
        public void Dispose() => Directory.Delete(_root, true);

        [Fact]
        public void WithGameConfig_DisplayAndLanguageReadBack()
        {
            Directory.CreateDirectory(Path.Combine(_root, "Config"));
            // config.ini has to exist before the saves; the next test shows that without it only
            // the language is kept.
            File.WriteAllText(GameConfig, "[Assets]\r\nPakManifestUrl=\r\n");

            GameSettings.SaveFullscreen(_root, true);
            GameSettings.SaveResolutionId(_root, 3);
            GameSettings.SaveLanguage(_root, UiLanguage.En);

            Assert.True(GameSettings.LoadFullscreen(_root));
            Assert.Equal(3, GameSettings.LoadResolutionId(_root));
            Assert.Equal(UiLanguage.En, GameSettings.LoadLanguage(_root));
            // The pattern needs Language=en after "[Game]" with no '[' in between, that is, inside
            // the [Game] section.
            Assert.Matches(@"\[Game\][^\[]*Language=en", File.ReadAllText(GameConfig));

            GameSettings.SaveFullscreen(_root, false);
            Assert.False(GameSettings.LoadFullscreen(_root));

            // O jogo nao tem espanhol: so o launcher muda, o jogo fica no idioma anterior.
            GameSettings.SaveLanguage(_root, UiLanguage.Es);
            Assert.Equal(UiLanguage.Es, GameSettings.LoadLanguage(_root));
            // LoadLanguage now returns Es, yet config.ini still says en, so the launcher's own
            // choice is stored apart from the game's.
            Assert.Matches(@"\[Game\][^\[]*Language=en", File.ReadAllText(GameConfig));
        }

        [Fact]
        public void WithoutGameConfig_OnlyLanguageIsSaved()
        {
            // With no config.ini, saving the language must not create one.
            GameSettings.SaveLanguage(_root, UiLanguage.Es);

            Assert.Equal(UiLanguage.Es, GameSettings.LoadLanguage(_root));
            Assert.False(GameSettings.GameConfigExists(_root));
            Assert.False(File.Exists(GameConfig));
        }

        [Fact]
        public void NothingSaved_GivesDefaults()
        {
            Assert.Equal(UiLanguage.Pt, GameSettings.LoadLanguage(_root));
            Assert.False(GameSettings.LoadFullscreen(_root));
            int id = GameSettings.LoadResolutionId(_root);
            // The default id matches none of AvailableResolutions, so with nothing saved no listed
            // resolution counts as chosen.
            Assert.DoesNotContain(GameSettings.AvailableResolutions(), r => r.Id == id);
        }
    }

    /// <summary>
    /// Strings.Language is static; the constructor and Dispose both reset it to Pt so each test
    /// starts and ends in the same language.
    /// </summary>
    [Collection("Strings")]
    public sealed class StringsTests : IDisposable
    {
        /// <summary>
        /// The drive comes first, then the bytes needed and free: 1073741824 / 1048576 = 1024 MB
        /// and 524288000 / 1048576 = 500 MB, as the expected sentences show.
        /// </summary>
        private static readonly string[] DiskArgs = { "C:\\", "1073741824", "524288000" };
        /// <summary>
        /// The expected sentences list these keys joined by ", " in this order.
        /// </summary>
        private static readonly string[] PendingArgs = { "maps/a.pak", "Bralevo.exe" };

        public StringsTests() => Strings.Language = UiLanguage.Pt;

        public void Dispose() => Strings.Language = UiLanguage.Pt;

        [Theory]
        [InlineData(UiLanguage.Pt,
            "Espaço insuficiente em C:\\: são necessários 1024 MB e há 500 MB livres.",
            "Alguns arquivos não puderam ser atualizados: maps/a.pak, Bralevo.exe",
            "Falha ao baixar a.pak; nova tentativa em 8 s")]
        [InlineData(UiLanguage.En,
            "Not enough space on C:\\: 1024 MB needed, 500 MB free.",
            "Some files could not be updated: maps/a.pak, Bralevo.exe",
            "Downloading a.pak failed; retrying in 8 s")]
        [InlineData(UiLanguage.Es,
            "No hay espacio suficiente en C:\\: se necesitan 1024 MB y hay 500 MB libres.",
            "Algunos archivos no se pudieron actualizar: maps/a.pak, Bralevo.exe",
            "Error al descargar a.pak; nuevo intento en 8 s")]
        public void Sentences_PlaceValuesInEachLanguage(UiLanguage language, string diskFull, string pending, string retrying)
        {
            Strings.Language = language;

            Assert.Equal(diskFull, Strings.Error(UpdateError.DiskFull, DiskArgs));
            Assert.Equal(pending, Strings.Error(UpdateError.FilesPending, PendingArgs));
            // Status takes the file name and a wait in seconds, shown as "8 s".
            Assert.Equal(retrying, Strings.Status(UpdatePhase.Retrying, "a.pak", 8));
        }

        [Fact]
        public void SwitchingLanguageBack_SwitchesTextsBack()
        {
            // Taken in Pt, which the constructor set.
            string pt = Strings.Status(UpdatePhase.Retrying, "a.pak", 8);
            Strings.Language = UiLanguage.Es;
            Assert.NotEqual(pt, Strings.Status(UpdatePhase.Retrying, "a.pak", 8));

            Strings.Language = UiLanguage.Pt;
            Assert.Equal(pt, Strings.Status(UpdatePhase.Retrying, "a.pak", 8));
        }

        [Fact]
        public void NewsDate_ReordersFeedDatesOnly()
        {
            // A year-month-day value comes out as day/month in Pt and month/day in En; text that
            // is not such a date passes through, and null or blank gives null.
            Assert.Equal("18/12", Strings.NewsDate("2024-12-18"));
            Strings.Language = UiLanguage.En;
            Assert.Equal("12/18", Strings.NewsDate("2024-12-18"));
            Assert.Equal("Dezembro", Strings.NewsDate("Dezembro"));
            Assert.Null(Strings.NewsDate(null));
            Assert.Null(Strings.NewsDate("  "));
        }
    }
}
