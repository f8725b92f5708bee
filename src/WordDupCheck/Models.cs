namespace WordDupCheck;

public enum CompareMode
{
    Pairwise,
    OneToMany,
    SingleDocument
}
