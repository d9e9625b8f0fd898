/*
 * Adds nothing to BulkOperationRunner2; BulkReaderProvider installs it as its RowReader.
 */
using System.Data.Common;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;

internal class DefaultOperationsFactory : BulkOperationRunner2
{}
