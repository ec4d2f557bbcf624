/*
 * Converts Word, PowerPoint, Visio and Excel files to PDF through COM, and writes a PowerPoint
 * deck's slide text to an XML file. Each public method calls KillProcess with the matching
 * application's process name and puts both paths in a Param. It then starts the private overload
 * of the same name on a new thread, waits up to TimeOut milliseconds and returns the Result the
 * worker left in that Param. Every worker first runs CheckFile against one of the extension lists,
 * then creates the application from a CLSID, opens the input and saves or exports to the output
 * path. The workers only drop their reference to the application, and every wrapper calls
 * KillProcess again in its finally block.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Community;

namespace PDFHandle
{
    public static class O2PDF
    {
        /// <summary>
        /// Accepted input extensions for Doc2PDF. CheckFile compares them with the input's
        /// lower-cased extension, so entries must be lower case with a leading dot; the lists are
        /// public and mutable, and adding an entry widens what the worker accepts.
        /// </summary>
        public static List<string> Doc = new List<string>() { ".doc", ".docx", ".txt" };
        /// <summary>
        /// Shared by Ppt2PDF and Ppt2XML, so both accept the same four slide extensions.
        /// </summary>
        public static List<string> Ppt = new List<string>() { ".ppt", ".pptx", ".pps", ".ppsx" };
        public static List<string> Xls = new List<string>() { ".xls", ".xlsx", ".csv" };
        public static List<string> Vsd = new List<string>() { ".vsd" };

        /// <summary>
        /// 文件转换超时时间(单位：毫秒，默认：300000)
        /// </summary>
        public static int TimeOut = 300000;

        /// <summary>
        /// 将文档转换为PDF
        /// </summary>
        /// <param name="pInPut">源文件（支持DOC,TXT,DOCX）</param>
        /// <param name="pOutPut">输出文件（.PDF）</param>
        /// <returns></returns>
        public static bool Doc2PDF(string pInPut, string pOutPut)
        {
            try
            {
                // KillProcess is called with Word's process name here, before the new instance is
                // created, and again in finally, after the worker has ended or the wait has given
                // up.
                Function.KillProcess("WINWORD");
                // The same Param object goes to the worker and is read back here. A thread start
                // delegate returns nothing, so para.Result is the only way the outcome comes back.
                Param para = new Param(pInPut, pOutPut);
                // The method group resolves to the private Doc2PDF(object) overload, the only one
                // that matches ParameterizedThreadStart's single object parameter.
                Thread td = new Thread(new ParameterizedThreadStart(Doc2PDF));
                td.Start(para);
                // Join returns when the worker ends or after TimeOut milliseconds (300000, five
                // minutes, by default); IsAlive then tells a finished worker from one that is
                // still running.
                td.Join(TimeOut);
                if (td.IsAlive)
                {
                    Log.Write("O2PDF.Doc2PDF==>>[转换超时]");
                    td.Abort();
                    return false;
                }
                else
                    return para.Result;
            }
            catch (Exception ex)
            {
                // Only failures in this thread land here, such as creating or starting the thread;
                // the worker catches its own exceptions, and they never reach this catch.
                Log.WriteErr(ex);
                return false;
            }
            finally
            {
                Function.KillProcess("WINWORD");
            }
        }

        /// <summary>
        /// 将幻灯片转换为PDF
        /// </summary>
        /// <param name="pInPut">源文件（支持PPT,PPTX,PPSX,PPSX）</param>
        /// <param name="pOutPut">输出文件（.PDF）</param>
        /// <returns></returns>
        public static bool Ppt2PDF(string pInPut, string pOutPut)
        {
            try
            {
                // Same wrapper pattern as Doc2PDF, with PowerPoint's process name and the
                // Ppt2PDF(object) worker.
                Function.KillProcess("POWERPNT");
                Param para = new Param(pInPut, pOutPut);
                Thread td = new Thread(new ParameterizedThreadStart(Ppt2PDF));
                td.Start(para);
                td.Join(TimeOut);
                if (td.IsAlive)
                {
                    Log.Write("O2PDF.Ppt2PDF==>>[转换超时]");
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
                Function.KillProcess("POWERPNT");
            }
        }

        /// <summary>
        /// 将visio绘图文件转换成PDF
        /// </summary>
        /// <param name="pInPut">源文件（支持VSD）</param>
        /// <param name="pOutPut">输出文件（.PDF）</param>
        /// <returns></returns>
        public static bool Vsd2PDF(string pInPut, string pOutPut)
        {
            try
            {
                // Same wrapper pattern, with Visio's process name and the Vsd2PDF(object) worker.
                Function.KillProcess("VISIO");
                Param para = new Param(pInPut, pOutPut);
                Thread td = new Thread(new ParameterizedThreadStart(Vsd2PDF));
                td.Start(para);
                td.Join(TimeOut);
                if (td.IsAlive)
                {
                    Log.Write("O2PDF.Vsd2PDF==>>[转换超时]");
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
                Function.KillProcess("VISIO");
            }
        }

        /// <summary>
        /// 将Excel文件转换成PDF
        /// </summary>
        /// <param name="pInPut">源文件（支持XLS,XLSX,CSV）</param>
        /// <param name="pOutPut">输出文件（.PDF）</param>
        /// <returns></returns>
        public static bool Xls2PDF(string pInPut, string pOutPut)
        {
            try
            {
                // Same wrapper pattern, with Excel's process name and the Xls2PDF(object) worker.
                Function.KillProcess("EXCEL");
                Param para = new Param(pInPut, pOutPut);
                Thread td = new Thread(new ParameterizedThreadStart(Xls2PDF));
                td.Start(para);
                td.Join(TimeOut);
                if (td.IsAlive)
                {
                    Log.Write("O2PDF.Xls2PDF==>>[转换超时]");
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
                Function.KillProcess("EXCEL");
            }
        }

        /// <summary>
        /// 将幻灯片转换为XML
        /// </summary>
        /// <param name="pInPut">源文件（支持PPT,PPTX,PPSX,PPSX）</param>
        /// <param name="pOutPut">输出文件（.xml）</param>
        /// <returns></returns>
        public static bool Ppt2XML(string pInPut, string pOutPut)
        {
            try
            {
                // Same wrapper as Ppt2PDF; only the worker differs, writing an XML text file
                // instead of a PDF.
                Function.KillProcess("POWERPNT");
                Param para = new Param(pInPut, pOutPut);
                Thread td = new Thread(new ParameterizedThreadStart(Ppt2XML));
                td.Start(para);
                td.Join(TimeOut);
                if (td.IsAlive)
                {
                    Log.Write("O2PDF.Ppt2XML==>>[转换超时]");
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
                Function.KillProcess("POWERPNT");
            }
        }

        /// <summary>
        /// Runs on the thread started by the public Doc2PDF and reports only through para.Result.
        /// Inside the try that value is false when CheckFile rejects the paths or an exception is
        /// thrown, and true once SaveAs has returned.
        /// </summary>
        private static void Doc2PDF(object pObj)
        {
            Param para = (Param)pObj;
            Log.Write("O2PDF.Doc2PDF==>>[" + para.InPut + "]");
            try
            {
                // 检查文件参数及文件类型有效性
                if (!CheckFile(para.InPut, para.OutPut, Doc))
                {
                    para.Result = false;
                    return;
                }

                // The CLSID is resolved to a registered COM type, and Activator.CreateInstance
                // starts an instance that is cast to the Word Application interface. A failure at
                // either step throws into the catch below.
                Type wordType = Type.GetTypeFromCLSID(new Guid("000209FF-0000-0000-C000-000000000046"));
                //开始一个进程
                Microsoft.Office.Interop.Word.Application wordApp = (Microsoft.Office.Interop.Word.Application)Activator.CreateInstance(wordType);
                //隐藏进程
                wordApp.Visible = false;

                // Word's Open takes its arguments by ref as object, so each value is boxed into a
                // local first; Missing.Value leaves the other optional parameters at Word's
                // defaults.
                object inPut = para.InPut;
                // readOnly fills Open's third parameter (ReadOnly) and isVisible its twelfth
                // (Visible). The source is therefore opened read-only, and the save below does not
                // write back into it.
                object readOnly = true;
                object isVisible = true;
                object nullobj = Missing.Value;

                // 打开word文档
                wordApp.Documents.Open(ref inPut, ref nullobj,
                    ref readOnly, ref nullobj, ref nullobj,
                    ref nullobj, ref nullobj, ref nullobj, ref nullobj,
                    ref nullobj, ref nullobj, ref isVisible, ref nullobj,
                    ref nullobj, ref nullobj, ref nullobj);

                //指定PDF格式
                object pdfFormat = Microsoft.Office.Interop.Word.WdSaveFormat.wdFormatPDF;
                // SaveAs is called on ActiveDocument rather than on what Open returns, so it
                // relies on the freshly opened document being the active one. wdFormatPDF turns
                // the save into a PDF export at the output path.
                object outPut = para.OutPut;
                // 转换格式并保存
                ((Microsoft.Office.Interop.Word._Document)wordApp.ActiveDocument).SaveAs(ref outPut, ref pdfFormat,
                    ref nullobj, ref nullobj, ref nullobj, ref nullobj,
                    ref nullobj, ref nullobj, ref nullobj, ref nullobj,
                    ref nullobj, ref nullobj, ref nullobj, ref nullobj,
                    ref nullobj, ref nullobj);

                //释放该对象
                wordApp = null;

                // Setting wordApp to null only clears the local reference; it neither closes the
                // document nor quits Word, and the wrapper's finally calls KillProcess afterwards.
                Log.Write("O2PDF.Doc2PDF==>>[" + para.InPut + "]==>>[" + para.OutPut + "]");
                para.Result = true;
            }
            catch (Exception ex)
            {
                Log.WriteErr(ex);
                para.Result = false;
            }
        }

        /// <summary>
        /// Worker for the public Ppt2PDF, with the same para.Result contract as the Doc2PDF worker.
        /// </summary>
        private static void Ppt2PDF(object pObj)
        {
            Param para = (Param)pObj;
            Log.Write("O2PDF.Ppt2PDF==>>[" + para.InPut + "]");
            try
            {
                // 检查文件参数及文件类型有效性
                if (!CheckFile(para.InPut, para.OutPut, Ppt))
                {
                    para.Result = false;
                    return;
                }

                // Resolved and started from a CLSID like the Word instance, here cast to the
                // PowerPoint Application interface.
                Type powpType = Type.GetTypeFromCLSID(new Guid("91493441-5A91-11CF-8700-00AA0060263B"));
                //开始一个进程
                Microsoft.Office.Interop.PowerPoint.Application powerpoint = (Microsoft.Office.Interop.PowerPoint.Application)Activator.CreateInstance(powpType);
                powerpoint.Visible = Microsoft.Office.Core.MsoTriState.msoTrue;


                // The three flags fill ReadOnly, Untitled and WithWindow, so the presentation
                // opens read-only, as an untitled copy, in a window.
                Microsoft.Office.Interop.PowerPoint.Presentation ppt = powerpoint.Presentations.Open(para.InPut, Microsoft.Office.Core.MsoTriState.msoCTrue, Microsoft.Office.Core.MsoTriState.msoCTrue, Microsoft.Office.Core.MsoTriState.msoCTrue);

                // SaveAs on ActivePresentation with ppSaveAsPDF writes the PDF; its third
                // argument, msoTrue, is EmbedTrueTypeFonts.
                Microsoft.Office.Interop.PowerPoint.PpSaveAsFileType filetype = Microsoft.Office.Interop.PowerPoint.PpSaveAsFileType.ppSaveAsPDF;
                ((Microsoft.Office.Interop.PowerPoint._Presentation)powerpoint.ActivePresentation).SaveAs(para.OutPut, filetype, Microsoft.Office.Core.MsoTriState.msoTrue);

                powerpoint = null;
                Log.Write("O2PDF.Ppt2PDF==>>[" + para.InPut + "]==>>[" + para.OutPut + "]");
                para.Result = true;
            }
            catch (Exception ex)
            {
                Log.WriteErr(ex);
                para.Result = false;
            }
        }

        /// <summary>
        /// Worker for the public Vsd2PDF; CheckFile accepts only .vsd here.
        /// </summary>
        private static void Vsd2PDF(object pObj)
        {
            Param para = (Param)pObj;
            Log.Write("O2PDF.Vsd2PDF==>>[" + para.InPut + "]");
            try
            {
                // 检查文件参数及文件类型有效性
                if (!CheckFile(para.InPut, para.OutPut, Vsd))
                {
                    para.Result = false;
                    return;
                }

                // Created from a CLSID like the other applications and cast to the Visio
                // Application interface.
                Type visioType = Type.GetTypeFromCLSID(new Guid("00021A20-0000-0000-C000-000000000046"));
                Microsoft.Office.Interop.Visio.Application visio = (Microsoft.Office.Interop.Visio.Application)Activator.CreateInstance(visioType);

                visio.Visible = false;

                // The export below works on ActiveDocument, the drawing just opened. Its arguments
                // are screen intent, visPrintAll with pages 0 to Pages.Count, ColorAsBlack false,
                // then true for background, document properties, structure tags and ISO 19005-1
                // output; Missing.Value leaves the extension class unset.
                visio.Documents.Open(para.InPut);

                //导出为PDF文件
                visio.ActiveDocument.ExportAsFixedFormat(
                    Microsoft.Office.Interop.Visio.VisFixedFormatTypes.visFixedFormatPDF,
                    para.OutPut,
                    Microsoft.Office.Interop.Visio.VisDocExIntent.visDocExIntentScreen,
                    Microsoft.Office.Interop.Visio.VisPrintOutRange.visPrintAll,
                    0,
                    visio.ActiveDocument.Pages.Count,
                    false,
                    true,
                    true,
                    true,
                    true,
                    Missing.Value);

                visio = null;

                Log.Write("O2PDF.Vsd2PDF==>>[" + para.InPut + "]==>>[" + para.OutPut + "]");
                para.Result = true;
            }
            catch (Exception ex)
            {
                Log.WriteErr(ex);
                para.Result = false;
            }
        }

        /// <summary>
        /// Worker for the public Xls2PDF, with the same para.Result contract as the other workers.
        /// </summary>
        private static void Xls2PDF(object pObj)
        {
            Param para = (Param)pObj;
            Log.Write("O2PDF.Xls2PDF==>>[" + para.InPut + "]");
            try
            {
                // 检查文件参数及文件类型有效性
                if (!CheckFile(para.InPut, para.OutPut, Xls))
                {
                    para.Result = false;
                    return;
                }

                // Created from a CLSID and cast to the Excel Application interface, as for Word.
                Type excelType = Type.GetTypeFromCLSID(new Guid("00024500-0000-0000-C000-000000000046"));
                //开始一个进程
                Microsoft.Office.Interop.Excel.Application execelApp = (Microsoft.Office.Interop.Excel.Application)Activator.CreateInstance(excelType);
                //隐藏进程
                execelApp.Visible = false;

                // 打开excel文档
                object nullObj = Missing.Value;
                // Excel's Open takes its optional arguments by value, so Missing.Value is passed
                // directly for the fourteen after the file name. The export that follows uses
                // ActiveWorkbook, the one just opened, and leaves quality, page range and the
                // other optional export settings at their defaults.
                execelApp.Workbooks.Open(para.InPut, nullObj, nullObj, nullObj,
                    nullObj, nullObj, nullObj, nullObj,
                    nullObj, nullObj, nullObj, nullObj,
                    nullObj, nullObj, nullObj);

                //转换格式并保存
                ((Microsoft.Office.Interop.Excel._Workbook)execelApp.ActiveWorkbook).ExportAsFixedFormat(Microsoft.Office.Interop.Excel.XlFixedFormatType.xlTypePDF, para.OutPut,
                    nullObj, nullObj, nullObj, nullObj,
                    nullObj, nullObj, nullObj);

                //释放该对象
                execelApp = null;

                Log.Write("O2PDF.Xls2PDF==>>[" + para.InPut + "]==>>[" + para.OutPut + "]");
                para.Result = true;
            }
            catch (Exception ex)
            {
                Log.WriteErr(ex);
                para.Result = false;
            }
        }

        /// <summary>
        /// Worker for the public Ppt2XML. It opens the presentation as Ppt2PDF does, but instead of
        /// exporting it builds one XML string from the slide texts and writes that to the output
        /// path.
        /// </summary>
        private static void Ppt2XML(object pObj)
        {
            Param para = (Param)pObj;
            Log.Write("O2PDF.Ppt2XML==>>[" + para.InPut + "]");
            try
            {
                // 检查文件参数及文件类型有效性
                if (!CheckFile(para.InPut, para.OutPut, Ppt))
                {
                    para.Result = false;
                    return;
                }

                Type powpType = Type.GetTypeFromCLSID(new Guid("91493441-5A91-11CF-8700-00AA0060263B"));
                //开始一个进程
                Microsoft.Office.Interop.PowerPoint.Application powerpoint = (Microsoft.Office.Interop.PowerPoint.Application)Activator.CreateInstance(powpType);
                powerpoint.Visible = Microsoft.Office.Core.MsoTriState.msoTrue;

                Microsoft.Office.Interop.PowerPoint.Presentation ppt = powerpoint.Presentations.Open(para.InPut, Microsoft.Office.Core.MsoTriState.msoCTrue, Microsoft.Office.Core.MsoTriState.msoCTrue, Microsoft.Office.Core.MsoTriState.msoCTrue);

                //根据PPT的不同格式组成XML字符串
                string xml = "<?xml version=\"1.0\" encoding=\"utf-8\"?><Root>";
                // Each slide becomes a Page element with Id taken from SlideIndex, holding a Title
                // and a Content element, so pages appear in slide order numbered from 1.
                foreach (Microsoft.Office.Interop.PowerPoint.Slide slide in ppt.Slides)
                {
                    xml += "<Page Id=\"" + slide.SlideIndex + "\"><Title>";
                    // Title text is written only when the slide has a title placeholder that
                    // contains text; otherwise Title stays empty.
                    if (Microsoft.Office.Core.MsoTriState.msoTrue == slide.Shapes.HasTitle)
                    {
                        if (Microsoft.Office.Core.MsoTriState.msoTrue == slide.Shapes.Title.TextFrame.HasText)
                        {
                            xml += Function.XmlEscape(slide.Shapes.Title.TextFrame.TextRange.Text);
                        }
                    }
                    xml += "</Title><Content>";
                    // i counts text-bearing shapes on the current slide so that a line break goes
                    // between texts but not before the first; it restarts at 0 for every slide.
                    int i = 0;
                    // Every shape is visited, including the title placeholder, so a slide's title
                    // text appears in Title and again as one of the lines in Content.
                    foreach (Microsoft.Office.Interop.PowerPoint.Shape shape in slide.Shapes)
                    {
                        if (Microsoft.Office.Core.MsoTriState.msoTrue == shape.HasTextFrame)
                        {
                            if (Microsoft.Office.Core.MsoTriState.msoTrue == shape.TextFrame.HasText)
                            {
                                ++i;
                                // Example: slide 2 with the title Plan and a body box Step one
                                // gives Id 2, Title Plan and Content Plan, a line break, then Step
                                // one, assuming the shapes come in that order.
                                xml += (i > 1 ? Environment.NewLine : "") + Function.XmlEscape(shape.TextFrame.TextRange.Text);
                            }
                        }
                    }

                    xml += "</Content></Page>";
                }

                xml += "</Root>";

                // Encoding.UTF8 writes a byte order mark before the text, which matches the utf-8
                // declaration in the header. The output folder exists because CheckFile created
                // it.
                File.WriteAllText(para.OutPut, xml, System.Text.Encoding.UTF8);

                Log.Write("O2PDF.Ppt2XML==>>[" + para.InPut + "]==>>[" + para.OutPut + "]");
                para.Result = true;
            }
            catch (Exception ex)
            {
                Log.WriteErr(ex);
                para.Result = false;
            }
        }

        /// <summary>
        /// Precondition shared by all workers. The input must exist, its lower-cased extension must
        /// be in pExtLst, and the output path must contain a backslash; its directory part is
        /// created when missing. Any exception is logged and turned into false.
        /// </summary>
        private static bool CheckFile(string pInPut, string pOutPut, List<string> pExtLst)
        {
            try
            {
                if (!File.Exists(pInPut))
                {
                    Log.Write("O2PDF.CheckFile==>>源文件不存在[" + pInPut + "]");
                    return false;
                }
                // 扩展名检验
                FileInfo fi = new FileInfo(pInPut);
                // Extension includes the dot, so Report.DOCX gives .docx, which matches Doc; a
                // name without an extension gives an empty string and is rejected.
                string ext = fi.Extension.ToLower();
                if (pExtLst.IndexOf(ext) == -1)
                {
                    Log.Write("O2PDF.CheckFile==>>不支持的文件类型[" + ext + "]");
                    return false;
                }
                // Example: D:\out\a.pdf gives D:\out. An output path with no backslash makes
                // LastIndexOf return -1, Substring throws, and the catch returns false.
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
