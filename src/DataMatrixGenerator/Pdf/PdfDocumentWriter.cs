/*
 * Writes a PDF 1.4 file as pages are added, with one bitmap per page drawn at its pixel size. The
 * page tree, cross-reference table and trailer are written on Dispose. Object 1 is the catalog and
 * object 2 the page tree, whose offset slot is reserved in the constructor and filled in by
 * Complete; each AddPage appends a page, an image and a content-stream object. The xref table is
 * built straight from _objectOffsets, so objects must be written in the order their numbers are
 * assigned.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace DataMatrixGenerator.Pdf
{
    internal sealed class PdfDocumentWriter : IDisposable
    {
        private readonly FileStream _stream;
        private readonly BinaryWriter _writer;
        /// <summary>
        /// Index i holds the byte offset of object i + 1, in object-number order.
        /// </summary>
        private readonly List<long> _objectOffsets = new List<long>();
        private readonly List<int> _pageObjectNumbers = new List<int>();
        private bool _isCompleted;

        private const int CatalogObjectNumber = 1;
        private const int PagesObjectNumber = 2;

        public PdfDocumentWriter(string outputPath)
        {
            _stream = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.None);
            _writer = new BinaryWriter(_stream, Encoding.ASCII);

            // The header is 9 bytes, so the catalog starts at offset 9.
            WriteAscii("%PDF-1.4\n");

            _objectOffsets.Add(_stream.Position);
            WriteAscii(CatalogObjectNumber + " 0 obj\n<< /Type /Catalog /Pages " + PagesObjectNumber + " 0 R >>\nendobj\n");

            // Placeholder for object 2, the page tree, which can only be written once all page
            // numbers are known; Complete replaces it with the real offset.
            _objectOffsets.Add(0);
        }

        public int PageCount
        {
            get { return _pageObjectNumbers.Count; }
        }

        public void AddPage(Bitmap bitmap)
        {
            using (Bitmap rgbBitmap = ConvertToRgbBitmap(bitmap))
            {
                byte[] imageData = BuildImageData(rgbBitmap);

                // Each page adds three objects. For the first page the list holds two entries, so
                // the page is object 3, its image 4 and its content 5; the second page gets 6, 7
                // and 8.
                int pageObjectNumber = _objectOffsets.Count + 1;
                int imageObjectNumber = pageObjectNumber + 1;
                int contentObjectNumber = pageObjectNumber + 2;

                _objectOffsets.Add(_stream.Position);
                // The MediaBox uses the pixel size as points, so a 300 by 200 bitmap yields a page
                // of 300 by 200 points.
                WriteAscii(string.Format(CultureInfo.InvariantCulture,
                    "{0} 0 obj\n<< /Type /Page /Parent {1} 0 R /MediaBox [0 0 {2} {3}] /Resources << /XObject << /Im0 {4} 0 R >> >> /Contents {5} 0 R >>\nendobj\n",
                    pageObjectNumber,
                    PagesObjectNumber,
                    rgbBitmap.Width,
                    rgbBitmap.Height,
                    imageObjectNumber,
                    contentObjectNumber));

                _objectOffsets.Add(_stream.Position);
                // Length is the compressed byte count. The image data is Deflate wrapped in zlib
                // format, which the FlateDecode filter expects.
                WriteAscii(string.Format(CultureInfo.InvariantCulture,
                    "{0} 0 obj\n<< /Type /XObject /Subtype /Image /Width {1} /Height {2} /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /FlateDecode /Length {3} >>\nstream\n",
                    imageObjectNumber,
                    rgbBitmap.Width,
                    rgbBitmap.Height,
                    imageData.Length));

                _writer.Write(imageData);
                WriteAscii("\nendstream\nendobj\n");

                // PDF draws an image into a 1 by 1 unit square, so this matrix scales it to fill
                // the page; q and Q save and restore the graphics state around it.
                byte[] contentBytes = Encoding.ASCII.GetBytes(string.Format(CultureInfo.InvariantCulture,
                    "q\n{0} 0 0 {1} 0 0 cm\n/Im0 Do\nQ\n",
                    rgbBitmap.Width,
                    rgbBitmap.Height));

                _objectOffsets.Add(_stream.Position);
                WriteAscii(contentObjectNumber + " 0 obj\n<< /Length " + contentBytes.Length + " >>\nstream\n");
                _writer.Write(contentBytes);
                WriteAscii("endstream\nendobj\n");

                _pageObjectNumbers.Add(pageObjectNumber);
            }
        }

        public void Dispose()
        {
            // Completion runs only once even if Dispose is called again, and the file is not a
            // complete PDF until it has run.
            if (!_isCompleted)
            {
                _isCompleted = true;
                Complete();
            }

            _writer.Dispose();
            _stream.Dispose();
        }

        private void Complete()
        {
            StringBuilder kidsBuilder = new StringBuilder();
            for (int i = 0; i < _pageObjectNumbers.Count; i++)
            {
                if (i > 0)
                {
                    kidsBuilder.Append(' ');
                }

                kidsBuilder.Append(_pageObjectNumbers[i]).Append(" 0 R");
            }

            // The page tree is written last but keeps object number 2 by filling the slot reserved
            // in the constructor.
            _objectOffsets[1] = _stream.Position;
            WriteAscii(string.Format(CultureInfo.InvariantCulture,
                "{0} 0 obj\n<< /Type /Pages /Count {1} /Kids [{2}] >>\nendobj\n",
                PagesObjectNumber,
                _pageObjectNumbers.Count,
                kidsBuilder));

            // The xref table covers object 0, the head of the free list, plus every recorded
            // object, so one page gives 5 objects and a size of 6. Each entry line is exactly 20
            // bytes: a 10-digit offset, a space, a 5-digit generation, a space, the n or f flag,
            // and a space plus newline.
            int xrefCount = _objectOffsets.Count + 1;
            long xrefOffset = _stream.Position;

            WriteAscii("xref\n0 " + xrefCount + "\n");
            WriteAscii("0000000000 65535 f \n");
            for (int i = 0; i < _objectOffsets.Count; i++)
            {
                WriteAscii(_objectOffsets[i].ToString("D10", CultureInfo.InvariantCulture) + " 00000 n \n");
            }

            WriteAscii("trailer\n<< /Size " + xrefCount + " /Root " + CatalogObjectNumber + " 0 R >>\n" +
                       "startxref\n" + xrefOffset + "\n%%EOF");
        }

        private void WriteAscii(string value)
        {
            _writer.Write(Encoding.ASCII.GetBytes(value));
        }

        /// <summary>
        /// Drawing onto a white 24-bit canvas turns any transparent pixels white and gives the
        /// pixel format that BuildImageData locks.
        /// </summary>
        private static Bitmap ConvertToRgbBitmap(Bitmap sourceBitmap)
        {
            Bitmap rgbBitmap = new Bitmap(sourceBitmap.Width, sourceBitmap.Height, PixelFormat.Format24bppRgb);

            using (Graphics graphics = Graphics.FromImage(rgbBitmap))
            {
                graphics.Clear(Color.White);
                graphics.DrawImage(sourceBitmap, 0, 0, sourceBitmap.Width, sourceBitmap.Height);
            }

            return rgbBitmap;
        }

        private static byte[] BuildImageData(Bitmap bitmap)
        {
            Rectangle rect = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
            BitmapData bitmapData = bitmap.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);

            try
            {
                // Rows are padded to a multiple of 4 bytes. For a width of 3, a row holds 9 pixel
                // bytes but the stride is 12, so pixels are copied one by one to drop the padding.
                int stride = bitmapData.Stride;
                byte[] bitmapBytes = new byte[stride * bitmap.Height];
                Marshal.Copy(bitmapData.Scan0, bitmapBytes, 0, bitmapBytes.Length);

                byte[] imageData = new byte[bitmap.Width * bitmap.Height * 3];
                int offset = 0;

                for (int y = 0; y < bitmap.Height; y++)
                {
                    int rowOffset = y * stride;
                    for (int x = 0; x < bitmap.Width; x++)
                    {
                        int pixelOffset = rowOffset + x * 3;
                        // GDI+ stores 24-bit pixels as blue, green, red, while DeviceRGB expects
                        // red, green, blue, hence the reversed order.
                        imageData[offset++] = bitmapBytes[pixelOffset + 2];
                        imageData[offset++] = bitmapBytes[pixelOffset + 1];
                        imageData[offset++] = bitmapBytes[pixelOffset];
                    }
                }

                return ZlibCompressor.Compress(imageData);
            }
            finally
            {
                bitmap.UnlockBits(bitmapData);
            }
        }
    }
}
