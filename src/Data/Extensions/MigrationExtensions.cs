/*
 * FluentMigrator helpers that name and define indexes consistently: index names and column names
 * are upper-cased with the invariant culture, and single-column indexes are named TABLE_COLUMN.
 * Each delete helper derives the same index name from the same inputs as its create helper, so a
 * delete matches its create when called with identical arguments.
 */
using FluentMigrator;
using FluentMigrator.Builders.Create.Index;
using FluentMigrator.Builders.Delete.Index;

namespace Galroza.Data.Extensions
{
    internal static class MigrationExtensions
    {
        internal static ICreateIndexColumnOptionsSyntax CreateSingleColumnIndex(this Migration migration, string tableName, string columnName)
        {
            // For example, table Sets with column Date gives index SETS_DATE on column DATE, while
            // the table name passed to OnTable stays unchanged.
            return migration.Create.Index($"{tableName}_{columnName}".ToUpperInvariant()).OnTable(tableName).OnColumn(columnName.ToUpperInvariant());
        }

        internal static IDeleteIndexOnColumnOrInSchemaSyntax DeleteSingleColumnIndex(this Migration migration, string tableName, string columnName)
        {
            return migration.Delete.Index($"{tableName}_{columnName}".ToUpperInvariant()).OnTable(tableName);
        }

        internal static ICreateIndexOnColumnSyntax CreateMultiColumnIndex(
            this Migration migration,
            string tableName,
            string indexName,
            params (string columnName, bool ascending)[] columns)
        {
            ICreateIndexOnColumnSyntax index = migration.Create.Index(indexName.ToUpperInvariant()).OnTable(tableName);
            // Columns are added in the order given, which fixes the key order of the composite
            // index. Each column is marked ascending or descending.
            foreach (var (columnName, ascending) in columns)
            {
                index = ascending ?
                    index.OnColumn(columnName.ToUpperInvariant()).Ascending() :
                    index.OnColumn(columnName.ToUpperInvariant()).Descending();
            }

            return index;
        }

        internal static IDeleteIndexOnColumnOrInSchemaSyntax DeleteMultiColumnIndex(this Migration migration, string tableName, string indexName)
        {
            return migration.Delete.Index(indexName.ToUpperInvariant()).OnTable(tableName);
        }
    }
}
