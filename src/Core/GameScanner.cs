using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.Diagnostics;

namespace WelroTor.Core
{
    /// <summary>Sistemde kurulu oyunları platform kayıtları ve manifestleri üzerinden tarar.</summary>
    public static class GameScanner
    {
        /// <summary>
        /// Tüm platformlardan kurulu oyunları toplar (Steam, Epic, GOG, Ubisoft, EA, Battle.net, XBox, Riot + manuel).
        /// </summary>
        public static List<GameItem> ScanAll<TManual>(IEnumerable<TManual>? manualGames = null)
        {
            // results and seen exist only for one ScanAll call, so every call starts a fresh scan
            // with nothing cached between calls.
            var results = new List<GameItem>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Every scanner and the manual-entry loop report through this closure, so its checks
            // apply to all sources: blank name or path, or a path that is not an existing file, is
            // silently dropped.
            void add(string name, string exePath, string source)
            {
                if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(exePath)) return;
                if (!File.Exists(exePath)) return;
                var fullPath = Path.GetFullPath(exePath);
                // The key joins the trimmed raw name with the full path and compares
                // case-insensitively, so the same exe under a differently cased name is one entry.
                // Cleaning of ® and ™ happens after this check, so those marks still count toward
                // uniqueness.
                var key = name.Trim() + "|" + fullPath;
                if (!seen.Add(key)) return;
                // Riot scanners encode the product id in source as "Riot Games|valorant"; the
                // 11-character prefix is removed, giving Uri "riot:valorant" and Source "Riot
                // Games". Every other source keeps a null Uri.
                results.Add(new GameItem
                {
                    Name = CleanGameName(name),
                    Uri = source.StartsWith("Riot Games|") ? "riot:" + source.Substring(11) : null,
                    ExePath = fullPath,
                    Source = source.StartsWith("Riot Games|") ? "Riot Games" : source
                });
            }

            // Order matters: because add keeps the first entry for a given name and path, an
            // earlier scanner wins when two platforms report the same game at the same exe.
            ScanSteam(add);
            ScanEpic(add);
            ScanGog(add);
            ScanUbisoft(add);
            ScanEaGames(add);
            ScanBattleNet(add);
            ScanXboxGames(add);
            ScanRiotGames(add);

            if (manualGames != null)
            {
                foreach (var m in manualGames)
                {
                    if (m == null) continue;
                    // Manual entries are generic, so their members are read by reflection: Name,
                    // ExePath or else Exe, Folder and Source, each as string; a property that is
                    // missing or not a string becomes null.
                    var t = m.GetType();
                    var name = t.GetProperty("Name")?.GetValue(m) as string;
                    var exe = (t.GetProperty("ExePath") ?? t.GetProperty("Exe"))?.GetValue(m) as string;
                    var folder = t.GetProperty("Folder")?.GetValue(m) as string;
                    var source = t.GetProperty("Source")?.GetValue(m) as string;
                    // An entry with only a folder gets its exe from PickBestExe, using the name
                    // or, if that is null, the folder's last segment as the match hint. The name
                    // falls back to the exe file name without extension, and the source defaults
                    // to "Manuel".
                    if (string.IsNullOrEmpty(exe) && !string.IsNullOrEmpty(folder))
                        exe = PickBestExe(folder, name ?? Path.GetFileName(folder));
                    if (!string.IsNullOrEmpty(exe))
                        add(name ?? Path.GetFileNameWithoutExtension(exe), exe, string.IsNullOrWhiteSpace(source) ? "Manuel" : source);
                }
            }

            // Sorting is by cleaned name, ignoring case, so the scan order above affects only
            // which duplicate is kept, not the output order.
            return results.OrderBy(g => g.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Returns the most likely game executable under dir, or null when dir is empty, missing,
        /// holds no qualifying exe, or enumeration throws.
        /// </summary>
        public static string? PickBestExe(string dir, string gameName = "")
        {
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return null;

            // Searches at most three levels below dir and skips folders it cannot read, rather
            // than failing on them.
            try
            {
                // EnumerationOptions ile erişim izni yoksa veya dosya yoksa patlamaz.
                var files = Directory.EnumerateFiles(dir, "*.exe", new EnumerationOptions 
                { 
                    RecurseSubdirectories = true, 
                    MaxRecursionDepth = 3,
                    IgnoreInaccessible = true 
                });

                // Drops exes whose lowercase name contains any IgnoreExeKeywords entry, then any
                // of 500,000 bytes or less, and takes the highest score. Score is file size plus
                // 1,000,000,000 when the name matches the game.
                return files
                    .Where(f => !IgnoreExeKeywords.Any(k => Path.GetFileNameWithoutExtension(f).ToLowerInvariant().Contains(k)))
                    .Select(f => new FileInfo(f))
                    .Where(fi => fi.Length > 500_000) // Boyutu 500KB'dan küçük olanları (uygulama kısayolları vb) dışarıda bırak
                    .OrderByDescending(fi =>
                    {
                        var nameWithoutExt = Path.GetFileNameWithoutExtension(fi.Name);
                        // A match needs a gameName word longer than 3 characters inside the exe
                        // name, ignoring case. Example: "Euro Truck Simulator 2" and a 30 MB
                        // eurotrucks2.exe: "Euro" matches, score 1,030,000,000, which beats a 200
                        // MB tools.exe at 200,000,000. With no word matching, the largest file
                        // wins.
                        return (!string.IsNullOrWhiteSpace(gameName)
                                && gameName.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                                        .Any(word => word.Length > 3 && nameWithoutExt.Contains(word, StringComparison.OrdinalIgnoreCase)) 
                                ? 1_000_000_000L 
                                : 0L) + fi.Length;
                    })
                    .FirstOrDefault()?.FullName;
            }
            catch
            {
                // Any error while enumerating or reading file sizes ends the whole pick with null
                // instead of a partial result.
                return null;
            }
        }


        // ── Launch ────────────────────────────────────────────────────────────
        public static void Launch(GameItem game)
        {
            // Does nothing for a null game or one without an exe path. There is no try/catch here,
            // so exceptions from Process.Start reach the caller.
            if (game == null || string.IsNullOrWhiteSpace(game.ExePath)) return;

            // Riot Games özel başlatma (uri + arguments)
            if (!string.IsNullOrWhiteSpace(game.Uri) && game.Uri.StartsWith("riot:", StringComparison.OrdinalIgnoreCase))
            {
                // Uri "riot:valorant" yields productId "valorant"; ExePath is the Riot client exe
                // that ScanRiotGames stored, and the product and live patchline go in as
                // arguments.
                var productId = game.Uri.Substring("riot:".Length);
                var psi = new ProcessStartInfo
                {
                    FileName = game.ExePath, // RiotClientServices.exe
                    Arguments = $"--launch-product={productId} --launch-patchline=live",
                    WorkingDirectory = Path.GetDirectoryName(game.ExePath) ?? "",
                    UseShellExecute = true
                };
                Process.Start(psi);
                return;
            }

            // Steam protokolü?
            var steam = TryGetSteamUri(game.ExePath);
            // Games found inside a Steam library start through Steam by their app id, handed to
            // explorer.exe to open the URI, rather than running the exe directly.
            if (!string.IsNullOrEmpty(steam))
            {
                Process.Start(new ProcessStartInfo("explorer.exe", steam) { UseShellExecute = true });
                return;
            }
            // Fallback: run the exe with its own folder as working directory, or "" when the path
            // has no directory part.
            var wd = Path.GetDirectoryName(game.ExePath);
            Process.Start(new ProcessStartInfo(game.ExePath) { WorkingDirectory = string.IsNullOrEmpty(wd) ? "" : wd, UseShellExecute = true });
        }

        /// EXE yolu Steam kütüphanesi altındaysa steam:// URI üret
        private static string? TryGetSteamUri(string exePath)
        {
            // Returns null for paths outside steamapps\common, when no manifest matches, or on any
            // I/O or path error.
            try
            {
                var full = Path.GetFullPath(exePath);
                var sep = Path.DirectorySeparatorChar;
                var marker = $"{sep}steamapps{sep}common{sep}";
                // Example: C:\Games\Steam\steamapps\common\Euro Truck Simulator
                // 2\bin\win_x64\eurotrucks2.exe gives libRoot C:\Games\Steam\steamapps and
                // installDir "Euro Truck Simulator 2".
                var idx = full.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
                if (idx < 0) return null;

                var libRoot = full.Substring(0, idx + "\\steamapps".Length); // C:\...\steamapps
                var rest = full.Substring(idx + marker.Length);              // Euro Truck Simulator 2\bin\win_x64\eurotrucks2.exe
                var nextSep = rest.IndexOf(Path.DirectorySeparatorChar);
                // For an exe directly in common, with no further separator, rest itself is taken
                // as installDir.
                var installDir = nextSep > 0 ? rest.Substring(0, nextSep) : rest;

                // appmanifest_*.acf dosyalarından eşleşen appid'yi bul
                foreach (var acf in Directory.EnumerateFiles(libRoot, "appmanifest_*.acf"))
                {
                    var text = File.ReadAllText(acf);
                    var m = Regex.Match(text, "\"installdir\"\\s+\"([^\"]+)\"", RegexOptions.IgnoreCase);
                    var gdir = m.Groups[1].Value;
                    if (!string.Equals(gdir, installDir, StringComparison.OrdinalIgnoreCase)) continue;
                    var aid = Regex.Match(text, "\"appid\"\\s+\"(\\d+)\"", RegexOptions.IgnoreCase).Groups[1].Value;
                    if (!string.IsNullOrEmpty(aid)) return "steam://rungameid/" + aid;
                }
            }
            catch { }
            return null;
        }

        // ── Steam ────────────────────────────────────────────────────────────
        private static void ScanSteam(Action<string, string, string> add)
        {
            try
            {
                // Per-user SteamPath is tried first, then the machine-wide 32-bit InstallPath, as
                // a string; a missing or non-existent folder ends the Steam scan.
                var reg = Registry.GetValue("HKEY_CURRENT_USER\\Software\\Valve\\Steam", "SteamPath", null) as string
                       ?? Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\WOW6432Node\\Valve\\Steam", "InstallPath", null) as string;
                if (string.IsNullOrEmpty(reg) || !Directory.Exists(reg)) return;

                // The main install is always a library. Extra libraries come from every "path"
                // entry in libraryfolders.vdf, whose doubled backslashes are reduced to single
                // ones so the path is usable.
                var libraries = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { reg };
                var vdf = Path.Combine(reg, "steamapps", "libraryfolders.vdf");
                if (File.Exists(vdf))
                {
                    foreach (Match m in Regex.Matches(File.ReadAllText(vdf), @"""path""\s+""([^""]+)"""))
                        libraries.Add(m.Groups[1].Value.Replace(@"\\", @"\"));
                }

                foreach (var lib in libraries)
                {
                    var apps = Path.Combine(lib, "steamapps");
                    if (!Directory.Exists(apps)) continue;
                    foreach (var acf in Directory.EnumerateFiles(apps, "appmanifest_*.acf"))
                    {
                        // Each manifest has its own try, so one unreadable or malformed file skips
                        // only that app.
                        try
                        {
                            var content = File.ReadAllText(acf);
                            var appId = Regex.Match(content, @"""appid""\s+""(\d+)""").Groups[1].Value;
                            // Per the comment, app id 228980 is Steamworks Common Redist, so it is
                            // skipped.
                            if (appId == "228980") continue; // Steamworks Common Redist atlanır
                            var name = Regex.Match(content, @"""name""\s+""([^""]+)""").Groups[1].Value;
                            var installDir = Regex.Match(content, @"""installdir""\s+""([^""]+)""").Groups[1].Value;
                            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(installDir)) continue;
                            var dir = Path.Combine(apps, "common", installDir);
                            // The game folder is steamapps\common\<installdir>; the manifest's
                            // name drives the PickBestExe match bonus and becomes the entry name.
                            var exe = PickBestExe(dir, name);
                            if (!string.IsNullOrEmpty(exe)) add(name, exe, "Steam");
                        }
                        catch { }
                    }
                }
            }
            catch { }
        }

        // ── Epic Games Launcher ──────────────────────────────────────────────
        private static void ScanEpic(Action<string, string, string> add)
        {
            try
            {
                // Epic keeps one JSON .item manifest per installed game under
                // ProgramData\Epic\EpicGamesLauncher\Data\Manifests.
                var manifestsDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "Epic", "EpicGamesLauncher", "Data", "Manifests");
                if (!Directory.Exists(manifestsDir)) return;

                foreach (var item in Directory.EnumerateFiles(manifestsDir, "*.item"))
                {
                    try
                    {
                        using var doc = JsonDocument.Parse(File.ReadAllText(item));
                        var root = doc.RootElement;
                        var name = root.TryGetProperty("DisplayName", out var dn) ? dn.GetString() ?? "" : "";
                        var loc = root.TryGetProperty("InstallLocation", out var il) ? il.GetString() ?? "" : "";
                        var launch = root.TryGetProperty("LaunchExecutable", out var le) ? le.GetString() ?? "" : "";
                        // InstallLocation combined with LaunchExecutable is preferred when that
                        // file exists. Otherwise PickBestExe searches InstallLocation, and an
                        // empty location makes it return null.
                        if (!string.IsNullOrEmpty(loc) && !string.IsNullOrEmpty(launch))
                        {
                            var candidate = Path.Combine(loc, launch);
                            if (File.Exists(candidate)) { add(name, candidate, "Epic Games"); continue; }
                        }
                        var guess = PickBestExe(loc, name);
                        if (!string.IsNullOrEmpty(guess)) add(name, guess, "Epic Games");
                    }
                    catch { }
                }
            }
            catch { }
        }

        // ── GOG Galaxy ───────────────────────────────────────────────────────
        private static void ScanGog(Action<string, string, string> add)
        {
            try
            {
                // GOG's 32-bit registry branch holds one subkey per game with gameName and exe
                // values. They are used as-is, and add discards exe paths that do not exist.
                using var root = Registry.LocalMachine.OpenSubKey("SOFTWARE\\WOW6432Node\\GOG.com\\Games");
                if (root == null) return;
                foreach (var key in root.GetSubKeyNames())
                {
                    using var sub = root.OpenSubKey(key);
                    var name = sub?.GetValue("gameName") as string;
                    var exe = sub?.GetValue("exe") as string;
                    if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(exe)) add(name, exe, "GOG");
                }
            }
            catch { }
        }

        // ── Ubisoft Connect ──────────────────────────────────────────────────
        private static void ScanUbisoft(Action<string, string, string> add)
        {
            try
            {
                // Each Ubisoft subkey is an install id; only its InstallDir is used, and entries
                // without an existing folder are skipped.
                using var root = Registry.LocalMachine.OpenSubKey("SOFTWARE\\WOW6432Node\\Ubisoft\\Launcher\\Installs");
                if (root == null) return;
                foreach (var id in root.GetSubKeyNames())
                {
                    using var sub = root.OpenSubKey(id);
                    var dir = sub?.GetValue("InstallDir") as string;
                    if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) continue;
                    // The name is the last folder segment after trailing separators are removed,
                    // e.g. "D:\Ubisoft\Far Cry 5\" gives "Far Cry 5".
                    var name = Path.GetFileName(dir.TrimEnd('\\', '/'));
                    var exe = PickBestExe(dir, name);
                    if (!string.IsNullOrEmpty(exe)) add(name, exe, "Ubisoft");
                }
            }
            catch { }
        }

        // ── EA App (Origin) ──────────────────────────────────────────────────
        private static void ScanEaGames(Action<string, string, string> add)
        {
            try
            {
                // Four parent keys are checked, 32-bit and native for both brand names. A game
                // listed under several resolves to the same exe and is merged by add.
                foreach (var parent in new[] { @"SOFTWARE\WOW6432Node\EA Games", @"SOFTWARE\EA Games", @"SOFTWARE\WOW6432Node\Electronic Arts", @"SOFTWARE\Electronic Arts" })
                {
                    using var root = Registry.LocalMachine.OpenSubKey(parent);
                    if (root == null) continue;
                    foreach (var gameKey in root.GetSubKeyNames())
                    {
                        // Launcher / bileşen uygulamalarını atla
                        if (gameKey.Contains("EA Desktop", StringComparison.OrdinalIgnoreCase) ||
                            gameKey.Contains("Origin", StringComparison.OrdinalIgnoreCase)) continue;

                        using var sub = root.OpenSubKey(gameKey);
                        // Both "Install Dir" and "InstallDir" value names are accepted, and the
                        // subkey name serves as both the exe match hint and the game name.
                        var dir = (sub?.GetValue("Install Dir") ?? sub?.GetValue("InstallDir")) as string;
                        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) continue;
                        var exe = PickBestExe(dir, gameKey);
                        if (!string.IsNullOrEmpty(exe)) add(gameKey, exe, "EA App");
                    }
                }
            }
            catch { }
        }

        // ── Battle.net ───────────────────────────────────────────────────────
        private static void ScanBattleNet(Action<string, string, string> add)
        {
            try
            {
                // Battle.net games are found through the 32-bit Uninstall list, keeping entries
                // whose Publisher contains "Blizzard" and that have a display name and an existing
                // InstallLocation.
                using var uninstall = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall");
                if (uninstall == null) return;
                foreach (var key in uninstall.GetSubKeyNames())
                {
                    using var sub = uninstall.OpenSubKey(key);
                    var pub = sub?.GetValue("Publisher") as string;
                    if (string.IsNullOrEmpty(pub) || !pub.Contains("Blizzard", StringComparison.OrdinalIgnoreCase)) continue;
                    var displayName = sub?.GetValue("DisplayName") as string;
                    var installLoc = sub?.GetValue("InstallLocation") as string;
                    if (string.IsNullOrEmpty(displayName) || string.IsNullOrEmpty(installLoc) || !Directory.Exists(installLoc)) continue;

                    // Battle.net Launcher'ın kendisi ayıklansın
                    if (displayName.Contains("Battle.net", StringComparison.OrdinalIgnoreCase)) continue;

                    var exe = PickBestExe(installLoc, displayName);
                    if (!string.IsNullOrEmpty(exe)) add(displayName, exe, "Battle.net");
                }
            }
            catch { }
        }

        // ── Xbox Game Pass (Associated Folders) ──────────────────────────────
        private static void ScanXboxGames(Action<string, string, string> add)
        {
            try
            {
                // Only ready fixed drives are checked, and each must have a top-level XboxGames
                // folder; every subfolder counts as one game, named after the folder.
                foreach (var drive in DriveInfo.GetDrives().Where(d => d.IsReady && d.DriveType == DriveType.Fixed))
                {
                    var xboxDir = Path.Combine(drive.RootDirectory.FullName, "XboxGames");
                    if (!Directory.Exists(xboxDir)) continue;
                    foreach (var gameDir in Directory.EnumerateDirectories(xboxDir))
                    {
                        var name = Path.GetFileName(gameDir);
                        var subContent = Path.Combine(gameDir, "Content");
                        // The Content subfolder is searched when present, otherwise the game
                        // folder itself, still limited to PickBestExe's depth of three.
                        var scanTarget = Directory.Exists(subContent) ? subContent : gameDir;
                        var exe = PickBestExe(scanTarget, name);
                        if (!string.IsNullOrEmpty(exe)) add(name, exe, "Xbox");
                    }
                }
            }
            catch { }
        }
        /// <summary>
        /// Removes ® and ™ from display names; add applies it after the duplicate check.
        /// </summary>
        private static string CleanGameName(string raw)
            => raw.Replace("®", "").Replace("™", "").Trim();

        /// <summary>
        /// Matched as substrings of the lowercased exe name, so e.g. "GameLauncher.exe" or
        /// "CrashSender.exe" is never picked, even as the only candidate.
        /// </summary>
        private static readonly string[] IgnoreExeKeywords = new string[]
        {
            "unins", "crash", "report", "redist", "vcredist", "dxsetup", "setup", "install",
            "updater", "launcher", "anticheat", "easyanticheat", "battleye", "vanguard", "overlay",
            "helper", "handler", "cef", "browser", "webhelper", "unitycrash"
        };

        // ── Riot Games (Valorant, LoL, LoR) ──────────────────────────────────
        private static void ScanRiotGames(Action<string, string, string> add)
        {
            try
            {
                var programDataDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "Riot Games");
                var installJson = Path.Combine(programDataDir, "RiotClientInstalls.json");
                if (!File.Exists(installJson)) return;

                // RiotClientInstalls.json gives the client path: rc_default, falling back to
                // rc_live when the first is absent or empty. Without an existing client exe no
                // Riot game is listed.
                string? riotClientExe = null;
                using (var doc = JsonDocument.Parse(File.ReadAllText(installJson)))
                {
                    if (doc.RootElement.TryGetProperty("rc_default", out var rcDef))
                        riotClientExe = rcDef.GetString();
                    if (string.IsNullOrEmpty(riotClientExe) &&
                        doc.RootElement.TryGetProperty("rc_live", out var rcLive))
                        riotClientExe = rcLive.GetString();
                }
                if (string.IsNullOrEmpty(riotClientExe) || !File.Exists(riotClientExe)) return;

                var metaDir = Path.Combine(programDataDir, "Metadata");
                // Bilinen ProductId -> (Klasör, KısaAd) eşleme tablosu
                var products = new (string ProductId, string DisplayName)[]
                {
                    ("valorant", "VALORANT"),
                    ("league_of_legends", "League of Legends"),
                    ("bacon", "Legends of Runeterra"),
                };

                // All Riot products share the client exe, so their entries differ only by name in
                // add's duplicate key, and the product id travels in the source string.
                foreach (var (productId, displayName) in products)
                {
                    var liveDir = Path.Combine(metaDir, $"{productId}.live");
                    // A product counts as installed only when
                    // Metadata\<id>.live\<id>.live.product_settings.yaml exists, e.g.
                    // Metadata\valorant.live\valorant.live.product_settings.yaml.
                    if (!File.Exists(Path.Combine(liveDir, $"{productId}.live.product_settings.yaml"))) continue;
                    add(displayName, riotClientExe, "Riot Games|" + productId);
                }
            }
            catch { }
        }
    }
}
