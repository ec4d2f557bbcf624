// Stand-in for the OpenOffice CLI UNO bridge (cli_uno, cli_ure, cli_oootypes ...): there is no UNO
// runtime here, so loading and storing a document hands the file to Debian's LibreOffice
// (soffice --headless --convert-to) with the FilterName the caller passes. ServiceManager also
// carries the "com.sun.star.ServiceManager" ProgId that Interaction.CreateObject looks for.
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using unoidl.com.sun.star.beans;
using unoidl.com.sun.star.frame;
using unoidl.com.sun.star.lang;
using unoidl.com.sun.star.uno;

namespace uno
{
    public struct Any
    {
        public object Value { get; }
        public Any(bool value) { Value = value; }
        public Any(string value) { Value = value; }
    }
}

namespace unoidl.com.sun.star.beans
{
    public class PropertyValue
    {
        public string Name;
        public global::uno.Any Value;
    }
}

namespace unoidl.com.sun.star.uno
{
    public interface XComponentContext
    {
        XMultiServiceFactory getServiceManager();
    }
}

namespace unoidl.com.sun.star.lang
{
    public interface XMultiServiceFactory
    {
        object createInstance(string aServiceSpecifier);
    }

    public interface XComponent
    {
        void dispose();
    }

    public interface XServiceInfo
    {
        bool supportsService(string ServiceName);
    }
}

namespace unoidl.com.sun.star.frame
{
    public interface XComponentLoader
    {
        XComponent loadComponentFromURL(string URL, string TargetFrameName, int SearchFlags, PropertyValue[] Arguments);
    }

    public interface XStorable
    {
        void storeToURL(string aURL, PropertyValue[] aArgs);
    }
}

namespace uno.util
{
    public static class Bootstrap
    {
        public static XComponentContext bootstrap()
        {
            return new ServiceManager();
        }
    }

    /// <summary>
    /// The office: its context, its service manager and its desktop (the component loader).
    /// Creating it fails when soffice is not on PATH.
    /// </summary>
    [ProgId("com.sun.star.ServiceManager")]
    public class ServiceManager : XComponentContext, XMultiServiceFactory, XComponentLoader
    {
        public ServiceManager()
        {
            foreach (string dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
                if (dir != "" && File.Exists(Path.Combine(dir, "soffice"))) return;
            throw new FileNotFoundException("soffice is not on PATH");
        }

        public XMultiServiceFactory getServiceManager()
        {
            return this;
        }

        public object createInstance(string aServiceSpecifier)
        {
            return aServiceSpecifier == "com.sun.star.frame.Desktop" ? this : null;
        }

        public XComponent loadComponentFromURL(string URL, string TargetFrameName, int SearchFlags, PropertyValue[] Arguments)
        {
            string path = LocalPath(URL);
            if (!File.Exists(path)) throw new FileNotFoundException("cannot load " + URL, path);
            return new Document(path);
        }

        /// <summary>"file:///x/a.doc" and "file:////x/a.doc" both give "/x/a.doc".</summary>
        internal static string LocalPath(string url)
        {
            return "/" + url.Substring(url.IndexOf(':') + 1).TrimStart('/');
        }
    }

    /// <summary>
    /// A loaded document: only its file, and the document service the office opens it as (from its
    /// extension). storeToURL refuses a filter of another module, as the office does, then runs one
    /// soffice conversion into a fresh temporary folder and moves the result to the target.
    /// </summary>
    internal class Document : XComponent, XStorable, XServiceInfo
    {
        private readonly string mPath;
        private readonly string mService;

        public Document(string path)
        {
            mPath = path;
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".xls": case ".xlsx": case ".csv": case ".ods":
                    mService = "com.sun.star.sheet.SpreadsheetDocument"; break;
                case ".ppt": case ".pptx": case ".pps": case ".ppsx": case ".odp":
                    mService = "com.sun.star.presentation.PresentationDocument"; break;
                default:
                    mService = "com.sun.star.text.TextDocument"; break;
            }
        }

        public bool supportsService(string ServiceName)
        {
            return ServiceName == mService;
        }

        public void storeToURL(string aURL, PropertyValue[] aArgs)
        {
            string filter = "";
            foreach (PropertyValue p in aArgs)
                if (p.Name == "FilterName") filter = (string)p.Value.Value;
            string module = filter.Substring(0, Math.Max(filter.IndexOf('_'), 0));
            if (mService != (module == "calc" ? "com.sun.star.sheet.SpreadsheetDocument" : module == "impress" ? "com.sun.star.presentation.PresentationDocument" : module == "writer" ? "com.sun.star.text.TextDocument" : null))
                throw new IOException("filter " + filter + " does not apply to a " + mService);
            string target = ServiceManager.LocalPath(aURL);
            string dir = Path.Combine(Path.GetTempPath(), "uno-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                Process proc = new Process();
                proc.StartInfo.FileName = "soffice";
                proc.StartInfo.Arguments = "--headless --convert-to \"pdf:" + filter + "\" --outdir \"" + dir + "\" \"" + mPath + "\"";
                proc.StartInfo.UseShellExecute = false;
                proc.StartInfo.RedirectStandardOutput = true;
                proc.StartInfo.RedirectStandardError = true;
                proc.Start();
                var err = proc.StandardError.ReadToEndAsync();
                string output = proc.StandardOutput.ReadToEnd() + " " + err.Result;
                proc.WaitForExit();
                string result = Path.Combine(dir, Path.GetFileNameWithoutExtension(mPath) + ".pdf");
                if (!File.Exists(result))
                    throw new IOException("soffice could not store " + mPath + " as " + filter + " (exit " + proc.ExitCode + "): " + output.Trim());
                File.Delete(target);
                File.Move(result, target);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        public void dispose()
        {
        }
    }
}
