/*
 * Plain data types for the UI and settings: an app list row with a selection flag that notifies
 * bindings, a game entry, persisted user options with manual games, and saved session values.
 */
using System;
using System.Collections.Generic;

namespace WelroTor.Core
{
    /// <summary>
    /// Only IsSelected raises PropertyChanged; changes to the other properties do not update bound
    /// views.
    /// </summary>
    public class AppItem : System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        public string Name { get; set; } = "";
        public string ExePath { get; set; } = "";
        public int Count { get; set; }
        public double RamMb { get; set; }
        public string Kind { get; set; } = "Diğer";
        public string KindColor { get; set; } = "#8B91A5";
        
        private bool _isSelected;
        public bool IsSelected
        { 
            get => _isSelected;
            set
            {
                // The event fires on every set, even when the value is unchanged.
                _isSelected = value;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }
    }

    public class GameItem
    {
        public string Name { get; set; } = "";
        /// <summary>
        /// GameScanner puts "riot:&lt;productId&gt;" here for Riot games, and Launch routes such
        /// entries through the Riot client.
        /// </summary>
        public string? Uri { get; set; }
        public string? ExePath { get; set; }
        public string Source { get; set; } = "";
        /// <summary>
        /// ScanAll reads Folder by reflection for manual games and picks an exe in it when ExePath
        /// is empty.
        /// </summary>
        public string Folder { get; set; } = "";
    }

    /// <summary>Kalıcı kullanıcı config'i.</summary>
    public class UserConfig
    {
        public List<string> Never { get; set; } = new List<string>();
        public string LastGame { get; set; } = "";
        /// <summary>
        /// Passed to GameScanner.ScanAll as manual entries; each needs an existing exe, or a folder
        /// holding one, to appear.
        /// </summary>
        public List<GameItem> ManualGames { get; set; } = new();
        public bool Power { get; set; } = true;
        public bool Temp { get; set; } = true;
        public bool Dns { get; set; } = true;
        public bool AutoRestore { get; set; } = true;
        public bool Reopen { get; set; } = true;
        public bool Preselect { get; set; } = true;
        public bool RamPurge { get; set; } = true;
        public bool TimerRes { get; set; } = true;
        public bool NetGpuBoost { get; set; } = true;
    }

    public class SessionState
    {
        public string? PrevPlan { get; set; }
        public bool ReopenEnabled { get; set; }
        public List<string> ReopenPaths { get; set; } = new List<string>();
    }
}
