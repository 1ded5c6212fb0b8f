/// <summary>
/// An empty serializable class; StartBook gives each new autosave a new one.
/// </summary>
[System.Serializable]
public class BookCharacter
{
}
