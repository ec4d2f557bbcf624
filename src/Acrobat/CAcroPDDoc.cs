/*
 * Declares the COM automation interface for an Acrobat document. Callers open a file by path, read
 * its page count, and fetch pages as IDispatch objects.
 */
using System;
using System.Runtime.InteropServices;

namespace Acrobat
{
	[Guid("3C8F1E20-6A4B-4D1C-8E2F-5B7A9C0D1E01")]
	[ComImport]
	public interface CAcroPDDoc
	{
		[DispId(1)]
		bool Open([In, MarshalAs(UnmanagedType.BStr)] string szFullPath);

		[DispId(2)]
		bool Close();

		[DispId(3)]
		int GetNumPages();

		[DispId(4)]
		[return: MarshalAs(UnmanagedType.IDispatch)]
		object AcquirePage([In] int nPage);
	}
}
