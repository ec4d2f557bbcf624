namespace Community
{
    /// <summary>
    /// 日志输出委托，写入一行日志
    /// </summary>
    public delegate void WriteLineLog(string pLogString);
}
