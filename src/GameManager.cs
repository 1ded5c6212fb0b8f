/*
 * Drives the library screen. Start restores the saved lists from save.json, shows the bookmarks
 * and asks FileOperations for the book list; the button handlers then start, continue, delete,
 * rate and add books. SaveGame writes the lists back and rebuilds the bookmarks, while
 * UpdateAvailableBooks rebuilds the cards from availableBooks. Popups and the book panel are
 * objects switched on and off; bookToDeleteUuid and openBookUuid carry the chosen book from
 * opening a popup or panel to the action that follows.
 */
using BestHTTP;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class GameManager : MonoBehaviour
{
    /// <summary>
    /// Set in Awake, so it refers to the last GameManager to wake.
    /// </summary>
    public static GameManager instance;
    public FileOperations fileOperations;

    public List<Book> availableBooks = new List<Book>();
    public List<BookRate> bookRates = new List<BookRate>();
    public List<BookSave> bookSaves = new List<BookSave>();

    public BookSelectUi bookSelectUiPrefab;
    public BookmarkUi bookmarkUiPrefab;
    public GameObject booksContainerGo;
    public GameObject bookmarksContainerGo;
    public GameObject donwloadingAvailableBooksProgressPanelGo;
    public Image downloadingAvailableBooksProgressBarImage;

    public GameObject areYouSureToDeletePopupGo;
    public GameObject connectionErrorPopupGo;
    public Text connectionErrorText;

    public GameObject bookPanelGo;
    public Text bookTitleText;
    public Text bookPageText;
    public InputField rateCommentInputField;
    public Button rateButton;
    public Text rateButtonText;
    public GameObject rateThankYouTextGo;

    public GameObject addByIdPopupGo;
    public InputField addByIdInputField;
    public Text downloadByIdInfoText;

    string bookToDeleteUuid;
    string openBookUuid;
    /// <summary>
    /// Stays 5 until a star is clicked, and is not reset when another book opens.
    /// </summary>
    int rateStars = 5;

    void Awake()
    {
        instance = this;
        fileOperations = new FileOperations();
    }

    void Start()
    {
        if (File.Exists(GetSavePath()))
        {
            // SaveGame writes only the three lists; Json.NET adds the loaded items to the existing
            // lists, which are still empty at this point.
            JsonConvert.PopulateObject(File.ReadAllText(GetSavePath()), this);
        }
        ShowBookmarks();
        fileOperations.DownloadAvailableBooks();
    }

    public string GetSavePath()
    {
        return Path.Combine(Application.persistentDataPath, "save.json");
    }

    public void SaveGame()
    {
        File.WriteAllText(GetSavePath(), JsonConvert.SerializeObject(new { availableBooks, bookRates, bookSaves }));
        ShowBookmarks();
    }

    void DestroyChildren(GameObject container)
    {
        foreach (Transform child in container.transform)
        {
            Destroy(child.gameObject);
        }
    }

    public void UpdateAvailableBooks()
    {
        fileOperations.AbortAllImageDownload();
        DestroyChildren(booksContainerGo);
        foreach (Book book in availableBooks)
        {
            BookSelectUi bookSelectUi = Instantiate(bookSelectUiPrefab, booksContainerGo.transform);
            bookSelectUi.Init(book);
            fileOperations.LoadImageFromUrl(book.cover_image, book.uuid, bookSelectUi.SetImage);
        }
        booksContainerGo.SetActive(true);
    }

    public void ShowBookmarks()
    {
        DestroyChildren(bookmarksContainerGo);
        // Newest first: with an autosave and a later manual save, index 0 is the manual one and
        // index 1 the autosave.
        foreach (BookSave bookSave in bookSaves.OrderByDescending(item => item.createdAt))
        {
            Instantiate(bookmarkUiPrefab, bookmarksContainerGo.transform).Init(bookSave);
        }
    }

    public void ShowConnectionError(HTTPRequest request)
    {
        // The message is left off when Exception is null; a refused connection reads Connection
        // error: Error Connection refused.
        connectionErrorText.text = "Connection error: " + request.State + " " + request.Exception?.Message;
        connectionErrorPopupGo.SetActive(true);
    }

    public void CloseConnectionErrorPopup()
    {
        connectionErrorPopupGo.SetActive(false);
        // Closing the error rebuilds the cards from the lists already loaded, so saved books stay
        // usable without the server.
        UpdateAvailableBooks();
    }

    public void OpenAreYouSureToDeletePopup(string uuid)
    {
        bookToDeleteUuid = uuid;
        areYouSureToDeletePopupGo.SetActive(true);
    }

    public void CloseAreYouSureToDeletePopup()
    {
        areYouSureToDeletePopupGo.SetActive(false);
    }

    public void DeleteBook()
    {
        // Throws if the book folder is missing; First throws if no listed book has this uuid.
        Directory.Delete(fileOperations.GetBookDirectoryPath(bookToDeleteUuid), true);
        availableBooks.First(item => item.uuid == bookToDeleteUuid).isDownloaded = false;
        SaveGame();
        UpdateAvailableBooks();
        CloseAreYouSureToDeletePopup();
    }

    Book OpenBook(string uuid, int pageNr)
    {
        // Each opening reads and decompresses the whole book file again, then resets the rate
        // controls.
        Book book = JsonConvert.DeserializeObject<Book>(Assets.SimpleZip.Zip.Decompress(File.ReadAllBytes(fileOperations.GetBookPath(uuid))));
        openBookUuid = uuid;
        bookTitleText.text = book.title;
        bookPageText.text = "Page " + pageNr;
        rateThankYouTextGo.SetActive(false);
        rateButton.gameObject.SetActive(true);
        rateButton.interactable = true;
        rateButtonText.text = "RATE";
        bookPanelGo.SetActive(true);
        return book;
    }

    public void StartBook(string uuid)
    {
        Book book = OpenBook(uuid, 1);
        // Only one autosave per book is kept; manual saves of the same book stay.
        bookSaves.RemoveAll(item => item.bookUuid == uuid && item.isAutoSave);
        bookSaves.Add(new BookSave { bookUuid = uuid, bookTitle = book.title, pageNr = 1, createdAt = DateTime.Now, isAutoSave = true, bookCharacter = new BookCharacter() });
        SaveGame();
    }

    public void ContinueBook(BookSave bookSave)
    {
        OpenBook(bookSave.bookUuid, bookSave.pageNr);
    }

    public void SetRateStars(int stars)
    {
        rateStars = stars;
    }

    public void RateBook()
    {
        rateButton.interactable = false;
        rateButtonText.text = "SENDING...";
        fileOperations.RateBook(openBookUuid, rateStars, rateCommentInputField.text);
    }

    public void OpenAddByIdPopup()
    {
        downloadByIdInfoText.text = "";
        addByIdPopupGo.SetActive(true);
    }

    public void DownloadPrivateBook()
    {
        fileOperations.DownloadPrivateBook(addByIdInputField.text);
    }

    public void CloseAddByIdPopup()
    {
        addByIdPopupGo.SetActive(false);
    }
}
