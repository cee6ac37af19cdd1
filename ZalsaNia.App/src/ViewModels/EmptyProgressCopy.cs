namespace ZalsaNia.App.ViewModels;

/// <summary>
/// The words of an "empty" progress screen: a heading and a sub-line while it works, and the line
/// shown once it is done.
/// </summary>
public sealed record EmptyProgressCopy(string Title, string Subtitle, string CompletionDetail);
