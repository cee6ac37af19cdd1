namespace ZalsaNia.App.ViewModels;

/// <summary>
/// One step on the job panel. Done steps are checked off in place rather than
/// removed, so you can see what already happened instead of the list shrinking
/// under you as it goes. Pending steps keep that down in light under the current one.
/// </summary>
public enum JobStepState { Pending, Running, Done }
