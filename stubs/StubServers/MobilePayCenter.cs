namespace StubServers
{
    public static class MobilePayCenter
    {
        public static void Map(WebApplication app)
        {
        }
    }
}
