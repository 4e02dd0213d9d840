/*
 * Immutable records describing a product import: a preview with its rows, counts and file-level
 * errors and warnings, then the created, updated and failed totals of committing it.
 */
namespace WelroVex.Studio.Services;

using System.Collections.Generic;

public sealed record ApiProductImportPreview(
	IReadOnlyList<ApiProductImportRow> Rows,
	int CreateCount,
	int UpdateCount,
	int ErrorCount,
	int FaqCount,
	int LibraryCount,
	int LibraryLimit,
	IReadOnlyList<string> FileErrors,
	IReadOnlyList<string> FileWarnings);

public sealed record ApiProductImportCommitError(int Index, string Name, string Error);

public sealed record ApiProductImportCommitResult(
	int Created,
	int Updated,
	IReadOnlyList<ApiProductImportCommitError> Errors);
