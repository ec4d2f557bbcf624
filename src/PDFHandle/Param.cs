/*
 * Carries a conversion's input and output paths to a worker thread, and carries back whether it
 * succeeded. Result starts as false.
 */
namespace PDFHandle
{
    /// <summary>
    /// 转换线程的输入输出参数
    /// </summary>
    public class Param
    {
        public string InPut;
        public string OutPut;
        public bool Result;

        public Param(string pInPut, string pOutPut)
        {
            InPut = pInPut;
            OutPut = pOutPut;
            Result = false;
        }
    }
}
