namespace KorektorKsef4Ins.Models
{
    /// <summary>
    /// Profil programu księgowego (kolejność jak na zakładce "1. Profil"; zapisywany w ustawieniach jako int).
    /// </summary>
    public enum ProfileType
    {
        RachmistrzGT = 0,
        RewizorGT = 1,
        RachmistrzNexo = 2,
        RewizorNexo = 3
    }
}
