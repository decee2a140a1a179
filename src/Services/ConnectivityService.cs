/*
 * Reads the initial availability from NetworkInterface when constructed, then follows
 * NetworkChange availability events through the private setter.
 */
using System.Net.NetworkInformation;

namespace RalbeTec.Services;

/// <summary>
/// Tracks whether the device has network connectivity.
/// Raises <see cref="ConnectivityChanged"/> on transitions.
/// </summary>
public sealed class ConnectivityService : IDisposable
{
    private bool _isOnline;

    public ConnectivityService()
    {
        _isOnline = NetworkInterface.GetIsNetworkAvailable();
        NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
    }

    public event EventHandler<bool>? ConnectivityChanged;

    public bool IsOnline
    {
        get => _isOnline;
        private set
        {
            // Repeated events with the same availability are dropped, so subscribers see only real
            // transitions.
            if (_isOnline == value) return;
            _isOnline = value;
            ConnectivityChanged?.Invoke(this, value);
        }
    }

    private void OnNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e)
    {
        IsOnline = e.IsAvailable;
    }

    public void Dispose()
    {
        // Unhooking the static event matters, since the static handler list would otherwise keep
        // this instance referenced.
        NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
    }
}
