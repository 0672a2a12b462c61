/*
 * Creates, opens and saves DocumentModel instances. SaveFileAsync takes no path, while
 * SaveFileAsAsync is given one.
 */
using TorreTix.Core.Models;

namespace TorreTix.Core.Interfaces;

public interface IDocumentService
{
    DocumentModel CreateNew();

    Task<DocumentModel> OpenFileAsync(string filePath);

    Task SaveFileAsync(DocumentModel document);

    Task SaveFileAsAsync(DocumentModel document, string filePath);
}
