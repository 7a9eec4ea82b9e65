namespace RaidPlayer.Pages;

public enum CatalogKind
{
    Movies,
    Series,
    Kids,
    Adults,
}
