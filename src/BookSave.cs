/*
 * A save point: book, page, time, whether automatic, and a BookCharacter.
 */
using System;

[Serializable]
public class BookSave
{
    public string bookUuid;
    public string bookTitle;
    public int pageNr;
    public DateTime createdAt;
    public bool isAutoSave;
    public BookCharacter bookCharacter;
}
