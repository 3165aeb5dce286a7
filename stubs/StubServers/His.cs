namespace StubServers
{
    public static class His
    {
        public static void Map(WebApplication app)
        {
        }
    }
}
