/*
 * Checks the game through the commands Player accepts, against a StoryServer on a free loopback
 * port that serves a per-test copy of the sample data. The constructor copies the data to a temp
 * folder, starts the server, and points the game at it and at a fresh save folder through
 * environment variables; Dispose closes the server. Play builds the Library scene and waits for
 * its list; Click, Active and Text reach objects by path under GameManager; and Until runs frames
 * until a condition holds.
 */
using DG.Tweening;
using Microsoft.VisualBasic.FileIO;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class Tests : IDisposable
{
    /// <summary>
    /// Static and never cleared, so it holds the output of every test run so far in this process.
    /// </summary>
    static readonly StringWriter log = new StringWriter();
    const string Fox = "fox-9b7e2d41", Card = "booksContainerGo/0/";
    readonly string temp = Directory.CreateTempSubdirectory().FullName;
    readonly HttpListener server;

    public Tests()
    {
        Console.SetOut(log);
        FileSystem.CopyDirectory(AppContext.BaseDirectory + "../../../../stubs/StoryServer/data", temp);
        // Binding port 0 lets the system pick a free port, which is read and then released for the
        // server.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        server = StoryServer.Start(port, temp);
        Environment.SetEnvironmentVariable("STORY_SERVER_URL", server.Prefixes.Single());
        Environment.SetEnvironmentVariable("PERSISTENT_DATA_PATH", temp + "/app");
    }

    public void Dispose() => server.Close();

    static GameManager Game => GameManager.instance;

    static void Until(Func<bool> done)
    {
        // At most 500 frames about 10 ms apart, roughly five seconds, after which the assert fails
        // the test instead of hanging it.
        for (int frame = 0; frame < 500 && !done(); frame++)
        {
            PlayerLoop.Frame();
            Thread.Sleep(10);
        }
        Assert.True(done());
    }

    // The Library scene once its list is in; the fox book downloaded, then opened, when asked.
    static void Play(bool download = false, bool open = false)
    {
        Player.Build("Library");
        PlayerLoop.Frame();
        Until(() => !Game.donwloadingAvailableBooksProgressPanelGo.activeSelf);
        if (download)
        {
            Click(Card + "actionButton");
            Until(() => Text(Card + "actionButtonText") == "START NEW");
        }
        if (open)
        {
            Click(Card + "actionButton");
        }
    }

    static void Click(params string[] paths) => paths.ToList().ForEach(path => Player.Run("click GameManager/" + path));
    static bool Active(string path) => Player.Find(null, "GameManager/" + path).gameObject.activeSelf;
    static string Text(string path) => Player.Find(null, "GameManager/" + path).GetComponent<Text>().text;

    [Fact]
    public void LoadImage()
    {
        Assert.Equal(File.ReadAllBytes(temp + "/images/fox.png"), new FileOperations().LoadImage(temp + "/images/fox.png").data);
        Assert.Null(new FileOperations().LoadImage(temp + "/none.png"));
    }

    [Fact]
    public void DownloadBookZip()
    {
        var fileOperations = new FileOperations { serverUrl = server.Prefixes.Single() };
        // A path-like id is refused with Invalid book id:../x in the log, which is checked below.
        fileOperations.DownloadBookZip("../x");
        fileOperations.DownloadBookZip(Fox);
        Until(() => File.Exists(fileOperations.GetBookZipPath(Fox)));
        Assert.Equal(File.ReadAllBytes($"{temp}/{Fox}.zip"), File.ReadAllBytes(fileOperations.GetBookZipPath(Fox)));
        Assert.Contains("Invalid book id:../x", log.ToString());
        Play();
        // Once the server is closed, the same download must end in the error popup; Play first
        // builds the scene that holds it.
        server.Close();
        fileOperations.DownloadBookZip(Fox);
        Until(() => Active("connectionErrorPopupGo"));
    }

    [Fact]
    public void List()
    {
        Play();
        Until(() => Game.booksContainerGo.transform.Cast<Transform>().All(card => card.GetComponent<BookSelectUi>().image.sprite != null));
        Assert.Equal(("The Clockwork Fox", "DOWNLOAD"), (Text(Card + "title"), Text(Card + "actionButtonText")));
    }

    [Fact]
    public void DownloadThenUpdate()
    {
        Play(true);
        Assert.Contains(Fox, Assets.SimpleZip.Zip.Decompress(File.ReadAllBytes(Game.fileOperations.GetBookPath(Fox))));
        Assert.Equal("UP TO DATE", Text(Card + "downloadButtonText"));
        string book = $"{temp}/books/{Fox}.json";
        // Raises the server's copy to version 2; the second Play starts from the first one's
        // saves, so its card offers the update.
        File.WriteAllText(book, File.ReadAllText(book).Replace("\"version\": 1", "\"version\": 2"));
        Play();
        Assert.Equal(("UPDATE TO V2", "Update (v 2)"), (Text(Card + "actionButtonText"), Text(Card + "downloadButtonText")));
        Click(Card + "actionButton");
        Until(() => Text(Card + "downloadButtonText") == "UP TO DATE");
    }

    [Fact]
    public void Delete()
    {
        Play(true);
        string folder = Game.fileOperations.GetBookDirectoryPath(Fox);
        // No must keep the folder; Yes deletes it, closes the popup and turns the card back to
        // DOWNLOAD.
        Click(Card + "deleteButtonGo", "areYouSureToDeletePopupGo/No");
        Assert.True(Directory.Exists(folder));
        Click(Card + "deleteButtonGo", "areYouSureToDeletePopupGo/Yes");
        Assert.Equal((false, false, "DOWNLOAD"), (Directory.Exists(folder), Active("areYouSureToDeletePopupGo"), Text(Card + "actionButtonText")));
    }

    [Fact]
    public void ConnectionErrorThenSavedBooks()
    {
        Play(true);
        server.Close();
        // With the server down the saved list survives, and after the error the downloaded book is
        // still ready to start.
        Play();
        Assert.StartsWith("Connection error: Error Connection refused", Text("connectionErrorPopupGo/connectionErrorText"));
        Click("connectionErrorPopupGo/Ok");
        Assert.Equal((false, "START NEW"), (Active("connectionErrorPopupGo"), Text(Card + "actionButtonText")));
    }

    [Fact]
    public void CardTextRules()
    {
        Player.Build("Library");
        BookSelectUi card = Game.bookSelectUiPrefab;
        // Rows pair a rating and page count with the expected words: 3.99 still shows n/a, 4 shows
        // 4.0, and 30, 50 and 100 pages are the last counts for tiny, short and medium.
        foreach (var (rating, pages, shown) in new[] { (0f, 30, "n/a tiny"), (3.99f, 31, "n/a short"), (4.37f, 50, "4.4 short"), (4f, 51, "4.0 medium"), (5f, 100, "5.0 medium"), (4.5f, 101, "4.5 long") })
        {
            card.Init(new Book { title = new string('t', 41), summary = new string('s', 231), author = new string('a', 23), rating = rating, pages_count = pages });
            // Title, summary and author come in at 41, 231 and 23 characters and must show as 40,
            // 230 and 30; lengthText is compared from its ninth character.
            Assert.Equal(shown + " 40 230 30", $"{card.ratingText.text} {card.lengthText.text[8..]} {card.title.text.Length} {card.description.text.Length} {card.authorText.text.Length}");
        }
    }

    [Fact]
    public void StartThenContinue()
    {
        Play(true, true);
        // Starting again replaces the autosave instead of adding one, so exactly one save remains.
        Click(Card + "actionButton");
        Assert.Equal(("The Clockwork Fox", "Page 1", "RATE"), (Text("bookPanelGo/bookTitleText"), Text("bookPanelGo/bookPageText"), Text("bookPanelGo/rateButtonText")));
        Assert.True(Assert.Single(Game.bookSaves).isAutoSave);
        Game.bookSaves.Add(new BookSave { bookUuid = Fox, pageNr = 3, createdAt = DateTime.Now });
        Game.SaveGame();
        // Bookmarks are listed newest first, so index 1 is the page 1 autosave, not the page 3
        // save added after it.
        Click("bookmarksContainerGo/1");
        Assert.Equal("Page 1", Text("bookPanelGo/bookPageText"));
        Click(Card + "continueButton", "booksContainerGo/1/continueButton");
        Assert.Equal(("Page 3", 2), (Text("bookPanelGo/bookPageText"), Game.bookSaves.Count));
    }

    [Fact]
    public void Rate()
    {
        Play(true, true);
        Click("bookPanelGo/Star4");
        Player.Run("type GameManager/bookPanelGo/rateCommentInputField Lovely fox");
        Click("bookPanelGo/rateButton");
        Until(() => Active("bookPanelGo/rateThankYouTextGo") && !Active("bookPanelGo/rateButton"));
        // The server logs each request line, so the rating is checked in its query, with the
        // comment's space sent as %20.
        Assert.Matches($"GET /api/rateBook/{Fox}\\?starAmount=4&uniqueIdentifier=.+&comment=Lovely%20fox", log.ToString());
        Assert.Equal(4, Assert.Single(Game.bookRates).stars);
    }

    [Fact]
    public void RateWithServerStopped()
    {
        Play(true, true);
        server.Close();
        Click("bookPanelGo/rateButton");
        Until(() => Active("connectionErrorPopupGo"));
        Assert.Equal((true, "RATE"), (Game.rateButton.interactable, Text("bookPanelGo/rateButtonText")));
    }

    [Fact]
    public void AddById()
    {
        Play();
        Click("AddById");
        Player.Run("type GameManager/addByIdPopupGo/addByIdInputField door-c51a8f07");
        Click("addByIdPopupGo/Download");
        Until(() => Active("bookPanelGo") && !Active("addByIdPopupGo"));
        // The added book gets the third card, index 2, with privateImageGo active.
        Assert.True(Active("booksContainerGo/2/privateImageGo"));
    }

    [Fact]
    public void AddByIdNotFound()
    {
        Play();
        Click("AddById", "addByIdPopupGo/Download");
        // An empty id is answered at once, with no frames run; an unknown one only after the
        // server replies, hence Until below.
        Assert.Equal("Story not found.", Text("addByIdPopupGo/downloadByIdInfoText"));
        Click("AddById");
        Player.Run("type GameManager/addByIdPopupGo/addByIdInputField nope");
        Click("addByIdPopupGo/Download");
        Until(() => Text("addByIdPopupGo/downloadByIdInfoText") == "Story not found.");
    }

    [Fact]
    public void Tweens()
    {
        Transform cubeA = ((Basics)Player.Build("Basics")).cubeA;
        PlayerLoop.Frame();
        // DOTween's playing list outlives each Build, so only its last entries belong to the scene
        // just built.
        Assert.All(DOTween.PlayingTweens().TakeLast(2), t => Assert.Equal((new Vector3(-2, 2, 0), 1f, true, -1, LoopType.Yoyo), (t.endValue, t.duration, t.isRelative, t.loops, t.loopType)));
        Assert.Equal(cubeA, DOTween.PlayingTweens()[^2].target);
        Player.Build("Sequences");
        PlayerLoop.Frame();
        var sequence = (Sequence)DOTween.PlayingTweens().Last();
        Tween moveX = sequence.tweens.Last();
        Assert.Equal((4, LoopType.Yoyo, 0f, 2f), (sequence.loops, sequence.loopType, moveX.startTime, moveX.duration));
    }
}
