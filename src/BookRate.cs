/*
 * Stores the stars, comment and time of one book's rating.
 */
using System;
using UnityEngine;

public class BookRate
{
    public string bookUuid;
    public string text;
    public int stars;
    public DateTime createdAt;
}
