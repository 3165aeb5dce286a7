namespace StubServers
{
    public static class OneCodePayServer
    {
        public static void Map(WebApplication app)
        {
        }
    }
}
