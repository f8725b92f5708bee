/*
 * Defines an enum with three comparison mode values.
 */
namespace WordDupCheck;

public enum CompareMode
{
    PairWise,
    OneToMany,
    SelfCheck
}
