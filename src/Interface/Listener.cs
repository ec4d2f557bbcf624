/*
 * Serves an HTTP endpoint that reads named fields from the query string and, for POST, from the
 * form body, then runs the operation named by Action and answers with XML. Each request runs
 * through GetContext, then Do, then the Field and Number helpers, and ends in one of the delegates
 * passed to the constructor. A missing or malformed field becomes an ArgumentException, which
 * GetContext turns into an <Err> reply, so no request goes unanswered unless writing the response
 * itself fails.
 */
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using Community;
using Timing;
using WebAutoBack;

namespace Interface
{
    /// <summary>
    /// 网络接口：http://IP:Port/ 上的GET查询或POST表单，Action指定操作，返回XML
    /// </summary>
    public class Listener
    {
        private const string mHead = "<?xml version=\"1.0\" encoding=\"utf-8\"?>";
        private HttpListener mListener;
        private QueueIn mQueueIn;
        private GetQueueSituation mGetQueueSituation;
        private GetQueueSituationByName mGetQueueSituationByName;
        private Cancel mCancel;
        private AddTimer mAddTimer;
        private DeleteTimer mDeleteTimer;
        private ViewTimer mViewTimer;
        private GetMCode mGetMCode;
        private WebBackUp mUpdateWebBackUp;
        private WebBackUp mDeleteWebBackUp;
        private ViewWebBackUp mViewWebBackUp;
        private Verify mVerify;

        public Listener(QueueIn pQueueIn, GetQueueSituation pGetQueueSituation, GetQueueSituationByName pGetQueueSituationByName, Cancel pCancel, AddTimer pAddTimer, DeleteTimer pDeleteTimer, ViewTimer pViewTimer, GetMCode pGetMCode, WebBackUp pUpdateWebBackUp, WebBackUp pDeleteWebBackUp, ViewWebBackUp pViewWebBackUp, Verify pVerify, string pIP, int pPort)
        {
            mQueueIn = pQueueIn;
            mGetQueueSituation = pGetQueueSituation;
            mGetQueueSituationByName = pGetQueueSituationByName;
            mCancel = pCancel;
            mAddTimer = pAddTimer;
            mDeleteTimer = pDeleteTimer;
            mViewTimer = pViewTimer;
            mGetMCode = pGetMCode;
            mUpdateWebBackUp = pUpdateWebBackUp;
            mDeleteWebBackUp = pDeleteWebBackUp;
            mViewWebBackUp = pViewWebBackUp;
            mVerify = pVerify;
            // If the prefix is invalid or the port is taken, the error is only logged. The object
            // still exists but answers nothing.
            try
            {
                mListener = new HttpListener();
                mListener.Prefixes.Add("http://" + pIP + ":" + pPort + "/");
                mListener.Start();
                // The first BeginGetContext starts the accept loop that GetContext keeps going.
                mListener.BeginGetContext(new AsyncCallback(GetContext), null);
                Log.Write("Listener==>>开始监听[http://" + pIP + ":" + pPort + "/]");
            }
            catch (Exception e)
            {
                Log.WriteErr(e);
            }
        }

        private void GetContext(IAsyncResult pResult)
        {
            HttpListenerContext ltContext;
            try
            {
                ltContext = mListener.EndGetContext(pResult);
                // The next accept is armed before this request is handled, so requests can
                // overlap. If EndGetContext throws, for example after the listener is stopped, the
                // loop ends here.
                mListener.BeginGetContext(new AsyncCallback(GetContext), null);
            }
            catch (Exception e)
            {
                Log.WriteErr(e);
                return;
            }
            string ltXml;
            try
            {
                NameValueCollection ltFields = HttpUtility.ParseQueryString(ltContext.Request.Url.Query, Encoding.UTF8);
                if (ltContext.Request.HttpMethod == "POST")
                {
                    using (StreamReader ltReader = new StreamReader(ltContext.Request.InputStream, Encoding.UTF8))
                        ltFields.Add(HttpUtility.ParseQueryString(ltReader.ReadToEnd(), Encoding.UTF8));
                }
                ltXml = Do(ltFields);
            }
            catch (Exception e)
            {
                Log.WriteErr(e);
                // The exception message goes inside the XML escaped, so characters like < in file
                // paths don't break the reply.
                ltXml = mHead + "<Root><Err>" + Function.XmlEscape(e.Message) + "</Err></Root>";
            }
            try
            {
                byte[] ltBytes = Encoding.UTF8.GetBytes(ltXml);
                ltContext.Response.ContentType = "text/xml; charset=utf-8";
                // The length is set from the UTF-8 bytes, not from the string length, because
                // Chinese text takes more than one byte per character.
                ltContext.Response.ContentLength64 = ltBytes.Length;
                ltContext.Response.OutputStream.Write(ltBytes, 0, ltBytes.Length);
                ltContext.Response.Close();
            }
            catch (Exception e)
            {
                Log.WriteErr(e);
            }
        }

        private string Do(NameValueCollection pFields)
        {
            // If Action is missing, the value is null, no case matches, and the error at the end
            // reports empty brackets.
            string ltAction = pFields["Action"];
            switch (ltAction)
            {
                case "QueueIn":
                    string ltFullPath = Field(pFields, "FullPath");
                    Task ltTask = new Task();
                    ltTask.Name = Path.GetFileName(ltFullPath);
                    ltTask.Path = Path.GetDirectoryName(ltFullPath);
                    ltTask.FullPath = ltFullPath;
                    // For a FullPath ending in "a.DOC", Name is "a.DOC" and Extension is ".doc",
                    // lower-cased so that the CheckSetting lists can match it.
                    ltTask.Extension = Path.GetExtension(ltFullPath).ToLower();
                    ltTask.SavePath = Field(pFields, "SavePath");
                    // The parse ignores case and takes names or numbers, so "pageswf" and "1" both
                    // give PageSwf.
                    ltTask.FileFormat = (FileFormat)Enum.Parse(typeof(FileFormat), Field(pFields, "FileFormat"), true);
                    // Resolution and CallBackUrl are optional: if they are absent, the indexer
                    // gives null instead of throwing as Field does.
                    ltTask.Resolution = pFields["Resolution"];
                    ltTask.CallBackUrl = pFields["CallBackUrl"];
                    // Output paths are built from SavePath with backslashes. For example, SavePath
                    // "out" and source "a.doc" give "out\a.pdf" and "out\Pic".
                    ltTask.PDFPath = ltTask.SavePath + "\\" + Path.GetFileNameWithoutExtension(ltFullPath) + ".pdf";
                    ltTask.PICPath = ltTask.SavePath + "\\Pic";
                    ltTask.CreateTime = DateTime.Now;
                    mQueueIn(ltTask);
                    return Result(1);
                case "View":
                    // The delegate's string becomes the whole response, with no XML head added
                    // here.
                    return mGetQueueSituation();
                case "ViewByName":
                    return mGetQueueSituationByName(Field(pFields, "Name"));
                case "Cancel":
                    mCancel(Field(pFields, "Name"));
                    return Result(1);
                case "AddTimer":
                    UserTimer ltTimer = new UserTimer(null);
                    // Only the exact value 1 turns these flags on. Any other number, 0 included,
                    // leaves them off.
                    ltTimer.IsCycle = Number(pFields, "IsCycle") == 1;
                    ltTimer.CycleType = Number(pFields, "CycleType");
                    ltTimer.Interval = Number(pFields, "Interval");
                    // The time must match "yyyy-MM-dd HH:mm:ss" exactly, such as "2000-01-02
                    // 03:04:05". Any other form throws FormatException, which GetContext reports
                    // as <Err>.
                    ltTimer.FirstRunTime = DateTime.ParseExact(Field(pFields, "FirstRunTime"), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                    ltTimer.URL = Field(pFields, "URL");
                    ltTimer.HasReturn = Number(pFields, "HasReturn") == 1;
                    ltTimer.ReturnValue = Field(pFields, "ReturnValue");
                    ltTimer.ResubmitInterval = Number(pFields, "ResubmitInterval");
                    ltTimer.WebId = Field(pFields, "WebId");
                    // The ID returned by the timer callback is sent back so the caller can use it
                    // later with DeleteTimer and ViewTimer.
                    return mHead + "<Root><ID>" + mAddTimer(ltTimer) + "</ID></Root>";
                case "DeleteTimer":
                    return Result(mDeleteTimer(Number(pFields, "ID"), Field(pFields, "WebId")));
                case "ViewTimer":
                    return mViewTimer(Number(pFields, "ID"), Field(pFields, "WebId"));
                case "GetMCode":
                    // The machine code is inserted without XmlEscape.
                    return mHead + "<Root><MCode>" + mGetMCode() + "</MCode></Root>";
                case "Verify":
                    return Result(mVerify(Field(pFields, "Name")) ? 1 : 0);
                case "UpdateWebBackUp":
                    WebSite ltSite = new WebSite();
                    ltSite.WebName = Field(pFields, "WebName");
                    ltSite.WebPath = Field(pFields, "WebPath");
                    ltSite.WebServerName = Field(pFields, "WebServerName");
                    ltSite.DataPath = Field(pFields, "DataPath");
                    ltSite.DataServerName = Field(pFields, "DataServerName");
                    ltSite.BackUpFolder = Field(pFields, "BackUpFolder");
                    ltSite.BackMode = (uint)Number(pFields, "BackMode");
                    ltSite.Hour = Number(pFields, "Hour");
                    ltSite.Minute = Number(pFields, "Minute");
                    ltSite.SignFile = Field(pFields, "SignFile");
                    ltSite.ZipKey = Field(pFields, "ZipKey");
                    mUpdateWebBackUp(ltSite);
                    return Result(1);
                case "DeleteWebBackUp":
                    // Only WebPath is set, so the delete callback has to find the site by its
                    // path.
                    WebSite ltDelete = new WebSite();
                    ltDelete.WebPath = Field(pFields, "WebPath");
                    mDeleteWebBackUp(ltDelete);
                    return Result(1);
                case "ViewWebBackUp":
                    return mViewWebBackUp(Field(pFields, "WebPath"));
            }
            // Any Action not listed above ends here, and GetContext turns the error into an <Err>
            // reply.
            throw new ArgumentException("未知的操作[" + ltAction + "]");
        }

        private static string Result(int pResult)
        {
            return mHead + "<Root><Result>" + pResult + "</Result></Root>";
        }

        private static string Field(NameValueCollection pFields, string pName)
        {
            string ltValue = pFields[pName];
            // Only a missing field is rejected. An empty value such as "Name=" passes through as
            // "".
            if (ltValue == null) throw new ArgumentException("缺少参数[" + pName + "]");
            return ltValue;
        }

        private static int Number(NameValueCollection pFields, string pName)
        {
            int ltValue;
            // TryParse uses the current culture and accepts integers only, so "1.0" or a blank
            // value gives a format error.
            if (!int.TryParse(Field(pFields, pName), out ltValue)) throw new ArgumentException("参数格式错误[" + pName + "]");
            return ltValue;
        }
    }
}
