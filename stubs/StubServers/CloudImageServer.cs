namespace StubServers
{
    public static class CloudImageServer
    {
        public static void Map(WebApplication app)
        {
        }
    }
}
