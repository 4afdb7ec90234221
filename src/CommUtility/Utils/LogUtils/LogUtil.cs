using System;

namespace CommUtility.Utils.LogUtils
{
    /// <summary>
    /// Static wrapper that forwards log calls to one ILog. Every method silently does nothing until
    /// Log is set.
    /// </summary>
    public class LogUtil
    {
        private static ILog log;

        public static ILog Log
        {
            // Only the first non-null assignment sticks; later assignments are ignored, so the
            // logger cannot be replaced or cleared.
            set 
            {
                if (log == null)
                {
                    log = value;
                }
            }
        }

        /// <summary>
        /// 记录Error日志
        /// </summary>
        /// <param name="t">全局类型</param>
        /// <param name="ex">异常对象</param>
        public static void Error(Type t, Exception ex)
        {
            // The null check lets library code log before the host application has wired up a
            // logger.
            if (log != null)
            {
                log.Error(t, ex);
            }
        }

        /// <summary>
        /// 记录Error日志
        /// </summary>
        /// <param name="t">全局类型</param>
        /// <param name="msg">日志内容</param>
        public static void Error(Type t, string msg)
        {
            if (log != null)
            {
                log.Error(t, msg);
            }
        }

        /// <summary>
        /// 记录Debug日志
        /// </summary>
        /// <param name="t">全局类型</param>
        /// <param name="ex">异常对象</param>
        public static void Debug(Type t, Exception ex)
        {
            if (log != null)
            {
                log.Debug(t, ex);
            }
        }

        /// <summary>
        /// 记录Debug日志
        /// </summary>
        /// <param name="t">全局类型</param>
        /// <param name="msg">日志内容</param>
        public static void Debug(Type t, string msg)
        {
            if (log != null)
            {
                log.Debug(t, msg);
            }
        }

        /// <summary>
        /// 记录Warn日志
        /// </summary>
        /// <param name="t">全局类型</param>
        /// <param name="ex">异常对象</param>
        public static void Warn(Type t, Exception ex)
        {
            if (log != null)
            {
                log.Warn(t, ex);
            }
        }

        /// <summary>
        /// 记录Warn日志
        /// </summary>
        /// <param name="t">全局类型</param>
        /// <param name="msg">日志内容</param>
        public static void Warn(Type t, string msg)
        {
            if (log != null)
            {
                log.Warn(t, msg);
            }
        }

        /// <summary>
        /// 记录Fatal日志
        /// </summary>
        /// <param name="t">全局类型</param>
        /// <param name="ex">异常对象</param>
        public static void Fatal(Type t, Exception ex)
        {
            if (log != null)
            {
                log.Fatal(t, ex);
            }
        }

        /// <summary>
        /// 记录Fatal日志
        /// </summary>
        /// <param name="t">全局类型</param>
        /// <param name="msg">日志内容</param>
        public static void Fatal(Type t, string msg)
        {
            if (log != null)
            {
                log.Fatal(t, msg);
            }
        }

        /// <summary>
        /// 记录Info日志
        /// </summary>
        /// <param name="t">全局类型</param>
        /// <param name="ex">异常对象</param>
        public static void Info(Type t, Exception ex)
        {
            if (log != null)
            {
                log.Info(t, ex);
            }
        }

        /// <summary>
        /// 记录Info日志
        /// </summary>
        /// <param name="t">全局类型</param>
        /// <param name="msg">日志内容</param>
        public static void Info(Type t, string msg)
        {
            if (log != null)
            {
                log.Info(t, msg);
            }
        }
    }
}
