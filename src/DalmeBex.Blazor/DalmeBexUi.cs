namespace DalmeBex.Blazor;

/// <summary>Constants for the Blazor admin UI mounting.</summary>
public static class DalmeBexUi
{
    /// <summary>Base path where the admin UI is mounted by the API host (<c>MapHubInterface</c>).</summary>
    public const string BasePath = "/dbmasking";

    /// <summary>The assembly containing the admin UI components.</summary>
    public static System.Reflection.Assembly Assembly => typeof(DalmeBexUi).Assembly;
}
