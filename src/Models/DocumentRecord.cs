using System;

namespace KorektorKsef4Ins.Models
{
    /// <summary>
    /// Rekord pojedynczego dokumentu wymagającego korekty numeru KSeF.
    /// </summary>
    public class DocumentRecord
    {
        public string BazaPrefix { get; set; }
        public int RowId { get; set; }
        public string NrDokumentu { get; set; }
        public DateTime DataZdarzenia { get; set; }
        public string NazwaKh { get; set; }
        /// <summary>
        /// Filled from KH_Symbol. "(brak)" replaces null or empty here and in NazwaKh.
        /// </summary>
        public string NIPKh { get; set; }

        /// <summary>Kolumna DOK_Uwagi.</summary>
        public string KolUwagi { get; set; }

        /// <summary>Numer KSeF sparsowany z KolUwagi.</summary>
        public string ParsedKsefNumber { get; set; }

        /// <summary>Data/czas nadania sparsowana z KolUwagi.</summary>
        public DateTime? ParsedDataNadania { get; set; }

        /// <summary>Data pliku sparsowana z KolUwagi.</summary>
        public DateTime? ParsedDataPliku { get; set; }

        /// <summary>Data przyjęcia z UPO.</summary>
        public DateTime? ParsedDataPrzyjeciaUpo { get; set; }
    }
}
