/*
 * A bindable game profile whose setters all go through SetField, which raises PropertyChanged only
 * when the value really changes. StatusColor has no setter and is computed from IsOnline, so the
 * IsOnline setter raises its change too. LastHeartbeat and StatusColor are JsonIgnore, so they
 * live only at runtime and are never written to the saved profile JSON.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace VltkControlCenter.Models
{
    public sealed class GameProfile : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// "N" format gives 32 hex characters with no dashes; ProfileStore uses this value as the
        /// profile's data folder name, so changing it points the profile at a different folder.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N"); // Unified 32-char hex
        
        private string _name = "Yeni Profil";
        public string Name { get => _name; set => SetField(ref _name, value); }
        
        private bool _isSelected = true;
        public bool IsSelected { get => _isSelected; set => SetField(ref _isSelected, value); }
        
        private bool _isOnline;
        /// <summary>
        /// StatusColor is notified only when SetField reports a real change, so setting the same
        /// value raises neither event.
        /// </summary>
        public bool IsOnline { get => _isOnline; set { if (SetField(ref _isOnline, value)) OnPropertyChanged(nameof(StatusColor)); } }
        
        private string _status = "OFFLINE";
        public string Status { get => _status; set => SetField(ref _status, value); }

        /// <summary>
        /// Hedef sunucu kimliği.
        /// </summary>
        private int _serverId;
        public int ServerId { get => _serverId; set => SetField(ref _serverId, value); }

        /// <summary>
        /// Son heartbeat zamanı yalnızca çalışma zamanında tutulur; JSON'a serialize EDİLMEZ.
        /// </summary>
        private DateTime _lastHeartbeat = default;
        
        [JsonIgnore]
        public DateTime LastHeartbeat { get => _lastHeartbeat; set => SetField(ref _lastHeartbeat, value); }
        
        [JsonIgnore]
        public string StatusColor => IsOnline ? "#2EA043" : "#D93A46"; // Online veya Offline

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Uses the type's default equality comparer; CallerMemberName supplies the calling
        /// property's name. Returns true only when the stored value changed.
        /// </summary>
        private bool SetField<T>(ref T field, T value, [CallerMemberName] string? name = null) {
            if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value; OnPropertyChanged(name); return true;
        }
        private void OnPropertyChanged([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
    }
}
