/*
 * Lists the output kinds a conversion task can ask for; Listener parses them by name or number.
 */
namespace Community
{
    /// <summary>
    /// 输出格式：图片、分页SWF、单个SWF
    /// </summary>
    public enum FileFormat
    {
        Pic = 0,
        PageSwf = 1,
        SingleSwf = 2
    }
}
