// Stands in for the User Reporting sample's UserReportingMonitor: Trigger() files a report through the current client.
using Unity.Cloud.UserReporting;
using Unity.Cloud.UserReporting.Plugin;
using UnityEngine;

public class UserReportingMonitor : MonoBehaviour
{
    public bool IsEnabled = true;
    public bool IsEnabledAfterTrigger;
    public bool IsHiddenWithoutDimension = true;
    public string MonitorName;
    public string Summary;

    public UserReportingMonitor()
    {
        MonitorName = GetType().Name;
        Summary = "Monitor Triggered: " + MonitorName;
    }

    void Start()
    {
        if (UnityUserReporting.CurrentClient == null) UnityUserReporting.Configure();
    }

    public void Trigger()
    {
        if (!IsEnabled) return;
        if (!IsEnabledAfterTrigger) IsEnabled = false;
        var client = UnityUserReporting.CurrentClient;
        if (client == null) return;
        client.CreateUserReport(report =>
        {
            report.Summary = Summary;
            report.IsHiddenWithoutDimension = IsHiddenWithoutDimension;
            report.DeviceMetadata.Add(new UserReportNamedValue("Monitor", MonitorName));
            report.Dimensions.Add(new UserReportNamedValue("Monitor", MonitorName));
            client.SendUserReport(report, (success, sent) => Triggered());
        });
    }

    protected virtual void Triggered() { }
}
