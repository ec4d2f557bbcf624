/*
 * Converts text, spreadsheet and presentation files, including OpenDocument ones, to PDF through
 * an office suite reached over UNO. File2PDF calls KillProcess for the soffice process names and
 * runs the private File2PDF(object) worker on its own thread with a Param. It then waits up to
 * TimeOut milliseconds for the Result the worker leaves there. The worker checks the files, turns
 * both paths into file URLs with PathConverter and loads the input hidden. saveDocument then picks
 * a PDF filter to match the loaded document.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using uno.util;
using unoidl.com.sun.star.lang;
using unoidl.com.sun.star.frame;
using Community;

namespace PDFHandle
{
    public static class OO2PDF
    {
        /// <summary>
        /// A single list covers every input type, because one loader opens them all; CheckFile
        /// matches it against the lower-cased extension.
        /// </summary>
        public static List<string> ExtName = new List<string>() { ".doc", ".docx", ".txt", ".ppt", ".pptx", ".pps", ".ppsx", ".xls", ".xlsx", ".csv", ".odp", ".ods", ".odt" };
        /// <summary>
        /// Per-conversion limit in milliseconds, separate from O2PDF.TimeOut; 300000 is five
        /// minutes.
        /// </summary>
        public static int TimeOut = 300000;

        /// <summary>
        /// 将办公文档转换成PDF文件
        /// 支持DOC,TXT,DOCX,PPT,PPTX,PPS,PPSX,XLS,XLSX,CSV
        /// 支持OPEN OFFICE
        /// 需关闭OPEN OFFICE
        /// </summary>
        /// <param name="pInPut"></param>
        /// <param name="pOutPut"></param>
        /// <returns></returns>
        public static bool File2PDF(string pInPut, string pOutPut)
        {
            try
            {
                // Both soffice.bin and soffice are passed to KillProcess, here before the
                // conversion and again in finally.
                Function.KillProcess("soffice.bin");
                Function.KillProcess("soffice");
                Param para = new Param(pInPut, pOutPut);
                // Resolves to the private File2PDF(object) overload, the one that matches
                // ParameterizedThreadStart.
                Thread td = new Thread(new ParameterizedThreadStart(File2PDF));
                td.Start(para);
                td.Join(TimeOut);
                if (td.IsAlive)
                {
                    Log.Write("OO2PDF.File2PDF==>>[转换超时]");
                    td.Abort();
                    return false;
                }
                else
                    return para.Result;
            }
            catch (Exception ex)
            {
                Log.WriteErr(ex);
                return false;
            }
            finally
            {
                Function.KillProcess("soffice.bin");
                Function.KillProcess("soffice");
            }
        }

        /// <summary>
        /// Here CheckFile runs before the try. It catches its own exceptions, so a rejection still
        /// sets Result to false.
        /// </summary>
        private static void File2PDF(object pObj)
        {
            Param para = (Param)pObj;
            Log.Write("OO2PDF.File2PDF==>>[" + para.InPut + "]");
            if (!CheckFile(para.InPut, para.OutPut, ExtName))
            {
                para.Result = false;
                return;
            }
            try
            {
                string path1 = PathConverter(para.InPut);
                string path2 = PathConverter(para.OutPut);
                // The Hidden property set to true makes the loader open the document without
                // showing a window.
                unoidl.com.sun.star.beans.PropertyValue[] property = new unoidl.com.sun.star.beans.PropertyValue[1];
                property[0] = new unoidl.com.sun.star.beans.PropertyValue();
                property[0].Name = "Hidden";
                property[0].Value = new uno.Any(true);
                // Bootstrap.bootstrap connects to an office process, starting one when needed, and
                // returns its component context; the Desktop service from its service manager is
                // the loader used below.
                unoidl.com.sun.star.uno.XComponentContext context = Bootstrap.bootstrap();
                XMultiServiceFactory service = (XMultiServiceFactory)context.getServiceManager();
                XComponentLoader component = (XComponentLoader)service.createInstance("com.sun.star.frame.Desktop");
                // Loaded hidden into a new frame ("_blank").
                XComponent doc = component.loadComponentFromURL(path1, "_blank", 0, property);
                // The office gives null for a file it cannot load.
                if (doc == null)
                {
                    throw new IOException("无法加载文件[" + para.InPut + "]");
                }
                // saveDocument writes the PDF with storeToURL, which stores a copy; dispose then
                // closes the loaded document.
                saveDocument(doc, path2);
                doc.dispose();
                Log.Write("OO2PDF.File2PDF==>>[" + para.InPut + "]==>>[" + para.OutPut + "]");
                para.Result = true;
            }
            catch (Exception ex)
            {
                Log.WriteErr(ex);
                para.Result = false;
            }
        }

        /// <summary>
        /// Stores the loaded document as PDF at pURL using a single FilterName property. Example:
        /// an .xls input loads as a spreadsheet and gets calc_pdf_Export, a .pptx gets
        /// impress_pdf_Export, and anything else, such as .docx, falls back to writer_pdf_Export.
        /// </summary>
        private static void saveDocument(XComponent pXComponent, string pURL)
        {
            unoidl.com.sun.star.beans.PropertyValue[] saveProps = new unoidl.com.sun.star.beans.PropertyValue[1];
            saveProps[0] = new unoidl.com.sun.star.beans.PropertyValue();
            saveProps[0].Name = "FilterName";
            // The PDF export filter has to belong to the module of the loaded document.
            XServiceInfo info = (XServiceInfo)pXComponent;
            saveProps[0].Value = new uno.Any(info.supportsService("com.sun.star.sheet.SpreadsheetDocument") ? "calc_pdf_Export" : info.supportsService("com.sun.star.presentation.PresentationDocument") ? "impress_pdf_Export" : "writer_pdf_Export");
            XStorable xStorable = (XStorable)pXComponent;
            xStorable.storeToURL(pURL, saveProps);
        }

        private static string PathConverter(string pPath)
        {
            try
            {
                pPath = pPath.Replace("\\\\", "\\");
                pPath = pPath.Replace("\\", "/");
                return "file:///" + pPath;
            }
            catch (Exception ex)
            {
                Log.WriteErr(ex);
                return "";
            }
        }

        /// <summary>
        /// Same checks as O2PDF.CheckFile: existing input, listed lower-case extension, and an
        /// output path containing a backslash whose folder is created if missing; failures are
        /// logged and return false.
        /// </summary>
        private static bool CheckFile(string pInPut, string pOutPut, List<string> pExtLst)
        {
            try
            {
                if (!File.Exists(pInPut))
                {
                    Log.Write("OO2PDF.CheckFile==>>源文件不存在[" + pInPut + "]");
                    return false;
                }
                // 扩展名检验
                FileInfo fi = new FileInfo(pInPut);
                string ext = fi.Extension.ToLower();
                if (pExtLst.IndexOf(ext) == -1)
                {
                    Log.Write("OO2PDF.CheckFile==>>不支持的文件类型[" + ext + "]");
                    return false;
                }
                string pth = pOutPut.Substring(0, pOutPut.LastIndexOf("\\"));
                if (!Directory.Exists(pth)) Directory.CreateDirectory(pth);
                return true;
            }
            catch (Exception ex)
            {
                Log.WriteErr(ex);
                return false;
            }
        }
    }
}
