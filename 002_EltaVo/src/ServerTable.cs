using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace EltaVo
{
    /// <summary>
    /// One row of the server list (GameManager.Servers). Every set raises PropertyChanged, even to the same value:
    /// the dashboard assigns PID to itself to refresh the row.
    /// </summary>
    public class ServerTable : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private string _id, _pid, _status, _name, _game, _ip, _port, _queryPort, _icon, _defaultmap, _maxplayers, _appId, _players;

        public string ID { get => _id; set => Set(ref _id, value); }
        public string PID { get => _pid; set => Set(ref _pid, value); }
        /// <summary>A <see cref="ServerStatus"/> name.</summary>
        public string Status { get => _status; set => Set(ref _status, value); }
        public string Name { get => _name; set => Set(ref _name, value); }
        public string Game { get => _game; set => Set(ref _game, value); }
        public string IP { get => _ip; set => Set(ref _ip, value); }
        public string Port { get => _port; set => Set(ref _port, value); }
        public string QueryPort { get => _queryPort; set => Set(ref _queryPort, value); }
        /// <summary>The game image URL or pack URI.</summary>
        public string Icon { get => _icon; set => Set(ref _icon, value); }
        public string Defaultmap { get => _defaultmap; set => Set(ref _defaultmap, value); }
        public string Maxplayers { get => _maxplayers; set { Set(ref _maxplayers, value); OnPropertyChanged(nameof(DisplayPlayers)); } }
        public string AppId { get => _appId; set => Set(ref _appId, value); }
        /// <summary>"current/max" from the last query; empty when not queried.</summary>
        public string Players { get => _players; set { Set(ref _players, value); OnPropertyChanged(nameof(DisplayPlayers)); } }

        /// <summary>The players text, or "0/max" before the first query.</summary>
        public string DisplayPlayers => !string.IsNullOrWhiteSpace(Players) ? Players : string.IsNullOrWhiteSpace(Maxplayers) ? "0" : $"0/{Maxplayers}";

        private void Set(ref string field, string value, [CallerMemberName] string propertyName = null)
        {
            field = value;
            OnPropertyChanged(propertyName);
        }

        private void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
