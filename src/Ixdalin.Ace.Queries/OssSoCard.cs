/*
 * Looks up one card by its code data, given as hex text, and returns it with a set of status flags
 * so callers can judge whether the card may be used. QueryAsync opens a fresh SQL Server
 * connection for each call. It gets the SQL and parameters from CreateQuery, maps the rows to
 * AceOssSoCard with Dapper and keeps only the first row. The SQL matches either of the card's two
 * binary code columns and works out validity flags from the card, person and access-person rows.
 * It then joins the blacklist on the matched binary value to set BlackListedCard.
 */
using Ixdalin.Ace.Core.Queries;
using Ixdalin.Ace.Queries.Models;
using Dapper;
using Microsoft.Extensions.Logging;
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Ixdalin.Ace.Queries
{
    /// <summary>
    /// Holds the card that QueryAsync picked; Card is null when no row matched.
    /// </summary>
    public class OssSoCardQueryResult
    {
        public AceOssSoCard Card { get; set; }
    }

    public class OssSoCardQueries : IOssSoCardQueries
    {
        private const string OssSoCardQuery =
@"
SELECT
	(CASE WHEN BLACKLIST.CODEDATA IS NOT NULL OR 
			   BLACKLIST.CODEDATA2 IS NOT NULL THEN 1 ELSE 0 END) 
	BlackListedCard,
    CARDSTATE.* FROM
	(
		SELECT TOP (@limit)
			CARDS.PERSID CredentialHolderId,
			CASE WHEN @codeData = CONVERT(VARCHAR(MAX), CARDS.CODEDATA, 2) THEN CONVERT(VARCHAR(MAX), CARDS.CODEDATA, 2)
				 WHEN @codeData = CONVERT(VARCHAR(MAX), CARDS.CODEDATA2, 2) THEN CONVERT(VARCHAR(MAX), CARDS.CODEDATA2, 2)
				 ELSE NULL
			END CodeData,
			CASE WHEN @codeData = CONVERT(VARCHAR(MAX), CARDS.CODEDATA, 2) THEN CARDS.CODEDATA
				 WHEN @codeData = CONVERT(VARCHAR(MAX), CARDS.CODEDATA2, 2) THEN CARDS.CODEDATA2
				 ELSE NULL
			END BinaryCodeData,
			CARDS.CODETYPE CardType,
			(CASE WHEN ACPERSONS.STATUS <> 1 OR CARDS.STATUS <> 1 THEN 1 ELSE 0 END) InvalidCard,
			CARDS.VALIDFROM CardValidFrom,
			CARDS.VALIDUNTIL CardValidUntil,
			(CASE WHEN CARDS.CODETYPE =  @cardType THEN 0 ELSE 1 END) InvalidCardType,
			(CASE WHEN CARDS.DATEDELETED IS NULL THEN 0 ELSE 1 END) DeletedCard,
			(CASE WHEN CARDS.USAGETYPEID = @usageTypeId THEN 0 ELSE 1 END) InvalidCardUsageType,
			ACPERSONS.AUTHFROM CredentialHolderAuthorizationValidFrom,
			ACPERSONS.AUTHUNTIL CredentialHolderAuthorizationValidUntil,
			(CASE WHEN ACPERSONS.EXTOPENTIME = 1 THEN 1 ELSE 0 END) HasExtendedUnlockTime,
			(CASE WHEN ACPERSONS.LOCKED is NULL OR ACPERSONS.LOCKED = 0 THEN 0 ELSE 1 END) LockedCredentialHolder,
			(CASE WHEN PERSONS.PERSCLASS IN ('V', 'W') THEN 1 ELSE 0 END) InvalidCredentialHolderClass
		FROM 
			BSUSER.CARDS
			LEFT OUTER JOIN BSUSER.PERSONS ON PERSONS.PERSID = CARDS.PERSID
			LEFT OUTER JOIN BSUSER.ACPERSONS ON ACPERSONS.PERSID = PERSONS.PERSID
		WHERE
			(CONVERT(VARCHAR(MAX), CARDS.CODEDATA, 2) = @codeData OR
			 CONVERT(VARCHAR(MAX), CARDS.CODEDATA2, 2) = @codeData)
        ORDER BY
            CARDS.DATEDELETED ASC
    ) 
	AS CARDSTATE
	LEFT OUTER JOIN BSUSER.BLACKLIST ON 
		CARDSTATE.BinaryCodeData = BLACKLIST.CODEDATA OR
		CARDSTATE.BinaryCodeData = BLACKLIST.CODEDATA2
";

        private readonly ILogger<OssSoCardQueries> _logger;
        private readonly IConnectionStringProvider _connectionStringProvider;

        /// <summary>
        /// Both dependencies are required; a null argument throws ArgumentNullException.
        /// </summary>
        public OssSoCardQueries(ILogger<OssSoCardQueries> logger, IConnectionStringProvider connectionStringProvider)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _connectionStringProvider = connectionStringProvider ?? throw new ArgumentNullException(nameof(connectionStringProvider));
        }

        public async Task<OssSoCardQueryResult> QueryAsync(AceOssSoCardQuery query)
        {
            var connectionString = _connectionStringProvider.GetConnectionString();
            using (var connection = new SqlConnection(connectionString))
            {
                _logger.LogDebug($"Initiating query for card of type {query.CardType} with code data {query.CodeData}");
                await connection.OpenAsync();
                var (cardQuery, parameters) = CreateQuery(query);
                // Rows are materialised here so the result is complete before the connection is
                // disposed.
                var cards = (await connection.QueryAsync<AceOssSoCard>(cardQuery, parameters)).ToList();
                var result = new OssSoCardQueryResult
                {
                    Card = cards.Take(query.Limit).FirstOrDefault()
                };
                if (result.Card == null)
                {
                    _logger.LogDebug($"Query for card of type {query.CardType} with code data {query.CodeData} returned null");
                }
                else
                {
                    _logger.LogDebug($"Query for card of type {query.CardType} with code data {query.CodeData} returned a result.");
                }
                return result;
            }
        }

        private static (string sql, DynamicParameters parameters) CreateQuery(AceOssSoCardQuery query)
        {
            var p = new DynamicParameters();
            var sql = new StringBuilder();

            sql.AppendLine(OssSoCardQuery);

            p.Add("@cardType", query.CardType);
            p.Add("@codeData", query.CodeData);
            p.Add("@limit", query.Limit);
            // There is in fact just a single possible value for CardUsageTyp. 
            p.Add("@usageTypeId", "FF00011A00000001");
            return (sql.ToString(), p);
        }
    }
}
