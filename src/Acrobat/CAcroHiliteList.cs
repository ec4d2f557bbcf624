/*
 * COM interface matched by GUID, exposing one dispatch call, Add, taking a short offset and
 * length.
 */
using System;
using System.Runtime.InteropServices;

namespace Acrobat
{
	[Guid("9B4CD3F0-4981-101B-9CA8-9240CE2738AE")]
	[ComImport]
	public interface CAcroHiliteList
	{
		[DispId(1)]
		bool Add([In] short nOffset, [In] short nLength);
	}
}
