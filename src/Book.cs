/*
 * Holds one book's metadata, its local and server version numbers, download flags and its pages;
 * FileOperations fills it by deserializing server JSON with Newtonsoft.
 */
using System;
using System.Collections.Generic;

[System.Serializable]
public class Book
{
    public string uuid;
    public string title;
    public int visibility;
    public string summary;
    public string cover_image;
    public string author;
    public float rating;
    public int pages_count;
    public DateTime created_at;
    public int version = 1;
    public int serverVersion = 1;
    public bool isDownloaded;

    public bool isAddedById;

    public List<Page> pages = new List<Page>();
}
