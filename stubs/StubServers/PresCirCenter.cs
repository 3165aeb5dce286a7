namespace StubServers
{
    public static class PresCirCenter
    {
        public static void Map(WebApplication app)
        {
        }
    }
}
