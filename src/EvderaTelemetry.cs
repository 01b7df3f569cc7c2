/*
 * Wraps an Application Insights TelemetryClient. Every event it sends carries a per-instance
 * session id, the app version, a machine-and-user id and the OS version. Each Track method turns
 * one moment in the app into a named event or exception with string properties: a page shown, a
 * search finished, a connection failure, a connection success or an update finished. No metrics
 * are passed.
 */
using InTheHand.Net.Sockets;
using Microsoft.ApplicationInsights;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace ValdaRo
{
    public class EvderaTelemetry
    {
        public TelemetryClient Client;

        public EvderaTelemetry(Version appVersion)
        {
            Client = new TelemetryClient();
            Client.InstrumentationKey = "YOUR_INSTRUMENTATION_KEY";
            // A new GUID per instance, so each EvderaTelemetry object starts its own session.
            Client.Context.Session.Id = Guid.NewGuid().ToString();
            Client.Context.Component.Version = appVersion.ToString();
            Client.Context.User.Id = Environment.MachineName + "_" + Environment.UserName;
            Client.Context.Device.OperatingSystem = Environment.OSVersion.ToString();
        }

        internal void TrackShowPage(string pageName)
        {
            // The event name is built from the page name; for example, "Home" becomes
            // "ShowPage_Home".
            Client.TrackEvent("ShowPage_" + pageName, null, null);
        }

        internal void TrackSpeakerSearchComplete(List<BluetoothDeviceInfo> speakers)
        {
            Client.TrackEvent("SpeakerSearchComplete", new Dictionary<string, string> {
                { "NumSpeakersFound", speakers.Count.ToString() },
                { "SpeakerNames", string.Join(",", speakers.Select(s => s.DeviceName))},
            }, null);
        }

        internal void TrackSpeakerConnectionError(Exception e, BluetoothDeviceInfo speaker)
        {
            Client.TrackException(e, new Dictionary<string, string> {
                { "SpeakerName", speaker.DeviceName }
            }, null);
        }

        internal void TrackSpeakerConnected(SpeakerSoftwareInfo connectedSpeakerInfo)
        {
            Client.TrackEvent("SpeakerConnected", new Dictionary<string, string> {
                { "BootloaderVersion", connectedSpeakerInfo.BootloaderVersionName },
                { "MotherboardVersion", connectedSpeakerInfo.MainFirmwareVersion },
                { "LowLatencyVersion", connectedSpeakerInfo.LowLatencyVersion },
            }, null);
        }

        internal void TrackUpdateComplete(UploadResult firmwareUploadInfo, Stopwatch timer)
        {
            Client.TrackEvent("FirmwareUpdateComplete", new Dictionary<string, string> {
                { "UpdateMotherboardStatus", firmwareUploadInfo.MainUploadResult?.State.ToString() ?? "[Not Set]" },
                { "UpdateLowLatencyStatus", firmwareUploadInfo.LowLatencyResult?.State.ToString() ?? "[Not Set]" },
                { "UpdateRuntimeHours", timer.Elapsed.Hours.ToString() },
                { "UpdateRuntimeMinutes", timer.Elapsed.Minutes.ToString() },
                { "UpdateRuntimeSeconds", timer.Elapsed.Seconds.ToString() },
            }, null);
        }
    }
}
