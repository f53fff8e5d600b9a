// Stand-in routes beside the cloud API: each area maps its own in StandInRoutes.<Area>.cs.
namespace CloudStandIn;

public static partial class StandInRoutes
{
    public static void Map(WebApplication app, CloudStore store)
    {
        MapGit(app, store);
        MapSupabase(app, store);
        MapArm(app, store);
        MapNuget(app, store);
        MapShadcn(app, store);
        MapNpm(app, store);
    }

    static partial void MapGit(WebApplication app, CloudStore store);
    static partial void MapSupabase(WebApplication app, CloudStore store);
    static partial void MapArm(WebApplication app, CloudStore store);
    static partial void MapNuget(WebApplication app, CloudStore store);
    static partial void MapShadcn(WebApplication app, CloudStore store);
    static partial void MapNpm(WebApplication app, CloudStore store);
}
