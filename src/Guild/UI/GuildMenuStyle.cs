/*
 * Menu styling enums: four chip tones, and guild service icons with Rank at 0.
 */
namespace PRIRONOR.Guild.UI
{
    internal enum GuildChipTone { Available, Accepted, Progress, Ready }
    internal enum GuildServiceIcon
    {
        Rank, Map, Mailbox, Core, News, Postings,
        Escort, Expiry, Burial, Troll, Crypt, StoneCircle, Eikthyr, Elder, Bonemass,
        Moder, Frost, Yagluth, Fuling, Queen, Fader
    }
}
