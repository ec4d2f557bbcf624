/*
 * Builds the machine code and checks dongle features. GetCode hashes the machine name together
 * with every network adapter's physical address, so adding, removing or reordering adapters
 * changes the code. Verify asks MyDog to log in to the named feature and turns any exception into
 * false.
 */
using System;
using System.Net.NetworkInformation;
using System.Text;
using Community;
using IxmeRio.SuperDog;

namespace MCode
{
    /// <summary>
    /// 机器码及加密狗特征验证
    /// </summary>
    public static class MCodeManager
    {
        /// <summary>
        /// 机器码：机器名及各网卡地址的MD5（大写）
        /// </summary>
        public static string GetCode()
        {
            StringBuilder ltBuilder = new StringBuilder(Environment.MachineName);
            foreach (NetworkInterface ltAdapter in NetworkInterface.GetAllNetworkInterfaces())
                ltBuilder.Append("|" + ltAdapter.GetPhysicalAddress());
            return Md5.GetKey(ltBuilder.ToString(), Encoding.UTF8).ToUpper();
        }

        /// <summary>
        /// 验证加密狗特征，如"F12"为特征12
        /// </summary>
        public static bool Verify(string pName)
        {
            try
            {
                // A new MyDog is made for every call. Exceptions are logged and count as a failed
                // check.
                return new MyDog().login(pName);
            }
            catch (Exception e)
            {
                Log.WriteErr(e);
                return false;
            }
        }
    }
}
