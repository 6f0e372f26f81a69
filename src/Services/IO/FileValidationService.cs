/*
 * Classifies a file by comparing its first eight bytes with fixed PDF, JPEG, PNG and GIF
 * signatures. A missing file, a read error or fewer than four bytes read all give "Unknown".
 * IsValidPdfOrImageAsync accepts only the four known type names.
 */
using System;
using System.Threading.Tasks;

namespace LorraTix.Services.IO
{
    public class FileValidationService : IFileValidationService
    {
        private static readonly byte[] PdfSignature = new byte[] { 0x25, 0x50, 0x44, 0x46 };   // %PDF
        private static readonly byte[] JpegSignature1 = new byte[] { 0xFF, 0xD8, 0xFF, 0xE0 };  // JPEG / JFIF (APP0)
        private static readonly byte[] JpegSignature2 = new byte[] { 0xFF, 0xD8, 0xFF, 0xE1 };  // JPEG / Exif (APP1)
        private static readonly byte[] JpegSignature3 = new byte[] { 0xFF, 0xD8, 0xFF, 0xE8 };  // JPEG / Other (APP8)
        private static readonly byte[] PngSignature = new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
        private static readonly byte[] GifSignature1 = new byte[] { 0x47, 0x49, 0x46, 0x38, 0x37, 0x61 };  // GIF87a
        private static readonly byte[] GifSignature2 = new byte[] { 0x47, 0x49, 0x46, 0x38, 0x39, 0x61 };  // GIF89a
        private const string UnknownFileType = "Unknown";

        public async Task<bool> IsValidPdfOrImageAsync(string filePath)
        {
            if (!File.Exists(filePath))
                return false;

            try
            {
                var fileType = await GetFileTypeAsync(filePath);
                // These strings must match exactly the names GetFileTypeAsync returns.
                return fileType == "PDF" || fileType == "JPEG" || fileType == "PNG" || fileType == "GIF";
            }
            catch
            {
                return false;
            }
        }

        public async Task<string> GetFileTypeAsync(string filePath)
        {
            if (!File.Exists(filePath))
                return UnknownFileType;

            try
            {
                byte[] buffer = new byte[8];

                await using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                // A single read may return fewer than eight bytes; unread buffer positions stay
                // zero.
                int bytesRead = await fs.ReadAsync(buffer, 0, buffer.Length);

                // Four bytes is the length of the PDF and JPEG signatures, the shortest ones
                // checked.
                if (bytesRead < 4)
                    return UnknownFileType;

                // Check PDF first
                if (StartsWith(buffer, PdfSignature))
                    return "PDF";

                // Check JPEG variants
                if (StartsWith(buffer, JpegSignature1) || StartsWith(buffer, JpegSignature2) || StartsWith(buffer, JpegSignature3))
                    return "JPEG";

                // Check PNG
                if (bytesRead >= 8 && StartsWith(buffer, PngSignature))
                    return "PNG";

                // Check GIF
                if (bytesRead >= 6 && (StartsWith(buffer, GifSignature1) || StartsWith(buffer, GifSignature2)))
                    return "GIF";

                return UnknownFileType;
            }
            catch
            {
                // Errors such as denied access give "Unknown" instead of throwing.
                return UnknownFileType;
            }
        }

        private static bool StartsWith(byte[] buffer, byte[] signature)
        {
            // The buffer always has eight bytes, so this only rejects signatures longer than that.
            if (buffer.Length < signature.Length)
                return false;

            // Compares the prefix byte by byte; a file starting FF D8 FF E1 fails JpegSignature1
            // at index 3 and then matches JpegSignature2.
            for (int i = 0; i < signature.Length; i++)
            {
                if (buffer[i] != signature[i])
                    return false;
            }

            return true;
        }
    }
}
