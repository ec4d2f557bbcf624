/*
 * Runs the licence check at start-up and then every 10 minutes on a System.Timers thread, writing
 * each pass or failure to the log only. IsEnableCT tells callers whether the dongle runtime DLL
 * sits in the program folder before they call Start.
 */
using System;
using System.IO;
using System.Timers;
using Community;

namespace MCode
{
    /// <summary>
    /// 授权检查定时器：启动时及每10分钟验证一次默认特征，只记录日志
    /// </summary>
    public static class CT
    {
        private static Timer mTimer;

        /// <summary>
        /// 程序目录下有加密狗运行库时启用
        /// </summary>
        public static bool IsEnableCT()
        {
            return File.Exists(AppDomain.CurrentDomain.BaseDirectory + "dog_net_windows.dll");
        }

        public static void Start()
        {
            Check();
            // 10 * 60 * 1000 ms is 600000 ms, or 10 minutes. AutoReset makes it repeat.
            mTimer = new Timer(10 * 60 * 1000);
            mTimer.AutoReset = true;
            mTimer.Elapsed += new ElapsedEventHandler(TimerElapsed);
            mTimer.Enabled = true;
        }

        private static void TimerElapsed(object sender, ElapsedEventArgs e)
        {
            Check();
        }

        private static void Check()
        {
            Log.Write("CT.Check==>>授权检查[" + (MCodeManager.Verify("F0") ? "通过" : "未通过") + "]");
        }
    }
}
