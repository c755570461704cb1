/// <summary>
/// Steps of a user report, from idle to submitting the form.
/// </summary>
public enum UserReportingState
{
    Idle,
    CreatingUserReport,
    ShowingForm,
    SubmittingForm
}
