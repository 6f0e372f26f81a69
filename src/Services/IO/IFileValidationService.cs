/*
 * Contract that asynchronously checks a file path's type and whether it is a PDF or an image.
 */
namespace LorraTix.Services.IO;

public interface IFileValidationService
{
    Task<bool> IsValidPdfOrImageAsync(string filePath);
    Task<string> GetFileTypeAsync(string filePath);
}
