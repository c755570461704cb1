// Stands in for Unity User Reporting: a client that builds reports and answers its callbacks on the next update; a sent report is
// written to a folder under the persistent data path (report.txt and its attachments), sending nothing anywhere.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Unity.Cloud.UserReporting.Client;
using Unity.Cloud.UserReporting.Plugin;
using UnityEngine;

namespace Unity.Cloud.UserReporting
{
    public enum UserReportEventLevel { Info, Success, Warning, Error }

    public struct UserReportNamedValue
    {
        public UserReportNamedValue(string name, string value) { Name = name; Value = value; }
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public struct UserReportAttachment
    {
        public UserReportAttachment(string name, string fileName, string contentType, byte[] data)
        { Name = name; FileName = fileName; ContentType = contentType; Data = data; }
        public string Name { get; set; }
        public string FileName { get; set; }
        public string ContentType { get; set; }
        public byte[] Data { get; set; }
    }

    public struct UserReportEvent
    {
        public UserReportEventLevel Level { get; set; }
        public string Message { get; set; }
        public string StackTrace { get; set; }
        public DateTime Timestamp { get; set; }
    }

    public struct UserReportScreenshot
    {
        public int FrameNumber { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
    }

    public class UserReport
    {
        public string ProjectIdentifier { get; set; }
        public string Summary { get; set; }
        public bool IsHiddenWithoutDimension { get; set; }
        public List<UserReportAttachment> Attachments { get; set; } = new List<UserReportAttachment>();
        public List<UserReportNamedValue> DeviceMetadata { get; set; } = new List<UserReportNamedValue>();
        public List<UserReportNamedValue> Dimensions { get; set; } = new List<UserReportNamedValue>();
        public List<UserReportNamedValue> Fields { get; set; } = new List<UserReportNamedValue>();
        public List<UserReportEvent> Events { get; set; } = new List<UserReportEvent>();
    }
}

namespace Unity.Cloud.UserReporting.Client
{
    public enum MetricsGatheringMode { Legacy, Automatic, Manual, Disabled }

    public class UserReportingClientConfiguration
    {
        public UserReportingClientConfiguration() : this(100, MetricsGatheringMode.Automatic, 300, 60, 10) { }
        /// <summary>
        /// This stub reads only MaximumEventCount; the metrics and screenshot settings are stored
        /// but have no effect, unlike in the real client.
        /// </summary>
        public UserReportingClientConfiguration(int maximumEventCount, MetricsGatheringMode metricsGatheringMode, int maximumMeasureCount, int framesPerMeasure, int maximumScreenshotCount)
        {
            MaximumEventCount = maximumEventCount;
            MetricsGatheringMode = metricsGatheringMode;
            MaximumMeasureCount = maximumMeasureCount;
            FramesPerMeasure = framesPerMeasure;
            MaximumScreenshotCount = maximumScreenshotCount;
        }
        public int MaximumEventCount { get; }
        public MetricsGatheringMode MetricsGatheringMode { get; }
        public int MaximumMeasureCount { get; }
        public int FramesPerMeasure { get; }
        public int MaximumScreenshotCount { get; }
    }

    // Keeps the latest log messages as report events; every callback runs on the next Update (driven by UnityUserReportingUpdater).
    public class UserReportingClient
    {
        readonly Queue<Action> _mainThread = new Queue<Action>();
        readonly List<UserReportEvent> _events = new List<UserReportEvent>();
        int _frame;

        public UserReportingClient(string projectIdentifier, UserReportingClientConfiguration configuration)
        {
            ProjectIdentifier = projectIdentifier ?? "";
            Configuration = configuration ?? new UserReportingClientConfiguration();
            Application.logMessageReceived += LogMessageReceived;
        }

        public string ProjectIdentifier { get; set; }
        public UserReportingClientConfiguration Configuration { get; }

        internal void Detach() => Application.logMessageReceived -= LogMessageReceived;

        void LogMessageReceived(string message, string stackTrace, LogType type)
        {
            var level = type == LogType.Log ? UserReportEventLevel.Info : type == LogType.Warning ? UserReportEventLevel.Warning : UserReportEventLevel.Error;
            LogEvent(level, message, stackTrace);
        }

        public void LogEvent(UserReportEventLevel level, string message) => LogEvent(level, message, null);
        public void LogEvent(UserReportEventLevel level, string message, string stackTrace)
        {
            _events.Add(new UserReportEvent { Level = level, Message = message, StackTrace = stackTrace, Timestamp = DateTime.UtcNow });
            if (_events.Count > Configuration.MaximumEventCount) _events.RemoveAt(0);
        }

        public void TakeScreenshot(int maximumWidth, int maximumHeight, Action<UserReportScreenshot> callback)
        {
            // Only a frame number and a size capped by the screen are recorded; no image is
            // captured, unlike in the real client.
            var shot = new UserReportScreenshot { FrameNumber = _frame, Width = Math.Min(maximumWidth, Screen.width), Height = Math.Min(maximumHeight, Screen.height) };
            _mainThread.Enqueue(() => callback?.Invoke(shot));
        }

        public void CreateUserReport(Action<UserReport> callback)
        {
            _mainThread.Enqueue(() =>
            {
                var report = new UserReport { ProjectIdentifier = ProjectIdentifier };
                // Only platform and version go into the device metadata, and no screenshots or
                // metrics are added, unlike in the real client.
                report.DeviceMetadata.Add(new UserReportNamedValue("Platform", Application.platform.ToString()));
                report.DeviceMetadata.Add(new UserReportNamedValue("Version", Application.version));
                report.Events.AddRange(_events);
                callback?.Invoke(report);
            });
        }

        public void SendUserReport(UserReport userReport, Action<bool, UserReport> callback) => SendUserReport(userReport, null, callback);
        public void SendUserReport(UserReport userReport, Action<float, float> progressCallback, Action<bool, UserReport> callback)
        {
            _mainThread.Enqueue(() =>
            {
                progressCallback?.Invoke(1f, 1f);
                callback?.Invoke(Write(userReport), userReport);
            });
        }

        static bool Write(UserReport r)
        {
            try
            {
                string dir = Path.Combine(Application.persistentDataPath, "UserReports", DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff"));
                Directory.CreateDirectory(dir);
                string Values(string title, List<UserReportNamedValue> list) => title + ":\n" + string.Concat(list.Select(v => "  " + v.Name + ": " + v.Value + "\n"));
                File.WriteAllText(Path.Combine(dir, "report.txt"), "Project: " + r.ProjectIdentifier + "\nSummary: " + r.Summary + "\n"
                    + Values("Fields", r.Fields) + Values("Dimensions", r.Dimensions) + Values("Device", r.DeviceMetadata)
                    + "Attachments:\n" + string.Concat(r.Attachments.Select(a => "  " + a.Name + " (" + a.FileName + ", " + (a.Data?.Length ?? 0) + " bytes)\n"))
                    + "Events:\n" + string.Concat(r.Events.Select(e => "  " + e.Level + ": " + e.Message + "\n")));
                foreach (var a in r.Attachments) File.WriteAllBytes(Path.Combine(dir, Path.GetFileName(a.FileName)), a.Data ?? new byte[0]);
                Debug.Log("User report written to " + dir);
                return true;
            }
            catch (IOException e) { Debug.LogWarning("User report not written: " + e.Message); return false; }
        }

        // Runs the callbacks queued so far (not ones they queue in turn).
        public void Update()
        {
            _frame++;
            for (int n = _mainThread.Count; n > 0; n--) _mainThread.Dequeue()();
        }
    }
}

namespace Unity.Cloud.UserReporting.Plugin
{
    public static class UnityUserReporting
    {
        public static UserReportingClient CurrentClient { get; private set; }
        public static void Configure() => Configure(new UserReportingClientConfiguration());
        // The project identifier is the project's cloud id, from its settings.
        public static void Configure(UserReportingClientConfiguration configuration)
        {
            CurrentClient?.Detach();
            CurrentClient = new UserReportingClient(Application.cloudProjectId, configuration);
        }
    }

    // One run updates the current client; restarted as a coroutine each frame.
    public class UnityUserReportingUpdater : IEnumerator
    {
        int _step;
        public object Current => null;
        public bool MoveNext()
        {
            if (_step++ > 0) return false;
            UnityUserReporting.CurrentClient?.Update();
            return false;
        }
        public void Reset() => _step = 0;
    }
}
