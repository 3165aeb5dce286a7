using System;

namespace DordaVik.Common.encrypt
{
    public static class TimeStamp
    {
        /// <summary>
        /// 13位时间戳（Unix毫秒）
        /// </summary>
        public static long get13()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }
    }
}
