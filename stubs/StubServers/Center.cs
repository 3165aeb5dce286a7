namespace StubServers
{
    public static class Center
    {
        public static void Map(WebApplication app)
        {
        }
    }
}
