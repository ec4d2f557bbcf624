/*
 * Declares the COM interface for one page of an Acrobat document. It gives the page size as a
 * point object, and turns a highlight list into a text selection.
 */
using System;
using System.Runtime.InteropServices;

namespace Acrobat
{
	[Guid("3C8F1E20-6A4B-4D1C-8E2F-5B7A9C0D1E02")]
	[ComImport]
	public interface CAcroPDPage
	{
		[DispId(1)]
		[return: MarshalAs(UnmanagedType.IDispatch)]
		object GetSize();

		[DispId(2)]
		[return: MarshalAs(UnmanagedType.IDispatch)]
		object CreatePageHilite([In, MarshalAs(UnmanagedType.IDispatch)] object iAcroHiliteList);
	}
}
