using System;

namespace DordaVik.Common.SMLib
{
    public static class SignUtils
    {
        /// <summary>
        /// 当前Unix时间戳：inSeconds为true时为秒（10位），否则为毫秒（13位）
        /// </summary>
        public static long CurrentTimeStamp(bool inSeconds)
        {
            return inSeconds ? DateTimeOffset.UtcNow.ToUnixTimeSeconds() : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }
    }
}
