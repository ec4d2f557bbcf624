/*
 * Routes error reports to an externally assigned delegate, so the host decides where log lines go.
 */
using System;

namespace Community
{
    /// <summary>
    /// 外接定义的日志输出接口，在意外断开时可通过外接日志活动，写入本地日志文件，或者通过其他方式，写入其他文件路径，来排除问题。
    /// </summary>
    public static class Log
    {
        public static WriteLineLog Write;
        /// <summary>
        /// 将系统级异常写入日志，剔除所有\r 和 \n ,因为日志文件经常会用这两个符号 标识编写方式。
        /// </summary>
        /// <param name="pException">需要写入的异常</param>
        public static void WriteErr(Exception pException)
        {
           // Write must be assigned first, and only the last stack frame is kept: a trace ending "
           // at C.D()" with message "bad\r\ninput" writes "   at C.D()==>>[badinput]".
           string mReplace= pException.Message.Replace("\r","").Replace("\n","");
            string mStackTrace = pException.StackTrace;
            string[] mLines = mStackTrace.Split('\n');
            string mLastLine = mLines[mLines.Length - 1].Replace("\r", "").Replace("\n", "");
            Write(mLastLine + "==>>[" + mReplace + "]");
        }
        
    }
}
