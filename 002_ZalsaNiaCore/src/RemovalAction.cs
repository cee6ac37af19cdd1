namespace ZalsaNia.Core;

public abstract record RemovalAction(Confidence Confidence, string Reason)
{
    /// <summary>
    /// Only High and Medium run automatically; Low and Shared are held back.
    /// </summary>
    public bool IsAutoRemovable => Confidence is Confidence.High or Confidence.Medium;
}
