/*
 * Maps the profile chosen on the form to its query set. Both GT values share RachmistrzGTQueries.
 * The nexo values throw NotSupportedException, which the form's search and update handlers catch
 * and show as an error.
 */
using System;
using KorektorKsef4Ins.Models;

namespace KorektorKsef4Ins.Services
{
    /// <summary>
    /// Fabryka zapytań SQL zależnych od wybranego profilu programu księgowego.
    /// </summary>
    public static class ProfileQueryFactory
    {
        public static IProfileQueries Create(ProfileType profile)
        {
            switch (profile)
            {
                case ProfileType.RachmistrzGT:
                case ProfileType.RewizorGT:
                    return new RachmistrzGTQueries();

                case ProfileType.RachmistrzNexo:
                case ProfileType.RewizorNexo:
                    throw new NotSupportedException(
                        "Obsługa profili nexo (Rachmistrz nexo / Rewizor nexo) będzie dodana " +
                        "w kolejnej wersji programu.");

                // Any other value, such as an out-of-range integer cast to the enum, falls back to
                // the GT queries instead of failing.
                default:
                    return new RachmistrzGTQueries();
            }
        }
    }
}
