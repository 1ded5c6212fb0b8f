/*
 * Shows one book's details in a list entry and sends its button clicks to GameManager. Init stores
 * the book, then fills the texts and sets the button states; every other method reads that stored
 * book. The action button's label, colour and behaviour all come from two checks: isDownloaded,
 * and whether version is below serverVersion. Download disables the buttons and hands the uuid to
 * fileOperations, so the entry stays in its "Downloading..." state until UpdateButtons is called
 * again.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class BookSelectUi : MonoBehaviour
{

    public Text title;
    public Text description;
    public Image image;
    public Text ratingText;
    public Text versionText;
    public Text createdAtText;
    public Text lengthText;
    public Text authorText;
    
    public GameObject privateImageGo;
    public GameObject downloadButtonGo;
    public Button downloadButton;
    public Text downloadButtonText;
    public GameObject startButtonGo;
    public Button startButton;
    public GameObject continueButtonGo;
    public Button continueButton;

    public GameObject actionButtonGo;
    public Button actionButton;
    public Text actionButtonText;
    public Image actionButtonImage;
    public GameObject deleteButtonGo;
    
    


    public Book book;

    /// <summary>
    /// Must run before the other methods, since they all dereference book. The private marker is
    /// shown only for books flagged isAddedById.
    /// </summary>
    public void Init(Book _book)
    {
        this.book = _book;
        if(book.isAddedById == true)
        {
            privateImageGo.SetActive(true);
        }
        else
        {
            privateImageGo.SetActive(false);
        }
        UpdateTexts();
        UpdateButtons();
    }

    public void UpdateTexts()
    {
        this.title.text = book.title.Truncate(40);
        this.description.text = book.summary.Truncate(230);

        // Ratings below 4, including 0, show as "n/a". For example, 3.9 shows "n/a" and 4 shows
        // "4.0".
        if (book.rating == 0.0f)
        {
            this.ratingText.text = "n/a";
        }
        else if (book.rating < 4f)
        {
            this.ratingText.text = "n/a";
        }
        else
        {
            this.ratingText.text = book.rating.ToString("0.0");
        }
        this.versionText.text = "Ver.: " + book.version;
        // The month is zero-padded but the day is not, and the string ends with a trailing dot.
        this.createdAtText.text = book.created_at.ToString("yyyy.MM.d.");
        authorText.text = "Author: " + book.author.Truncate(22);
        // 30 pages gives "tiny", 31 gives "short", 100 gives "medium", and 101 or more gives
        // "long", because the last two branches use the same text.
        if (book.pages_count <= 30)
        {
            this.lengthText.text = "Length: tiny";
        }
        else if (book.pages_count <= 50)
        {
            this.lengthText.text = "Length: short";
        }
        else if (book.pages_count <= 100)
        {
            this.lengthText.text = "Length: medium";
        }
        else if (book.pages_count <= 200)
        {
            this.lengthText.text = "Length: long";
        }
        else
        {
            this.lengthText.text = "Length: long";
        }
    }

    public void UpdateButtons()
    {

        // Re-enables the action button that Download disabled, so a refresh after a download makes
        // it clickable again.
        actionButton.interactable = true;
        if (book.isDownloaded == true) 
        {
            deleteButtonGo.SetActive(true);
            if (book.version < book.serverVersion)
            {
                actionButtonText.text = "UPDATE TO V" + book.serverVersion;
                actionButtonImage.color = new Color32(88, 122, 255, 255);
                downloadButton.interactable = true;
                downloadButtonText.text = "Update (v " + book.serverVersion + ")";
            }
            else
            {
                actionButtonText.text = "START NEW";
                actionButtonImage.color = new Color32(228, 88, 255, 255);
                // An up-to-date download leaves nothing to fetch, so the download button is
                // disabled.
                downloadButton.interactable = false;
                downloadButtonText.text = "UP TO DATE";
            }
        }
        else
        {
            // The not-downloaded branch leaves the download button's interactable state and text
            // unchanged.
            actionButtonText.text = "DOWNLOAD";
            actionButtonImage.color = new Color32(88, 255, 178, 255);
            deleteButtonGo.SetActive(false);
        }

    }

    /// <summary>
    /// Follows the same branches as UpdateButtons, so the click matches the label: an outdated
    /// download updates, a current one starts, and a missing one downloads.
    /// </summary>
    public void ActionButtonClick()
    {
        if(book.isDownloaded == true)
        {
            if(book.version < book.serverVersion)
            {
                Download();
            }
            else
            {
                StartBook();
            }
        }
        else
        {
            Download();
        }
    }



    public void DeleteButtonClick()
    {
        GameManager.instance.OpenAreYouSureToDeletePopup(book.uuid);
    }
    


    public void StartBook()
    {
        GameManager.instance.StartBook(book.uuid);
    }

    public void ContinueBook()
    {
        // Picks this book's save with the latest createdAt. If that yields null, nothing happens.
        BookSave bookSave = GameManager.instance.bookSaves.Where(item => item.bookUuid == book.uuid).MaxBy(item => item.createdAt);
        if (bookSave != null)
        {
            GameManager.instance.ContinueBook(bookSave);
        }
    }

    public void SetImage(Texture2D texture)
    {
        // The sprite covers the whole texture, with its pivot at the centre.
        image.sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
    }

    public void Download()
    {
        Debug.Log("download book id:" + this.book.uuid);
        // Both buttons stay disabled and read "Downloading..." until UpdateButtons runs again,
        // which blocks repeated clicks during the download.
        downloadButton.interactable = false;
        downloadButtonText.text = "Downloading...";
        actionButtonText.text = "Downloading...";
        actionButton.interactable = false;
        GameManager.instance.fileOperations.DownloadBook(this.book.uuid);
    }
}
