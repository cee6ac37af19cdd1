using CommunityToolkit.Mvvm.ComponentModel;

namespace ZalsaNia.App.ViewModels;

/// <summary>
/// One step of a job panel. A step with HasCount shows a count-up ("1,200 of 3,400") while it
/// runs, and the job's real work starts on the first such step.
/// </summary>
public sealed partial class JobStepViewModel : ObservableObject
{
    public JobStepViewModel(string label) => Label = label;

    public string Label { get; }

    public bool HasCount { get; init; }

    [ObservableProperty]
    public partial JobStepState State { get; set; }

    [ObservableProperty]
    public partial string CountText { get; set; } = "";
}
