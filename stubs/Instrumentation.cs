// Stand-in for the platform's instrumentation types: collected samples, as the collectors store them in the Data
// Manager, and what the analyzers are handed of them.
using Torritix.TechHub.Sdk.Common;
using Torritix.TechHub.Sdk.Common.Identifiers;

namespace Torritix.TechHub.Common.PluginInterfaces.Instrumentation
{
    public interface ICollectionDatatypeItem : IDatatypeItem
    {
        CollectionId CollectionId { get; }
        TimeSpan? Interval { get; }
    }

    public record CollectionInfo(int Count, TimeSpan Duration);

    /// <summary>Compares collection items by the value of one of their properties, named in the constructor.</summary>
    public class CollectionDatatypeItemComparer<T>(string propertyName) : IEqualityComparer<ICollectionDatatypeItem>
    {
        private readonly System.Reflection.PropertyInfo _property = typeof(ICollectionDatatypeItem).GetProperty(propertyName)
            ?? throw new ArgumentException($"{propertyName} is not a property of {nameof(ICollectionDatatypeItem)}");

        private T? Value(ICollectionDatatypeItem? item) => item is null ? default : (T?)_property.GetValue(item);

        public bool Equals(ICollectionDatatypeItem? x, ICollectionDatatypeItem? y) => EqualityComparer<T>.Default.Equals(Value(x), Value(y));

        public int GetHashCode(ICollectionDatatypeItem obj) => Value(obj)?.GetHashCode() ?? 0;
    }

    /// <summary>A collected sample as stored in the Data Manager, with its row id.</summary>
    public record DependencySample(long Id, IDatatypeItem Data)
    {
        public SampleData ToSampleData() => new(Data);
    }

    /// <summary>A collected sample as an analyzer sees it.</summary>
    public record SampleData(IDatatypeItem Data);
}

namespace Torritix.TechHub.Instrumentation
{
    using Torritix.TechHub.Common.PluginInterfaces.Instrumentation;

    /// <summary>A collected sample: the item was seen for Interval from Timestamp on.</summary>
    public class CollectedSample : DatatypeItem, ICollectionDatatypeItem
    {
        public CollectionId CollectionId { get; set; } = GuidIdentifier<CollectionId>.New();
        public TimeSpan? Interval { get; set; }
    }
}

namespace Torritix.TechHub.Instrumentation.CollectionManager.Interfaces
{
    public interface ICollectionManager { }
}
