/*
 * Checks the nine-star board for centre star 1: the other eight cells hold stars 2 to 9 once each,
 * the Five Yellow direction holds 5, and a board centred on 5 reports none.
 */
using FengshuiPro.Core.Domain;
using FengshuiPro.Core.Services;

namespace FengshuiPro.Tests;

public class CoreTests
{
    [Fact]
    public void BoardFliesForwardAndFindsFiveYellow()
    {
        var board = NineStarBoards.For(1);
        Assert.Equal(1, board.CenterStar);
        Assert.Equal(Enumerable.Range(2, 8), board.Cells.Values.OrderBy(v => v));
        Assert.Equal(5, board.At(board.FiveYellowDirection));
        Assert.Null(NineStarBoards.For(14).FiveYellowDirection); // 14 wraps to 5
    }
}
