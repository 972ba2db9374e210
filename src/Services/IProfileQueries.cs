namespace KorektorKsef4Ins.Services
{
    /// <summary>
    /// Interfejs zapytań SQL zależnych od wybranego profilu programu księgowego.
    /// Każdy profil udostępnia swoje wersje zapytań wyszukiwania i pojedynczego UPDATE.
    /// </summary>
    public interface IProfileQueries
    {
        /// <summary>
        /// Appears in the search log line. The search query must return DOK_ID, DOK_NUMER,
        /// DOK_DATAWYST, KH_Nazwa, KH_Symbol, DOK_Uwagi and DOK_EOrNumerKsef, which are read by
        /// name.
        /// </summary>
        string ProfileDisplayName { get; }

        /// <summary>Zapytanie wyszukiwania; parametr <c>@days</c> — liczba dni wstecz.</summary>
        string GetSearchQuery();

        /// <summary>Zapytanie UPDATE; parametry <c>@id</c>, <c>@ksef</c>, <c>@data</c>.</summary>
        string GetUpdateQuery();

        /// <summary>Liczba dni dodawana do zakresu wyszukiwania.</summary>
        int AddDaysForSearch { get; }
    }
}
