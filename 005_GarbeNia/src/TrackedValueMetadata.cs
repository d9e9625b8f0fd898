/// <summary>
/// What a caller attaches to a tracked value (TrackedValueBase.Metadata); the engine carries it
/// along without reading it.
/// </summary>
internal class TrackedValueMetadata
{
}
