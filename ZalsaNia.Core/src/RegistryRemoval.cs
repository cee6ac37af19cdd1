/*
 * Pairs a registry entry with the confidence and reason for removing it.
 */
namespace ZalsaNia.Core;

public sealed record RegistryRemoval(RegistryEntry Target, Confidence Confidence, string Reason)
    : RemovalAction(Confidence, Reason);
