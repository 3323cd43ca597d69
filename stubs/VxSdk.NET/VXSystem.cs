// Stand-in for the video management server's SDK (VxSdk.NET.dll), which can't be had here.
// It holds only what GalleLia's VideoXpertService uses, keeps in memory the situations, events
// and bookmarks it is given, and answers from them; there is no network. It is not licensed:
// Login always answers SYSTEM_LICENSE_EXPIRED.
using System;
using System.Collections.Generic;

namespace VxSdkNet
{
    public class Results
    {
        public enum Value
        {
            SUCCESS,
            GRACE_LICENSE_ACTIVE,
            SYSTEM_LICENSE_EXPIRED
        }
    }

    public class Filters
    {
        public enum Value
        {
        }
    }

    public class DataSource
    {
        public string Id { get; set; }
        public string Encoding { get; set; }
        public bool HasLiveStream { get; set; }
        public bool HasRecordedVideo { get; set; }
        public int Index { get; set; }
        public string Ip { get; set; }
        public bool IsCapturing { get; set; }
        public bool IsEnabled { get; set; }
        public bool IsManuallyRecording { get; set; }
        public bool IsPTZ { get; set; }
        public bool IsRecording { get; set; }
        public string Name { get; set; }
        public int Number { get; set; }
        public int RetentionLimit { get; set; }
        public string RtspEndpoint { get; set; }
        public string SnapshotUri { get; set; }
        public string State { get; set; }
        public string Type { get; set; }
    }

    public class Device
    {
        public string Type { get; set; }
        public string Id { get; set; }
        public string Name { get; set; }
        public string Ip { get; set; }
        public string Vendor { get; set; }
        public string Model { get; set; }
        public string DriverDeviceId { get; set; }
        public string DriverTypeId { get; set; }
        public bool IsCommissioned { get; set; }
        public bool IsLicenseRequired { get; set; }
        public int Port { get; set; }
        public string Serial { get; set; }
        public string State { get; set; }
        public string Username { get; set; }
        public List<DataSource> DataSources { get; set; } = new List<DataSource>();
    }

    public class Situation
    {
        public string Name { get; set; }
    }

    public class NewEvent
    {
        public string GeneratorDeviceId { get; set; }
        public string SituationType { get; set; }
        public string SourceDeviceId { get; set; }
        public DateTime Time { get; set; }
    }

    public class NewSituation
    {
        public bool IsAckNeeded { get; set; }
        public int AutoAcknowledge { get; set; }
        public bool ShouldPopupBanner { get; set; }
        public bool ShouldLog { get; set; }
        public bool ShouldNotify { get; set; }
        public int Severity { get; set; }
        public string SourceDeviceId { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public List<int> SnoozeIntervals { get; set; }
    }

    public class NewBookmark
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public DateTime Time { get; set; }
        public string DataSourceId { get; set; }
    }

    public class VXSystem : IDisposable
    {
        /// <summary>
        /// Nothing here fills m_devices, so GetDevices always returns an empty list whatever the
        /// filters, whereas the SDK's GetDevices returns the devices known to the server it is
        /// logged in to.
        /// </summary>
        private List<Device> m_devices = new List<Device>();
        private List<Situation> m_situations = new List<Situation>();
        private List<NewEvent> m_events = new List<NewEvent>();
        private List<NewBookmark> m_bookmarks = new List<NewBookmark>();

        public VXSystem(string host, int port, bool useSsl, string licenseKey)
        {
        }

        public DateTime GraceLicenseExpirationTime { get { return DateTime.MinValue; } }

        public Results.Value Login(string user, string password)
        {
            return Results.Value.SYSTEM_LICENSE_EXPIRED;
        }

        public List<Device> GetDevices(Dictionary<Filters.Value, string> filters)
        {
            return new List<Device>(m_devices);
        }

        public List<Situation> GetSituations(Dictionary<Filters.Value, string> filters)
        {
            return new List<Situation>(m_situations);
        }

        public Results.Value AddSituation(NewSituation situation)
        {
            m_situations.Add(new Situation { Name = situation.Name });
            return Results.Value.SUCCESS;
        }

        public Results.Value InjectEvent(NewEvent newEvent)
        {
            m_events.Add(newEvent);
            return Results.Value.SUCCESS;
        }

        public Results.Value AddBookmark(NewBookmark bookmark)
        {
            m_bookmarks.Add(bookmark);
            return Results.Value.SUCCESS;
        }

        public void Dispose()
        {
        }
    }
}
