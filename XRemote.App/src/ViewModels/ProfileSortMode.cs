namespace XRemote.App.ViewModels;

/// <summary>
/// Name is value 0, so it is the default for an unset SortMode.
/// </summary>
public enum ProfileSortMode
{
    Name,
    Recent,
}
