// Stand-in for the Microsoft Office primary interop assemblies (Word, PowerPoint, Excel, Visio,
// office.dll): compile-only types for what O2PDF calls. There is no Office and no COM here, so
// nothing implements or activates them; CheckSetting.OReady is false and O2PDF is never reached.
using System.Collections;

namespace Microsoft.Office.Core
{
    /// <summary>
    /// Office's MsoTriState also has msoFalse (0) and other members; here a false Has* answer could
    /// only be the unnamed value 0.
    /// </summary>
    public enum MsoTriState { msoTrue = -1, msoCTrue = 1 }
}

namespace Microsoft.Office.Interop.Word
{
    /// <summary>
    /// Office's WdSaveFormat lists many formats; like each enum in this file, it keeps only the
    /// member used here.
    /// </summary>
    public enum WdSaveFormat { wdFormatPDF = 17 }

    public interface Application
    {
        bool Visible { get; set; }
        Documents Documents { get; }
        Document ActiveDocument { get; }
    }

    public interface Documents
    {
        Document Open(ref object FileName, ref object ConfirmConversions, ref object ReadOnly, ref object AddToRecentFiles,
            ref object PasswordDocument, ref object PasswordTemplate, ref object Revert, ref object WritePasswordDocument,
            ref object WritePasswordTemplate, ref object Format, ref object Encoding, ref object Visible,
            ref object OpenAndRepair, ref object DocumentDirection, ref object NoEncodingDialog, ref object XMLTransform);
    }

    public interface _Document
    {
        void SaveAs(ref object FileName, ref object FileFormat, ref object o3, ref object o4, ref object o5, ref object o6,
            ref object o7, ref object o8, ref object o9, ref object o10, ref object o11, ref object o12,
            ref object o13, ref object o14, ref object o15, ref object o16);
    }

    public interface Document : _Document { }
}

namespace Microsoft.Office.Interop.PowerPoint
{
    using Microsoft.Office.Core;

    public enum PpSaveAsFileType { ppSaveAsPDF = 32 }

    public interface Application
    {
        MsoTriState Visible { get; set; }
        Presentations Presentations { get; }
        Presentation ActivePresentation { get; }
    }

    public interface Presentations
    {
        Presentation Open(string FileName, MsoTriState ReadOnly, MsoTriState Untitled, MsoTriState WithWindow);
    }

    public interface _Presentation
    {
        Slides Slides { get; }
        void SaveAs(string FileName, PpSaveAsFileType FileFormat, MsoTriState EmbedTrueTypeFonts);
    }

    public interface Presentation : _Presentation { }

    public interface Slides : IEnumerable { }

    public interface Slide
    {
        int SlideIndex { get; }
        Shapes Shapes { get; }
    }

    public interface Shapes : IEnumerable
    {
        MsoTriState HasTitle { get; }
        Shape Title { get; }
    }

    public interface Shape
    {
        MsoTriState HasTextFrame { get; }
        TextFrame TextFrame { get; }
    }

    public interface TextFrame
    {
        MsoTriState HasText { get; }
        TextRange TextRange { get; }
    }

    public interface TextRange
    {
        string Text { get; }
    }
}

namespace Microsoft.Office.Interop.Excel
{
    public enum XlFixedFormatType { xlTypePDF = 0 }

    public interface Application
    {
        bool Visible { get; set; }
        Workbooks Workbooks { get; }
        Workbook ActiveWorkbook { get; }
    }

    public interface Workbooks
    {
        Workbook Open(string Filename, object o2, object o3, object o4, object o5, object o6, object o7, object o8,
            object o9, object o10, object o11, object o12, object o13, object o14, object o15);
    }

    public interface _Workbook
    {
        void ExportAsFixedFormat(XlFixedFormatType Type, object Filename, object o3, object o4, object o5,
            object o6, object o7, object o8, object o9);
    }

    public interface Workbook : _Workbook { }
}

namespace Microsoft.Office.Interop.Visio
{
    public enum VisFixedFormatTypes { visFixedFormatPDF = 1 }
    public enum VisDocExIntent { visDocExIntentScreen = 0 }
    public enum VisPrintOutRange { visPrintAll = 0 }

    public interface Application
    {
        bool Visible { get; set; }
        Documents Documents { get; }
        Document ActiveDocument { get; }
    }

    public interface Documents
    {
        Document Open(string FileName);
    }

    public interface Document
    {
        Pages Pages { get; }
        void ExportAsFixedFormat(VisFixedFormatTypes FixedFormat, string OutputFileName, VisDocExIntent Intent,
            VisPrintOutRange PrintRange, int FromPage, int ToPage, bool ColorAsBlack, bool IncludeBackground,
            bool IncludeDocumentProperties, bool IncludeStructureTags, bool UseISO19005_1, object FixedFormatExtClass);
    }

    public interface Pages
    {
        int Count { get; }
    }
}
