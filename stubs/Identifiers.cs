// Stand-in for the platform SDK's identifiers (Torritix.TechHub.Sdk.Common.Identifiers), which are not in this repository.
namespace Torritix.TechHub.Sdk.Common.Identifiers;

public readonly record struct DatatypeId(string Value)
{
    public override string ToString() => Value;
}

public readonly record struct ItemId(string? Value)
{
    public static ItemId All => new(null);
    public bool IsAll => Value is null;
    public bool IsSpecific => !IsAll;
    public override string ToString() => Value ?? "all";
}

public readonly record struct ClientAppId(string Value)
{
    public override string ToString() => Value;
}

public abstract record GuidIdentifier<T>(Guid Value) where T : GuidIdentifier<T>
{
    public static T New() => (T)Activator.CreateInstance(typeof(T), Guid.NewGuid())!;
}

public record CollectionId(Guid Value) : GuidIdentifier<CollectionId>(Value);

public record AnalysisId(Guid Value) : GuidIdentifier<AnalysisId>(Value);
