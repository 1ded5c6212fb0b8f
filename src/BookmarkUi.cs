/*
 * Fills one bookmark row from a BookSave and resumes that save through GameManager when the row is
 * selected. A save with no bookUuid leaves all three texts blank. Otherwise the row shows the
 * title, the long date (marked when the save is an autosave) and the page number.
 */
using UnityEngine;
using UnityEngine.UI;


public class BookmarkUi : MonoBehaviour
{
    public BookSave bookSave;
    public Text bookNameText;
    public Text createdAtText;
    public Text pageNrText;


    public void Init(BookSave _bookSave)
    {
        bookSave = _bookSave;
        if(bookSave.bookUuid == null)
        {
            bookNameText.text = "";
            createdAtText.text = "";
            pageNrText.text = "";

        }
        else
        {
            bookNameText.text = bookSave.bookTitle;
            createdAtText.text = bookSave.createdAt.ToLongDateString();
            if (bookSave.isAutoSave == true)
            {
                createdAtText.text += " (autosave)";
            }
            pageNrText.text = "Page " + bookSave.pageNr.ToString();
        }
    }


    public void SelectBookmark()
    {
        GameManager.instance.ContinueBook(bookSave);
    }

}
