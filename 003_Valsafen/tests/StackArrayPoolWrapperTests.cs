/*
 * Exercises StackArrayPoolWrapper against a pool that rents arrays of exactly the requested size
 * and records each returned array, so growth and returns can be asserted exactly. Covers push,
 * pop, peek and TryPop order, growth that keeps items, and behaviour when empty and after repeated
 * Dispose calls.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using Valsafen;
using Xunit;

public class StackArrayPoolWrapperTests
{
    /// <summary>A pool that hands out exact sizes and records what comes back.</summary>
    class RecordingPool : ArrayPool<string>
    {
        public readonly List<string[]> Returned = new List<string[]>();

        /// <summary>
        /// Exact sizes keep Capacity equal to what the wrapper asks for, since ArrayPool.Shared may
        /// hand out longer arrays.
        /// </summary>
        public override string[] Rent(int minimumLength) => new string[minimumLength];

        public override void Return(string[] array, bool clearArray = false)
        {
            if (clearArray)
                Array.Clear(array, 0, array.Length);
            Returned.Add(array);
        }
    }

    [Fact]
    public void WorksAsAStackAndGrowsKeepingItsItems()
    {
        var pool = new RecordingPool();
        var stack = StackArrayPoolWrapper<string>.Create(2, pool);
        stack.Push("a");
        stack.Push("b");
        stack.Push("c");
        Assert.Equal(3, stack.Count);
        // The third push into capacity 2 grew it to 4.
        Assert.Equal(4, stack.Capacity);
        // The outgrown array went back to the pool cleared.
        Assert.Equal(new string[2], Assert.Single(pool.Returned));

        Assert.Equal("c", stack.Peek());
        Assert.Equal("c", stack.Pop());
        Assert.True(stack.TryPop(out var item));
        Assert.Equal("b", item);
        Assert.Equal("a", stack.Pop());
        Assert.True(stack.IsEmpty);

        stack.Push("d");
        stack.Clear();
        Assert.True(stack.IsEmpty);
    }

    [Fact]
    public void EmptyAndDisposedStacksRefuse()
    {
        var pool = new RecordingPool();
        var stack = StackArrayPoolWrapper<string>.Create(4, pool);
        Assert.Throws<InvalidOperationException>(() => stack.Pop());
        Assert.Throws<InvalidOperationException>(() => stack.Peek());
        Assert.False(stack.TryPop(out _));

        stack.Push("a");
        stack.Dispose();
        stack.Dispose();
        // The second Dispose returned nothing more, and Capacity then reads 0.
        Assert.Single(pool.Returned);
        Assert.Equal(0, stack.Capacity);
        Assert.Throws<ObjectDisposedException>(() => stack.Push("b"));
        Assert.Throws<ObjectDisposedException>(() => stack.Pop());
        Assert.Throws<ObjectDisposedException>(() => stack.Peek());
        // After Dispose, TryPop gives false rather than throwing as Pop and Peek do.
        Assert.False(stack.TryPop(out _));
    }
}
