/*
 * Decides which conversion route handles a file extension and whether each route can run. WD, PP,
 * EX, VS and OO hold extension lists separated by "|". Check must run before the Ready flags are
 * read: it tries to create each suite's COM server, within the limits of the chosen option, and
 * logs the result.
 */
using System;
using Community;

namespace IxmeRio
{
    /// <summary>
    /// 转换方案检查：各方案支持的扩展名（以"|"分隔）及Office/Open Office是否可用
    /// </summary>
    public static class CheckSetting
    {
        public static string WD = "";
        public static string PP = "";
        public static string EX = "";
        public static string VS = "";
        public static string OO = "";

        /// <summary>
        /// Office方案可用
        /// </summary>
        public static bool OReady;
        /// <summary>
        /// Open Office方案可用
        /// </summary>
        public static bool OOReady;

        /// <summary>
        /// 0：两种方案 1：仅Office 2：仅Open Office
        /// </summary>
        public static void Check(int pOptions)
        {
            // Option 2 leaves Office off. Any value other than 1 or 2 tries both suites, the same
            // as 0.
            OReady = pOptions != 2 && Function.CanCreate("Word.Application");
            // Option 1 leaves Open Office off, and otherwise the service manager must be
            // creatable.
            OOReady = pOptions != 1 && Function.CanCreate("com.sun.star.ServiceManager");
            Log.Write("CheckSetting==>>方案[" + pOptions + "] Office[" + (OReady ? "可用" : "不可用") + "] Open Office[" + (OOReady ? "可用" : "不可用") + "]");
            Log.Write("CheckSetting==>>Word[" + WD + "] PowerPoint[" + PP + "] Excel[" + EX + "] Visio[" + VS + "] Open Office[" + OO + "]");
        }

        public static bool IsDoc(string pExt) { return InList(WD, pExt); }
        public static bool IsPPT(string pExt) { return InList(PP, pExt); }
        public static bool IsXLS(string pExt) { return InList(EX, pExt); }
        public static bool IsVSD(string pExt) { return InList(VS, pExt); }

        private static bool InList(string pList, string pExt)
        {
            // Matching ignores case, and each entry must include the dot in the same form as
            // Task.Extension. With WD ".doc|.docx", IsDoc(".DOCX") is true and IsDoc("doc") is
            // false. An empty list splits to one empty entry, so it matches only "".
            foreach (string ltExt in pList.Split('|'))
                if (string.Equals(ltExt, pExt, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
    }
}
