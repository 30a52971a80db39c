namespace Jalvorio.Net.Tests.Domain;

using Jalvorio.Net.DataTransferObjects;
using Jalvorio.Net.DomainCollections;
using Jalvorio.Net.DomainObjects;
using Jalvorio.Net.Interfaces.Database;
using Jalvorio.Net.Interfaces.Enums;
using Jalvorio.Net.InputQueue;
using Xunit;

public class CollectionTests
{
    /// <summary>
    /// Every context built here is an external service; only DId and DLoc vary, and those make up
    /// the key.
    /// </summary>
    private static IServiceContext Context(string dId, string dLoc)
    {
        var context = new TransferFactory().GetServiceContextObject(ServiceType.ExternalService);
        context.DId = dId;
        context.DLoc = dLoc;
        return context;
    }

    /// <summary>
    /// A key is DId and DLoc, each padded with spaces to ten characters and joined by "/", compared
    /// without regard to case: "abc" and "loc1" give "abc       /loc1      ".
    /// </summary>
    [Theory]
    [InlineData("abc       /loc1      ")]
    [InlineData("ABC       /LOC1      ")]
    [InlineData("aBc       /LoC1      ")]
    public void ContextKeysCompareCaseInsensitively(string key)
    {
        var collection = new ServiceContextCollection();
        var context = Context("Abc", "Loc1");
        collection.Add(context);

        Assert.True(collection.Contains(key));
        Assert.Same(context, collection[key]);
        // A key that differs only in case counts as a duplicate, so Add throws rather than keeping
        // both.
        Assert.Throws<ArgumentException>(() => collection.Add(Context("ABC", "loc1")));
        Assert.True(collection.Remove(key));
        Assert.Empty(collection);
        // Removing a key that is no longer there returns false instead of throwing.
        Assert.False(collection.Remove(key));
    }

    [Fact]
    public void UpdateReplacesTheContextWithTheSameKeyOrAddsIt()
    {
        var collection = new ServiceContextCollection();
        collection.Add(Context("Abc", "Loc1"));
        var replacement = Context("ABC", "loc1");

        // Update returns true when it replaced a context with the same key and false when it added
        // a new one.
        Assert.True(collection.Update(replacement));
        Assert.Single(collection);
        Assert.Same(replacement, collection["abc       /loc1      "]);

        Assert.False(collection.Update(Context("Other", "Loc1")));
        Assert.Equal(2, collection.Count);
    }

    [Fact]
    public void ToImmutableArrayIsASnapshotOfAllContexts()
    {
        var collection = new ServiceContextCollection();
        var first = Context("A", "L");
        var second = Context("B", "L");
        collection.Add(first);
        collection.Add(second);

        // The array is fixed when taken, so the later Remove leaves it with both contexts in the
        // order they were added.
        var snapshot = collection.ToImmutableArray();
        collection.Remove(first.Key);

        Assert.Equal(new[] { first, second }, snapshot);
        Assert.Equal(new[] { second }, collection.ToImmutableArray());
    }

    [Fact]
    public void ContextsAddedAndRemovedOnSeveralThreadsAtOnceAreKeptInStep()
    {
        var collection = new ServiceContextCollection();
        // Four threads each add and remove 20000 contexts; the DId carries the thread number, so
        // no two threads ever share a key and every Remove must find its own context.
        Parallel.For(0, 4, thread =>
        {
            for (var i = 0; i < 20000; i++)
            {
                var context = Context($"T{thread}", $"L{i}");
                collection.Add(context);
                Assert.True(collection.Remove(context.Key));
            }
        });

        Assert.Empty(collection);
    }

    [Fact]
    public async Task DequeueWaitingOnAnEmptyQueueReturnsDefaultWhenTheQueueIsClosed()
    {
        var queue = new InputQueue<string>();
        // Dequeue is already waiting on the empty queue before CloseQueue is called; the delay
        // gives it time to start.
        var waiting = Task.Run(queue.Dequeue);
        await Task.Delay(200);

        queue.CloseQueue();
        Assert.Null(await waiting);
    }

    [Fact]
    public void JalvorioDataIsFoundByGuidAndByAnyOfItsAddresses()
    {
        var collection = new JalvorioDataCollection();
        var one = new JalvorioInternalData("10.0.0.1", "guid-1", "host1", false);
        var two = new JalvorioInternalData("10.0.0.2", "guid-2", "host2", false);
        collection.Add(one);
        collection.Add(two);
        // The address changes after the Add, and the lookup below must still find the record under
        // its new address.
        one.UpdateInfo("10.0.0.9", false);

        Assert.Same(two, collection.FindJalvorioByGuid("guid-2"));
        Assert.Null(collection.FindJalvorioByGuid("guid-3"));
        Assert.Same(two, collection.FindJalvorioByAddress("10.0.0.2"));
        Assert.Same(one, collection.FindJalvorioByAddress("10.0.0.9"));
        Assert.Null(collection.FindJalvorioByAddress("10.0.0.3"));
    }

    /// <summary>
    /// Only the internal data storage can receive from the start; all types start inactive with
    /// code page 1252.
    /// </summary>
    [Theory]
    [InlineData(ServiceType.InternalDataStorage, true)]
    [InlineData(ServiceType.ExternalService, false)]
    [InlineData(ServiceType.KeyTransmissionService, false)]
    [InlineData(ServiceType.PrivateKeyService, false)]
    [InlineData(ServiceType.M2MLocationTrigger, false)]
    [InlineData(ServiceType.NotAssigned, false)]
    public void FactoryContextsStartInactiveWithTheirTypeAndCodePage1252(ServiceType type, bool canReceive)
    {
        var context = new TransferFactory().GetServiceContextObject(type);

        Assert.Equal(type, context.Type);
        Assert.Equal(canReceive, context.CanReceive);
        Assert.Equal(ServiceState.Inactive, context.State);
        Assert.Equal(1252, context.Encoding.CodePage);
    }
}
