/*
 * Checks that a RingBuffer keeps only its newest items, copies them out oldest first, and starts
 * over after Clear. A capacity of 0 is refused.
 */
using System;
using torneTec.EIF.GUI.MessagesListControl;
using Xunit;

public class RingBufferTests
{
    [Fact]
    public void WrapsKeepsTheNewestCopiesOldestFirstAndClears()
    {
        Assert.Throws<ArgumentException>(() => new RingBuffer<int>(0));

        RingBuffer<int> buffer = new RingBuffer<int>(4);
        for (int i = 1; i <= 6; i++)
        {
            buffer.Add(i);
        }
        Assert.Equal(4, buffer.Count);
        Assert.Equal(6, buffer.TotalCount);
        Assert.Equal(2, buffer.CurrentPosition);
        // The indexer reads raw slots modulo the capacity. 1 to 6 leave the slots as 5, 6, 3, 4,
        // so [0] is 5 and [5] reads slot 1, which is 6.
        Assert.Equal(5, buffer[0]);
        Assert.Equal(6, buffer[5]);

        int[] copy = new int[5];
        buffer.CopyTo(copy, 1);
        Assert.Equal(new[] { 0, 3, 4, 5, 6 }, copy);

        buffer.Clear();
        Assert.Equal(0, buffer.Count);
        Assert.Equal(0, buffer.TotalCount);
        buffer.Add(7);
        Assert.Equal(7, buffer[0]);
    }
}
