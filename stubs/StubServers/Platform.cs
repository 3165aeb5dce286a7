namespace StubServers
{
    public static class Platform
    {
        public static void Map(WebApplication app)
        {
        }
    }
}
