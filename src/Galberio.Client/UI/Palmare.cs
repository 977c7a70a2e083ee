using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Galberio.Client.UI;

/// <summary>
/// One panel, several pages, and on-screen A and B buttons.
///
/// Pages stack. B backs out of the page pushed deepest and never past the first one, and A
/// is handed to whichever page is showing.
/// </summary>
public sealed class Palmare : MonoBehaviour
{
    [SerializeField] private RectTransform pane;
    [SerializeField] private GameObject head;
    [SerializeField] private TextMeshProUGUI crumb;
    [SerializeField] private TextMeshProUGUI note;
    [SerializeField] private Button buttonA;
    [SerializeField] private Button buttonB;
    [SerializeField] private Page first;

    private readonly List<Page> _been = new();

    /// <summary>The page now on the panel, or none while nothing is shown.</summary>
    public Page Showing => _been.Count == 0 ? null : _been[^1];

    private void Awake()
    {
        // Every page starts hidden; only Enter turns one on.
        foreach (var page in pane.GetComponentsInChildren<Page>(includeInactive: true))
        {
            page.gameObject.SetActive(false);
        }
        buttonA.onClick.AddListener(Accept);
        buttonB.onClick.AddListener(Back);
    }

    private void Start()
    {
        if (first != null)
        {
            Show(first);
        }
    }

    /// <summary>Opens a page on top of the one showing.</summary>
    public void Show(Page page)
    {
        if (page == null || page == Showing)
        {
            return;
        }
        // The page under the new one is hidden but kept on the stack for B to return to.
        Leave();
        _been.Add(page);
        Enter(page);
    }

    /// <summary>Clears the stack on the way to a page that should read as where the player means to be.</summary>
    public void Root(Page page)
    {
        // Root replaces the whole stack, so B has nowhere to go from the new page.
        Leave();
        _been.Clear();
        _been.Add(page);
        Enter(page);
    }

    /// <summary>B, as every page is handed it. Ignored at the bottom of the stack or where the page holds it.</summary>
    public void Back()
    {
        // The first page is never popped, and a page can hold B even when the button is clicked.
        if (_been.Count < 2 || !Showing.CanGoBack)
        {
            return;
        }
        Leave();
        _been.RemoveAt(_been.Count - 1);
        // The page underneath gets OnShown again on return.
        Enter(Showing);
    }

    /// <summary>A, as every page is handed it. Nothing while no page is showing.</summary>
    public void Accept()
    {
        if (Showing != null)
        {
            Showing.OnAccept();
        }
    }

    /// <summary>Re-dresses the device after a page has changed what B offers mid-page.</summary>
    public void Refresh()
    {
        if (Showing != null)
        {
            Dress(Showing);
        }
    }

    /// <summary>Shows or hides the device's header.</summary>
    public void ShowHead(bool showing) => head.SetActive(showing);

    private void Enter(Page page)
    {
        page.gameObject.SetActive(true);
        page.OnShown();
        // Showing a page may itself have moved the device on to another one.
        if (Showing == page)
        {
            Dress(page);
        }
    }

    private void Dress(Page page)
    {
        crumb.text = page.Title.ToUpperInvariant();
        note.text = page.Note ?? string.Empty;
        // B is greyed out on the first page too, matching the check in Back.
        buttonB.interactable = _been.Count > 1 && page.CanGoBack;
    }

    private void Leave()
    {
        if (Showing == null)
        {
            return;
        }
        Showing.OnHidden();
        Showing.gameObject.SetActive(false);
    }
}
