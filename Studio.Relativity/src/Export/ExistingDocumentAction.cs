/*
 * Two choices for an existing document: Update, or Skip as the second.
 */
namespace Studio.Relativity.Export;

public enum ExistingDocumentAction
{
    Update,
    Skip,
}
