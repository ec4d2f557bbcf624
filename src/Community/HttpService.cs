/*
 * Sends form POSTs and GETs with HttpWebRequest and returns the response body as a string. Both
 * methods read the same instance settings (agent, referer, timeout, encodings, BaseURL) and attach
 * cookies the same way. On success they return true with the body in the ref parameter. On any
 * exception they pass it to Log.WriteErr and return false, leaving the ref value as it was. The
 * request is aborted in finally either way.
 */
using System;
using System.Net;
using System.IO;
using System.Text;

namespace Community
{
    /// <summary>
    /// Http访问
    /// </summary>
    public class HttpService
    {
        /// <summary>
        /// 连接数目
        /// </summary>
        public static int DefaultConnectionLimit
        {
            // This is the process-wide ServicePointManager limit, so setting it affects every
            // HttpWebRequest in the process, not only this class.
            get { return ServicePointManager.DefaultConnectionLimit; }
            set { ServicePointManager.DefaultConnectionLimit = value; }
        }

        public string UserAgent = "Mozilla/5.0 (compatible; MSIE 10.0; Windows NT 6.1; WOW64; Trident/6.0)"; 
        public string ContentType = "application/x-www-form-urlencoded;charset=utf-8";
        public string BaseURL = "";
        public string Referer = "";
        /// <summary>
        /// Milliseconds, as HttpWebRequest.Timeout expects; 10000 is ten seconds.
        /// </summary>
        public int Timeout = 10000;
        /// <summary>
        /// Both encoding names go to Encoding.GetEncoding inside the try, so an unknown name throws
        /// there and the call returns false.
        /// </summary>
        public string RequestEncoding = "utf-8";
        public string ResponseEncoding = "utf-8";

        public bool PostData(string pData,string pUrl,string pSessionID,string pCookie,ref string pResponseHttp)
        {
            HttpWebRequest mHttpWebResuest = null;
            try
            {
                //确定地址
                mHttpWebResuest = (HttpWebRequest)WebRequest.Create(pUrl);
                //设置超时
                mHttpWebResuest.Timeout = Timeout;
                //设置连接类型
                mHttpWebResuest.UserAgent = UserAgent;
                mHttpWebResuest.Referer = Referer;
                mHttpWebResuest.ContentType = ContentType;
                //设置连接方式
                mHttpWebResuest.Method = "POST";
                //设置连接
                mHttpWebResuest.KeepAlive = false;
                //设置cookie
                if (!String.IsNullOrEmpty ( pCookie) )
                {
                    mHttpWebResuest.CookieContainer = new CookieContainer();
                    // SetCookies parses pCookie in Set-Cookie header form against BaseURL. BaseURL
                    // must therefore be an absolute URI whenever a cookie is given, or the Uri
                    // constructor throws and the call returns false.
                    mHttpWebResuest.CookieContainer.SetCookies(new Uri(BaseURL), pCookie);
                    
                }
                //设置sessionid
                if (!String.IsNullOrEmpty(pSessionID)) {                    
                    // pSessionID is sent as a raw Cookie request header and is not added to the
                    // cookie container.
                    mHttpWebResuest.Headers.Set("Cookie", pSessionID);                    
                }
                //组合参数                
                Encoding encoding = System.Text.Encoding.GetEncoding(RequestEncoding);
                byte[] bs = encoding.GetBytes(pData);
                // ContentLength is the encoded byte count, not the string length: under UTF-8,
                // "a=中" is 3 characters but 5 bytes.
                mHttpWebResuest.ContentLength = bs.Length;
                using (Stream mRequestStream = mHttpWebResuest.GetRequestStream())
                {
                    mRequestStream.Write(bs,0,bs.Length);
                }                
                //获取返回结果
                using (Stream mResponseStream = mHttpWebResuest.GetResponse().GetResponseStream ())
                {
                    // The body is decoded with ResponseEncoding whatever charset the server
                    // declares.
                    using (StreamReader mresponseReader = new StreamReader(mResponseStream, Encoding.GetEncoding( ResponseEncoding)))
                    {                       
                        pResponseHttp = mresponseReader.ReadToEnd();
                    }
                }
                // Reached only after a response was read; an HTTP error status makes GetResponse
                // throw, so that case ends in the catch instead.
                return true;

            }
            catch(Exception e)
            {
                Log.WriteErr(e);
                return false;
            }
            finally
            {
                if (mHttpWebResuest != null) {
                    // Runs on success and failure alike, so the request is cancelled before the
                    // method returns.
                    mHttpWebResuest.Abort();
                    mHttpWebResuest = null;
                }
            }
        }
        /// <summary>
        /// Same steps as PostData, but with no request body and no ContentType; pCookie and
        /// pSessionID are handled the same way.
        /// </summary>
        public bool GetData(string pUrl,string pSessionID,string pCookie,ref string pResponseHttp)
        {
            HttpWebRequest mHttpWebResuest = null;
            try
            {
                //确定地址
                mHttpWebResuest = (HttpWebRequest)WebRequest.Create(pUrl);
                //设置超时
                mHttpWebResuest.Timeout = Timeout;
                //设置连接类型
                mHttpWebResuest.UserAgent = UserAgent;
                mHttpWebResuest.Referer = Referer;
                //设置连接方式
                mHttpWebResuest.Method = "GET";
                //设置连接
                mHttpWebResuest.KeepAlive = false;
                //设置Cookie
                if (!String.IsNullOrEmpty(pCookie))
                {
                    mHttpWebResuest.CookieContainer = new CookieContainer();
                    mHttpWebResuest.CookieContainer.SetCookies(new Uri(BaseURL), pCookie);
                }
                //设置sessionid
                if (!String.IsNullOrEmpty(pSessionID))
                {
                    mHttpWebResuest.Headers.Set("Cookie", pSessionID);
                }
                //获取返回结果
                using (Stream mResponseStream = mHttpWebResuest.GetResponse().GetResponseStream())
                {
                    using (StreamReader mresponseReader = new StreamReader(mResponseStream, Encoding.GetEncoding(ResponseEncoding)))
                    {
                        pResponseHttp = mresponseReader.ReadToEnd();
                    }
                }
                return true;
            }
            catch(Exception e)
            {
                Log.WriteErr(e);
                return false;
            }
            finally
            {
                if (mHttpWebResuest != null)
                {
                    mHttpWebResuest.Abort();
                    mHttpWebResuest = null;
                }
            }
        }

    }
}
