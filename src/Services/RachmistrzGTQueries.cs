/*
 * Supplies the search and update T-SQL used for both GT profiles. DatabaseService fills in @days,
 * @id, @ksef and @data, and runs the update once for each selected document.
 */
namespace KorektorKsef4Ins.Services
{
    /// <summary>
    /// Zapytania SQL dla profili Rachmistrz GT / Rewizor GT.
    /// </summary>
    public class RachmistrzGTQueries : IProfileQueries
    {
        public string ProfileDisplayName => "Rachmistrz GT / Rewizor GT";
        public int AddDaysForSearch => 7;

        /// <summary>
        /// The result must include DOK_ID, DOK_NUMER, DOK_DATAWYST, KH_Nazwa, KH_Symbol, DOK_Uwagi
        /// and DOK_EOrNumerKsef, which the service reads by name. The window counts back from the
        /// server's GETDATE(), and at most 500 rows are returned, oldest first.
        /// </summary>
        public string GetSearchQuery() => @"
WITH [References] AS (
    SELECT DOK_ID
    FROM DOKUMENT WITH (NOLOCK)
    WHERE DOK_Status IN (1, 2)
      AND DOK_KodOdbiorcy <> '<KsefReferenceNumber>'
      AND DOK_KodOdbiorcy NOT LIKE '%#F0%'            -- wyklucz pliki UPO źródłowe
      AND DOK_KodOdbiorcy <> 'SchemaVersion#1-0E'     -- wyklucz schema UPO root
      AND DOK_KodOdbiorcy LIKE '%SessionReference%'
)
SELECT TOP (500) d.DOK_ID, d.DOK_NUMER, d.DOK_DATAWYST, d.id_dostawcy, p.KH_Nazwa, p.KH_Symbol,
       d.DOK_KodOdbiorcy, d.DOK_Uwagi, d.DOK_EOrNumerKsef,
       (SELECT COUNT(*) FROM [References] AS r WHERE d.DOK_ID = r.DOK_ID) AS References_count
FROM DOKUMENT AS d
LEFT JOIN PLATNIK AS p ON d.ID_PLATNIKA = p.KH_ID
WHERE d.DOK_DATAWYST >= DATEADD(DAY, -@days, GETDATE())
  AND DOK_RODZAJ = 1 AND DOK_STATUS = 1  AND  DOK_MIP <> 4
ORDER BY d.DOK_DATAWYST ASC";

        public string GetUpdateQuery() => @"
UPDATE [dbo].[DOKUMENT]
SET DOK_NumerWersjiKSeF    = @ksef,
    DOK_DataNadaniaWersji  = @data,
    DOK_GenerujWersjeKSeF  = 0,
    DOK_EOrNumerKsef       = Null
WHERE DOK_ID = @id";
    }
}
