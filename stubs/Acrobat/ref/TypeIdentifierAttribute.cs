// Part of the compile-time stand-in for PDFHandle.dll (see PDFHandle.csproj): inside namespace Acrobat
// this attribute is found before System.Runtime.InteropServices.TypeIdentifierAttribute, so the
// interfaces compiled here are ordinary types the stub can implement.
using System;

namespace Acrobat
{
    [AttributeUsage(AttributeTargets.Interface)]
    internal sealed class TypeIdentifierAttribute : Attribute
    {
    }
}
