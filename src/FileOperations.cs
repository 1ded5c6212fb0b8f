/*
 * Talks to the story server through BestHTTP and stores books under the app's persistent data
 * folder. The server's book list is merged into GameManager.instance.availableBooks by uuid, while
 * single books are written compressed to a per-book folder, after which the UI rows and saved game
 * are refreshed. Every request is asynchronous, so results appear later in callbacks that change
 * GameManager state and UI. Image requests are kept in a static list so they can be aborted
 * together. Constructing an instance turns off BestHTTP caching for the whole app.
 */
using BestHTTP;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

public class FileOperations
{
    /// <summary>
    /// Every request appends its path directly after this value, so it must end with a slash.
    /// </summary>
    [NonSerialized] public string serverUrl="https://fantasy.storyserver.example/";
    public FileOperations()
    {
        // The flag is static, so caching stays off for all BestHTTP requests, not only those made
        // here.
        HTTPManager.IsCachingDisabled = true;
    }
    /// <summary>
    /// Shared by every instance; a request is added after Send and removed again in its own
    /// callback, so the list holds in-flight image loads.
    /// </summary>
    static List<HTTPRequest> imageDownloadRequests = new List<HTTPRequest>();
    /// <summary>
    /// Cancels every pending image load at once, for example before the screen that wanted them
    /// goes away.
    /// </summary>
    public void AbortAllImageDownload()
    {
        foreach (HTTPRequest request in imageDownloadRequests)
        {
            //Abort is not a problem ,even if it is already finished, Abort stops the callback from being called
            if (request.State != HTTPRequestStates.Finished)
            {
                request.Abort();
            }
        }
        // Clearing also drops finished requests whose callbacks have not yet removed them.
        imageDownloadRequests.Clear();
    }

    /// <summary>
    /// Returns null when the file does not exist; Texture2D.LoadImage resizes the 2x2 placeholder
    /// to the decoded image's real size.
    /// </summary>
    public Texture2D LoadImage(string filePath)
    {
        Debug.Log("LoadImage:" + filePath);
        Texture2D tex = null;
        if (File.Exists(filePath))
        {
            byte[] fileData = File.ReadAllBytes(filePath);
            tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            tex.LoadImage(fileData);
        }

        return tex;
    }

    public void LoadImageFromUrl(string imageName, string bookId, Action<Texture2D> method)
    {
        Debug.Log(serverUrl + "api/downloadImage/" + imageName);
        HTTPRequest imageRequest = new HTTPRequest(new Uri(serverUrl + "api/downloadImage/" + imageName),
            delegate (HTTPRequest req, HTTPResponse resp)
            {
                // A null response is treated as an aborted request, and the callback is not
                // invoked.
                if (resp != null)
                {
                    Debug.Log("Finished! imageName:" + imageName);
                    // The texture is delivered only to a live instance target: Target is null for
                    // a static method, and a destroyed Unity object compares equal to null even
                    // though the reference remains.
                    if (method.Target == null || method.Target.Equals(null))
                    {
                        Debug.Log("method.Target:" + method.Target);
                        Debug.Log("TARGET IS NULL");
                    }
                    else
                        method(resp.DataAsTexture2D);
                }
                else
                {
                    Debug.Log("aborted");
                }

                // Removing here keeps the list limited to requests that have not completed.
                imageDownloadRequests.Remove(req);
            }
            );
        imageRequest.DisableCache = true;
        imageRequest.Send();

        imageDownloadRequests.Add(imageRequest);
        Debug.Log("imageDownloadRequests.Count:" + imageDownloadRequests.Count);
    }



    /// <summary>
    /// Rejects ids that would resolve outside the books folder before any request is sent. On
    /// success the book is stored as compressed JSON, the matching availableBooks entry is marked
    /// as downloaded and current, its UI rows are refreshed, and the game is saved.
    /// </summary>
    public void DownloadBook(string bookId)
    {
        if (!IsWithinBooksPath(bookId))
        {
            Debug.Log("Invalid book id:" + bookId);
            return;
        }
        new HTTPRequest(new Uri(serverUrl + "api/downloadBook/" + bookId),
            delegate (HTTPRequest request, HTTPResponse response)
            {
                // Finished means a response arrived, whatever its status code; errors, aborts and
                // timeouts fall through to the connection error.
                if (request.State == HTTPRequestStates.Finished)
                {
                    Directory.CreateDirectory(Path.Combine(GetBooksPath(), bookId));
                    File.WriteAllBytes(GetBookPath(bookId), Assets.SimpleZip.Zip.Compress(response.DataAsText));
                    // The book is parsed back from the file just written, so the data in memory is
                    // exactly what was stored.
                    Book downloadedBook = JsonConvert.DeserializeObject<Book>(Assets.SimpleZip.Zip.Decompress(File.ReadAllBytes(GetBookPath(bookId))));
                    Debug.Log(downloadedBook.uuid);

                    // Only an existing entry is updated; a book not in availableBooks is saved to
                    // disk but not added to the list.
                    Book currentlySelected = GameManager.instance.availableBooks.FirstOrDefault(item => item.uuid == downloadedBook.uuid);
                    if (currentlySelected != null)
                    {
                        currentlySelected.isDownloaded = true;
                        currentlySelected.version = downloadedBook.version;
                        // Setting both versions to the downloaded one marks the local copy as
                        // current; for example, local 1 and server 3 become 3 and 3.
                        currentlySelected.serverVersion = downloadedBook.version;
                        Debug.Log("book:" + currentlySelected.title + " serverversion:" + currentlySelected.serverVersion);
                    }

                    foreach (Transform child in GameManager.instance.booksContainerGo.transform)
                    {
                        // Each child of the container is expected to carry a BookSelectUi, and
                        // only rows for this uuid are refreshed.
                        if (child.GetComponent<BookSelectUi>().book.uuid == downloadedBook.uuid)
                        {
                            child.GetComponent<BookSelectUi>().UpdateButtons();
                            child.GetComponent<BookSelectUi>().UpdateTexts();
                        }
                    }

                    // Saves the changed isDownloaded and version values.
                    GameManager.instance.SaveGame();
                }
                else
                {
                    GameManager.instance.ShowConnectionError(request);
                }

            }).Send();
    }
    public string GetBookPath(string bookId)
    {
        // For id "abc" this gives persistentDataPath/books/abc/book.json; the zip and directory
        // variants differ only in the last segment.
        return Path.Combine(GetBooksPath(), bookId) + Path.DirectorySeparatorChar + "book.json";
    }

    public string GetBookDirectoryPath(string bookId)
    {
        return Path.Combine(GetBooksPath(), bookId) + Path.DirectorySeparatorChar;
    }

    public string GetBookZipPath(string bookId)
    {
        return Path.Combine(GetBooksPath(), bookId) + Path.DirectorySeparatorChar + "book.zip";
    }

    public string GetBooksPath()
    {
        // The trailing separator makes the prefix test in IsWithinBooksPath require a path inside
        // the folder, so a sibling such as books2 does not pass.
        return Path.Combine(Application.persistentDataPath, "books" + Path.DirectorySeparatorChar);
    }

    /// <summary>
    /// GetFullPath collapses ".." segments, so "../x" resolves outside the folder and fails the
    /// prefix test, and a rooted id replaces the base in Combine and fails the same way. The length
    /// check rejects ids that resolve to the folder itself, such as ".".
    /// </summary>
    private bool IsWithinBooksPath(string bookId)
    {
        if (string.IsNullOrEmpty(bookId))
            return false;
        string booksPath = Path.GetFullPath(GetBooksPath());
        string bookPath = Path.GetFullPath(Path.Combine(booksPath, bookId));
        return bookPath.Length > booksPath.Length && bookPath.StartsWith(booksPath, StringComparison.Ordinal);
    }

    public void DownloadAvailableBooks()
    {
        // Hides the book list and shows the progress panel at zero until the request ends.
        GameManager.instance.booksContainerGo.SetActive(false);
        GameManager.instance.downloadingAvailableBooksProgressBarImage.fillAmount = 0;
        GameManager.instance.donwloadingAvailableBooksProgressPanelGo.SetActive(true);
        Debug.Log(serverUrl+"api/getBooks");
        HTTPRequest booksRequest = new HTTPRequest(new Uri(serverUrl + "api/getBooks"),
            delegate (HTTPRequest req, HTTPResponse response)
                {
                if (req.State == HTTPRequestStates.Finished)
                {
                    Debug.Log("DownloadAvailableBooks Finished! Text received: " + response.DataAsText);

                    var bookList = JsonConvert.DeserializeObject<List<Book>>(response.DataAsText);

                    // Existing books keep their local version and receive only the server version
                    // and rating, while unknown uuids are appended as new entries.
                    foreach (var bookFromServer in bookList)
                    {
                        Book currentlySelected = GameManager.instance.availableBooks.FirstOrDefault(item => item.uuid == bookFromServer.uuid);
                        if (currentlySelected != null)
                        {
                            // The local version stays unchanged, so the two numbers differ until
                            // DownloadBook makes them equal.
                            currentlySelected.serverVersion = bookFromServer.version;
                            currentlySelected.rating =bookFromServer.rating;
                            Debug.Log("localBook:" + currentlySelected.title + " server version:" + currentlySelected.serverVersion);
                        }
                        else
                        {
                            GameManager.instance.availableBooks.Add(bookFromServer);
                        }
                    }
                    GameManager.instance.downloadingAvailableBooksProgressBarImage.fillAmount = 1;
                    GameManager.instance.donwloadingAvailableBooksProgressPanelGo.SetActive(false);
                    GameManager.instance.UpdateAvailableBooks();
                }
                else
                {
                    GameManager.instance.donwloadingAvailableBooksProgressPanelGo.SetActive(false);
                    GameManager.instance.ShowConnectionError(req);
                }
            }
            );

        booksRequest.OnProgress += (req, downloaded, length) =>
        {
            // Fraction of the bytes received; for example, 512 of 2048 fills a quarter of the bar.
            GameManager.instance.downloadingAvailableBooksProgressBarImage.fillAmount = (float)downloaded / length;
        };

        booksRequest.DisableCache = true;
        // Limits only how long establishing the connection may take, not the whole transfer.
        booksRequest.ConnectTimeout = System.TimeSpan.FromSeconds(4);
        booksRequest.Send();
    }

    /// <summary>
    /// Fetches serverUrl + id + ".zip", outside the api path, and writes the raw bytes to
    /// books/id/book.zip without unpacking them.
    /// </summary>
    public void DownloadBookZip(string bookId)
    {
        if (!IsWithinBooksPath(bookId))
        {
            Debug.Log("Invalid book id:" + bookId);
            return;
        }
        new HTTPRequest(new Uri(serverUrl + bookId + ".zip"),
(request, response) =>
{
    if (request.State != HTTPRequestStates.Finished)
    {
        GameManager.instance.ShowConnectionError(request);
        return;
    }
    Debug.Log("Finished!");

    Debug.Log("Request Finished! Text received: " + response.DataAsText);
    Debug.Log("Request Finished! Data: " + response.Data);
    Directory.CreateDirectory(Path.Combine(GetBooksPath(), bookId));
    File.WriteAllBytes(GetBookZipPath(bookId), response.Data);
}).Send();
    }

    /// <summary>
    /// Adds a book by id and reports progress through downloadByIdInfoText. A successful download
    /// is stored, added to or marked in availableBooks, and started immediately.
    /// </summary>
    public void DownloadPrivateBook(string bookId)
    {
        if (!IsWithinBooksPath(bookId))
        {
            GameManager.instance.downloadByIdInfoText.text = "Story not found.";
            return;
        }
        GameManager.instance.downloadByIdInfoText.text = "Downloading...";
        new HTTPRequest(new Uri(serverUrl + "api/downloadBook/" + bookId),
            delegate (HTTPRequest request, HTTPResponse response)
            {
                if (request.State == HTTPRequestStates.Finished)
                {
                    Debug.Log("Finished!");
                    Debug.Log("Request Finished! Text received: " + response.DataAsText);
                    Book downloadedBook = JsonConvert.DeserializeObject<Book>(response.DataAsText);
                    Debug.Log(downloadedBook);
                    Debug.Log(downloadedBook.uuid);
                    // A response that parses but has no uuid is reported as not found.
                    if (downloadedBook.uuid != null)
                    {
                        downloadedBook.isAddedById = true;
                        downloadedBook.isDownloaded = true;
                        Directory.CreateDirectory(Path.Combine(GetBooksPath(), bookId));
                        // The file receives the raw response text, so the isAddedById and
                        // isDownloaded flags set above exist only on the in-memory object.
                        File.WriteAllBytes(GetBookPath(bookId), Assets.SimpleZip.Zip.Compress(response.DataAsText));
                        Book currentlySelected = GameManager.instance.availableBooks.FirstOrDefault(item => item.uuid == downloadedBook.uuid);
                        if (currentlySelected == null)
                        {
                            GameManager.instance.availableBooks.Add(downloadedBook);
                        }
                        else
                        {
                            currentlySelected.isDownloaded = true;
                        }
                        GameManager.instance.CloseAddByIdPopup();
                        GameManager.instance.UpdateAvailableBooks();
                        GameManager.instance.downloadByIdInfoText.text = "Downloaded";
                        // Runs after the book has been added to availableBooks and the list
                        // refreshed.
                        GameManager.instance.StartBook(downloadedBook.uuid);
                    }
                    else
                    {
                        GameManager.instance.downloadByIdInfoText.text = "Story not found.";
                    }
                }
                else
                {
                    // Clears the "Downloading..." status before showing the error.
                    GameManager.instance.downloadByIdInfoText.text = string.Empty;
                    GameManager.instance.ShowConnectionError(request);
                }
            }).Send();
    }
    /// <summary>
    /// Sends the rating as a GET query with the device identifier; the comment is escaped, and null
    /// is sent as empty. On success it keeps one BookRate per book, replacing an earlier one, and
    /// on failure it restores the rate button for another try.
    /// </summary>
    public void RateBook(string bookId,int starAmount,string comment)
    {
        HTTPRequest req = new HTTPRequest(new Uri(serverUrl + "api/rateBook/" + bookId+ "?starAmount=" + starAmount + "&uniqueIdentifier=" + SystemInfo.deviceUniqueIdentifier+"&comment="+Uri.EscapeDataString(comment ?? string.Empty)),
   HTTPMethods.Get, delegate (HTTPRequest request, HTTPResponse response)  
       {
           Debug.Log("Finished!");
        if (request.State == HTTPRequestStates.Finished)
        {
            Debug.Log("Request Finished! Text received: " + response.DataAsText);
            GameManager.instance.rateThankYouTextGo.SetActive(true);
            GameManager.instance.rateButton.gameObject.SetActive(false);

                BookRate rateFromStorage = GameManager.instance.bookRates.FirstOrDefault(item => item.bookUuid== bookId);
                if(rateFromStorage==null)
                {
                    BookRate rate = new BookRate();
                    rate.bookUuid=bookId;
                    rate.stars= starAmount;
                    // The stored text is the comment as passed, so it can be null even though an
                    // empty string was sent.
                    rate.text = comment;
                    rate.createdAt=DateTime.Now;
                    GameManager.instance.bookRates.Add(rate);
                }
                else
                {
                    rateFromStorage.stars = starAmount;
                    rateFromStorage.text = comment;
                    rateFromStorage.createdAt = DateTime.Now;
                }
         
        }
        else
        {
            GameManager.instance.rateButton.interactable = true;
            GameManager.instance.rateButtonText.text = "RATE";
            GameManager.instance.ShowConnectionError(request);
        }
    });
        req.Send();
    }
}
