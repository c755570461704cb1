using UnityEngine;
using Unity.Cloud.UserReporting.Plugin;

/// <summary>
/// This script configures User Reporting but does not display the exception
/// panel to the user when a crash is detected upon next launch.
/// </summary>
public class UserReportingConfigureOnly : MonoBehaviour
{
    /// <summary>
    /// Configure only when no client exists yet, so a client set up elsewhere is kept.
    /// </summary>
    void Start()
    {
        if (UnityUserReporting.CurrentClient == null)
        {
			UnityUserReporting.Configure();
        }
    }
}
