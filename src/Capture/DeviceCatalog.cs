/*
 * Fills two observable lists, one with enabled cameras from Windows device enumeration and one
 * with audio capture devices from the recorder library, and resolves a saved id to one of their
 * entries.
 */
using System.Collections.ObjectModel;
using Windows.Devices.Enumeration;
using ScreenRecorderLib;

namespace Recap.Capture;

public sealed class DeviceCatalog
{
    public ObservableCollection<DeviceInfo> Cameras { get; } = [];
    public ObservableCollection<DeviceInfo> Microphones { get; } = [];

    public async Task RefreshAsync()
    {
        var cams = await DeviceInformation.FindAllAsync(DeviceClass.VideoCapture);
        Cameras.Clear();
        foreach (var c in cams.Where(c => c.IsEnabled))
            Cameras.Add(new DeviceInfo(c.Id, c.Name));

        Microphones.Clear();
        // A microphone's Id is its DeviceName rather than an enumeration id.
        foreach (var m in Recorder.GetSystemAudioCaptureDevices())
            Microphones.Add(new DeviceInfo(m.DeviceName, m.FriendlyName));
    }

    /// <summary>
    /// An unknown or null id falls back to the first entry; null comes back only when the list is
    /// empty.
    /// </summary>
    public DeviceInfo? Camera(string? id) =>
        Cameras.FirstOrDefault(c => c.Id == id) ?? Cameras.FirstOrDefault();

    public DeviceInfo? Microphone(string? id) =>
        Microphones.FirstOrDefault(m => m.Id == id) ?? Microphones.FirstOrDefault();
}
