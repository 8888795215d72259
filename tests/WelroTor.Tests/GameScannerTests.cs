/*
 * Tests the game scanner against real files: each test builds executables, manifests and shell
 * scripts under its own temp folder, then checks scanning, executable choice and launching. xUnit
 * makes a new instance per test, so _tmp is fresh each time and Dispose deletes it. The scan test
 * also writes into the machine-wide shared data folder. The launch tests need a Unix system,
 * because the scripts run through their shebang line and PATH is changed so that a script is found
 * first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using WelroTor.Core;
using Xunit;

namespace WelroTor.Tests
{
    // Testler aynı sınıfta: /usr/share altındaki platform klasörleri diğer taramalarla çakışmasın diye sırayla çalışırlar.
    public class GameScannerTests : IDisposable
    {
        /// <summary>
        /// The prefix plus a generated unique name gives each instance its own empty folder.
        /// </summary>
        private readonly string _tmp = Directory.CreateTempSubdirectory("welrotor").FullName;

        public void Dispose() => Directory.Delete(_tmp, true);

        private string MakeFile(string relative, long size = 0)
        {
            var path = Path.Combine(_tmp, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // SetLength gives the file a byte size without writing content, which is all the
            // size-based executable choice looks at.
            using (var f = File.Create(path)) f.SetLength(size);
            return path;
        }

        // Oyun exe'si ya da explorer.exe yerine: argümanlarını ve çalışma klasörünü <yol>.out dosyasına yazan betik.
        private string MakeStandIn(string relative)
        {
            var path = MakeFile(relative);
            // $0 is the script's own path, so the output lands beside it; line one holds all
            // arguments joined by spaces (empty when there are none), line two the working
            // directory.
            File.WriteAllText(path, "#!/bin/sh\nprintf '%s\\n' \"$*\" \"$(pwd)\" > \"$0.out\"\n");
            // Without the execute bit the system cannot run the file as a program.
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            return path;
        }

        private static string[] ReadOut(string standIn)
        {
            // Launch does not wait, so this polls up to 10 seconds for the output file; the extra
            // 100 ms lets the script finish writing. If the file never appears, ReadAllLines
            // throws and the test fails.
            var deadline = DateTime.Now.AddSeconds(10);
            while (!File.Exists(standIn + ".out") && DateTime.Now < deadline) Thread.Sleep(50);
            Thread.Sleep(100);
            return File.ReadAllLines(standIn + ".out");
        }

        [Fact]
        public void ScanAll_FindsEpicAndRiotGames()
        {
            var shared = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            // Only folders that did not exist beforehand are recorded, so the finally block
            // deletes what the test created and leaves existing ones alone.
            var made = new[] { Path.Combine(shared, "Epic"), Path.Combine(shared, "Riot Games") }.Where(d => !Directory.Exists(d)).ToList();
            try
            {
                var manifests = Directory.CreateDirectory(Path.Combine(shared, "Epic", "EpicGamesLauncher", "Data", "Manifests")).FullName;
                var fortnite = MakeFile("Fortnite/FortniteClient.exe");
                var alanWake = MakeFile("AlanWake2/AlanWake2.exe", 600_000);
                File.WriteAllText(Path.Combine(manifests, "a.item"),
                    $"{{\"DisplayName\":\"Fortnite\",\"InstallLocation\":\"{_tmp}/Fortnite\",\"LaunchExecutable\":\"FortniteClient.exe\"}}");
                File.WriteAllText(Path.Combine(manifests, "b.item"),
                    $"{{\"DisplayName\":\"Alan Wake 2\",\"InstallLocation\":\"{_tmp}/AlanWake2\",\"LaunchExecutable\":\"yok.exe\"}}");
                // A malformed manifest must be skipped without failing the scan.
                File.WriteAllText(Path.Combine(manifests, "c.item"), "{ bozuk");

                var riot = Path.Combine(shared, "Riot Games");
                var client = MakeFile("Riot/RiotClientServices.exe");
                Directory.CreateDirectory(Path.Combine(riot, "Metadata", "valorant.live"));
                File.WriteAllText(Path.Combine(riot, "RiotClientInstalls.json"), $"{{\"rc_default\":\"{client}\"}}");
                // An empty settings file in the product's metadata folder is enough for the entry
                // to be listed.
                File.WriteAllText(Path.Combine(riot, "Metadata", "valorant.live", "valorant.live.product_settings.yaml"), "");

                var games = GameScanner.ScanAll<GameItem>();

                // Only two of the three manifests give entries, expected in name order.
                Assert.Equal(new[] { ("Alan Wake 2", alanWake), ("Fortnite", fortnite) },
                    games.Where(g => g.Source == "Epic Games").Select(g => (g.Name, g.ExePath!)));
                var valorant = Assert.Single(games, g => g.Source == "Riot Games");
                Assert.Equal(("VALORANT", "riot:valorant", client), (valorant.Name, valorant.Uri, valorant.ExePath));
            }
            finally
            {
                foreach (var dir in made) Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void ScanAll_AddsManualGamesOnceSortedAndCleaned()
        {
            var exe = MakeFile("Zeta/zeta.exe");
            var picked = MakeFile("Alpha/AlphaGame.exe", 600_000);
            var manual = new List<GameItem>
            {
                new GameItem { Name = "Zeta™", ExePath = exe },
                new GameItem { Name = "Zeta™", ExePath = exe },
                new GameItem { Name = "Alpha® Game", Folder = Path.Combine(_tmp, "Alpha"), Source = "Özel" },
                new GameItem { Name = "Kayıp", ExePath = Path.Combine(_tmp, "yok.exe") },
            };

            // Keeping only paths under _tmp shuts out games really installed on the test machine.
            var games = GameScanner.ScanAll(manual).Where(g => g.ExePath!.StartsWith(_tmp));

            // Expected: the duplicate collapsed, the ™ and ® signs stripped, the folder-only entry
            // resolved to its executable with its Source kept, a missing Source set to "Manuel",
            // the entry with a missing file dropped, and the result sorted by name.
            Assert.Equal(new[] { ("Alpha Game", picked, "Özel"), ("Zeta", exe, "Manuel") },
                games.Select(g => (g.Name, g.ExePath!, g.Source)));
        }

        [Fact]
        public void PickBestExe_PrefersGameNamedExeAndSkipsSmallOrIgnored()
        {
            MakeFile("Game/Big.exe", 2_000_000);
            MakeFile("Game/HollowCrash.exe", 3_000_000);
            MakeFile("Game/unins000.exe", 3_000_000);
            var hollow = MakeFile("Game/bin/Hollow.exe", 600_000);
            MakeFile("Small/HollowKnight.exe", 100_000);

            // The name hint beats larger files and reaches into subfolders.
            Assert.Equal(hollow, GameScanner.PickBestExe(Path.Combine(_tmp, "Game"), "Hollow Knight"));
            // With no hint Big.exe is expected although HollowCrash.exe and unins000.exe are
            // larger, so both must be excluded.
            Assert.EndsWith("Big.exe", GameScanner.PickBestExe(Path.Combine(_tmp, "Game")));
            // A 100,000-byte file is rejected even when its name matches; a missing folder gives
            // null rather than an exception.
            Assert.Null(GameScanner.PickBestExe(Path.Combine(_tmp, "Small"), "Hollow Knight"));
            Assert.Null(GameScanner.PickBestExe(Path.Combine(_tmp, "Yok"), "Hollow"));
        }

        [Fact]
        public void Launch_StartsExeInItsFolderAndRiotThroughItsClient()
        {
            var exe = MakeStandIn("Plain/game.exe");
            var client = MakeStandIn("Riot/RiotClientServices.exe");

            GameScanner.Launch(new GameItem { ExePath = exe });
            GameScanner.Launch(new GameItem { ExePath = client, Uri = "riot:valorant" });

            // The empty first line shows no arguments were passed; the second shows the working
            // directory was the executable's folder.
            Assert.Equal(new[] { "", Path.Combine(_tmp, "Plain") }, ReadOut(exe));
            // The URI becomes product and patchline arguments passed to the client, run in its own
            // folder.
            Assert.Equal(new[] { "--launch-product=valorant --launch-patchline=live", Path.Combine(_tmp, "Riot") }, ReadOut(client));
            // An empty path must not throw.
            Assert.Null(Record.Exception(() => GameScanner.Launch(new GameItem { ExePath = "" })));
        }

        [Fact]
        public void Launch_SteamGameGoesThroughSteamUri()
        {
            var path = Environment.GetEnvironmentVariable("PATH");
            var explorer = MakeStandIn("bin/explorer.exe");
            var exe = MakeStandIn("Lib/steamapps/common/Euro Truck/bin/eurotrucks2.exe");
            // The appid and installdir, matching the executable's folder under steamapps/common,
            // let Launch map the file to app 227300.
            File.WriteAllText(Path.Combine(_tmp, "Lib/steamapps/appmanifest_227300.acf"),
                "\"AppState\"\n{\n\t\"appid\"\t\t\"227300\"\n\t\"installdir\"\t\t\"Euro Truck\"\n}\n");
            // Putting _tmp/bin first on PATH (":" is the Unix separator) makes the script named
            // explorer.exe the program that is run.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(_tmp, "bin") + ":" + path);
            try
            {
                GameScanner.Launch(new GameItem { ExePath = exe });
                Assert.Equal("steam://rungameid/227300", ReadOut(explorer)[0]);
                // The game executable itself must not be started.
                Assert.False(File.Exists(exe + ".out"));
            }
            finally
            {
                // Environment variables are process-wide, so PATH is restored even when an
                // assertion fails.
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }
    }
}
