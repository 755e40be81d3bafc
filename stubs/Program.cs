// Stand-ins for the two outside parties of MELVIRA Kasa, for development and tests only: the tax
// authority's sandbox L-PFR (LpfrStandIn.cs) and the shop's server (ServerStandIn.cs). Neither is the real service; state is kept in memory.
using Melvira.Kasa.Stubs;

StandIns.Create(args).Run();

namespace Melvira.Kasa.Stubs
{
    public static class StandIns
    {
        public static WebApplication Create(string[] args)
        {
            var app = WebApplication.CreateBuilder(
                new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory }).Build();
            LpfrStandIn.Map(app);
            ServerStandIn.Map(app);
            return app;
        }
    }
}
