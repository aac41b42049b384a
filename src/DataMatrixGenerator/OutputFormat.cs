/*
 * Because this is a Flags enum, Png | Pdf (3) asks for both formats, and None is 0.
 */
using System;

namespace DataMatrixGenerator
{
    [Flags]
    internal enum OutputFormat
    {
        None = 0,
        Png = 1,
        Pdf = 2
    }
}
