/*
 * Shared setup for every test class in the Service collection: one ServiceFixture clears files
 * left by earlier runs, starts the service in its own application domain and routes the test
 * domain's Log output into Lines. Tests then talk to the service with HTTP form posts through Ask
 * and AskAt, read its log file, poll with WaitFor, build sample PDFs with Ghostscript, and receive
 * the service's callbacks on CallBack listeners.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxmeRio.Tests
{
    /// <summary>
    /// Starts the service once through Service1.InIt, with a clean state, in a domain based on the
    /// test folder as the service host sets it up: the folder ends in "/" and the exe's config is used.
    /// </summary>
    public class ServiceFixture
    {
        /// <summary>
        /// Trimming and re-adding "/" leaves exactly one trailing slash, as names are appended to
        /// Root directly.
        /// </summary>
        public static readonly string Root = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/') + "/";
        public static readonly string Work = Path.Combine(Path.GetTempPath(), "ixmerio-tests");

        /// <summary>
        /// What the code run directly by the tests, in the test domain, logs.
        /// </summary>
        public static readonly List<string> Lines = new List<string>();

        public ServiceFixture()
        {
            // Set first, so anything logged in this domain from here on lands in Lines; the lock
            // guards against writes from other threads.
            Community.Log.Write = line => { lock (Lines) Lines.Add(line); };
            // Removes state saved by a previous run before the service starts; File.Delete does
            // not throw when a file is absent.
            foreach (string name in new[] { "Storage.Ser", "WillDelete.Ser", "BackUp.ser", "Task.tm", "services.list" })
                File.Delete(Root + name);
            foreach (string folder in new[] { "Log", "ErrorFile" })
                if (Directory.Exists(Root + folder)) Directory.Delete(Root + folder, true);
            if (Directory.Exists(Work)) Directory.Delete(Work, true);
            Directory.CreateDirectory(Work);
            Environment.SetEnvironmentVariable("SERVICES_FILE", Root + "services.list");
            // The domain uses Root as its base and the exe's config file, so the service reads the
            // settings its host would give it, with statics apart from the test domain's.
            AppDomainSetup setup = new AppDomainSetup { ApplicationBase = Root, ConfigurationFile = Root + "IxmeRio.exe.config" };
            AppDomain domain = AppDomain.CreateDomain("IxmeRio", null, setup);
            ((Service1)domain.CreateInstanceAndUnwrap("IxmeRio", "IxmeRio.Service1")).InIt();
        }

        public static string Ask(params string[] pFields)
        {
            // 10012 is the port in the test config, which RestartTests rewrites to 10013 for its
            // copy.
            return AskAt(10012, pFields);
        }

        public static string AskAt(int pPort, params string[] pFields)
        {
            NameValueCollection form = new NameValueCollection();
            // Fields come as name, value pairs; ("Action", "View") becomes the form field
            // Action=View.
            for (int i = 0; i < pFields.Length; i += 2) form.Add(pFields[i], pFields[i + 1]);
            using (WebClient client = new WebClient())
                return Encoding.UTF8.GetString(client.UploadValues("http://127.0.0.1:" + pPort + "/", form));
        }

        public static string Log(string pRoot = null)
        {
            // FileShare.ReadWrite lets the log be read while the service still holds it open for
            // writing; pRoot must end in "/".
            using (FileStream stream = new FileStream((pRoot ?? Root) + "Log/Service.log", FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                return new StreamReader(stream).ReadToEnd();
        }

        public static void WaitFor(Func<bool> pDone, int pSeconds)
        {
            DateTime end = DateTime.Now.AddSeconds(pSeconds);
            // The condition is checked first and then every 200 ms, so 60 seconds allow about 300
            // checks before TimeoutException.
            while (!pDone())
            {
                if (DateTime.Now > end) throw new TimeoutException();
                Thread.Sleep(200);
            }
        }

        public static string Run(string pFile, string pArguments)
        {
            ProcessStartInfo info = new ProcessStartInfo(pFile, pArguments) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process process = Process.Start(info))
            {
                // Output is read to the end before WaitForExit so a full output pipe cannot keep
                // the child from exiting.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        /// <summary>
        /// A PDF with one line of text on each page.
        /// </summary>
        public static string MakePdf(string pName, params string[] pPages)
        {
            string path = Path.Combine(Work, pName);
            string ps = "/Helvetica findfont 24 scalefont setfont";
            // Each page's text becomes a PostScript string drawn at 72,700 and followed by
            // showpage, so two texts give a two-page PDF.
            foreach (string page in pPages) ps += " 72 700 moveto (" + page + ") show showpage";
            Run("gs", "-q -sDEVICE=pdfwrite -o \"" + path + "\" -c \"" + ps + "\"");
            return path;
        }
    }

    [CollectionDefinition("Service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture> { }

    /// <summary>
    /// A local HTTP listener that records the bodies posted to it; while Hold is reset it keeps each
    /// caller waiting.
    /// </summary>
    public class CallBack : IDisposable
    {
        /// <summary>
        /// Shared by all listeners and raised atomically, so each CallBack gets its own port,
        /// starting at 18101.
        /// </summary>
        private static int mPort = 18100;
        private HttpListener mListener = new HttpListener();
        public readonly List<string> Bodies = new List<string>();
        /// <summary>
        /// Starts set, so replies go out at once until a test resets it.
        /// </summary>
        public readonly ManualResetEvent Hold = new ManualResetEvent(true);
        public string Url;
        public string Answer = "ok";
        public string Cookie;

        public CallBack()
        {
            Url = "http://127.0.0.1:" + Interlocked.Increment(ref mPort) + "/";
            mListener.Prefixes.Add(Url);
            mListener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    HttpListenerContext context = mListener.GetContext();
                    string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    Cookie = context.Request.Headers["Cookie"];
                    // A request without a body, such as a GET, is recorded by its path and query;
                    // the text is percent-unescaped, so a=%E4%B8%AD reads a=中.
                    lock (Bodies) Bodies.Add(Uri.UnescapeDataString(body.Length > 0 ? body : context.Request.Url.PathAndQuery));
                    // The body is recorded before this wait, so a test can see a held callback
                    // while its caller still waits for the reply.
                    Hold.WaitOne();
                    byte[] answer = Encoding.UTF8.GetBytes(Answer);
                    context.Response.OutputStream.Write(answer, 0, answer.Length);
                    context.Response.Close();
                }
            }
            catch (Exception) { }
        }

        public string[] Received()
        {
            lock (Bodies) return Bodies.ToArray();
        }

        public void Dispose()
        {
            // Released first so a reply still held in Serve goes out before the listener closes.
            Hold.Set();
            mListener.Close();
        }
    }
}
