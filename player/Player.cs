// The host's part: builds a scene as Unity loads it, then plays it by the commands on standard input.
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// Clicks entries split on spaces into a path from the script's object, a method name and an
/// optional int, as in bookPanelGo/Star3 SetRateStars 3. The space before SelectBookmark leaves an
/// empty path, which Find resolves to the script's own object.
/// </summary>
public static class Player
{
    // OnClick as the inspector sets it: the button's path from its script's object, method, argument.
    static readonly string[] Clicks = ("actionButton ActionButtonClick,downloadButton Download,startButton StartBook,continueButton ContinueBook,"
        + "deleteButtonGo DeleteButtonClick, SelectBookmark,areYouSureToDeletePopupGo/Yes DeleteBook,areYouSureToDeletePopupGo/No CloseAreYouSureToDeletePopup,"
        + "connectionErrorPopupGo/Ok CloseConnectionErrorPopup,bookPanelGo/rateButton RateBook,AddById OpenAddByIdPopup,addByIdPopupGo/Download DownloadPrivateBook,"
        + "addByIdPopupGo/Close CloseAddByIdPopup").Split(',').Concat(Enumerable.Range(1, 5).Select(stars => $"bookPanelGo/Star{stars} SetRateStars {stars}")).ToArray();

    static void Main(string[] args)
    {
        Build(args.FirstOrDefault() ?? "Library");
        // A failing command prints its exception message, and reading goes on until standard input
        // closes.
        for (string line; (line = Console.ReadLine()) != null;)
        {
            try
            {
                Run(line);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }
    }

    public static MonoBehaviour Build(string scene)
    {
        // Earlier roots go first so Build can run again, as each test does; ToList matters because
        // Destroy removes roots from the list being walked.
        PlayerLoop.roots.ToList().ForEach(root => UnityEngine.Object.Destroy(root.gameObject));
        // Prefabs must exist before Make, which places prefab fields under it through Find without
        // make; being inactive, it keeps prefab scripts out of the frame loop.
        Find(null, "Prefabs", true).gameObject.SetActive(false);
        var script = (MonoBehaviour)Make(scene == "Library" ? "GameManager" : scene, null);
        if (script is GameManager gameManager && Environment.GetEnvironmentVariable("STORY_SERVER_URL") is string url)
        {
            // Make's AddComponent has already run Awake, which creates fileOperations, so the URL
            // can be set here.
            gameManager.fileOperations.serverUrl = url;
        }
        return script;
    }

    // An object named after its field or script, holding its component. A script's fields get theirs,
    // prefabs under Prefabs; a popup or panel (inactive) holds the fields declared after it.
    static object Make(string name, Transform parent, Type type = null)
    {
        GameObject gameObject = new GameObject(name);
        gameObject.transform.parent = parent;
        gameObject.SetActive(!name.EndsWith("PopupGo") && !name.EndsWith("PanelGo"));
        type ??= typeof(GameManager).Assembly.GetType(name);
        // A GameObject field gets the bare object, a Transform field its transform, and any other
        // type a new component.
        Component component = type == typeof(GameObject) ? null : type == typeof(Transform) ? gameObject.transform : gameObject.AddComponent(type);
        Transform panel = gameObject.transform;
        // Only a MonoBehaviour's still-null public fields of Unity object types are filled, so
        // values already set stay, and Text, Image or Button fields end the recursion.
        foreach (FieldInfo field in type.GetFields().Where(f => component is MonoBehaviour && f.FieldType.IsSubclassOf(typeof(UnityEngine.Object)) && f.GetValue(component) == null))
        {
            bool prefab = field.FieldType.IsSubclassOf(typeof(MonoBehaviour)), isPanel = field.Name.EndsWith("PopupGo") || field.Name.EndsWith("PanelGo");
            field.SetValue(component, Make(field.Name, prefab ? Find(null, "Prefabs") : isPanel ? gameObject.transform : panel, field.FieldType));
            // Fields after a panel go under it until the next panel: connectionErrorPopupGo, a
            // panel itself, sits on the script's object and takes connectionErrorText.
            panel = isPanel ? ((GameObject)field.GetValue(component)).transform : panel;
        }
        // A method needs as many parameters as the entry has extra words, so
        // GameManager.ContinueBook, which takes a BookSave, is passed over for continueButton
        // ContinueBook.
        foreach (string[] click in Clicks.Select(c => c.Split(' ')).Where(c => component is MonoBehaviour && type.GetMethod(c[1])?.GetParameters().Length == c.Length - 2))
        {
            MethodInfo method = type.GetMethod(click[1]);
            // Missing path steps are created, such as Yes and No under areYouSureToDeletePopupGo.
            GameObject buttonObject = Find(component.transform, click[0], true).gameObject;
            Button button = buttonObject.GetComponent<Button>() ?? buttonObject.AddComponent<Button>();
            button.onClick.AddListener(click.Length == 2 ? method.CreateDelegate<UnityAction>(component) : () => method.Invoke(component, [int.Parse(click[2])]));
        }
        return (object)component ?? gameObject;
    }

    // PATH: object names joined by '/', from a root or from `from`; a number is the child at that index.
    public static Transform Find(Transform from, string path, bool make = false)
    {
        foreach (string name in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            var children = from == null ? PlayerLoop.roots : from.Cast<Transform>().ToList();
            // A numeric step picks a child by index, as in booksContainerGo/0, so digits are never
            // matched as a name.
            Transform child = int.TryParse(name, out int index) ? children.ElementAtOrDefault(index) : children.FirstOrDefault(c => c.gameObject.name == name);
            from = child ?? (make ? (Transform)Make(name, from, typeof(Transform)) : throw new ArgumentException("no object " + path));
        }
        return from;
    }

    public static void Run(string line)
    {
        // At most three parts, so typed text keeps its spaces; a click on a missing path throws
        // here, and Main prints the message.
        string[] words = line.Split(' ', 3);
        Button button = words[0] == "click" ? Find(null, words[1]).GetComponent<Button>() : null;
        if (words[0] == "wait")
        {
            // Sixty frames for each second of waiting, about 16 ms apart: wait 0.5 runs 30 frames.
            for (int frame = 0; frame < double.Parse(words[1], CultureInfo.InvariantCulture) * 60; frame++)
            {
                PlayerLoop.Frame();
                Thread.Sleep(16);
            }
        }
        else if (words[0] == "show")
        {
            PlayerLoop.roots.ForEach(root => Show(root, ""));
        }
        else if (words[0] == "type")
        {
            Find(null, words[1]).GetComponent<InputField>().text = words[2];
        }
        else if (button?.interactable == true && button.gameObject.activeInHierarchy)
        {
            button.onClick.Invoke();
        }
        else
        {
            Console.WriteLine(line + ": " + (button == null ? "no button" : button.interactable ? "not active" : "not interactable"));
        }
    }

    static void Show(Transform transform, string indent)
    {
        string Of<T>(Func<T, string> describe) => transform.GetComponent<T>() is T component ? describe(component) : "";
        // An inactive object is skipped with its whole subtree; children print two spaces deeper.
        if (transform.gameObject.activeSelf)
        {
            Console.WriteLine(indent + transform.gameObject.name + Of<Text>(text => $" \"{text.text}\"") + Of<InputField>(field => $" [{field.text}]")
                + Of<Button>(button => button.interactable ? " (button)" : " (button, not interactable)") + Of<Image>(image => $" fill {image.fillAmount}" + (image.sprite != null ? " sprite" : "")));
            foreach (Transform child in transform)
            {
                Show(child, indent + "  ");
            }
        }
    }
}
