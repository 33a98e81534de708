using Dravario.Runtime.Collections;
using Xunit;

namespace Dravario.Tests.Runtime;

public class MemoTests
{
    [Fact]
    public void MemoKeepsItsBudgetByDroppingTheLeastRecentlyUsed()
    {
        var memo = new Memo<string, byte[]>(10, value => value.Length);
        memo.Put("a", new byte[4]);
        memo.Put("b", new byte[4]);
        Assert.NotNull(memo.Get("a"));     // a is now the most recent
        memo.Put("c", new byte[4]);        // 12 bytes: b goes
        Assert.Null(memo.Get("b"));
        Assert.NotNull(memo.Get("a"));
        Assert.NotNull(memo.Get("c"));

        memo.Put("a", new byte[2]);        // replacing frees the old weight
        memo.Put("d", new byte[4]);
        Assert.Equal(2, memo.Get("a")!.Length);
        Assert.NotNull(memo.Get("c"));

        memo.Put("huge", new byte[11]);    // heavier than the budget: not kept
        Assert.Null(memo.Get("huge"));
        Assert.NotNull(memo.Get("d"));

        memo.Budget = 4;                   // lowering evicts at once
        Assert.Null(memo.Get("c"));
        Assert.NotNull(memo.Get("d"));
    }

    [Fact]
    public void DropRemovesTheMatchingKeysAndCountsThem()
    {
        var memo = new Memo<int, object>(100, _ => 1);
        for (var i = 0; i < 10; i++) memo.Put(i, i);
        Assert.Equal(5, memo.Drop(key => key % 2 == 0));
        Assert.Null(memo.Get(4));
        Assert.Equal(3, memo.Get(3));
        Assert.Equal(0, memo.Drop(key => key > 100));

        // The freed weight is free again: ten more fit next to the five left.
        for (var i = 10; i < 20; i++) memo.Put(i, i);
        memo.Budget = 15;
        Assert.Equal(1, memo.Get(1));
    }
}
