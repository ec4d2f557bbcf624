/*
 * Declares a point interface with no members, so callers use it only as the type for a page-size
 * object.
 */
using System;
using System.Runtime.InteropServices;

namespace Acrobat
{
	[Guid("3C8F1E20-6A4B-4D1C-8E2F-5B7A9C0D1E03")]
	[ComImport]
	public interface CAcroPoint
	{
	}
}
