/*
 * Exception that carries an ImportExceptionType, given at construction.
 */
using System;

namespace FTM.Import {
	public class ImportException : Exception {
		public ImportExceptionType Type = ImportExceptionType.Unknown;

		public ImportException(ImportExceptionType type) {
			Type = type;
		}
	}
}
