/*
 * Turns the AceFilterQuery flags into SQL AND clauses plus Dapper parameters, so each query
 * builder applies soft-delete and division filtering the same way.
 */
using Ixdalin.Ace.Core.Queries;
using Dapper;
using System.Collections.Generic;
using System.Text;

namespace Ixdalin.Ace.Queries.Extensions
{
    public static class AceFilterQueryExtensions
    {
        /// <summary>
        /// Appends the deleted and division filters as AND lines; the caller's SQL has a WHERE before them.
        /// </summary>
        public static void ApplyFilter(this AceFilterQuery query, StringBuilder buffer, DynamicParameters parameters,
            string tableAlias, string dateDeletedColumn, string divisionColumn)
        {
            if (!query.IncludeDeleted)
            {
                buffer.AppendLine($"AND {tableAlias}.[{dateDeletedColumn}] IS NULL ");
            }

            // Null or empty DivisionIds adds no clause, leaving rows of every division.
            if (query.DivisionIds?.Length > 0)
            {
                var divisionParams = new List<string>();
                foreach (var divisionId in query.DivisionIds)
                {
                    // Names are numbered from 1 in input order: DivisionIds { "A", "B" } adds
                    // @divisionId_1 = A and @divisionId_2 = B and the line IN ( @divisionId_1,
                    // @divisionId_2 ).
                    var param = $"@divisionId_{divisionParams.Count + 1}";
                    divisionParams.Add(param);
                    parameters.Add(param, divisionId);
                }

                buffer.AppendLine($"AND {tableAlias}.[{divisionColumn}] IN ( {string.Join(", ", divisionParams)} ) ");
            }
        }
    }
}
