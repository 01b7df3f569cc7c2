/*
 * Routes Application Insights events into an in-memory channel set on the active configuration. It
 * then checks the names and properties EvderaTelemetry gives an update-complete event and a
 * speaker-connected event, in the order they were tracked.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Xunit;

namespace ValdaRo.Tests
{
    public class TelemetryTests
    {
        class CapturingChannel : ITelemetryChannel
        {
            public List<EventTelemetry> Events = new List<EventTelemetry>();
            public bool? DeveloperMode { get; set; }
            public string EndpointAddress { get; set; }
            /// <summary>
            /// Casts every item to EventTelemetry, so telemetry of any other kind would throw here.
            /// </summary>
            public void Send(ITelemetry item) { Events.Add((EventTelemetry)item); }
            public void Flush() { }
            public void Dispose() { }
        }

        [Fact]
        public void UpdateAndConnectEventsCarryTheirStates()
        {
            var channel = new CapturingChannel();
#pragma warning disable CS0618 // EvderaTelemetry's TelemetryClient uses the active configuration.
            TelemetryConfiguration.Active.TelemetryChannel = channel;
#pragma warning restore CS0618
            var telemetry = new EvderaTelemetry(new Version(1, 0));

            // LowLatencyResult is left unset, which the event reports as "[Not Set]".
            var mainOnly = new UploadResult { MainUploadResult = new UploadProgress { State = UploadProgressState.Success } };
            // The stopwatch is never started, so the duration it gives is zero.
            telemetry.TrackUpdateComplete(mainOnly, new Stopwatch());
            // Bootloader 3 and 1 is expected back as "3.1" in the event properties.
            telemetry.TrackSpeakerConnected(new SpeakerSoftwareInfo(3, 1, "2.0.3", "1.1.0"));

            EventTelemetry update = channel.Events[0];
            Assert.Equal("FirmwareUpdateComplete", update.Name);
            Assert.Equal("Success", update.Properties["UpdateMotherboardStatus"]);
            Assert.Equal("[Not Set]", update.Properties["UpdateLowLatencyStatus"]);
            EventTelemetry connected = channel.Events[1];
            Assert.Equal("SpeakerConnected", connected.Name);
            Assert.Equal("3.1", connected.Properties["BootloaderVersion"]);
            Assert.Equal("2.0.3", connected.Properties["MotherboardVersion"]);
            Assert.Equal("1.1.0", connected.Properties["LowLatencyVersion"]);
        }
    }
}
