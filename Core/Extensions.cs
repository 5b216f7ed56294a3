/*
 * Two extension helpers: one cuts an exception's stack trace down to its method frames, and the
 * other wraps Enum.HasFlag.
 */
using System;
using System.Linq;

namespace FenviviaExceptionLib
{
    public static class ExceptionExtension
    {
        /// <summary>
        /// 只留下堆疊中的 "at 方法" 部分（去掉檔名與行號）
        /// </summary>
        public static string GetSimplifiedStackTrace(this Exception ex)
        {
            var frames = (ex.StackTrace ?? string.Empty)
                .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(line => { int pos = line.IndexOf(" in "); return (pos > 0 ? line.Substring(0, pos) : line).Trim(); });
            return string.Join("\r\n", frames);
        }
    }
}

namespace ExtLib.Enum
{
    public static class EnumExtension
    {
        /// <summary>
        /// 旗標值是否含有指定旗標
        /// </summary>
        public static bool IsContain(this System.Enum value, System.Enum flag)
        {
            // HasFlag returns true when flag is zero and throws if the two enum types differ.
            return value.HasFlag(flag);
        }
    }
}
