namespace ZalsaNia.App.ViewModels;

/// <summary>One fixed drive on the dashboard; NearlyFull is set from 85% used.</summary>
public sealed class DiskViewModel
{
    public DiskViewModel(string name, string sub, double percentUsed, bool nearlyFull)
    {
        Name = name;
        Sub = sub;
        PercentUsed = percentUsed;
        NearlyFull = nearlyFull;
    }

    public string Name { get; }
    public string Sub { get; }
    public double PercentUsed { get; }
    public bool NearlyFull { get; }
}
