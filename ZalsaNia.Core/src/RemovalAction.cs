namespace ZalsaNia.Core;

public abstract record RemovalAction(Confidence Confidence, string Reason)
{
    /// <summary>
    /// Only Exact and High run automatically; Low and Shared are held back.
    /// </summary>
    public bool IsAutoRemovable => Confidence is Confidence.Exact or Confidence.High;
}
