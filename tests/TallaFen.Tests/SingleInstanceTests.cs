using System.Collections.Concurrent;
using TallaFen.Services;
using Xunit;

namespace TallaFen.Tests;

public class SingleInstanceTests
{
    [Fact]
    public void A_second_copy_hands_show_and_quit_to_the_first()
    {
        Assert.True(SingleInstance.TryBecomePrimary());
        Assert.False(SingleInstance.TryBecomePrimary());

        // Nobody listens yet: the second copy learns that the first does not answer.
        Assert.False(SingleInstance.SignalShow(1));
        // Its connection attempt may outlive the answer by a moment; it must not meet the listener.
        Thread.Sleep(1000);

        var heard = new BlockingCollection<string>();
        SingleInstance.StartListener(heard.Add);
        // Copies start one after another, each once the first copy listens again.
        Thread.Sleep(300);
        Assert.True(SingleInstance.SignalShow(3));
        Assert.True(heard.TryTake(out var first, 3000));
        Thread.Sleep(300);
        Assert.True(SingleInstance.Send("quit", 3));
        Assert.True(heard.TryTake(out var second, 3000));
        Assert.Equal(["show", "quit"], [first, second]);
    }
}
