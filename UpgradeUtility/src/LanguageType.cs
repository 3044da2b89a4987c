/*
 * Enumerates ten languages; English, listed first, is the default value zero.
 */
namespace Upgrade_Utility
{
    public enum LanguageType
    {
        English,
        French
        , Dutch
        , German
        , Spanish
        , Portuguese
        , Polish
        , Italian
        , Chinese
	    , Russian
    }
}
