/*
 * Holds the device-selection enums (automatic or pinned mode, selection outcomes, browser
 * microphone outcomes) and the store that loads and saves a DevicePreference.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Quasavex.Broadcaster.Core.Devices
{
    public enum DeviceSelectionMode
    {
        AutoFollow,
        ManualPinned
    }

    public enum DeviceSelectionOutcome
    {
        SelectedUniqueAutomaticCandidate,
        SelectedPinnedDevice,
        KeptCurrentNoCandidate,
        KeptCurrentAmbiguous,
        PinnedDeviceUnavailable,
        NoSafeSelection
    }

    public enum BrowserMicrophoneSelectionOutcome
    {
        ExactUniqueMatch,
        ExplicitSelection,
        ManualSelectionRequired
    }

    /// <summary>
    /// LoadAsync returns a non-nullable DevicePreference, unlike the profile store, whose load may
    /// return null.
    /// </summary>
    public interface IDevicePreferenceStore
    {
        Task<DevicePreference> LoadAsync(CancellationToken cancellationToken);
        Task SaveAsync(DevicePreference preference, CancellationToken cancellationToken);
    }
}
