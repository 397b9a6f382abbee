// 《The Bazaar》局末段位界面的替身（stand-in）：Init 只把刷新后的段位抄进界面字段。
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace TheBazaar.UI.EndOfRun;

public sealed class EndOfRunRankController
{
    public string? postRunRank;
    public int postRunRankDivision, postRunRankPoints, postRunLeaderboardPosition;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Task<bool> Init(EndOfRunData data)
    {
        if (ClientCache.Rank.Value is not { } rank) return Task.FromResult(false);
        (postRunRank, postRunRankDivision, postRunRankPoints) = (rank.Rank, rank.Division, rank.RankPoints);
        return Task.FromResult(true);
    }
}

public sealed record EndOfRunData(EndOfRunCommonData CommonData);
public sealed record EndOfRunCommonData(SeasonRank CurrentSeasonRank);
