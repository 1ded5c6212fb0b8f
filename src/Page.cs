/// <summary>
/// An empty class marked serializable, with no members.
/// </summary>
[System.Serializable]
public class Page
{
}
