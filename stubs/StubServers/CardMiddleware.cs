namespace StubServers
{
    public static class CardMiddleware
    {
        public static void Map(WebApplication app)
        {
        }
    }
}
