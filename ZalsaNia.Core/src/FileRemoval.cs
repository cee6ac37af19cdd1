/*
 * Pairs a file system entry with the confidence and reason for removing it.
 */
namespace ZalsaNia.Core;

public sealed record FileRemoval(FileSystemEntry Target, Confidence Confidence, string Reason)
    : RemovalAction(Confidence, Reason);
