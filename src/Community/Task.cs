/*
 * Holds one serializable conversion job: source file details, output paths, timing, a numeric
 * state and a callback URL. Nearly every property is a plain get/set pair. Only Remark does work:
 * when it changes to a new non-empty value, it calls Function.SendMSG with the callback URL, the
 * new remark and the current State. State and CallBackUrl should therefore be set before Remark so
 * that the message carries them.
 */
using System;

namespace Community {
  /// <summary>
  /// 任务
  /// </summary>
  [Serializable]
  public class Task {
    /// <summary>
    /// 名称
    /// </summary>
    private string name;
    public string Name {
      get { return name; }
      set { name = value; }
    }

    /// <summary>
    /// 保存路径
    /// </summary>
    private string path;
    public string Path {
      get { return path; }
      set { path = value; }
    }
    /// <summary>
    /// 全路径(包括相对路径等的)
    /// </summary>
    private string fullPath;
    public string FullPath {
      get { return fullPath; }
      set { fullPath = value; }
    }

    /// <summary>
    /// 扩展名
    /// </summary>
    private string extension;
    public string Extension {
      get { return extension; }
      set { extension = value; }
    }
    /// <summary>
    ///分辨率
    /// </summary>
    private string resolution;
    public string Resolution {
      get { return resolution; }
      set { resolution = value; }
    }
    /// <summary>
    /// 创建时间
    /// </summary>
    private DateTime createTime;
    public DateTime CreateTime {
      get { return createTime; }
      set { createTime = value; }
    }
    /// <summary>
    /// 开始时间
    /// </summary>
    private DateTime startTime;
    public DateTime StartTime {
      get { return startTime; }
      set { startTime = value; }
    }
    /// <summary>
    /// 转档状态
    /// </summary>
    /// <code>
    /// -1：转档失败
    ///  0：未开始
    ///  1：进行中
    ///  2：转档完成
    /// </code>
    private int state;
    /// <summary>
    /// The setter accepts any int and sends nothing, so a state change reaches the callback only
    /// through a later Remark change.
    /// </summary>
    public int State {
      get { return state; }
      set { state = value; }
    }

    /// <summary>
    /// 源文件格式
    /// </summary>
    private FileFormat fileFormat;
    public FileFormat FileFormat {
      get { return fileFormat; }
      set { fileFormat = value; }
    }

    private string mRemark = string.Empty;
    public string Remark {
      get {
        return mRemark;
      }
      set {
        // Null, empty or repeated text is ignored; setting "a" and then "a" again sends one
        // message.
        if (!string.IsNullOrEmpty(value) && value != mRemark) {
          mRemark = value;
          // If SendMSG throws, the exception leaves the setter after mRemark has already been
          // updated.
          Function.SendMSG(CallBackUrl, Remark, State);
        }
      }
    }

    /// <summary>
    /// PDF路径
    /// </summary>
    private string pdfPath;
    public string PDFPath {
      get { return pdfPath; }
      set { pdfPath = value; }
    }

    /// <summary>
    /// PIC路径
    /// </summary>
    private string picPath;
    public string PICPath {
      get { return picPath; }
      set { picPath = value; }
    }
    /// <summary>
    /// 本次任务保存路径
    /// </summary>
    private string savePath;
    public string SavePath {
      get { return savePath; }
      set { savePath = value; }
    }

    /// <summary>
    /// 回调地址
    /// </summary>
    private string callBackUrl;
    /// <summary>
    /// The Remark setter reads this at the moment of each change.
    /// </summary>
    public string CallBackUrl {
      get { return callBackUrl; }
      set { callBackUrl = value; }
    }
  }
}
