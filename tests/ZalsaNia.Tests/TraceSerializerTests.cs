/*
 * Checks that the trace serializer writes a label and a snapshot footprint into a JSON document
 * stamped with the current format version, and reads them back unchanged. It also checks that
 * TryDeserialize gives null rather than a partial document.
 */
using ZalsaNia.Core;
using ZalsaNia.Core.Traces;
using Xunit;

namespace ZalsaNia.Tests;

public sealed class TraceSerializerTests
{
    private readonly TraceSerializer _serializer = new();

    [Fact]
    public void Serialize_RoundTripsLabelVersionAndFootprint()
    {
        var footprint = new SystemSnapshot(
            new DateTimeOffset(2025, 5, 4, 8, 0, 0, TimeSpan.Zero),
            [new RegistryEntry(RegistryHive.CurrentUser, @"SOFTWARE\Foo", null, "1")],
            [new FileSystemEntry(@"C:\Foo\foo.exe", false, 12)]);

        var document = _serializer.TryDeserialize(_serializer.Serialize("Foo 1.0", footprint));

        Assert.NotNull(document);
        Assert.Equal(TraceSerializer.CurrentFormatVersion, document.FormatVersion);
        Assert.Equal("Foo 1.0", document.Label);
        Assert.Equal(footprint.TakenAt, document.Footprint.TakenAt);
        Assert.Equal<RegistryEntry>(footprint.RegistryEntries, document.Footprint.RegistryEntries);
        Assert.Equal<FileSystemEntry>(footprint.FileSystemEntries, document.Footprint.FileSystemEntries);
    }

    /// <summary>
    /// Each case lacks something. The first has no registry array, the second uses camelCase names
    /// and has no file array, the third has no footprint at all, and the fourth is cut off
    /// mid-document.
    /// </summary>
    [Theory]
    [InlineData("""{"FormatVersion":"1.0","Label":"Foo","Footprint":{"TakenAt":"2025-05-04T08:00:00+00:00","FileSystemEntries":[]}}""")]
    [InlineData("""{"formatVersion":"1.0","label":"Foo","footprint":{"takenAt":"2025-05-04T08:00:00+00:00","registryEntries":[]}}""")]
    [InlineData("""{"FormatVersion":"1.0","Label":"Foo"}""")]
    [InlineData("""{"FormatVersion":"1.0","Label":"Foo","Footprint":{"RegistryEntries":[],""")]
    public void TryDeserialize_RejectsADocumentMissingItsArrays(string json) =>
        Assert.Null(_serializer.TryDeserialize(json));
}
