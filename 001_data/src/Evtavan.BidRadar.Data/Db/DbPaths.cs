/*
 * Returns AppPaths.Database, calling AppPaths.EnsureRoot before returning.
 */
using Evtavan.BidRadar.Core;

namespace Evtavan.BidRadar.Data.Db;

public static class DbPaths
{
    public static string GetDbPath()
    {
        AppPaths.EnsureRoot();
        return AppPaths.Database;
    }
}
